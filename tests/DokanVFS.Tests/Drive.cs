/*
 * Runs the built program as a child of the test process, which makes the test process its
 * launcher. Each run gets its own temporary root holding the mount root, temp folder and working
 * folder. Start sets the environment and collects output, Until polls for a condition, and
 * Interrupt ends the run with SIGINT. Dispose kills a running process, unmounts lazily and deletes
 * the root.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace DokanVFS.Tests
{
    /// <summary>
    /// One run of the built DokanVFS, started by the test process, which is so its launcher,
    /// with a mount root, temp folder and working folder of its own.
    /// </summary>
    public sealed class Drive : IDisposable
    {
        /// <summary>
        /// Found once for all runs, from the test assembly's own output folder.
        /// </summary>
        private static readonly string ProgramPath = FindProgram();
        /// <summary>
        /// Filled from two event threads, so it is always accessed under its own lock.
        /// </summary>
        private readonly StringBuilder _output = new();
        private Process? _process;

        /// <summary>
        /// A new temporary folder for each Drive, so parallel tests never share mount points or
        /// files.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("dokanvfs-test-").FullName;
        public string MountRoot => Path.Combine(Root, "mnt");
        public string Temp => Path.Combine(Root, "tmp");
        public string Work => Path.Combine(Root, "work");
        public string X => Path.Combine(MountRoot, "X");
        public string Output { get { lock (_output) return _output.ToString(); } }
        /// <summary>
        /// Mountinfo fields are separated by spaces, so the spaces around X match the whole mount
        /// point and not a longer path that starts with it.
        /// </summary>
        public bool IsMounted => File.ReadAllText("/proc/self/mountinfo").Contains($" {X} ");

        public Drive()
        {
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(Work);
        }

        private static string FindProgram()
        {
            // tests/DokanVFS.Tests/bin/<configuration>/net10.0/ -> src/bin/<configuration>/net10.0/
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            // From ".../tests/DokanVFS.Tests/bin/Debug/net10.0", five parents lead to the
            // repository: Debug, bin, DokanVFS.Tests, tests, then the repository.
            var repository = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
            return Path.Combine(repository, "src", "bin", output.Parent.Name, output.Name, "DokanVFS");
        }

        public Process Start(string? stdin = null, Dictionary<string, string>? environment = null, params string[] args)
        {
            var info = new ProcessStartInfo(ProgramPath)
            {
                WorkingDirectory = Work,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            // The program reads these variables, so "-m X" mounts at MountRoot/X and its temporary
            // files land in Temp.
            info.Environment["DOKAN_MOUNT_ROOT"] = MountRoot;
            info.Environment["TMPDIR"] = Temp;
            // Applied after the defaults, so a test can override them.
            foreach (var (name, value) in environment ?? new()) info.Environment[name] = value;
            _process = Process.Start(info)!;
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (stdin != null) _process.StandardInput.Write(stdin);
            // Closing stdin lets a program that reads all of its input see the end, even when
            // nothing was sent.
            _process.StandardInput.Close();
            return _process;
        }

        /// <summary>Starts the program with a ready file and waits until the file names the drive.</summary>
        public void StartReady(string? stdin, params string[] args)
        {
            var ready = Path.Combine(Work, "ready.txt");
            // The ready file goes last in the argument list, after the test's own arguments.
            Start(stdin, null, [.. args, "--ready-file", ready]);
            Until(() => File.Exists(ready), "ready");
            // The ready file must hold exactly the mount point.
            Assert.Equal(X, File.ReadAllText(ready));
        }

        public void Until(Func<bool> condition, string what, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // A process that has already exited fails at once, and its output is put into the
                // exception message.
                if (DateTime.UtcNow > deadline || _process is { HasExited: true })
                    throw new TimeoutException($"not {what}:\n{Output}");
                Thread.Sleep(100);
            }
        }

        /// <summary>Ends the program as Ctrl+C does and returns its exit code.</summary>
        public int Interrupt()
        {
            // Signal 2 is SIGINT, the signal Ctrl+C sends.
            kill(_process!.Id, 2);
            Assert.True(_process.WaitForExit(30000), Output);
            // The call without a timeout also waits until the redirected output events have
            // finished, so Output is complete.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>Runs a program that is not the launcher; returns its exit code and output.</summary>
        public static (int Code, string Output) Run(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using var process = Process.Start(info)!;
            // Standard output and then standard error are joined into one string.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>Runs a shell script in a process named VTube Studio, which is not the launcher.</summary>
        public (int Code, string Output) RunAsVts(string script, params string[] args)
        {
            var vts = Path.Combine(Root, "VTube Studio");
            // A copy of the shell with that file name makes the process name match the name that
            // access control allows.
            if (!File.Exists(vts)) File.Copy("/bin/sh", vts);
            // With "sh -c", the word after the script becomes $0, so the first entry of args is
            // $1.
            return Run(vts, ["-c", script, "sh", .. args]);
        }

        public void Dispose()
        {
            // Kills a run that a failed test left running.
            if (_process is { HasExited: false }) _process.Kill();
            // "-l" detaches the mount even while it is busy, so the folder can be deleted.
            Run("umount", "-l", X);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }
}
