namespace LormeLix
{
    /// <summary>
    /// Represents one allowed application in the allowlist
    /// </summary>
    public class AllowlistEntry
    {
        /// <summary>
        /// English display name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Localized display name.
        /// </summary>
        public string LocalizedName { get; set; }

        /// <summary>
        /// Full path to the executable.
        /// </summary>
        public string ExecutablePath { get; set; }
    }
}
