namespace DokanVFS
{
    /// <summary>
    /// Decides whether a source-backed file of MemoryVFS is read into memory or served from its
    /// file on disk, and whether such files are pre-read in the background.
    /// </summary>
    public class MemoryCachePolicy
    {
        private const long BytesPerMb = 1024 * 1024;

        public long MaxFileBytes { get; private set; }
        public long ReserveAvailableBytes { get; private set; }
        public long MaxTotalCacheBytes { get; private set; }
        public bool PrefetchSourceFiles { get; private set; }

        public static MemoryCachePolicy FromEnvironment()
        {
            return new MemoryCachePolicy
            {
                MaxFileBytes = ReadMegabytes("DOKANVFS_CACHE_MAX_FILE_MB", 64),
                ReserveAvailableBytes = ReadMegabytes("DOKANVFS_CACHE_RESERVE_MB", 1024),
                MaxTotalCacheBytes = ReadMegabytes("DOKANVFS_CACHE_BUDGET_MB", 512),
                PrefetchSourceFiles = Environment.GetEnvironmentVariable("DOKANVFS_PREFETCH_SOURCE_FILES") != "0"
            };
        }

        public bool ShouldCache(long fileSize, long cachedBytes)
        {
            if (fileSize > MaxFileBytes || cachedBytes + fileSize > MaxTotalCacheBytes)
            {
                return false;
            }

            // The machine must keep its reserve free even after the file has been taken in.
            var memory = GC.GetGCMemoryInfo();
            return memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes - fileSize >= ReserveAvailableBytes;
        }

        private static long ReadMegabytes(string variable, long defaultMb)
        {
            return long.TryParse(Environment.GetEnvironmentVariable(variable), out var mb)
                ? mb * BytesPerMb
                : defaultMb * BytesPerMb;
        }
    }
}
