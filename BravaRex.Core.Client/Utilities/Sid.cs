namespace BravaRex.Core.Client.Utilities
{
    /// <summary>
    /// Static class containing integrity level sids
    /// </summary>
    public static class Sid
    {
        /// <summary>
        /// Security ID for untrusted user integrity.
        /// </summary>
        public const string Untrusted = "S-1-16-0";

        /// <summary>
        /// Security ID for low user integrity.
        /// </summary>
        public const string Low = "S-1-16-4096";

        /// <summary>
        /// Security ID for medium user integrity.
        /// </summary>
        public const string Medium = "S-1-16-8192";

        /// <summary>
        /// Security ID for medium plus user integrity.
        /// </summary>
        public const string MediumPlus = "S-1-16-8448";

        /// <summary>
        /// Security ID for high user integrity.
        /// </summary>
        public const string High = "S-1-16-12288";

        /// <summary>
        /// Security ID for system user integrity.
        /// </summary>
        public const string System = "S-1-16-16384";

        /// <summary>
        /// Security ID for protected user integrity.
        /// </summary>
        public const string ProtectedAccess = "S-1-16-20480";
    }
}
