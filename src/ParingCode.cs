namespace LormeLix
{
    /// <summary>
    /// One remembered pairing code in the connect history.
    /// </summary>
    public class ParingCode
    {
        public string Value { get; set; }
    }
}
