/*
 * Exercises the "--memory" mode: files arrive as JSON with Base64 content on stdin, from a data
 * file or from later control files. The tests cover listing and reading, writes kept in memory,
 * export on a signal file, hot adds and session-checked replacements acknowledged through ack
 * files. They also cover source-backed files that are read from disk, never changed and deleted at
 * unmount when the VFS owns them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DokanVFS.Tests
{
    public class MemoryModeTests
    {
        /// <summary>
        /// Three files in two model folders, one of them nested, used as the base content by most
        /// tests.
        /// </summary>
        private static readonly Dictionary<string, string> Model = new()
        {
            ["ModelA/model.moc3"] = "moc bytes",
            ["ModelA/textures/t0.png"] = "texture bytes",
            ["ModelB/b.model3.json"] = "{\"Version\":3}",
        };

        /// <summary>
        /// Gives the transfer JSON with a model name and a list of files, each with its path and
        /// Base64 content.
        /// </summary>
        private static string Transfer(Dictionary<string, string> files) => JsonSerializer.Serialize(new
        {
            ModelName = "M",
            Files = files.Select(f => new { Path = f.Key, Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(f.Value)) }),
        });

        /// <summary>
        /// Lowercase hex, the form the replace requests and acks use.
        /// </summary>
        private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        private static string OnDrive(Drive drive, string path) => Path.Combine(drive.X, path);

        /// <summary>The standard-input job: Model piped in is served once the ready file names the drive.</summary>
        private static void MountFromStandardInput(Drive drive, params string[] args)
        {
            drive.StartReady(Transfer(Model), ["-m", "X", "--memory", .. args]);
        }

        /// <summary>Hands a control file to the running VFS and returns its acknowledgement.</summary>
        private static JsonElement Request(Drive drive, string folder, string id, object request)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, id + ".tmp"), request as string ?? JsonSerializer.Serialize(request));
            File.Move(Path.Combine(folder, id + ".tmp"), Path.Combine(folder, $"update_{id}.json"));
            var ack = Path.Combine(folder, $"ack_{id}.json");
            // The ack file is named by the same id, so each request is matched to its own answer.
            drive.Until(() => File.Exists(ack), "acknowledged");
            return JsonDocument.Parse(File.ReadAllText(ack)).RootElement;
        }

        [Fact]
        public void DataFileIsLoadedDeletedAndServedToTheLauncherAlone()
        {
            using var drive = new Drive();
            var data = Path.Combine(drive.Work, "data.json");
            File.WriteAllText(data, Transfer(Model));

            drive.StartReady(null, "-m", "X", "--memory", "-f", data);

            // The data file is deleted once it has been loaded.
            Assert.False(File.Exists(data));
            Assert.Equal(new[] { "ModelA", "ModelB" }, Directory.GetDirectories(drive.X).Select(Path.GetFileName).Order());
            Assert.Equal(new[] { "model.moc3", "textures" }, Directory.GetFileSystemEntries(OnDrive(drive, "ModelA")).Select(Path.GetFileName).Order());
            foreach (var (path, text) in Model) Assert.Equal(text, File.ReadAllText(OnDrive(drive, path)));

            // A new file can be created through the drive in this mode and is read back from
            // memory.
            File.WriteAllText(OnDrive(drive, "ModelA/new.txt"), "written through the drive");
            Assert.Equal("written through the drive", File.ReadAllText(OnDrive(drive, "ModelA/new.txt")));

            // Reads from any process other than the launcher or one with the allowed name are
            // refused.
            var (code, output) = Drive.Run("cat", OnDrive(drive, "ModelA/model.moc3"));
            Assert.NotEqual(0, code);
            Assert.Contains("Permission denied", output);
            Assert.Equal(0, drive.Interrupt());
        }

        [Fact]
        public void MountThatCannotBeReportedIsNotKept()
        {
            using var drive = new Drive();
            var blocker = Path.Combine(drive.Work, "blocker");
            // A plain file stands where the ready file's folder should be, so the ready file
            // cannot be written.
            File.WriteAllText(blocker, "a file where the ready file's folder should be");

            var process = drive.Start(Transfer(Model), null, "-m", "X", "--memory", "--ready-file", Path.Combine(blocker, "ready.txt"));

            Assert.True(process.WaitForExit(30000), drive.Output);
            // The program exits and leaves no mount behind when it cannot report the mount.
            Assert.False(drive.IsMounted);
            Assert.Contains("无法写入VFS挂载确认文件", File.ReadAllText(Directory.GetFiles(drive.Work, "dokan_vfs*.log").Single()));
        }

        [Fact]
        public void ExportHoldsEveryFileWithItsCurrentContent()
        {
            using var drive = new Drive();
            MountFromStandardInput(drive);
            File.WriteAllText(OnDrive(drive, "ModelA/model.moc3"), "changed");

            // An empty signal file in the temp folder starts the export.
            File.WriteAllText(Path.Combine(drive.Temp, "vfs_export_signal.txt"), "");
            var export = Path.Combine(drive.Temp, "vfs_export.json");
            drive.Until(() => File.Exists(export), "exported");

            var exported = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(export))!
                .ToDictionary(f => f.Key.TrimStart('\\').Replace('\\', '/'), f => Encoding.UTF8.GetString(Convert.FromBase64String(f.Value)));
            // The changed file shows its new content and every other file its loaded content.
            Assert.Equal(new Dictionary<string, string>(Model) { ["ModelA/model.moc3"] = "changed" }, exported);
            Assert.Equal(0, drive.Interrupt());
        }

        [Fact]
        public void HotAddServesNewFilesAndRefusesAnUpdateWithoutFiles()
        {
            using var drive = new Drive();
            MountFromStandardInput(drive);
            var updates = Path.Combine(drive.Temp, "DokanVFS_updates");

            var ack = Request(drive, updates, "1", Transfer(new() { ["ModelC/c.moc3"] = "hot", ["ModelC/c.png"] = "added" }));
            Assert.True(ack.GetProperty("Success").GetBoolean());
            Assert.Equal("hot_add_applied", ack.GetProperty("Code").GetString());
            // FileCount counts the files in the request, here 2.
            Assert.Equal(2, ack.GetProperty("FileCount").GetInt32());
            Assert.Equal("hot", File.ReadAllText(OnDrive(drive, "ModelC/c.moc3")));

            // A request whose Files is null is refused as invalid.
            ack = Request(drive, updates, "2", "{\"ModelName\":\"M\",\"Files\":null}");
            Assert.False(ack.GetProperty("Success").GetBoolean());
            Assert.Equal("invalid_request", ack.GetProperty("Code").GetString());

            // A payload root that the VFS does not own is left alone.
            var payload = Directory.CreateDirectory(Path.Combine(drive.Work, "payload")).FullName;
            ack = Request(drive, updates, "3", new { ModelName = "M", PayloadRoot = payload, Files = new[] { new { Path = "ModelC/d.moc3", Data = "aGk=" } } });
            Assert.True(ack.GetProperty("Success").GetBoolean());
            // Without CleanupOwnedByVfs the payload root stays after the hot add.
            Assert.True(Directory.Exists(payload));
            Assert.Equal(0, drive.Interrupt());
        }

        [Fact]
        public void SafeReplaceAppliesOnlyForThisSessionAndTheCurrentContent()
        {
            using var drive = new Drive();
            var session = Guid.NewGuid().ToString();
            MountFromStandardInput(drive, "--mount-session-id", session);
            // Requests are read from a subfolder named after the session id given at start.
            var folder = Path.Combine(drive.Temp, "DokanVFS_updates", session);
            var target = OnDrive(drive, "ModelA/model.moc3");

            object Replace(string id, string sessionId, string expectedOld) => new
            {
                Operation = "replace_existing",
                RequestId = id,
                MountSessionId = sessionId,
                Transfer = new
                {
                    Files = new[]
                    {
                        new { Path = "ModelA/model.moc3", Data = Convert.ToBase64String(Encoding.UTF8.GetBytes("replaced")),
                              Size = 8, ExpectedOldSha256 = expectedOld, NewSha256 = Sha256("replaced") },
                    },
                },
            };

            // The request sits in the right folder but names another session, so it is refused.
            var ack = Request(drive, folder, "a", Replace("a", Guid.NewGuid().ToString(), Sha256("moc bytes")));
            Assert.Equal("session_mismatch", ack.GetProperty("Code").GetString());
            ack = Request(drive, folder, "b", Replace("b", session, Sha256("stale bytes")));
            Assert.Equal("old_hash_mismatch", ack.GetProperty("Code").GetString());
            // A refused replace leaves the content as it was.
            Assert.Equal("moc bytes", File.ReadAllText(target));

            ack = Request(drive, folder, "c", Replace("c", session, Sha256("moc bytes")));
            Assert.True(ack.GetProperty("Success").GetBoolean());
            Assert.Equal("replace_existing_applied", ack.GetProperty("Code").GetString());
            // NewSha256 in the ack is keyed by the file's path.
            Assert.Equal(Sha256("replaced"), ack.GetProperty("NewSha256").GetProperty("ModelA/model.moc3").GetString());
            Assert.Equal("replaced", File.ReadAllText(target));
            Assert.Equal(0, drive.Interrupt());
        }

        [Fact]
        public void SourceFilesAreReadFromDiskNeverChangedAndCleanedUpAtUnmount()
        {
            using var drive = new Drive();
            var payload = Directory.CreateDirectory(Path.Combine(drive.Work, "payload")).FullName;
            foreach (var (path, text) in Model) File.WriteAllText(Path.Combine(payload, Path.GetFileName(path)), text);
            var transfer = JsonSerializer.Serialize(new
            {
                ModelName = "M",
                PayloadRoot = payload,
                CleanupOwnedByVfs = true,
                Files = Model.Select(f => new { Path = f.Key, SourceFile = Path.Combine(payload, Path.GetFileName(f.Key)), Size = f.Value.Length }),
            });

            // A limit of 0 MB makes MaxFileBytes 0, so ShouldCache returns false for every
            // non-empty file and each one is served from its source file. No ready file is given,
            // so the test waits for a file to appear instead.
            drive.Start(transfer, new() { ["DOKANVFS_CACHE_MAX_FILE_MB"] = "0" }, "-m", "X", "--memory");
            drive.Until(() => File.Exists(OnDrive(drive, "ModelA/textures/t0.png")), "served");

            foreach (var (path, text) in Model) Assert.Equal(text, File.ReadAllText(OnDrive(drive, path)));
            // Served from its file on disk, not from a copy taken at load.
            File.WriteAllText(Path.Combine(payload, "t0.png"), "TEXTURE bytes");
            // A change to the source file shows at once, since a source-backed entry reads the
            // disk on each read.
            Assert.Equal("TEXTURE bytes", File.ReadAllText(OnDrive(drive, "ModelA/textures/t0.png")));

            using (var stream = new FileStream(OnDrive(drive, "ModelA/model.moc3"), FileMode.Open, FileAccess.Write))
                stream.Write(Encoding.UTF8.GetBytes("MOC"));
            Assert.Equal("MOC bytes", File.ReadAllText(OnDrive(drive, "ModelA/model.moc3")));
            // The source file keeps its content; only the entry's in-memory copy changed.
            Assert.Equal("moc bytes", File.ReadAllText(Path.Combine(payload, "model.moc3")));

            // An inline-only hot add that names the same root leaves it to the files it serves.
            Request(drive, Path.Combine(drive.Temp, "DokanVFS_updates"), "1",
                new { ModelName = "M", PayloadRoot = payload, CleanupOwnedByVfs = true, Files = new[] { new { Path = "ModelC/d.moc3", Data = "aGk=" } } });
            // The hot add did not remove the root, so the source-backed files still read from it.
            Assert.Equal("TEXTURE bytes", File.ReadAllText(OnDrive(drive, "ModelA/textures/t0.png")));

            Assert.Equal(0, drive.Interrupt());
            // The root is deleted at unmount because the transfer marked it as owned by the VFS.
            Assert.False(Directory.Exists(payload));
        }
    }
}
