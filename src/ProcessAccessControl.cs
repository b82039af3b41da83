using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DokanVFS
{
    /// <summary>
    /// Decides which processes may read and write files on the drive: VTube Studio and the
    /// launcher, that is the parent process that started DokanVFS and fed it its data.
    /// </summary>
    public static class ProcessAccessControl
    {
        private const string VtsProcessName = "VTube Studio";

        // The launcher is found once: it is the parent at start-up, whatever happens later.
        private static readonly Lazy<int> LauncherProcessId = new(FindParentProcessId);

        public static bool IsReadAllowed(int processId) => IsAllowedProcess(processId);

        public static bool IsWriteAllowed(int processId) => IsAllowedProcess(processId);

        private static bool IsAllowedProcess(int processId)
        {
            try
            {
                // Looked up first, so that an id with no running process is refused even when it
                // once belonged to the launcher.
                using var process = Process.GetProcessById(processId);
                return processId == LauncherProcessId.Value
                    || string.Equals(process.ProcessName, VtsProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                return false;
            }
        }

        private static int FindParentProcessId()
        {
            if (OperatingSystem.IsWindows())
            {
                var basicInformation = new ProcessBasicInformation();
                using var current = Process.GetCurrentProcess();
                var status = NtQueryInformationProcess(current.Handle, 0, ref basicInformation,
                    Marshal.SizeOf<ProcessBasicInformation>(), out _);
                return status == 0 ? basicInformation.InheritedFromUniqueProcessId.ToInt32() : -1;
            }

            // The name in parentheses may itself hold spaces, so the fields are counted from its
            // closing parenthesis: state, then the parent id.
            var stat = File.ReadAllText("/proc/self/stat");
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            return int.Parse(fields[1]);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);
    }
}
