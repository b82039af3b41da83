/*
 * Serves an existing folder of files as a Dokan drive, one request at a time. Each drive name
 * becomes a path under the cache folder through GetCachedPath. CreateFile only opens entries that
 * already exist. ReadFile, WriteFile and SetEndOfFile each open their own FileStream for the call
 * and first ask ProcessAccessControl about the calling process. Deletes, moves, attribute and
 * security changes are refused, while several other calls report success and change nothing. The
 * instance holds only the readonly values it was built with, so no call depends on an earlier one.
 */
using System.Security.AccessControl;
using DokanNet;
using Serilog;
using FileAttributes = System.IO.FileAttributes;
using FileAccess = DokanNet.FileAccess;

namespace DokanVFS
{
    /// <summary>
    /// Virtual file system that maps a folder of already-decrypted model files as it is
    /// </summary>
    public class CachedModelVFS : IDokanOperations
    {
        /// <summary>
        /// Root folder that every drive name resolves under; GetDiskFreeSpace also measures the
        /// disk it sits on.
        /// </summary>
        private readonly string _cachePath;
        private readonly bool _debug;
        /// <summary>
        /// Called from Mounted with the mount point; when null, mounting only logs.
        /// </summary>
        private readonly Action<string>? _mountedCallback;

        public CachedModelVFS(string cachePath, bool debug = false, Action<string>? mountedCallback = null)
        {
            _cachePath = cachePath;
            _debug = debug;
            _mountedCallback = mountedCallback;
        }

        /// <summary>
        /// Example: "\ModelA\t0.png" is trimmed to "ModelA\t0.png", becomes "ModelA/t0.png" on
        /// Linux and then "&lt;cache&gt;/ModelA/t0.png". The root "\" trims to "", so Path.Combine
        /// gives the cache folder itself. The leading '\' must go, because on Windows Path.Combine
        /// drops the cache folder when its second argument is rooted.
        /// </summary>
        private string GetCachedPath(string fileName)
        {
            // Dokan separates with '\', which only Windows takes as a path separator.
            return Path.Combine(_cachePath, fileName.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Shared by GetFileInformation and FindFilesWithPattern so both report an entry the same
        /// way; directories get length 0.
        /// </summary>
        private static FileInformation ToFileInformation(FileSystemInfo entry)
        {
            return new FileInformation
            {
                FileName = entry.Name,
                Attributes = entry.Attributes,
                CreationTime = entry.CreationTime,
                LastAccessTime = entry.LastAccessTime,
                LastWriteTime = entry.LastWriteTime,
                Length = entry is FileInfo file ? file.Length : 0
            };
        }

        // IDokanOperations implementation
        public NtStatus CreateFile(string fileName, FileAccess access, FileShare share,
            FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            if (_debug) Log.Debug("CreateFile: {FileName}", fileName);

            // The root is the cache folder itself, so it opens here like any other folder.
            var path = GetCachedPath(fileName);
            // Folders are tested before files, so a name is taken as a directory whenever a folder
            // with that path exists.
            if (Directory.Exists(path))
            {
                info.IsDirectory = true;
                return NtStatus.Success;
            }
            if (File.Exists(path))
            {
                info.IsDirectory = false;
                // Create and Truncate replace an existing file's content.
                if (mode == FileMode.Truncate || mode == FileMode.Create)
                {
                    // Only replacing the content is checked here; a plain open passes, and the
                    // process is checked again at each read or write.
                    if (!ProcessAccessControl.IsWriteAllowed(info.ProcessId))
                    {
                        return NtStatus.AccessDenied;
                    }
                    // Empties the file now, so the writes that follow start from length 0.
                    File.WriteAllBytes(path, Array.Empty<byte>());
                }
                return NtStatus.Success;
            }

            // A missing name fails whatever the mode, so no file or folder is ever created through
            // the drive.
            return NtStatus.ObjectNameNotFound;
        }

        /// <summary>
        /// Nothing is held open between calls, so there is nothing to release here.
        /// </summary>
        public void Cleanup(string fileName, IDokanFileInfo info) { }
        public void CloseFile(string fileName, IDokanFileInfo info) { }

        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            // The out value must be set before any return, including the refused and missing
            // cases.
            bytesRead = 0;

            // 进程访问控制
            if (!ProcessAccessControl.IsReadAllowed(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }

            var path = GetCachedPath(fileName);
            if (!File.Exists(path))
            {
                return NtStatus.ObjectNameNotFound;
            }

            try
            {
                // FileShare.ReadWrite lets this read run while another call has the same file open
                // for writing.
                using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
                // A read at or past the end gives 0 bytes, which is how the reader detects end of file.
                stream.Position = offset;
                // With throwOnEndOfStream false, ReadAtLeast reads until the buffer is full or the
                // file ends. Example: a 10-byte file, offset 6 and a 4096-byte buffer give 4
                // bytes.
                bytesRead = stream.ReadAtLeast(buffer, buffer.Length, false);
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as a generic error instead of reaching Dokan
                // as an exception.
                Log.Error(ex, "读取失败: {FileName}", fileName);
                return NtStatus.Error;
            }
        }

        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            bytesWritten = 0;

            // 进程访问控制
            if (!ProcessAccessControl.IsWriteAllowed(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }

            var path = GetCachedPath(fileName);
            if (!File.Exists(path))
            {
                return NtStatus.ObjectNameNotFound;
            }

            try
            {
                // FileMode.Open keeps the existing length. Writing 3 bytes at offset 0 of a 9-byte
                // file leaves it 9 bytes long, and a write past the end makes it longer.
                using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Write, FileShare.ReadWrite);
                stream.Position = offset;
                stream.Write(buffer, 0, buffer.Length);
                // The whole buffer is reported as written, since Write either writes all of it or
                // throws.
                bytesWritten = buffer.Length;
                if (_debug) Log.Debug("WriteFile: {FileName} 写入{Bytes}字节", fileName, bytesWritten);
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "写入失败: {FileName}", fileName);
                return NtStatus.Error;
            }
        }

