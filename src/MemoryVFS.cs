/*
 * Serves a set of virtual files through Dokan, each held either as bytes in memory or as a path to
 * a file on disk that is read when needed. Files arrive as JSON transfer records from standard
 * input, from a data file, or from update requests that a background thread picks up from the temp
 * directory and answers with acknowledgement files. The same thread also writes a JSON export of
 * every file when a signal file appears. Dokan callbacks look up, list, read, write, truncate and
 * resize entries under one shared lock and check the calling process before reads and writes. A
 * running count of memory-held bytes feeds the cache policy that decides whether later source
 * files are copied into memory.
 */
using DokanNet;
using Serilog;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DokanVFS
{
    /// <summary>
    /// Implements the Dokan callbacks over two case-insensitive collections, files and directories,
    /// whose keys are virtual paths that start with a backslash. Deletes and renames are refused
    /// for every caller. Attribute, time and lock requests report success without changing
    /// anything.
    /// </summary>
    public class MemoryVFS : IDokanOperations
    {
        /// <summary>
        /// Delay between scans of the temp directory for export signals and update requests.
        /// </summary>
        private const int ControlPollIntervalMilliseconds = 500;
        /// <summary>
        /// When set, per-operation and prefetch events are logged at debug level; otherwise they
        /// are skipped.
        /// </summary>
        private readonly bool _debug;
        private readonly Action<string>? _mountedCallback;
        /// <summary>
        /// Either the lowercase hyphenated form of a GUID or empty. When it is empty there is no
        /// per-session update folder, and every replace_existing request is rejected.
        /// </summary>
        private readonly string _mountSessionId;
        /// <summary>
        /// Running total of bytes held by memory-backed entries. Loads, replacements, truncation,
        /// writes and resizes all adjust it under _lock. It is passed to the cache policy to decide
        /// whether a new source file may be copied into memory.
        /// </summary>
        private long _memoryCachedBytes;
        /// <summary>
        /// Keyed by virtual path, ignoring case. Most paths change it in place under _lock, but a
        /// conditional replace builds a new dictionary and swaps in the reference. A reader that
        /// already holds the old dictionary keeps a consistent view.
        /// </summary>
        private volatile Dictionary<string, VfsFileEntry> _files = new Dictionary<string, VfsFileEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Virtual directory paths, with the root added by the constructor. Entries are added only
        /// as ancestors of loaded files and are never removed. Files created through CreateFile add
        /// no directory here.
        /// </summary>
        private readonly HashSet<string> _directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Payload directories whose deletion is owed when the volume is unmounted. Each is
        /// registered by a load that left at least one entry streaming from source files beneath
        /// it.
        /// </summary>
        private readonly HashSet<string> _payloadRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _files mutation, _directories, _payloadRoots and _memoryCachedBytes.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Read once, so a later change to the environment has no effect on a running instance.
        /// </summary>
        private readonly MemoryCachePolicy _cachePolicy = MemoryCachePolicy.FromEnvironment();

        /// <summary>
        /// The mountedCallback receives the mount point once Dokan reports the volume mounted.
        /// mountSessionId binds session-scoped update requests to this instance.
        /// </summary>
        public MemoryVFS(bool debug = false, Action<string>? mountedCallback = null, string mountSessionId = "")
        {
            _debug = debug;
            _mountedCallback = mountedCallback;
            // Canonicalises the session id so later comparisons can be ordinal. For example, an
            // uppercase GUID in braces becomes lowercase hyphenated text. Anything that does not
            // parse becomes empty.
            _mountSessionId = Guid.TryParse(mountSessionId, out var parsedMountSessionId)
                ? parsedMountSessionId.ToString("D")
                : "";
            // Having the root in the set makes directory listings skip it, because FindFilesCore
            // drops the entry equal to the search path.
            _directories.Add("\\");
            Log.Information("内存VFS初始化");
            Log.Information("访问控制: 允许VTS和启动器进程访问");
            // Sizes are shown in MiB by integer division, so a budget below 1 MiB logs as 0.
            Log.Information("读取缓存策略: 单文件≤{MaxFileMb}MB, 预留内存≥{ReserveMb}MB, 总预算≤{BudgetMb}MB",
                _cachePolicy.MaxFileBytes / 1024 / 1024,
                _cachePolicy.ReserveAvailableBytes / 1024 / 1024,
                _cachePolicy.MaxTotalCacheBytes / 1024 / 1024);

            // The watcher starts here, before any files are loaded or the volume is mounted. An
            // early update request is therefore applied to whatever has been loaded so far.
            StartControlWatcher();
        }

        /// <summary>
        /// Runs an endless polling loop on a background thread. Each pass handles the export signal
        /// first, then the shared update folder, then this session's folder. An exception is logged
        /// and the loop goes on.
        /// </summary>
        private void StartControlWatcher()
        {
            new Thread(() =>
            {
                // These names are fixed inside the temp directory, so every instance that uses the
                // same temp path sees the same signal, export file and shared update folder.
                var exportSignalFile = Path.Combine(Path.GetTempPath(), "vfs_export_signal.txt");
                var exportFile = Path.Combine(Path.GetTempPath(), "vfs_export.json");
                var updateDir = Path.Combine(Path.GetTempPath(), "DokanVFS_updates");
                // Created up front so the first Directory.GetFiles call does not fail on a missing
                // folder.
                Directory.CreateDirectory(updateDir);

                while (true)
                {
                    try
                    {
                        // 检查导出信号文件
                        if (File.Exists(exportSignalFile))
                        {
                            Log.Information("检测到导出信号，开始导出...");
                            // The signal is deleted before exporting, so one signal yields one
                            // export. A signal written during the export starts another export on
                            // the next pass.
                            File.Delete(exportSignalFile);
                            // ExportToFile logs its own failures rather than throwing, so the
                            // completion line below is logged either way.
                            ExportToFile(exportFile);
                            Log.Information("导出完成");
                        }

                        // Requests in the shared folder are handled by whichever instance scans
                        // first. Only replace_existing requests check the session id.
                        ProcessUpdateDirectory(updateDir);
                        if (!string.IsNullOrEmpty(_mountSessionId))
                        {
                            var sessionUpdateDir = Path.Combine(updateDir, _mountSessionId);
                            // Recreated every pass, so a session folder deleted from outside
                            // reappears on the next scan.
                            Directory.CreateDirectory(sessionUpdateDir);
                            ProcessUpdateDirectory(sessionUpdateDir);
                        }

                        Thread.Sleep(ControlPollIntervalMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "VFS控制监听器错误");
                    }
                }
            })
            {
                // A background thread does not keep the process alive after the foreground threads
                // end.
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Handles each request file in the order the directory returns them. Acknowledgements are
        /// named ack_ and temp files start with a dot, so neither matches this pattern.
        /// </summary>
        private void ProcessUpdateDirectory(string updateDir)
        {
            foreach (var file in Directory.GetFiles(updateDir, "update_*.json"))
                ApplyUpdateFromFile(file);
        }

        /// <summary>
        /// Parses one request, applies it, and always writes an ack_&lt;id&gt;.json beside it,
        /// except when the ack write itself fails. The request file is deleted afterwards whatever
        /// the outcome.
        /// </summary>
        private void ApplyUpdateFromFile(string updateFile)
        {
            // The request id is the file name with every "update_" removed. For example,
            // update_42.json gives 42, and the acknowledgement becomes ack_42.json.
            var requestId = Path.GetFileNameWithoutExtension(updateFile).Replace("update_", "");
            // The acknowledgement goes into the same folder as the request, so a requester in the
            // session folder finds its answer there.
            var ackFile = Path.Combine(Path.GetDirectoryName(updateFile) ?? Path.GetTempPath(), $"ack_{requestId}.json");
            try
            {
                Log.Information("检测到热追加请求: {Path}", updateFile);
                var json = File.ReadAllText(updateFile, Encoding.UTF8);
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                // Unknown JSON properties are ignored. A bare transfer therefore still parses as
                // an envelope, but with no Transfer and an empty Operation.
                VfsUpdateEnvelope? envelope = JsonSerializer.Deserialize<VfsUpdateEnvelope>(json, options);
                FileDataTransfer? data = envelope?.Transfer;
                if (data == null)
                {
                    // A bare FileDataTransfer remains the legacy hot-add contract.
                    data = JsonSerializer.Deserialize<FileDataTransfer>(json, options);
                }
                // data is null only when the JSON is the literal null. Files is null only when the
                // JSON sets it to null explicitly, because the property defaults to an empty list.
                // An empty list passes this check and loads nothing.
                if (data == null || data.Files == null)
                {
                    WriteAck(ackFile, new VfsUpdateAck
                    {
                        RequestId = requestId,
                        Success = false,
                        Code = "invalid_request",
                        Error = "update payload missing files"
                    });
                    return;
                }

                // Only the exact, case-sensitive value replace_existing is accepted. Any other
                // non-empty operation is rejected before anything is changed.
                if (!string.IsNullOrEmpty(envelope?.Operation))
                {
                    if (!string.Equals(envelope.Operation, "replace_existing", StringComparison.Ordinal))
                    {
                        WriteAck(ackFile, new VfsUpdateAck
                        {
                            RequestId = requestId,
                            Operation = envelope.Operation,
                            Success = false,
                            Code = "invalid_operation",
                            Error = "unsupported update operation"
                        });
                        return;
                    }

                    // ApplyConditionalReplace does not set RequestId, so it is filled in here
                    // before the acknowledgement is written.
                    var conditionalAck = ApplyConditionalReplace(envelope, requestId);
                    conditionalAck.RequestId = requestId;
                    WriteAck(ackFile, conditionalAck);
                    if (conditionalAck.Success)
                    {
                        Log.Information("安全热替换完成: request={RequestId}, session={SessionId}, files={Count}",
                            requestId,
                            _mountSessionId,
                            conditionalAck.FileCount);
                    }
                    else
                    {
                        Log.Warning("安全热替换拒绝: request={RequestId}, code={Code}, error={Error}",
                            requestId,
                            conditionalAck.Code,
                            conditionalAck.Error);
                    }
                    return;
                }

                // The hot-add path: entries overwrite any existing ones at the same virtual paths,
                // and there is no session or hash check.
                var count = LoadFiles(data, "热追加");
                WriteAck(ackFile, new VfsUpdateAck
                {
                    RequestId = requestId,
                    Operation = "hot_add",
                    Success = true,
                    Code = "hot_add_applied",
                    FileCount = count,
                    MountSessionId = _mountSessionId
                });
                Log.Information("热追加完成: request={RequestId}, files={Count}", requestId, count);
            }
            catch (Exception ex)
            {
                // Failures here include malformed JSON and errors thrown from inside LoadFiles.
                // Entries that LoadFiles applied before the failing item stay in place.
                Log.Error(ex, "热追加失败: {Path}", updateFile);
                WriteAck(ackFile, new VfsUpdateAck
                {
                    RequestId = requestId,
                    Success = false,
                    Code = "update_failed",
                    Error = ex.Message,
                    MountSessionId = _mountSessionId
                });
            }
            finally
            {
                // If the delete fails, the same request file is handled again on the next pass and
                // its acknowledgement is overwritten.
                try { File.Delete(updateFile); } catch { }
            }
        }

        /// <summary>
        /// Publishes an acknowledgement by writing a uniquely named temp file in the target folder,
        /// then moving it over the target. A reader sees either the previous file or the complete
        /// new one, never a partial write.
        /// </summary>
        private static void WriteAck(string ackFile, VfsUpdateAck ack)
        {
            string? temporaryFile = null;
            try
            {
                var fullPath = Path.GetFullPath(ackFile);
                var directory = Path.GetDirectoryName(fullPath)
                    ?? throw new InvalidOperationException("ACK path missing directory");
                Directory.CreateDirectory(directory);
                // For example, ack_42.json written by process 1234 uses
                // .ack_42.json.1234.<guid>.tmp. The leading dot keeps it out of the update_*.json
                // scan.
                temporaryFile = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");

                var json = JsonSerializer.Serialize(ack);
                // Publish only a fully written ACK.
                File.WriteAllText(temporaryFile, json, new UTF8Encoding(false));
                // The overwrite flag lets a repeated request id replace its earlier
                // acknowledgement.
                File.Move(temporaryFile, fullPath, true);
            }
            catch
            {
                // A write failure leaves the command unacknowledged. It is never converted
                // into an observable signal that the mutation succeeded.
            }
            finally
            {
                // After a successful move the temp file no longer exists. File.Delete does not
                // throw for a missing file, so this only removes leftovers from a failed write.
                if (!string.IsNullOrEmpty(temporaryFile))
                {
                    try
                    {
                        File.Delete(temporaryFile);
                    }
                    catch
                    {
                        // A unique temporary name cannot be mistaken for the latest ACK.
                    }
                }
            }
        }

        /// <summary>
        /// Replaces existing files only when every item passes validation: request and session ids
        /// match, 1 to 16 items, well-formed paths, no duplicates, targets present, canonical
        /// hashes, inline data with the declared size, per-file and total size caps, and matching
        /// old and new hashes. The first failure returns an acknowledgement with its code and
        /// nothing is changed. The whole check and commit runs under _lock, so no write can slip in
        /// between hashing and commit.
        /// </summary>
        private VfsUpdateAck ApplyConditionalReplace(VfsUpdateEnvelope envelope, string requestId)
        {
            var ack = new VfsUpdateAck
            {
                Operation = "replace_existing",
                Success = false,
                FileCount = 0,
                MountSessionId = _mountSessionId
            };

            lock (_lock)
            {
                // The id inside the JSON must equal the one taken from the file name, which ties
                // the request body to its file.
                if (!string.Equals(envelope.RequestId, requestId, StringComparison.Ordinal))
                {
                    ack.Code = "invalid_request_id";
                    ack.Error = "replace_existing request id does not match its control file";
                    return ack;
                }

                // Fails when this instance has no session, or when the envelope's session id does
                // not parse. Otherwise the ids are compared in canonical form, so the envelope may
                // use any GUID notation that Guid.TryParse accepts.
                if (string.IsNullOrEmpty(_mountSessionId)
                    || !Guid.TryParse(envelope.MountSessionId, out var sessionId)
                    || !string.Equals(sessionId.ToString("D"), _mountSessionId, StringComparison.Ordinal))
                {
                    ack.Code = "session_mismatch";
                    ack.Error = "mount session does not match this VFS instance";
                    return ack;
                }

                var files = envelope.Transfer?.Files;
                if (files == null || files.Count == 0 || files.Count > 16)
                {
                    ack.Code = "invalid_request";
                    ack.Error = "replace_existing requires between 1 and 16 files";
                    return ack;
                }

                // Case-insensitive keys, so A.json and a.json in one request count as a duplicate
                // target.
                var staged = new Dictionary<string, (VfsFileEntry Entry, string NewSha256)>(StringComparer.OrdinalIgnoreCase);
                long totalPayload = 0;
                foreach (var item in files)
                {
                    if (!TryNormalizeConditionalPath(item.Path, out var virtualPath))
                    {
                        ack.Code = "invalid_path";
                        ack.Error = "replace_existing path is invalid";
                        return ack;
                    }
                    if (staged.ContainsKey(virtualPath))
                    {
                        ack.Code = "duplicate_target";
                        ack.Error = "replace_existing contains a duplicate target";
                        return ack;
                    }
                    // Only files that already exist can be replaced. Directories and new paths are
                    // rejected with target_missing.
                    if (!_files.TryGetValue(virtualPath, out var currentEntry))
                    {
                        ack.Code = "target_missing";
                        ack.Error = "replace_existing target is not present in this VFS";
                        return ack;
                    }
                    // Both hashes must be 64 lowercase hex characters. Uppercase hex is rejected
                    // here rather than normalised.
                    if (!IsCanonicalSha256(item.ExpectedOldSha256) || !IsCanonicalSha256(item.NewSha256))
                    {
                        ack.Code = "invalid_hash";
                        ack.Error = "replace_existing requires canonical SHA-256 values";
                        return ack;
                    }
                    if (!string.IsNullOrEmpty(item.SourceFile))
                    {
                        ack.Code = "invalid_payload";
                        ack.Error = "replace_existing accepts inline data only";
                        return ack;
                    }

                    byte[] content;
                    try
                    {
                        // A null Data decodes as zero bytes, which passes only when Size is 0 as
                        // well.
                        content = Convert.FromBase64String(item.Data ?? "");
                    }
                    catch (FormatException)
                    {
                        ack.Code = "invalid_payload";
                        ack.Error = "replace_existing data is not valid base64";
                        return ack;
                    }
                    // The declared Size must equal the decoded length, and each file may be at
                    // most 64 MiB.
                    if (item.Size != content.Length || content.Length > 64L * 1024 * 1024)
                    {
                        ack.Code = "invalid_payload";
                        ack.Error = "replace_existing size is invalid";
                        return ack;
                    }
                    // The running total across items is capped at 128 MiB. For example, two 64 MiB
                    // files are accepted, but three 50 MiB files fail on the third item at 150
                    // MiB.
                    totalPayload += content.Length;
                    if (totalPayload > 128L * 1024 * 1024)
                    {
                        ack.Code = "payload_too_large";
                        ack.Error = "replace_existing payload exceeds the bounded limit";
                        return ack;
                    }

                    string currentSha256;
                    try
                    {
                        // Reads the whole current entry, from its source file if it is not in
                        // memory, while holding _lock. A large source-backed target delays every
                        // other locked operation until the hash is done.
                        currentSha256 = ComputeSha256(currentEntry);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        ack.Code = "old_hash_unavailable";
                        ack.Error = "replace_existing could not hash the current target";
                        return ack;
                    }
                    // The current content must match the expected old hash exactly. Any change
                    // since the requester last hashed it causes old_hash_mismatch.
                    if (!string.Equals(currentSha256, item.ExpectedOldSha256, StringComparison.Ordinal))
                    {
                        ack.Code = "old_hash_mismatch";
                        ack.Error = "replace_existing target changed before commit";
                        return ack;
                    }

                    var newSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)).ToLowerInvariant();
                    if (!string.Equals(newSha256, item.NewSha256, StringComparison.Ordinal))
                    {
                        ack.Code = "new_hash_mismatch";
                        ack.Error = "replace_existing payload hash does not match request";
                        return ack;
                    }
                    // Staged entries are always memory-backed and carry the commit time as their
                    // last write time.
                    staged.Add(virtualPath, (VfsFileEntry.FromMemory(content, DateTime.Now), newSha256));
                }

                // Build the replacement dictionary only after every target, base hash,
                // payload size and hash has passed validation.  Existing readers retain
                // their original dictionary reference and therefore cannot observe a
                // partial commit.
                var replacementFiles = new Dictionary<string, VfsFileEntry>(_files, StringComparer.OrdinalIgnoreCase);
                // Memory accounting for the swap. A memory-backed previous entry gives back its
                // size, and a source-backed one gives back nothing. For example, replacing a 5 MiB
                // memory entry with 3 MiB lowers the total by 2 MiB. Replacing a 10 MiB source
                // entry with 3 MiB raises it by 3 MiB.
                long replacementMemory = _memoryCachedBytes;
                foreach (var item in staged)
                {
                    var previous = _files[item.Key];
                    if (previous.IsMemoryBacked)
                    {
                        replacementMemory = Math.Max(0, replacementMemory - previous.Size);
                    }
                    replacementMemory += item.Value.Entry.Size;
                    replacementFiles[item.Key] = item.Value.Entry;
                }

                // One reference assignment publishes every replacement at once. The field is
                // volatile, so other threads see the new dictionary.
                _files = replacementFiles;
                _memoryCachedBytes = replacementMemory;
                ack.Success = true;
                ack.Code = "replace_existing_applied";
                ack.FileCount = staged.Count;
                // Reports each new hash under the requester's relative form. For example,
                // \models\a.json is reported as models/a.json.
                ack.NewSha256 = staged.ToDictionary(
                    item => item.Key.TrimStart('\\').Replace('\\', '/'),
                    item => item.Value.NewSha256,
                    StringComparer.OrdinalIgnoreCase);
                return ack;
            }
        }

        /// <summary>
        /// Turns a relative request path into a virtual key, for example models/a.json into
        /// \models\a.json. It rejects blank, overlong, NUL-containing, rooted and colon-containing
        /// values. It also rejects any empty, . or .. segment, which rules out trailing and doubled
        /// separators as well.
        /// </summary>
        private static bool TryNormalizeConditionalPath(string? value, out string virtualPath)
        {
            virtualPath = "";
            var requested = value ?? "";
            if (string.IsNullOrWhiteSpace(requested)
                || requested.Length > 4096
                || requested.Contains('\0')
                || requested.StartsWith('\\')
                || requested.StartsWith('/')
                || requested.Contains(':'))
            {
                return false;
            }

            var parts = requested.Replace('\\', '/').Split('/');
            if (parts.Any(segment => string.IsNullOrEmpty(segment) || segment is "." or ".."))
            {
                return false;
            }
            virtualPath = "\\" + string.Join("\\", parts);
            return true;
        }

        private static bool IsCanonicalSha256(string? value)
            => value is not null && Regex.IsMatch(value, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Streams the entry instead of copying it, so source-backed files are hashed straight from
        /// disk. Open and read errors propagate to the caller.
        /// </summary>
        private static string ComputeSha256(VfsFileEntry entry)
        {
            using var stream = entry.OpenReadStream();
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// Deletes a payload directory recursively. Blank input is ignored, and every failure,
        /// including a missing directory, is swallowed.
        /// </summary>
        private static void CleanupPayloadRoot(string? payloadRoot)
        {
            if (string.IsNullOrWhiteSpace(payloadRoot))
            {
                return;
            }

            try
            {
                Directory.Delete(payloadRoot, true);
            }
            catch
            {
                // Session cleanup must never interfere with serving a valid mount.
            }
        }

        /// <summary>
        /// Takes and clears the registered roots under the lock, then deletes them outside it. A
        /// second call finds nothing left to delete.
        /// </summary>
        private void CleanupOwnedPayloadRoots()
        {
            List<string> roots;
            lock (_lock)
            {
                roots = _payloadRoots.ToList();
                _payloadRoots.Clear();
            }

            foreach (var root in roots)
            {
                CleanupPayloadRoot(root);
            }
        }

        /// <summary>
        /// Adds or overwrites entries from a transfer and returns how many were stored. Inline
        /// base64 data always goes into memory. A source path goes into memory only when the cache
        /// policy allows it and the read succeeds; otherwise the entry streams from the file. Items
        /// with a blank path, or with neither data nor source, are skipped. Parent directories are
        /// registered for each stored file, and source files are queued for prefetch after the lock
        /// is released.
        /// </summary>
        private int LoadFiles(FileDataTransfer data, string sourceLabel)
        {
            var sourceFiles = new List<string>();
            int count = 0;
            int sourceCount = 0;
            int memoryCount = 0;

            lock (_lock)
            {
                var now = DateTime.Now;
                foreach (var fileData in data.Files)
                {
                    if (string.IsNullOrWhiteSpace(fileData.Path))
                    {
                        continue;
                    }

                    // Converts to a rooted virtual key. For example, models/a.json and
                    // /models/a.json both become \models\a.json.
                    var path = "\\" + fileData.Path.Replace("/", "\\").TrimStart('\\');
                    VfsFileEntry? entry = null;

                    if (!string.IsNullOrWhiteSpace(fileData.Data))
                    {
                        // Invalid base64 throws out of LoadFiles. Items stored earlier in this
                        // call stay in place and no acknowledgement counts them.
                        var rawData = Convert.FromBase64String(fileData.Data);
                        entry = VfsFileEntry.FromMemory(rawData, now);
                        memoryCount++;
                        _memoryCachedBytes += rawData.Length;
                    }
                    else if (!string.IsNullOrWhiteSpace(fileData.SourceFile))
                    {
                        var sourcePath = fileData.SourceFile;
                        // A positive declared Size is used as given; otherwise the file's length
                        // on disk is read, which throws if the file is missing.
                        var fileSize = fileData.Size > 0
                            ? fileData.Size
                            : new FileInfo(sourcePath).Length;

                        // The policy sees the size before the bytes are read. If the actual file
                        // length differs, the total is still increased by the bytes that were
                        // read.
                        if (_cachePolicy.ShouldCache(fileSize, _memoryCachedBytes))
                        {
                            try
                            {
                                var rawData = File.ReadAllBytes(sourcePath);
                                entry = VfsFileEntry.FromMemory(rawData, now);
                                memoryCount++;
                                _memoryCachedBytes += rawData.Length;
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "读取源文件进入内存失败，改为源文件流式读取: {Path}", sourcePath);
                            }
                        }

                        if (entry == null)
                        {
                            // The entry records fileSize, which can differ from the file's real
                            // length when the declared Size is used.
                            entry = VfsFileEntry.FromSource(sourcePath, fileSize, now);
                            sourceCount++;
                            sourceFiles.Add(sourcePath);
                        }
                    }

                    if (entry == null)
                    {
                        continue;
                    }

                    // An overwritten memory-backed entry gives its bytes back to the total,
                    // clamped at zero. A source-backed one held nothing, so nothing is subtracted.
                    if (_files.TryGetValue(path, out var previous) && previous.IsMemoryBacked)
                    {
                        _memoryCachedBytes = Math.Max(0, _memoryCachedBytes - previous.Size);
                    }

                    _files[path] = entry;
                    count++;

                    // Registers every ancestor below the root. For example, \a\b\c.txt adds \a\b
                    // and then \a.
                    var dir = GetVirtualParent(path);
                    while (!string.IsNullOrEmpty(dir) && dir != "\\")
                    {
                        _directories.Add(dir);
                        dir = GetVirtualParent(dir);
                    }
                }

                // A root is kept for deletion at unmount only when this load left at least one
                // entry reading from disk.
                if (sourceCount > 0 && data.CleanupOwnedByVfs && !string.IsNullOrWhiteSpace(data.PayloadRoot))
                {
                    _payloadRoots.Add(data.PayloadRoot);
                }

                Log.Information("{SourceLabel}: {ModelName}, {Count} 个文件 (内存 {MemoryCount}, 源文件 {SourceCount})",
                    sourceLabel, data.ModelName, count, memoryCount, sourceCount);
                Log.Information("总文件数: {Total}", _files.Count);
                Log.Information("VFS内存缓存: {CachedMb}MB", _memoryCachedBytes / 1024 / 1024);

                // 如果没有任何源文件被加入，会话资产已无消费者。
                // Only a root the VFS owns, and that serves no earlier entry, is its to delete.
                if (sourceCount == 0 && data.CleanupOwnedByVfs && !_payloadRoots.Contains(data.PayloadRoot))
                {
                    CleanupPayloadRoot(data.PayloadRoot);
                }
            }

            // Runs after the lock is released, so prefetch reads never hold up filesystem
            // callbacks.
            QueueSourcePrefetch(sourceFiles);
            return count;
        }

        /// <summary>
        /// Reads each source file from start to end on a thread-pool task in 1 MiB chunks and
        /// discards the bytes. The data then passes through the operating system's file cache
        /// before the filesystem serves it. Failures are logged only in debug mode.
        /// </summary>
        private void QueueSourcePrefetch(List<string> sourceFiles)
        {
            if (sourceFiles.Count == 0 || !_cachePolicy.PrefetchSourceFiles)
            {
                return;
            }

            Task.Run(() =>
            {
                var buffer = new byte[1024 * 1024];
                foreach (var path in sourceFiles)
                {
                    try
                    {
                        using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
                            FileShare.Read, buffer.Length, FileOptions.SequentialScan);
                        while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                        if (_debug)
                        {
                            Log.Debug("预读源文件完成: {Path}", path);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_debug)
                        {
                            Log.Debug(ex, "预读源文件失败: {Path}", path);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reads the whole of standard input, blocking until it is closed, and loads it as one
        /// transfer. Every failure is logged rather than thrown.
        /// </summary>
        public void LoadFilesFromStdin()
        {
            if (_debug) Log.Debug("从stdin读取文件数据...");

            try
            {
                using var reader = new StreamReader(Console.OpenStandardInput());
                var json = reader.ReadToEnd();
                
                if (_debug)
                {
                    Log.Debug("读取到 {Length} 字节数据", json.Length);
                }
                
                var options = new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                };
                
                var data = JsonSerializer.Deserialize<FileDataTransfer>(json, options);
                if (data == null || data.Files == null)
                {
                    Log.Error("文件数据为空");
                    return;
                }

                LoadFiles(data, "加载模型");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "加载文件数据失败");
            }
        }
        
        /// <summary>
        /// Loads a transfer from a JSON data file and deletes that file only after a successful
        /// load. A missing, null or failing file is left on disk and the error is logged.
        /// </summary>
        public void LoadFilesFromFile(string filePath)
        {
            if (_debug) Log.Debug("从文件读取数据: {Path}", filePath);

            try
            {
                if (!File.Exists(filePath))
                {
                    Log.Error("数据文件不存在: {Path}", filePath);
                    return;
                }
                
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                
                if (_debug)
                {
                    Log.Debug("读取到 {Length} 字节数据", json.Length);
                }
                
                var options = new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                };
                
                var data = JsonSerializer.Deserialize<FileDataTransfer>(json, options);
                if (data == null || data.Files == null)
                {
                    Log.Error("文件数据为空");
                    return;
                }

                LoadFiles(data, "加载模型");
                
                // 删除临时文件
                try { File.Delete(filePath); } catch { }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "从文件加载数据失败");
            }
        }
        
        /// <summary>
        /// Both checks delegate to ProcessAccessControl using the process id that Dokan reports for
        /// the request.
        /// </summary>
        private bool IsReadAllowedProcess(int processId)
        {
            return ProcessAccessControl.IsReadAllowed(processId);
        }

        private bool IsWriteAllowedProcess(int processId)
        {
            return ProcessAccessControl.IsWriteAllowed(processId);
        }

        /// <summary>
        /// Opens or creates. The root and known directories open as directories. An existing file
        /// opens for any caller, and only an allowed writer may truncate it with Create or
        /// Truncate. A missing file is created empty only for an allowed writer in Create,
        /// CreateNew or OpenOrCreate mode. Every other case reports the name as not found, so a
        /// refused create looks like an absent file.
        /// </summary>
        public NtStatus CreateFile(string fileName, DokanNet.FileAccess access, FileShare share, 
            FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            if (fileName == "\\")
            {
                info.IsDirectory = true;
                return NtStatus.Success;
            }

            lock (_lock)
            {
                if (_directories.Contains(fileName))
                {
                    info.IsDirectory = true;
                    return NtStatus.Success;
                }

                if (_files.ContainsKey(fileName))
                {
                    info.IsDirectory = false;

                    if (mode == FileMode.Truncate || mode == FileMode.Create)
                    {
                        if (IsWriteAllowedProcess(info.ProcessId))
                        {
                            // Truncation gives back a memory-backed entry's bytes. The new empty
                            // entry adds nothing to the total.
                            if (_files.TryGetValue(fileName, out var oldEntry) && oldEntry.IsMemoryBacked)
                            {
                                _memoryCachedBytes = Math.Max(0, _memoryCachedBytes - oldEntry.Size);
                            }
                            _files[fileName] = VfsFileEntry.FromMemory(Array.Empty<byte>(), DateTime.Now);
                            if (_debug)
                            {
                                Log.Debug("截断文件: {FileName}", fileName);
                            }
                        }
                        else
                        {
                            return NtStatus.AccessDenied;
                        }
                    }
                    return NtStatus.Success;
                }

                if (mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate)
                {
                    if (IsWriteAllowedProcess(info.ProcessId))
                    {
                        // The new file's parent is neither checked nor added to _directories.
                        _files[fileName] = VfsFileEntry.FromMemory(Array.Empty<byte>(), DateTime.Now);
                        info.IsDirectory = false;
                        if (_debug)
                        {
                            Log.Debug("创建新文件: {FileName}", fileName);
                        }
                        return NtStatus.Success;
                    }
                }
            }

            return NtStatus.ObjectNameNotFound;
        }

        /// <summary>
        /// There is no per-handle state, so cleanup and close have nothing to release.
        /// </summary>
        public void Cleanup(string fileName, IDokanFileInfo info)
        {
            // 清理操作
        }

        public void CloseFile(string fileName, IDokanFileInfo info)
        {
            // 关闭文件
        }

        /// <summary>
        /// Checks read permission, then takes the entry under the lock but reads outside it, so a
        /// long read does not block other callbacks. A concurrent dictionary swap leaves the
        /// captured entry intact. An offset at or past the end returns success with zero bytes.
        /// </summary>
        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, 
            long offset, IDokanFileInfo info)
        {
            bytesRead = 0;

            if (!IsReadAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }

            VfsFileEntry? entry;
            lock (_lock)
            {
                if (!_files.TryGetValue(fileName, out entry))
                {
                    return NtStatus.ObjectNameNotFound;
                }
            }

            if (offset < 0 || offset >= entry.Size)
            {
                return NtStatus.Success;
            }

            // Bounded by the buffer and by what remains. For example, a 100-byte file read at
            // offset 90 with a 4096-byte buffer yields 10 bytes.
            int count = (int)Math.Min(buffer.Length, entry.Size - offset);
            if (count > 0)
            {
                // Reports what ReadInto actually read, which can be fewer than count.
                bytesRead = entry.ReadInto(buffer, offset, count);
            }

            return NtStatus.Success;
        }

        /// <summary>
        /// Allowed writers only. A missing file is first created as a zero-filled memory entry of
        /// offset plus length. The write and its memory accounting then happen under the lock. The
        /// whole buffer is always reported as written.
        /// </summary>
        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, 
            long offset, IDokanFileInfo info)
        {
            bytesWritten = 0;

            // 检查写入权限
            if (!IsWriteAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }

            lock (_lock)
            {
                if (!_files.ContainsKey(fileName))
                {
                    // 创建新文件
                    _files[fileName] = VfsFileEntry.FromMemory(new byte[offset + buffer.Length], DateTime.Now);
                    _memoryCachedBytes += offset + buffer.Length;
                }

                var entry = _files[fileName];
                var wasMemory = entry.IsMemoryBacked;
                var oldSize = entry.Size;
                entry.Write(buffer, offset);
                // After Write the entry is counted as memory-backed. A former source entry
                // therefore adds its full new size, while a memory entry adds only its growth.
                if (!wasMemory)
                {
                    _memoryCachedBytes += entry.Size;
                }
                else
                {
                    _memoryCachedBytes += entry.Size - oldSize;
                }

                bytesWritten = buffer.Length;

                if (_debug)
                {
                    Log.Debug("写入: {FileName} offset={Offset} len={Len}", fileName, offset, bytesWritten);
                }
            }

            return NtStatus.Success;
        }

        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
        {
            return NtStatus.Success;
        }

        /// <summary>
        /// Directories report the current time on every call. Files report their last write time
        /// for creation, access and write times alike.
        /// </summary>
        public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            fileInfo = new FileInformation();

            if (fileName == "\\")
            {
                fileInfo.Attributes = FileAttributes.Directory;
                fileInfo.FileName = "";
                return NtStatus.Success;
            }

            lock (_lock)
            {
                if (_directories.Contains(fileName))
                {
                    fileInfo.Attributes = FileAttributes.Directory;
                    fileInfo.FileName = GetVirtualName(fileName);
                    fileInfo.CreationTime = DateTime.Now;
                    fileInfo.LastAccessTime = DateTime.Now;
                    fileInfo.LastWriteTime = DateTime.Now;
                    return NtStatus.Success;
                }

                if (_files.TryGetValue(fileName, out var entry))
                {
                    fileInfo.Attributes = FileAttributes.Normal;
                    fileInfo.FileName = GetVirtualName(fileName);
                    fileInfo.Length = entry.Size;
                    fileInfo.CreationTime = entry.LastWriteTime;
                    fileInfo.LastAccessTime = entry.LastWriteTime;
                    fileInfo.LastWriteTime = entry.LastWriteTime;
                    return NtStatus.Success;
                }
            }

            return NtStatus.ObjectNameNotFound;
        }

        public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
            return FindFilesCore(fileName, "*", out files);
        }

        /// <summary>
        /// Lists the direct children of one directory by scanning every known directory and file
        /// and matching the parent path. The cost grows with the total number of entries, not with
        /// the size of the listing.
        /// </summary>
        private NtStatus FindFilesCore(string fileName, string searchPattern, out IList<FileInformation> files)
        {
            files = new List<FileInformation>();

            lock (_lock)
            {
                // A trailing backslash is dropped, and a bare backslash becomes empty and then the
                // root again. For example, \models\ searches for \models.
                var searchPath = fileName.TrimEnd('\\');
                if (searchPath == "")
                {
                    searchPath = "\\";
                }
                
                if (_debug)
                {
                    Log.Debug("FindFiles: {SearchPath}", searchPath);
                }
                
                // 列出子目录
                foreach (var dir in _directories)
                {
                    // Skips the directory being listed, which matters for the root: its parent
                    // falls back to the root, so it would otherwise list itself.
                    if (dir == searchPath) continue;

                    // A null parent only occurs for the root, so the fallback keeps the comparison
                    // from failing on null.
                    var parentDir = GetVirtualParent(dir) ?? "\\";
                    if (parentDir.Equals(searchPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var dirName = GetVirtualName(dir);
                        if (!string.IsNullOrEmpty(dirName) && MatchesSearchPattern(dirName, searchPattern))
                        {
                            files.Add(new FileInformation
                            {
                                Attributes = FileAttributes.Directory,
                                FileName = dirName,
                                CreationTime = DateTime.Now,
                                LastAccessTime = DateTime.Now,
                                LastWriteTime = DateTime.Now
                            });
                        }
                    }
                }

                // 列出文件
                foreach (var file in _files)
                {
                    var parentDir = GetVirtualParent(file.Key) ?? "\\";
                    
                    if (parentDir.Equals(searchPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var fileNameOnly = GetVirtualName(file.Key);
                        if (MatchesSearchPattern(fileNameOnly, searchPattern))
                        {
                            files.Add(new FileInformation
                            {
                                Attributes = FileAttributes.Normal,
                                FileName = fileNameOnly,
                                Length = file.Value.Size,
                                CreationTime = file.Value.LastWriteTime,
                                LastAccessTime = file.Value.LastWriteTime,
                                LastWriteTime = file.Value.LastWriteTime
                            });
                        }
                    }
                }
                
                if (_debug)
                {
                    Log.Debug("FindFiles: 返回 {Count} 项", files.Count);
                }
            }

            return NtStatus.Success;
        }

        // Virtual paths are split at '\' on every platform; Path takes it for a separator on
        // Windows alone.
        private static string? GetVirtualParent(string path)
        {
            if (path == "\\")
            {
                return null;
            }
            var index = path.LastIndexOf('\\');
            // For example, \a\b gives \a, and both \a and a path with no backslash give the root.
            return index <= 0 ? "\\" : path[..index];
        }

        /// <summary>
        /// For example, \a\b.txt gives b.txt, and the root gives an empty name, which the directory
        /// listing skips.
        /// </summary>
        private static string GetVirtualName(string path) => path[(path.LastIndexOf('\\') + 1)..];

        /// <summary>
        /// Converts a wildcard pattern to an anchored regex. For example, *.json becomes
        /// ^.*\.json$, and ? matches exactly one character. Matching ignores case. A blank pattern,
        /// * and *.* match everything, including names without a dot.
        /// </summary>
        private static bool MatchesSearchPattern(string fileName, string searchPattern)
        {
            if (string.IsNullOrWhiteSpace(searchPattern) || searchPattern == "*" || searchPattern == "*.*")
            {
                return true;
            }

            var pattern = "^" + Regex.Escape(searchPattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            return Regex.IsMatch(fileName, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Attribute and time changes are accepted and dropped. Entries only keep the time set when
        /// they were created or loaded.
        /// </summary>
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
        {
            return NtStatus.Success;
        }

        public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, 
            DateTime? lastWriteTime, IDokanFileInfo info)
        {
            return NtStatus.Success;
        }

        /// <summary>
        /// Deletes and renames are refused for every caller, so entries can only be added or
        /// overwritten.
        /// </summary>
        public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
        {
            return NtStatus.AccessDenied;
        }

        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
        {
            return NtStatus.AccessDenied;
        }

        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        {
            return NtStatus.AccessDenied;
        }

        /// <summary>
        /// Allowed writers only. Changes a file's length and adjusts the memory total with the same
        /// rule as WriteFile. A length equal to the current size changes nothing.
        /// </summary>
        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        {
            // 检查写入权限
            if (!IsWriteAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }

            lock (_lock)
            {
                if (!_files.ContainsKey(fileName))
                {
                    return NtStatus.ObjectNameNotFound;
                }

                var entry = _files[fileName];
                var wasMemory = entry.IsMemoryBacked;
                var oldSize = entry.Size;

                if (length != entry.Size)
                {
                    entry.Resize(length);
                    if (!wasMemory)
                    {
                        _memoryCachedBytes += entry.Size;
                    }
                    else
                    {
                        _memoryCachedBytes += entry.Size - oldSize;
                    }
                    if (_debug)
                    {
                        Log.Debug("设置文件大小: {FileName} {OldSize} -> {NewSize}", fileName, oldSize, length);
                    }
                }
            }
            return NtStatus.Success;
        }

        /// <summary>
        /// An allocation at or above the current size is a no-op. A smaller one goes to
        /// SetEndOfFile, which also handles a missing file. The lock is released between the check
        /// and that call.
        /// </summary>
        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
        {
            // 检查写入权限
            if (!IsWriteAllowedProcess(info.ProcessId))
            {
                return NtStatus.AccessDenied;
            }
            // An allocation at or above the current size reserves space and leaves the data as it is.
            lock (_lock)
            {
                if (_files.TryGetValue(fileName, out var entry) && length >= entry.Size)
                {
                    return NtStatus.Success;
                }
            }
            return SetEndOfFile(fileName, length, info);
        }

        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
        {
            return NtStatus.Success;
        }

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
        {
            return NtStatus.Success;
        }

        /// <summary>
        /// Reports a fixed total of 536,870,912,000 bytes. Free space is that total minus the sum
        /// of all entry sizes, source-backed entries included.
        /// </summary>
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, 
            out long totalNumberOfFreeBytes, IDokanFileInfo info)
        {
            totalNumberOfBytes = 512L * 1024 * 1024 * 1000; // 512GB 虚拟空间
            long usedSpace;
            lock (_lock)
            {
                usedSpace = _files.Values.Sum(f => f.Size);
            }
            freeBytesAvailable = totalNumberOfBytes - usedSpace;
            totalNumberOfFreeBytes = freeBytesAvailable;
            return NtStatus.Success;
        }

        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, 
            out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            volumeLabel = "Live2D VFS";
            // No optional file-system features are advertised, and names are limited to 256
            // characters per component.
            features = FileSystemFeatures.None;
            fileSystemName = "MemoryFS";
            maximumComponentLength = 256;
            return NtStatus.Success;
        }

        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, 
            AccessControlSections sections, IDokanFileInfo info)
        {
            // No security descriptor is available; callers get NotImplemented, and the out value
            // is null.
            security = null!;
            return NtStatus.NotImplemented;
        }

        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, 
            AccessControlSections sections, IDokanFileInfo info)
        {
            return NtStatus.NotImplemented;
        }

        public NtStatus FindFilesWithPattern(string fileName, string searchPattern, 
            out IList<FileInformation> files, IDokanFileInfo info)
        {
            return FindFilesCore(fileName, searchPattern, out files);
        }

        /// <summary>
        /// Reports the mount point to the callback. If the callback throws, an error status goes
        /// back to Dokan instead of success.
        /// </summary>
        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            Log.Information("VFS已挂载: {MountPoint}", mountPoint);
            try
            {
                _mountedCallback?.Invoke(mountPoint);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "无法写入VFS挂载确认文件，拒绝保留未验证挂载");
                return NtStatus.Error;
            }
            return NtStatus.Success;
        }

        /// <summary>
        /// Deletes the payload roots this instance owns once the volume is gone.
        /// </summary>
        public NtStatus Unmounted(IDokanFileInfo info)
        {
            Log.Information("VFS已卸载");
            CleanupOwnedPayloadRoots();
            return NtStatus.Success;
        }

        /// <summary>
        /// 导出所有已载入数据到JSON文件
        /// </summary>
        /// <param name="exportPath">导出文件路径</param>
        public void ExportToFile(string exportPath)
        {
            // The temp file is created beside the target, so the final move is a rename within one
            // folder, and a failed export leaves any earlier export intact.
            var fullPath = Path.GetFullPath(exportPath);
            var parent = Path.GetDirectoryName(fullPath)
                ?? throw new InvalidOperationException("导出路径缺少父目录");
            var temporaryPath = Path.Combine(
                parent,
                $".{Path.GetFileName(fullPath)}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
            try
            {
                // Holding _lock for the whole export blocks every locked callback until all
                // entries, including source-backed ones, have been read and encoded.
                lock (_lock)
                {
                    // CreateNew with a unique name means an existing file is never reused. The
                    // flush to disk happens before the file is renamed into place.
                    using (var output = new FileStream(
                        temporaryPath,
                        FileMode.CreateNew,
                        System.IO.FileAccess.Write,
                        FileShare.None,
                        1024 * 1024,
                        FileOptions.SequentialScan))
                    {
                        WriteExportJson(output, _files);
                        output.Flush(true);
                    }

                    File.Move(temporaryPath, fullPath, true);
                    Log.Information("导出了 {Count} 个文件到 {Path}", _files.Count, exportPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "导出数据失败");
            }
            finally
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch
                {
                    // 唯一临时名称不会与成功发布的文件冲突。
                }
            }
        }

        /// <summary>
        /// Writes a JSON object by hand, streaming each entry, so the full export is never held in
        /// memory at once. Each key is the virtual path with its leading backslash, JSON-escaped,
        /// and each value is the entry's content in base64.
        /// </summary>
        private static void WriteExportJson(
            Stream output,
            IEnumerable<KeyValuePair<string, VfsFileEntry>> files)
        {
            output.WriteByte((byte)'{');
            bool first = true;
            foreach (var file in files)
            {
                if (!first)
                {
                    output.WriteByte((byte)',');
                }
                first = false;
                output.WriteByte((byte)'"');
                var escapedPath = JsonEncodedText.Encode(file.Key);
                output.Write(escapedPath.EncodedUtf8Bytes);
                output.WriteByte((byte)'"');
                output.WriteByte((byte)':');
                output.WriteByte((byte)'"');
                using (var content = file.Value.OpenReadStream())
                {
                    WriteBase64Utf8(content, output);
                }
                output.WriteByte((byte)'"');
            }
            output.WriteByte((byte)'}');
        }

        /// <summary>
        /// Encodes in chunks of 98,304 bytes, a multiple of 3, so only the final block can carry
        /// padding. Leftover bytes from a short read are carried to the front of the buffer. For
        /// example, a 100-byte read encodes 99 bytes and moves 1 byte forward for the next round.
        /// </summary>
        private static void WriteBase64Utf8(Stream input, Stream output)
        {
            const int inputSize = 32 * 1024 * 3;
            var raw = ArrayPool<byte>.Shared.Rent(inputSize);
            // Sized for the largest full chunk, 131,072 encoded bytes. Rented arrays may be
            // larger, so every span is bounded by explicit counts.
            var encoded = ArrayPool<byte>.Shared.Rent(Base64.GetMaxEncodedToUtf8Length(inputSize));
            try
            {
                int pending = 0;
                while (true)
                {
                    // Read may return fewer bytes than asked, so pending accumulates until a
                    // multiple of 3 is available. After each round at most 2 bytes remain, so the
                    // requested count is never zero.
                    int read = input.Read(raw, pending, inputSize - pending);
                    if (read == 0)
                    {
                        break;
                    }

                    pending += read;
                    int complete = pending - (pending % 3);
                    if (complete > 0)
                    {
                        var status = Base64.EncodeToUtf8(
                            raw.AsSpan(0, complete),
                            encoded.AsSpan(),
                            out int consumed,
                            out int written,
                            false);
                        // Any partial encode is raised as an error. ExportToFile catches it,
                        // removes the temp file and leaves the target untouched.
                        if (status != OperationStatus.Done || consumed != complete)
                        {
                            throw new InvalidDataException("VFS导出Base64编码未完整消费输入数据");
                        }

                        output.Write(encoded.AsSpan(0, written));
                        int remainder = pending - complete;
                        if (remainder > 0)
                        {
                            System.Buffer.BlockCopy(raw, complete, raw, 0, remainder);
                        }
                        pending = remainder;
                    }
                }

                if (pending > 0)
                {
                    // The final block is marked as final, so 1 or 2 leftover bytes are padded to a
                    // 4-character group.
                    var status = Base64.EncodeToUtf8(
                        raw.AsSpan(0, pending),
                        encoded.AsSpan(),
                        out int consumed,
                        out int written,
                        true);
                    if (status != OperationStatus.Done || consumed != pending)
                    {
                        throw new InvalidDataException("VFS导出Base64尾块编码失败");
                    }
                    output.Write(encoded.AsSpan(0, written));
                }
            }
            finally
            {
                // The arrays are returned even when encoding or writing throws.
                ArrayPool<byte>.Shared.Return(raw);
                ArrayPool<byte>.Shared.Return(encoded);
            }
        }

        // FindStreams - NTFS alternate data streams (not supported)
        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            // Alternate data streams are not offered: an empty list with NotImplemented.
            streams = new List<FileInformation>();
            return NtStatus.NotImplemented; // Not needed for our in-memory filesystem
        }
    }

    // 数据传输结构
    public class FileDataTransfer
    {
        /// <summary>
        /// Used only in the load log line.
        /// </summary>
        public string ModelName { get; set; } = "";
        public List<FileData> Files { get; set; } = new();

        // Host-created payload roots are owned by a mount session. External callers
        // that provide inline or ordinary data remain non-cleanup inputs.
        public string PayloadRoot { get; set; } = "";
        /// <summary>
        /// When set, the VFS deletes PayloadRoot itself: at unmount if some entry streams from it,
        /// or right after loading if none does.
        /// </summary>
        public bool CleanupOwnedByVfs { get; set; }
    }

    public class VfsUpdateEnvelope
    {
        // Absent means the established hot-add request format.
        public string Operation { get; set; } = "";
        /// <summary>
        /// Must equal the id taken from the request file name, or a replace_existing request is
        /// rejected.
        /// </summary>
        public string RequestId { get; set; } = "";
        /// <summary>
        /// Any GUID notation is accepted. It is compared with this instance's session id after
        /// canonicalisation.
        /// </summary>
        public string MountSessionId { get; set; } = "";
        public FileDataTransfer? Transfer { get; set; }
    }

    public class VfsUpdateAck
    {
        public string? RequestId { get; set; }
        /// <summary>
        /// Defaults to hot_add, so acknowledgements for requests that fail to parse report that
        /// operation.
        /// </summary>
        public string Operation { get; set; } = "hot_add";
        public bool Success { get; set; }
        /// <summary>
        /// A machine-readable outcome such as hot_add_applied, replace_existing_applied,
        /// session_mismatch or old_hash_mismatch. Error holds the readable text.
        /// </summary>
        public string Code { get; set; } = "";
        public string Error { get; set; } = "";
        public int FileCount { get; set; }
        public string MountSessionId { get; set; } = "";
        /// <summary>
        /// Set only on a successful replace, keyed by the forward-slash relative path.
        /// </summary>
        public Dictionary<string, string>? NewSha256 { get; set; }
    }

    public class FileData
    {
        /// <summary>
        /// Relative or rooted, with either separator. LoadFiles normalises it, and replace_existing
        /// accepts only relative paths.
        /// </summary>
        public string Path { get; set; } = "";
        /// <summary>
        /// When non-blank, LoadFiles uses this inline data and ignores SourceFile. replace_existing
        /// accepts only this form.
        /// </summary>
        public string Data { get; set; } = "";  // Base64
        public string SourceFile { get; set; } = "";  // 直接文件路径（避免stdin传输大文件）
        /// <summary>
        /// For a source file, a positive value is used instead of the file's length on disk. For
        /// replace_existing it must equal the decoded data length.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// Both hashes are read only by replace_existing and must be lowercase hex SHA-256 values.
        /// </summary>
        public string ExpectedOldSha256 { get; set; } = "";
        public string NewSha256 { get; set; } = "";
    }
}
