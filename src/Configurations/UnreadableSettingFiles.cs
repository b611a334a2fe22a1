namespace ObdeNix.AIBridge.Configurations
{
    /// <summary>
    /// Settings files that exist but could not be read or parsed when their store loaded them. The
    /// store then runs on defaults; before it first overwrites such a file, the file is kept beside
    /// it as name.bak, so what it held is not lost.
    /// </summary>
    internal static class UnreadableSettingFiles
    {
        private static readonly HashSet<string> Paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Add(string path)
        {
            lock (Paths)
            {
                Paths.Add(path);
            }
        }

        /// <summary>
        /// Throws when the copy fails, so the caller's write is skipped and the file stays as it is.
        /// </summary>
        public static void KeepBeforeWrite(string path)
        {
            lock (Paths)
            {
                if (Paths.Contains(path) && File.Exists(path))
                {
                    File.Copy(path, path + ".bak", true);
                }

                Paths.Remove(path);
            }
        }
    }
}
