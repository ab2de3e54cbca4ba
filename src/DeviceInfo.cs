namespace LormeLix
{
    /// <summary>
    /// A camera or microphone: its name, device id and index among its kind.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }

        public string ID { get; set; }

        public int Index { get; set; }
    }
}
