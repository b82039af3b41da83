/*
 * Builds encrypted model storage in the on-disk format, mounts it with "-s" and checks that the
 * drive serves the decrypted files. It also checks that writes through the drive go to an overlay
 * file in the working folder while the encrypted file stays as it was.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DokanVFS.Tests
{
    public class DynamicModeTests
    {
        // The storage format's key: PBKDF2-SHA256 of EncryptedModelVFS's ENCRYPTION_KEY_BASE.
        private static readonly byte[] Key = Rfc2898DeriveBytes.Pbkdf2("<ENCRYPTION_KEY_BASE>",
            Encoding.UTF8.GetBytes("Live2D_VFS_Salt_v1"), 100000, HashAlgorithmName.SHA256, 32);

        /// <summary>
        /// Each file is stored under its bare file name plus ".enc", as the random IV followed by
        /// the AES-CBC ciphertext. manifest.json maps each original path back to its stored name
        /// and size.
        /// </summary>
        private static void WriteModel(string storage, string folder, Dictionary<string, byte[]> files)
        {
            var dir = Directory.CreateDirectory(Path.Combine(storage, folder)).FullName;
            var entries = new List<object>();
            foreach (var (path, data) in files)
            {
                var encryptedName = Path.GetFileName(path) + ".enc";
                using var aes = Aes.Create();
                aes.Key = Key;
                // Aes.Create gives a new random IV, so the same content encrypts differently each
                // time.
                File.WriteAllBytes(Path.Combine(dir, encryptedName), [.. aes.IV, .. aes.EncryptCbc(data, aes.IV)]);
                entries.Add(new { original_path = path, encrypted_name = encryptedName, original_size = data.Length });
            }
            File.WriteAllText(Path.Combine(dir, "manifest.json"),
                JsonSerializer.Serialize(new { model_id = folder, model_name = folder, files = entries }));
        }

        [Fact]
        public void EncryptedModelsAreDecryptedAndWritesGoToTheOverlay()
        {
            using var drive = new Drive();
            var storage = Path.Combine(drive.Work, "storage");
            var moc = Enumerable.Range(0, 70000).Select(i => (byte)(i % 251)).ToArray();
            WriteModel(storage, "ModelA", new() { ["model.moc3"] = moc, ["textures/t0.png"] = Encoding.UTF8.GetBytes("png bytes") });
            WriteModel(storage, "ModelB", new() { ["b.model3.json"] = Encoding.UTF8.GetBytes("{\"Version\":3}") });
            // Kept so the check after the write can show that the stored file was not touched.
            var encrypted = File.ReadAllBytes(Path.Combine(storage, "ModelB", "b.model3.json.enc"));

            drive.StartReady(null, "-m", "X", "-s", storage);

            Assert.Equal(new[] { "ModelA", "ModelB" }, Directory.GetDirectories(drive.X).Select(Path.GetFileName).Order());
            Assert.Equal(new[] { "model.moc3", "textures" }, Directory.GetFileSystemEntries(Path.Combine(drive.X, "ModelA")).Select(Path.GetFileName).Order());
            Assert.Equal(moc, File.ReadAllBytes(Path.Combine(drive.X, "ModelA", "model.moc3")));
            Assert.Equal("png bytes", File.ReadAllText(Path.Combine(drive.X, "ModelA", "textures", "t0.png")));

            var model = Path.Combine(drive.X, "ModelB", "b.model3.json");
            // The new text has the same 13-byte length as the old one, so overwriting from offset
            // 0 leaves exactly the new text.
            using (var stream = new FileStream(model, FileMode.Open, FileAccess.Write))
                stream.Write(Encoding.UTF8.GetBytes("{\"Version\":4}"));
            Assert.Equal("{\"Version\":4}", File.ReadAllText(model));
            // The overlay file name joins the model folder and the file name with an underscore.
            Assert.Equal("{\"Version\":4}", File.ReadAllText(Path.Combine(drive.Work, "overlay_data", "ModelB_b.model3.json")));
            Assert.Equal(encrypted, File.ReadAllBytes(Path.Combine(storage, "ModelB", "b.model3.json.enc")));
            // The shell's '>' truncates first, so the content becomes exactly "{}".
            Assert.Equal(0, drive.RunAsVts("printf {} > \"$1\"", model).Code);
            Assert.Equal("{}", File.ReadAllText(model));

            Assert.Equal(0, drive.Interrupt());
        }
    }
}
