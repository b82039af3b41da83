/*
 * Mounts a prepared cache folder with "-c". It checks that folders and file contents show on the
 * drive unchanged and that writes from the launcher, and from a process with the allowed name,
 * land in the cache folder. It also checks that any other process is refused, and that an
 * interrupt unmounts the drive and leaves a log entry.
 */
using System.Text;
using Xunit;

namespace DokanVFS.Tests
{
    public class CacheModeTests
    {
        [Fact]
        public void CacheFolderIsServedAsItIsToTheLauncherAlone()
        {
            using var drive = new Drive();
            var cache = Path.Combine(drive.Work, "cache");
            // File.WriteAllBytes does not create folders, so the nested folders are made first.
            Directory.CreateDirectory(Path.Combine(cache, "ModelA", "textures"));
            var files = new Dictionary<string, byte[]>
            {
                ["readme.txt"] = Encoding.UTF8.GetBytes("top level"),
                ["ModelA/model.moc3"] = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray(),
                ["ModelA/textures/t0.png"] = Encoding.UTF8.GetBytes("texture"),
            };
            foreach (var (path, data) in files) File.WriteAllBytes(Path.Combine(cache, path), data);

            drive.StartReady(null, "-m", "X", "-c", cache);

            // Order() is needed because directory enumeration gives entries in no fixed order.
            Assert.Equal(new[] { "ModelA", "readme.txt" }, Directory.GetFileSystemEntries(drive.X).Select(Path.GetFileName).Order());
            Assert.Equal(new[] { "model.moc3", "textures" }, Directory.GetFileSystemEntries(Path.Combine(drive.X, "ModelA")).Select(Path.GetFileName).Order());
            foreach (var (path, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(drive.X, path)));
            // A missing name is rejected by CreateFile instead of being created.
            Assert.False(File.Exists(Path.Combine(drive.X, "ModelA", "missing.png")));

            // The test process is the launcher, so its write is allowed; without truncation, "TOP"
            // replaces the first three bytes of "top level".
            using (var stream = new FileStream(Path.Combine(drive.X, "readme.txt"), FileMode.Open, FileAccess.Write))
                stream.Write(Encoding.UTF8.GetBytes("TOP"));
            Assert.Equal("TOP level", File.ReadAllText(Path.Combine(cache, "readme.txt")));
            // A shell's '>' opens with O_TRUNC, which replaces the content.
            Assert.Equal(0, drive.RunAsVts("printf new > \"$1\"", Path.Combine(drive.X, "readme.txt")).Code);
            Assert.Equal("new", File.ReadAllText(Path.Combine(cache, "readme.txt")));

            // cat is a child of the test process rather than the launcher itself and has another
            // name, so ReadFile refuses it and the shell sees a permission error.
            var (code, output) = Drive.Run("cat", Path.Combine(drive.X, "readme.txt"));
            Assert.NotEqual(0, code);
            Assert.Contains("Permission denied", output);

            Assert.Equal(0, drive.Interrupt());
            // The log is found by its name pattern in the working folder, which is the program's
            // working directory.
            Assert.Contains("虚拟磁盘已卸载", File.ReadAllText(Directory.GetFiles(drive.Work, "dokan_vfs*.log").Single()));
            Assert.False(drive.IsMounted);
        }
    }
}
