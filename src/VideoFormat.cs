namespace LormeLix
{
    /// <summary>
    /// A video format the host supports, or that a file has.
    /// </summary>
    public class VideoFormat
    {
        public string Codec { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
