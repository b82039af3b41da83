/*
 * Mounts a Dokan virtual drive whose folder tree is built from the manifest.json in each model
 * folder under a storage root, and serves each listed file by AES-decrypting its stored blob when
 * it is read. The constructor derives the key once, creates the overlay folder and loads every
 * manifest, filling the lookup maps that CreateFile, GetFileInformation, FindFilesWithPattern and
 * the read and write calls then consult. Reads try the overlay file first, then an in-memory
 * cache, then decryption. Writes and size changes rebuild the whole file in memory and save it to
 * the overlay, leaving the encrypted blobs untouched. Reads and writes are checked per calling
 * process through ProcessAccessControl.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DokanNet;
using Serilog;
using FileAttributes = System.IO.FileAttributes;
using FileAccess = DokanNet.FileAccess;

namespace DokanVFS
{
    /// <summary>
    /// Manifest file structure stored with encrypted models
    /// </summary>
    public class ModelManifest
    {
        /// <summary>
        /// The JSON keys are snake_case and are bound through these attributes; a key missing from
        /// manifest.json leaves the property at its empty default.
        /// </summary>
        [JsonPropertyName("model_id")]
        public string ModelId { get; set; } = "";
        
        [JsonPropertyName("model_name")]
        public string ModelName { get; set; } = "";
        
        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = "";
        
        [JsonPropertyName("files")]
        public List<EncryptedFileInfo> Files { get; set; } = new();
        
        /// <summary>
        /// Not read from JSON; LoadManifests sets it to the model's folder after deserializing.
        /// </summary>
        [JsonIgnore]
        public string? StorageDir { get; set; }
    }

    /// <summary>
    /// One manifest entry. The name shown on the drive comes from EncryptedName minus its last
    /// extension, while OriginalPath only supplies the folders above it.
    /// </summary>
    public class EncryptedFileInfo
    {
        [JsonPropertyName("original_path")]
        public string OriginalPath { get; set; } = "";
        
        [JsonPropertyName("encrypted_name")]
        public string EncryptedName { get; set; } = "";
        
        /// <summary>
        /// Plaintext byte count: decrypted output is cut to this length, and it is the reported
        /// size until an overlay copy exists.
        /// </summary>
        [JsonPropertyName("original_size")]
        public int OriginalSize { get; set; }
        
        [JsonPropertyName("encrypted_size")]
        public int EncryptedSize { get; set; }
    }

    /// <summary>
    /// Virtual file system that decrypts Live2D models on-the-fly
    /// </summary>
    public class EncryptedModelVFS : IDokanOperations
    {
        /// <summary>
        /// Root folder whose immediate subfolders each hold one model and its manifest.json.
        /// </summary>
        private readonly string _storagePath;
        /// <summary>
        /// Folder named overlay_data beside _storagePath, holding full rewritten copies of changed
        /// files.
        /// </summary>
        private readonly string _overlayPath;
        private readonly bool _debug;
        /// <summary>
        /// Invoked with the mount point when Dokan reports the drive mounted.
        /// </summary>
        private readonly Action<string>? _mountedCallback;
        
        // Key management
        private readonly byte[] _encryptionKey;
        /// <summary>
        /// The salt and the password base feed DeriveKey once in the constructor; changing either
        /// gives a different key, and existing blobs then fail to decrypt.
        /// </summary>
        private static readonly byte[] SALT = Encoding.UTF8.GetBytes("Live2D_VFS_Salt_v1");
        private const string ENCRYPTION_KEY_BASE = "<ENCRYPTION_KEY_BASE>";
        
        // Process access control
        private bool IsReadAllowedProcess(int processId)
        {
            // Passes the Dokan-supplied process id on; ReadFile is the only caller.
            return ProcessAccessControl.IsReadAllowed(processId);
        }
        
        private bool IsWriteAllowedProcess(int processId)
        {
            // Checked by CreateFile (Create and Truncate only), WriteFile and SetEndOfFile.
            return ProcessAccessControl.IsWriteAllowed(processId);
        }
        
        // Virtual file system structures
        private readonly Dictionary<string, ModelManifest> _manifests = new();
        /// <summary>
        /// Lowercased file path without a leading backslash, e.g. "modela\textures\t.png", mapped
        /// to the model folder and manifest entry; folders never appear here.
        /// </summary>
        private readonly Dictionary<string, (string storageDir, EncryptedFileInfo fileInfo)> _virtualPathMap = new();
        /// <summary>
        /// Keyed by folder path relative to the root (e.g. "ModelA\textures"), compared
        /// case-insensitively; each value holds the names of immediate subfolders and files, and a
        /// key's presence is what makes a folder exist.
        /// </summary>
        private readonly Dictionary<string, (HashSet<string> dirs, HashSet<string> files)> _dirStructure = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Current contents by lowercased virtual path; entries are replaced on write but never
        /// removed here, so every file read stays in memory.
        /// </summary>
        private readonly Dictionary<string, byte[]> _decryptCache = new();
        /// <summary>
        /// Guards _decryptCache and also makes the read-modify-write sequences in WriteFile,
        /// SetEndOfFile and CreateFile run one at a time.
        /// </summary>
        private readonly object _cacheLock = new();

        public EncryptedModelVFS(string storagePath, bool debug = false, Action<string>? mountedCallback = null)
        {
            _storagePath = storagePath;
            _debug = debug;
            _mountedCallback = mountedCallback;
            // 100000 PBKDF2 iterations are costly, so the key is derived once here rather than per
            // file.
            _encryptionKey = DeriveKey(ENCRYPTION_KEY_BASE, SALT);
            
            // 初始化覆盖层目录 - 存储写入的修改
            _overlayPath = Path.Combine(Path.GetDirectoryName(storagePath) ?? storagePath, "overlay_data");
            // For a storagePath of D:\vfs\models the overlay is D:\vfs\overlay_data; if
            // storagePath has no parent, the overlay sits inside it. CreateDirectory leaves an
            // existing folder alone, so earlier changes survive a restart.
            Directory.CreateDirectory(_overlayPath);
            Log.Information("覆盖层目录: {OverlayPath}", _overlayPath);
            
            // Runs last because it needs _storagePath and, later, the key; a malformed
            // manifest.json throws out of the constructor.
            LoadManifests();
        }

        private void LoadManifests()
        {
            // Only immediate subfolders are scanned and those without manifest.json are skipped;
            // the folder name, not ModelName, becomes the top-level directory on the drive.
            foreach (var modelDir in Directory.GetDirectories(_storagePath))
            {
                var manifestPath = Path.Combine(modelDir, "manifest.json");
                if (File.Exists(manifestPath))
                {
                    var json = File.ReadAllText(manifestPath);
                    var manifest = JsonSerializer.Deserialize<ModelManifest>(json);
                    if (manifest != null)
                    {
                        var modelDirName = Path.GetFileName(modelDir);
                        _manifests[modelDirName] = manifest;
                        // StorageDir is JsonIgnore, so it can only be filled after
                        // deserialization.
                        manifest.StorageDir = modelDir;
                        BuildDirectoryStructure(modelDirName, modelDir, manifest);
                        Log.Information("加载模型: {ModelName} ({FileCount} 文件)", manifest.ModelName, manifest.Files.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Turns each manifest entry into folder nodes plus one file entry in both lookup maps.
        /// </summary>
        private void BuildDirectoryStructure(string modelDirName, string storageDir, ModelManifest manifest)
        {
            // The model's own node exists even with an empty file list, so the folder can still be
            // opened and listed.
            if (!_dirStructure.ContainsKey(modelDirName))
            {
                _dirStructure[modelDirName] = (new HashSet<string>(), new HashSet<string>());
            }

            foreach (var fileInfo in manifest.Files)
            {
                var origPath = fileInfo.OriginalPath.Replace('/', '\\');
                // Only the last extension goes: "t.png.enc" becomes "t.png"; the last segment of
                // OriginalPath is not used.
                var origName = Path.GetFileNameWithoutExtension(fileInfo.EncryptedName);
                
                // Trace for model folder ModelA and OriginalPath "textures/a/t.png": "ModelA"
                // gains dir "textures", "ModelA\textures" gains dir "a", "ModelA\textures\a" gains
                // file "t.png", and the map key is "modela\textures\a\t.png".
                var parts = origPath.Split('\\');
                var currentPath = modelDirName;
                
                // Stops before the last segment, which is the file name.
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    var subdir = parts[i];
                    if (!_dirStructure.ContainsKey(currentPath))
                    {
                        _dirStructure[currentPath] = (new HashSet<string>(), new HashSet<string>());
                    }
                    _dirStructure[currentPath].dirs.Add(subdir);
                    currentPath = currentPath + "\\" + subdir;
                }
                
                if (!_dirStructure.ContainsKey(currentPath))
                {
                    _dirStructure[currentPath] = (new HashSet<string>(), new HashSet<string>());
                }
                // The HashSet drops duplicate names; a second entry with the same virtual path
                // replaces the first in _virtualPathMap.
                _dirStructure[currentPath].files.Add(origName);
                
                var virtualPath = currentPath + "\\" + origName;
                // Keys are lowercased, so file lookups ignore case. The keys in _dirStructure keep
                // the manifest's casing, and its comparer ignores case for directory lookups.
                _virtualPathMap[virtualPath.ToLowerInvariant()] = (storageDir, fileInfo);
            }
            
            // Logs every folder node whose key starts with the model's folder name.
            if (_debug)
            {
                Log.Debug("目录结构 for {Model}:", modelDirName);
                foreach (var kvp in _dirStructure)
                {
                    if (kvp.Key.StartsWith(modelDirName))
                    {
                        Log.Debug("  {Dir}: {DirCount} dirs, {FileCount} files", kvp.Key, kvp.Value.dirs.Count, kvp.Value.files.Count);
                    }
                }
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            // PBKDF2 with HMAC-SHA256; 32 bytes gives the AES-256 key used by DecryptFileInternal.
            using var deriveBytes = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
            return deriveBytes.GetBytes(32);
        }

        // Overlay file system support
        private string GetOverlayFilePath(string virtualPath)
        {
            // Flattens the path into one file name: "\ModelA\textures\t.png" becomes
            // "ModelA_textures_t.png" directly under _overlayPath.
            return Path.Combine(_overlayPath, virtualPath.TrimStart('\\').Replace('\\', '_'));
        }

        private bool HasOverlayFile(string virtualPath)
        {
            return File.Exists(GetOverlayFilePath(virtualPath));
        }

        /// <summary>
        /// Order is overlay, then cache, then decryption, so a file changed in this or an earlier
        /// run always wins over the blob. The array may be the cached instance itself; the callers
        /// here copy out of it rather than change it.
        /// </summary>
        private byte[] ReadFileData(string virtualPath, string encryptedPath, int originalSize)
        {
            var cacheKey = virtualPath.ToLowerInvariant();
            
            // 优先从覆盖层读取（写入的修改会存储在这里）
            var overlayPath = GetOverlayFilePath(virtualPath);
            if (File.Exists(overlayPath))
            {
                if (_debug) Log.Debug("从覆盖层读取: {Path}", virtualPath);
                return File.ReadAllBytes(overlayPath);
            }
            
            // 检查缓存
            lock (_cacheLock)
            {
                if (_decryptCache.TryGetValue(cacheKey, out var cached))
                {
                    if (_debug) Log.Debug("从缓存读取: {Path}", virtualPath);
                    return cached;
                }
            }
            
            // 解密读取原始加密文件
            if (_debug) Log.Debug("解密文件: {Path}", virtualPath);
            // Decryption runs outside the lock, so two threads missing the cache together may both
            // decrypt; the later store just replaces an equal result.
            var data = DecryptFileInternal(encryptedPath, originalSize);
            
            // 缓存解密数据
            lock (_cacheLock)
            {
                _decryptCache[cacheKey] = data;
            }
            
            return data;
        }

        /// <summary>
        /// Blob layout is a 16-byte IV followed by AES-CBC ciphertext with PKCS7 padding. A blob
        /// under 16 bytes, a wrong key or bad padding throws, which the callers turn into
        /// NtStatus.Error.
        /// </summary>
        private byte[] DecryptFileInternal(string encryptedPath, int originalSize)
        {
            var encryptedData = File.ReadAllBytes(encryptedPath);
            var iv = encryptedData[..16];
            var cipherText = encryptedData[16..];
            
            using var aes = Aes.Create();
            aes.Key = _encryptionKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            
            using var decryptor = aes.CreateDecryptor();
            var decrypted = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
            
            // Padding is already stripped, so this only shortens data longer than originalSize; an
            // originalSize larger than the plaintext makes the slice throw.
            return decrypted[..originalSize];
        }

        private void WriteToOverlay(string virtualPath, byte[] data)
        {
            var overlayFile = GetOverlayFilePath(virtualPath);
            var dir = Path.GetDirectoryName(overlayFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The overlay always holds the complete file, never a delta, so it alone defines the
            // contents from now on.
            File.WriteAllBytes(overlayFile, data);
            
            var cacheKey = virtualPath.ToLowerInvariant();
            lock (_cacheLock)
            {
                // Refreshes the cache entry under the same lowercased key that ReadFileData uses.
                _decryptCache[cacheKey] = data;
            }
            
            if (_debug) Log.Debug("写入覆盖层: {Path} ({Size} bytes)", virtualPath, data.Length);
        }

        /// <summary>
        /// Only files resolve; the root (empty after trimming) and folder paths return null, so
        /// callers fall through to IsValidDirectory.
        /// </summary>
        private (string storageDir, EncryptedFileInfo fileInfo)? ResolveFilePath(string fileName)
        {
            fileName = fileName.TrimStart('\\');
            if (string.IsNullOrEmpty(fileName))
                return null;
            
            // 直接查找文件
            if (_virtualPathMap.TryGetValue(fileName.ToLowerInvariant(), out var result))
            {
                return result;
            }
            
            return null;
        }

        /// <summary>
        /// The root counts as a folder; any other path must be a _dirStructure key, matched without
        /// regard to case.
        /// </summary>
        private bool IsValidDirectory(string fileName)
        {
            fileName = fileName.TrimStart('\\');
            if (string.IsNullOrEmpty(fileName))
                return true;
            return _dirStructure.ContainsKey(fileName);
        }

        // IDokanOperations implementation
        public NtStatus CreateFile(string fileName, FileAccess access, FileShare share,
            FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            // Only existing names succeed, so nothing new can be created; opening a file in any
            // mode other than Create or Truncate needs no process check, which ReadFile and
            // WriteFile make instead. No per-handle state is kept.
            if (_debug) Log.Debug("CreateFile: {FileName}", fileName);
            
            if (fileName == "\\")
            {
                info.IsDirectory = true;
                return NtStatus.Success;
            }
            
            var resolved = ResolveFilePath(fileName);
            if (resolved.HasValue)
            {
                info.IsDirectory = false;
                // Create and Truncate replace an existing file's content, so its overlay starts empty.
                if (mode == FileMode.Truncate || mode == FileMode.Create)
                {
                    if (!IsWriteAllowedProcess(info.ProcessId))
                    {
                        return NtStatus.AccessDenied;
                    }
                    // Monitor locks are reentrant, so the nested lock inside WriteToOverlay on
                    // this thread does not block.
                    lock (_cacheLock)
                    {
                        WriteToOverlay(fileName, Array.Empty<byte>());
                    }
                }
                return NtStatus.Success;
            }
            
            if (IsValidDirectory(fileName))
            {
                info.IsDirectory = true;
                return NtStatus.Success;
            }
            
            // Reached for any name that is neither a listed file nor a known folder.
            return NtStatus.ObjectPathNotFound;
        }

        /// <summary>
        /// With no per-handle state, there is nothing to release on cleanup or close.
        /// </summary>
        public void Cleanup(string fileName, IDokanFileInfo info) { }
        public void CloseFile(string fileName, IDokanFileInfo info) { }

        /// <summary>
        /// Read permission is checked on every call, not at open. Each call fetches the whole file
        /// through ReadFileData and copies out the requested slice, so a file is decrypted once and
        /// then served from cache or overlay.
        /// </summary>
        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            bytesRead = 0;
            
            // 进程访问控制
            if (!IsReadAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }
            
            var resolved = ResolveFilePath(fileName);
            if (!resolved.HasValue)
            {
                return NtStatus.ObjectNameNotFound;
            }

            var (storageDir, fileInfo) = resolved.Value;
            var encryptedPath = Path.Combine(storageDir, fileInfo.EncryptedName);

            try
            {
                var fileData = ReadFileData(fileName, encryptedPath, fileInfo.OriginalSize);
                
                // An offset at or past the end is end of file: success with zero bytes.
                if (offset >= fileData.Length)
                {
                    bytesRead = 0;
                    return NtStatus.Success;
                }

                // For a 1000-byte file, offset 900 and a 4096-byte buffer, 100 bytes land at the
                // start of the buffer.
                var toRead = Math.Min(buffer.Length, fileData.Length - (int)offset);
                Array.Copy(fileData, offset, buffer, 0, toRead);
                bytesRead = toRead;
                
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "读取失败: {FileName}", fileName);
                return NtStatus.Error;
            }
        }

        /// <summary>
        /// Rebuilds the file with the new bytes placed at offset and saves the result as the
        /// overlay copy.
        /// </summary>
        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            bytesWritten = 0;
            
            // 进程访问控制
            if (!IsWriteAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }
            
            var resolved = ResolveFilePath(fileName);
            if (!resolved.HasValue)
            {
                return NtStatus.ObjectNameNotFound;
            }

            var (storageDir, fileInfo) = resolved.Value;
            var encryptedPath = Path.Combine(storageDir, fileInfo.EncryptedName);

            try
            {
                // Each change rewrites the whole file, so changes to one file must not interleave.
                lock (_cacheLock)
                {
                    // 读取当前数据（从覆盖层或解密）
                    var fileData = ReadFileData(fileName, encryptedPath, fileInfo.OriginalSize);
                
                    // 扩展数组以容纳新数据
                    var newData = new byte[Math.Max(fileData.Length, (int)offset + buffer.Length)];
                    // For a 10-byte file, offset 8 and a 5-byte buffer: the new array is 13 bytes,
                    // the old 10 are copied, then bytes 8 to 12 are overwritten; an offset of 20
                    // would leave bytes 10 to 19 zero.
                    Array.Copy(fileData, newData, fileData.Length);
                    Array.Copy(buffer, 0, newData, offset, buffer.Length);
                
                    // 保存到覆盖层
                    WriteToOverlay(fileName, newData);
                }
                
                // On success the whole buffer is reported written; a failure anywhere reports
                // zero.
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
        /// Each WriteFile saves straight to the overlay file, so nothing is held back to flush.
        /// </summary>
        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
        {
            return NtStatus.Success;
        }

        public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            if (_debug) Log.Debug("GetFileInformation: {FileName}", fileName);
            
            fileInfo = default;
            
            // Fields not set in a branch, including the times, keep their default values.
            if (fileName == "\\")
            {
                fileInfo.Attributes = FileAttributes.Directory;
                fileInfo.FileName = "";
                return NtStatus.Success;
            }

            var resolved = ResolveFilePath(fileName);
            if (resolved.HasValue)
            {
                var (_, finfo) = resolved.Value;
                var origName = Path.GetFileNameWithoutExtension(finfo.EncryptedName);
                // Files carry Archive and no ReadOnly flag, while folders below report ReadOnly.
                fileInfo.Attributes = FileAttributes.Archive;
                
                // 检查是否有修改过的覆盖层文件，使用覆盖层大小
                var overlayFile = GetOverlayFilePath(fileName);
                // After SetEndOfFile to 0, for example, the size shown is 0 rather than
                // OriginalSize.
                if (File.Exists(overlayFile))
                {
                    fileInfo.Length = new FileInfo(overlayFile).Length;
                }
                else
                {
                    fileInfo.Length = finfo.OriginalSize;
                }
                // The name comes from the manifest entry, not from the casing the caller used.
                fileInfo.FileName = origName;
                return NtStatus.Success;
            }

            if (IsValidDirectory(fileName))
            {
                fileInfo.Attributes = FileAttributes.ReadOnly | FileAttributes.Directory;
                // For "\ModelA\textures" this gives "textures".
                fileInfo.FileName = Path.GetFileName(fileName.TrimEnd('\\'));
                return NtStatus.Success;
            }

            return NtStatus.ObjectPathNotFound;
        }

        public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
            // "*" matches every name, so this lists the whole folder.
            return FindFilesWithPattern(fileName, "*", out files, info);
        }

        public NtStatus FindFilesWithPattern(string fileName, string searchPattern,
            out IList<FileInformation> files, IDokanFileInfo info)
        {
            files = new List<FileInformation>();
            
            if (_debug) Log.Debug("FindFiles: {FileName}", fileName);

            // Lists the model folders from _manifests, each as a read-only directory, with the
            // pattern matched case-insensitively.
            if (fileName == "\\")
            {
                foreach (var (modelDirName, _) in _manifests)
                {
                    if (!DokanHelper.DokanIsNameInExpression(searchPattern, modelDirName, true)) continue;
                    files.Add(new FileInformation
                    {
                        FileName = modelDirName,
                        Attributes = FileAttributes.ReadOnly | FileAttributes.Directory
                    });
                }
                return NtStatus.Success;
            }

            var normalizedPath = fileName.TrimStart('\\');
            
            // Looked up without the leading backslash, e.g. "ModelA\textures", and without regard
            // to case.
            if (_dirStructure.TryGetValue(normalizedPath, out var contents))
            {
                foreach (var dir in contents.dirs)
                {
                    if (!DokanHelper.DokanIsNameInExpression(searchPattern, dir, true)) continue;
                    files.Add(new FileInformation
                    {
                        FileName = dir,
                        Attributes = FileAttributes.ReadOnly | FileAttributes.Directory
                    });
                }
                
                foreach (var file in contents.files)
                {
                    if (!DokanHelper.DokanIsNameInExpression(searchPattern, file, true)) continue;
                    var fullPath = normalizedPath + "\\" + file;
                    // Each name in a files set got a lowercased map entry when it was built; the
                    // lookup here supplies the stored size.
                    if (_virtualPathMap.TryGetValue(fullPath.ToLowerInvariant(), out var entry))
                    {
                        // When no overlay file exists, Exists is false and the manifest size is
                        // shown.
                        var overlay = new FileInfo(GetOverlayFilePath(fullPath));
                        files.Add(new FileInformation
                        {
                            FileName = file,
                            // As in GetFileInformation: writable, and the overlay's size once changed.
                            Attributes = FileAttributes.Archive,
                            Length = overlay.Exists ? overlay.Length : entry.fileInfo.OriginalSize
                        });
                    }
                }
                return NtStatus.Success;
            }

            // Reached for a path that is not a known folder, including a file path.
            return NtStatus.ObjectPathNotFound;
        }

        // Required but unsupported operations
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        /// <summary>
        /// Times are accepted but not stored, so later queries still return defaults.
        /// </summary>
        public NtStatus SetFileTime(string fileName, DateTime? creationTime,
            DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
            => NtStatus.Success;

        /// <summary>
        /// Files come only from manifests, so none can be deleted, and folders, below, likewise.
        /// </summary>
        public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        /// <summary>
        /// Names are fixed by the manifests, so renames and moves are refused.
        /// </summary>
        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        /// <summary>
        /// Truncates or extends a file by rewriting its full overlay copy at the new length.
        /// </summary>
        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        {
            // 进程访问控制
            if (!IsWriteAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }
            
            var resolved = ResolveFilePath(fileName);
            if (!resolved.HasValue)
            {
                return NtStatus.ObjectNameNotFound;
            }

            var (storageDir, fileInfo) = resolved.Value;
            var encryptedPath = Path.Combine(storageDir, fileInfo.EncryptedName);

            try
            {
                lock (_cacheLock)
                {
                    // 读取当前数据
                    var currentData = ReadFileData(fileName, encryptedPath, fileInfo.OriginalSize);
                
                    // 调整大小
                    var newData = new byte[length];
                    // A 1000-byte file set to 400 keeps its first 400 bytes; set to 1500 it keeps
                    // all 1000 and gains 500 zero bytes.
                    var copyLen = Math.Min(currentData.Length, (int)length);
                    Array.Copy(currentData, newData, copyLen);
                
                    // 保存到覆盖层
                    WriteToOverlay(fileName, newData);
                }
                
                return NtStatus.Success;
            }
            catch
            {
                // Any failure, including a decryption error, maps to Error without being logged.
                return NtStatus.Error;
            }
        }

        /// <summary>
        /// Accepted without effect; only WriteFile and SetEndOfFile change a file's size.
        /// </summary>
        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
            => NtStatus.Success;

        /// <summary>
        /// Byte-range locks are reported granted but not tracked; unlocking likewise.
        /// </summary>
        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
            => NtStatus.Success;

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
            => NtStatus.Success;

        /// <summary>
        /// Sums OriginalSize over all manifests; overlay sizes are not counted.
        /// </summary>
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable,
            out long totalBytes, out long totalFreeBytes, IDokanFileInfo info)
        {
            long total = 0;
            foreach (var (_, manifest) in _manifests)
            {
                foreach (var f in manifest.Files)
                    total += f.OriginalSize;
            }

            // Return a sane non-zero disk size. At least 500MB or double the actual total
            totalBytes = Math.Max(total * 2, 500L * 1024 * 1024);
            // A 100 MB total gives 500 MB capacity with 400 MB free; a 300 MB total gives 600 MB
            // with 300 MB free, so free space never falls below the total.
            freeBytesAvailable = totalBytes - total;
            totalFreeBytes = freeBytesAvailable;
            
            return NtStatus.Success;
        }

        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
            out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            volumeLabel = "Live2D VFS";
            features = FileSystemFeatures.UnicodeOnDisk;
            // Reports the name NTFS, 256-character names and only the UnicodeOnDisk feature flag.
            fileSystemName = "NTFS";
            maximumComponentLength = 256;
            return NtStatus.Success;
        }

        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security,
            AccessControlSections sections, IDokanFileInfo info)
        {
            security = null;
            // No security descriptor is supplied; Dokan receives NotImplemented with a null value.
            return NtStatus.NotImplemented;
        }

        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security,
            AccessControlSections sections, IDokanFileInfo info)
            => NtStatus.AccessDenied;

        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            Log.Information("虚拟磁盘已挂载: {MountPoint}", mountPoint);
            // The callback gets the mount point only after the drive is mounted.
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
            // An empty list with NotImplemented means no alternate data streams are reported.
            streams = Array.Empty<FileInformation>();
            return NtStatus.NotImplemented;
        }
    }
}
