namespace DokanVFS
{
    /// <summary>
    /// One file of MemoryVFS: its content in memory, or a source file on disk that is read on
    /// demand until the first change takes it into memory. The file on disk is never changed.
    /// </summary>
    public class VfsFileEntry
    {
        // Replaced as a whole on every change and never altered in place, because MemoryVFS reads
        // without its lock and a reader must not see a change half-done.
        private volatile byte[]? _data;
        private readonly string _sourcePath;
        private readonly long _sourceSize;

        private VfsFileEntry(byte[]? data, string sourcePath, long sourceSize, DateTime lastWriteTime)
        {
            _data = data;
            _sourcePath = sourcePath;
            _sourceSize = sourceSize;
            LastWriteTime = lastWriteTime;
        }

        public bool IsMemoryBacked => _data != null;
        public long Size => _data?.LongLength ?? _sourceSize;
        public DateTime LastWriteTime { get; private set; }

        public static VfsFileEntry FromMemory(byte[] data, DateTime lastWriteTime)
            => new VfsFileEntry(data, "", 0, lastWriteTime);

        public static VfsFileEntry FromSource(string sourcePath, long size, DateTime lastWriteTime)
            => new VfsFileEntry(null, sourcePath, size, lastWriteTime);

        public int ReadInto(byte[] buffer, long offset, int count)
        {
            var data = _data;
            if (data == null)
            {
                using var source = OpenSourceStream();
                source.Position = offset;
                return source.ReadAtLeast(buffer.AsSpan(0, count), count, false);
            }

            if (offset >= data.LongLength)
            {
                return 0;
            }
            var length = (int)Math.Min(count, data.LongLength - offset);
            Array.Copy(data, offset, buffer, 0, length);
            return length;
        }

        public void Write(byte[] buffer, long offset)
        {
            var current = LoadContent();
            var updated = new byte[Math.Max(current.LongLength, offset + buffer.LongLength)];
            Array.Copy(current, updated, current.LongLength);
            Array.Copy(buffer, 0, updated, offset, buffer.LongLength);
            Replace(updated);
        }

        public void Resize(long length)
        {
            var current = LoadContent();
            var updated = new byte[length];
            Array.Copy(current, updated, Math.Min(current.LongLength, length));
            Replace(updated);
        }

        public Stream OpenReadStream()
        {
            var data = _data;
            return data != null ? new MemoryStream(data, false) : OpenSourceStream();
        }

        private byte[] LoadContent() => _data ?? File.ReadAllBytes(_sourcePath);

        private void Replace(byte[] updated)
        {
            _data = updated;
            LastWriteTime = DateTime.Now;
        }

        private FileStream OpenSourceStream()
            => new FileStream(_sourcePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
    }
}