        /// <summary>
        /// Nothing is buffered between calls, because each write's stream is disposed before
        /// WriteFile returns.
        /// </summary>
        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
            => NtStatus.Success;

        public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            if (_debug) Log.Debug("GetFileInformation: {FileName}", fileName);

            // The out value must be set even when the name is missing.
            fileInfo = default;
            var path = GetCachedPath(fileName);
            if (Directory.Exists(path))
            {
                fileInfo = ToFileInformation(new DirectoryInfo(path));
                return NtStatus.Success;
            }
            if (File.Exists(path))
            {
                fileInfo = ToFileInformation(new FileInfo(path));
                return NtStatus.Success;
            }

            return NtStatus.ObjectNameNotFound;
        }

        public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
            // "*" lists every entry of the folder.
            return FindFilesWithPattern(fileName, "*", out files, info);
        }

        public NtStatus FindFilesWithPattern(string fileName, string searchPattern,
            out IList<FileInformation> files, IDokanFileInfo info)
        {
            if (_debug) Log.Debug("FindFiles: {FileName}", fileName);

            var path = GetCachedPath(fileName);
            // A name that is not a folder gives an empty list along with ObjectPathNotFound.
            if (!Directory.Exists(path))
            {
                files = Array.Empty<FileInformation>();
                return NtStatus.ObjectPathNotFound;
            }

            // ToList enumerates the folder now, so the list does not change after it is returned.
            files = new DirectoryInfo(path).EnumerateFileSystemInfos(searchPattern).Select(ToFileInformation).ToList();
            return NtStatus.Success;
        }

        // The cache is served as it is: entries are neither renamed nor removed through the drive.
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        /// <summary>
        /// Reports success but leaves the times on disk as they are.
        /// </summary>
        public NtStatus SetFileTime(string fileName, DateTime? creationTime,
            DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
            => NtStatus.Success;

        public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        /// <summary>
        /// Truncates or extends the cached file itself, under the same process check as WriteFile.
        /// </summary>
        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        {
            // 进程访问控制
            if (!ProcessAccessControl.IsWriteAllowed(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }

            var path = GetCachedPath(fileName);
            if (!File.Exists(path))
            {
                return NtStatus.ObjectNameNotFound;
            }

            try
            {
                using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Write, FileShare.ReadWrite);
                // A length below the current size cuts the file; a larger one extends it with zero
                // bytes.
                stream.SetLength(length);
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "设置文件大小失败: {FileName}", fileName);
                return NtStatus.Error;
            }
        }

        /// <summary>
        /// Allocation requests are ignored; only WriteFile and SetEndOfFile change a file's size.
        /// </summary>
        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
            => NtStatus.Success;

        /// <summary>
        /// Locks are accepted but not kept, so LockFile never blocks another process.
        /// </summary>
        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
            => NtStatus.Success;

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
            => NtStatus.Success;

        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable,
            out long totalBytes, out long totalFreeBytes, IDokanFileInfo info)
        {
            // The drive reports the space of the disk that holds the cache folder.
            var drive = new DriveInfo(_cachePath);
            // Values are read from disk on each call, so they follow the real disk as it fills.
            freeBytesAvailable = drive.AvailableFreeSpace;
            totalBytes = drive.TotalSize;
            totalFreeBytes = drive.TotalFreeSpace;
            return NtStatus.Success;
        }

        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
            out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            // Fixed values that do not depend on the cache folder.
            volumeLabel = "Live2D VFS";
            features = FileSystemFeatures.UnicodeOnDisk;
            fileSystemName = "NTFS";
            maximumComponentLength = 256;
            return NtStatus.Success;
        }

        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security,
            AccessControlSections sections, IDokanFileInfo info)
        {
            // No security descriptor is given for any entry.
            security = null;
            return NtStatus.NotImplemented;
        }

        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security,
            AccessControlSections sections, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            Log.Information("虚拟磁盘已挂载: {MountPoint}", mountPoint);
            // The mount point goes to the caller only after Dokan reports the drive as mounted.
            _mountedCallback?.Invoke(mountPoint);
            return NtStatus.Success;
        }

        public NtStatus Unmounted(IDokanFileInfo info)
        {
            Log.Information("虚拟磁盘已卸载");
            return NtStatus.Success;
        }

        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            // Alternate streams are never listed.
            streams = Array.Empty<FileInformation>();
            return NtStatus.NotImplemented;
        }
    }
}
