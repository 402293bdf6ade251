namespace BrowserCacheBustingUtilities
{
    /// <summary>
    /// Plain holder with no checks. Every path and hash stays null until assigned, and nothing here
    /// links Changed to the two hashes, so callers must set it themselves.
    /// </summary>
    class Asset
    {
        /// <summary>
        /// Original source file path
        /// </summary>

        private string originalFilePath;

        /// <summary>
        /// Original source file hash
        /// </summary>

        private string originalHash;

        /// <summary>
        /// Full directory path
        /// </summary>

        private string directoryPath;

        /// <summary>
        /// New destination file path
        /// </summary>

        private string newFilePath;

        /// <summary>
        /// New file hash
        /// </summary>

        private string newHash;

        /// <summary>
        /// Changed status
        /// </summary>

        private bool changed;
        /// <summary>
        /// Setters store any value unchecked, including null or empty strings.
        /// </summary>
        public string OriginalFilePath { get => originalFilePath; set => originalFilePath = value; }
        public string OriginalHash { get => originalHash; set => originalHash = value; }
        public string DirectoryPath { get => directoryPath; set => directoryPath = value; }
        public string NewFilePath { get => newFilePath; set => newFilePath = value; }
        public string NewHash { get => newHash; set => newHash = value; }
        public bool Changed { get => changed; set => changed = value; }
    }
}
