/*
 * Mounts a Dokan virtual drive. Command-line arguments become a VFSConfig, Serilog is configured
 * from it, and one of three IDokanOperations implementations is built and mounted until the file
 * system closes. Memory mode takes precedence over a non-empty cache path, which takes precedence
 * over the encrypted storage path. Each implementation gets a callback that writes the drive it
 * actually mounted to an optional ready file. Ctrl+C removes the mount point rather than killing
 * the process, so the awaited close completes and the log is flushed.
 */
using DokanNet;
using DokanNet.Logging;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DokanVFS;

class Program
{
    /// <summary>
    /// Exits with code 1 when a required directory is missing or an exception escapes setup or
    /// mounting, and returns normally once the drive is unmounted.
    /// </summary>
    static async Task Main(string[] args)
    {
        // 解析参数
        var config = ParseArgs(args);

        // 配置Serilog日志
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Is(config.Debug ? LogEventLevel.Debug : LogEventLevel.Information)
            .WriteTo.File("dokan_vfs.log", rollingInterval: RollingInterval.Day, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 2 * 1024 * 1024, shared: true, rollOnFileSizeLimit: true, retainedFileCountLimit: 3);
        // The file sink always logs at the chosen minimum level, and shared: true lets several
        // processes append to dokan_vfs.log. Files roll daily or at 2 MiB, and three are kept. The
        // console sink is added only with --debug.
        if (config.Debug)
        {
            loggerConfig = loggerConfig.WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Debug, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        }
        Log.Logger = loggerConfig.CreateLogger();

        try
        {
            // The log text is Chinese, so the console needs UTF-8 to display it.
            Console.OutputEncoding = Encoding.UTF8;

            Log.Information("========================================");
            Log.Information("Dokan VFS 虚拟文件系统");
            Log.Information("========================================");
            Log.Information("挂载盘符: {MountPoint}", config.MountPoint);
            // This line looks only at CachePath, so memory mode still prints a mode here and then
            // logs its own mode line below.
            Log.Information("模式: {Mode}", String.IsNullOrEmpty(config.CachePath) ? "动态解密" : "静态缓存");
            Log.Information("调试模式: {Debug}", config.Debug);
            Log.Information("----------------------------------------");

            // 创建 VFS
            IDokanOperations vfs;
            // The branch order sets the precedence. With --memory together with -c, the cache path
            // is ignored.
            if (config.MemoryMode)
            {
                Log.Information("模式: 内存VFS");
                // The callback receives the mount point as the VFS reports it. The session id is
                // passed to MemoryVFS alone.
                var memoryVfs = new MemoryVFS(config.Debug, mountPoint =>
                {
                    WriteMountReadyFile(config.ReadyFile, mountPoint);
                }, config.MountSessionId);
                if (!String.IsNullOrEmpty(config.DataFile))
                {
                    Log.Information("数据文件: {DataFile}", config.DataFile);
                    memoryVfs.LoadFilesFromFile(config.DataFile);
                }
                else
                {
                    // With no --data-file, the file contents are read from standard input before
                    // mounting begins.
                    memoryVfs.LoadFilesFromStdin();
                }
                vfs = memoryVfs;
            }
            else if (!String.IsNullOrEmpty(config.CachePath))
            {
                // 缓存模式
                if (!Directory.Exists(config.CachePath))
                {
                    Log.Error("缓存目录不存在: {Path}", config.CachePath);
                    Environment.Exit(1);
                }
                Log.Information("缓存目录: {CachePath}", config.CachePath);
                vfs = new CachedModelVFS(config.CachePath, config.Debug, mountPoint => WriteMountReadyFile(config.ReadyFile, mountPoint));
            }
            else
            {
                // 动态模式
                if (!Directory.Exists(config.StoragePath))
                {
                    Log.Error("加密存储目录不存在: {Path}", config.StoragePath);
                    Log.Information("请先运行 test_01_encrypt_model.py 生成加密文件");
                    Environment.Exit(1);
                }
                Log.Information("加密存储: {StoragePath}", config.StoragePath);
                vfs = new EncryptedModelVFS(config.StoragePath, config.Debug, mountPoint => WriteMountReadyFile(config.ReadyFile, mountPoint));
            }

            Log.Information("正在挂载虚拟磁盘 {MountPoint}:...", config.MountPoint);
            Log.Information("按 Ctrl+C 卸载并退出");

            // This one logger goes both to the Dokan object and to the instance builder. The using
            // declarations dispose the instance, then Dokan, then the logger.
            using var logger = new ConsoleLogger("[Dokan] ");

            using var dokan = new Dokan(logger);
            // ParseArgs has already trimmed the letter, so "x:\" on the command line becomes "X"
            // there and "X:\" here.
            var mountPoint = config.MountPoint + ":\\";

            using var dokanInstance = new DokanInstanceBuilder(dokan)
                .ConfigureLogger(() => logger)
                .ConfigureOptions(options =>
                {
                    options.MountPoint = mountPoint;
                    // FixedDrive is assigned rather than OR-ed, so any default option flags are
                    // replaced. Debug mode then adds Dokan's own debug output to stderr.
                    options.Options = DokanOptions.FixedDrive;
                    // 添加调试选项
                    if (config.Debug)
                    {
                        options.Options |= DokanOptions.DebugMode | DokanOptions.StderrOutput;
                    }
                })
                .Build(vfs);

            // 设置Ctrl+C处理
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive, so removing the mount point ends
                // the wait below instead of terminating abruptly.
                e.Cancel = true;
                Log.Information("正在卸载虚拟磁盘...");
                dokan.RemoveMountPoint(mountPoint);
            };

            // 运行直到卸载
            await dokanInstance.WaitForFileSystemClosedAsync(uint.MaxValue);
            // The wait above uses uint.MaxValue as its timeout, so in practice it returns when the
            // mount point is removed or the file system is otherwise closed.
            Log.Information("虚拟磁盘已卸载");
        }
        catch (DokanException ex)
        {
            // Dokan failures get a list of likely causes before exiting with code 1.
            Log.Error(ex, "Dokan错误: {Message}", ex.Message);
            Log.Information("");
            Log.Information("常见问题：");
            Log.Information("1. 未安装Dokany驱动 - 请从 https://github.com/dokan-dev/dokany/releases 下载安装");
            Log.Information("2. 盘符已被占用 - 请更换其他盘符");
            Log.Information("3. 权限不足 - 尝试以管理员身份运行");
            Environment.Exit(1);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "错误: {Message}", ex.Message);
            Environment.Exit(1);
        }
        finally
        {
            // Flushes buffered file-sink events when Main finishes through this block.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Unknown arguments are skipped silently, and a later occurrence of an option overwrites an
    /// earlier one.
    /// </summary>
    static VFSConfig ParseArgs(string[] args)
    {
        // The default storage path is four levels above the executable folder. For example,
        // "C:\app\bin\Debug\net8.0\" first loses its trailing separator and then resolves to
        // "C:\encrypted_storage".
        var config = new VFSConfig
        {
            MountPoint = "X",
            StoragePath = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory)!,
                                       "..", "..", "..", "..", "encrypted_storage"),
            CachePath = "",
            Debug = false
        };

        for (int i = 0; i < args.Length; i++)
        {
            // Lower-casing makes option names case-insensitive. Values keep their case, except the
            // mount letter.
            switch (args[i].ToLower())
            {
                case "--mount":
                case "-m":
                    // Options that take a value consume the next argument. If the option is the
                    // last argument, it is ignored and the value stays at its default.
                    if (i + 1 < args.Length)
                        config.MountPoint = args[++i].ToUpper().TrimEnd(':', '\\');
                    break;

                case "--storage":
                case "-s":
                    if (i + 1 < args.Length)
                        config.StoragePath = args[++i];
                    break;

                case "--cache":
                case "-c":
                    if (i + 1 < args.Length)
                        config.CachePath = args[++i];
                    break;

                case "--memory":
                case "-mem":
                    config.MemoryMode = true;
                    break;

                case "--data-file":
                case "-f":
                    if (i + 1 < args.Length)
                        config.DataFile = args[++i];
                    break;

                case "--ready-file":
                    if (i + 1 < args.Length)
                        config.ReadyFile = args[++i];
                    break;

                case "--mount-session-id":
                    if (i + 1 < args.Length)
                        config.MountSessionId = args[++i];
                    break;

                case "--debug":
                case "-d":
                    config.Debug = true;
                    break;

                case "--help":
                case "-h":
                    // Help exits with code 0 at once, so arguments after it are never parsed.
                    PrintHelp();
                    Environment.Exit(0);
                    break;
            }
        }

        // Relative paths resolve against the current working directory. An empty cache path is
        // left empty so it still selects dynamic mode.
        config.StoragePath = Path.GetFullPath(config.StoragePath);
        if (!String.IsNullOrEmpty(config.CachePath))
            config.CachePath = Path.GetFullPath(config.CachePath);

        return config;
    }

    static void PrintHelp()
    {
        Console.WriteLine(@"
Dokan VFS - 虚拟文件系统

用法: DokanVFS [选项]

模式:
  缓存模式（推荐）: -m X -c ""缓存目录""    直接映射预解密文件，性能好
  动态模式:        -m X -s ""加密存储""    实时解密，首次访问慢

选项:
  -m, --mount <盘符>      挂载盘符 (默认: X)
  -c, --cache <路径>      缓存目录路径（缓存模式）
  -s, --storage <路径>    加密存储目录路径（动态模式）
  --ready-file <路径>     写入实际挂载盘符，供启动器校验
  --mount-session-id <ID> 当前挂载会话 UUID（安全热替换校验）
  -d, --debug             启用调试输出
  -h, --help              显示帮助信息

示例:
  DokanVFS -m X -c ""E:\decrypted_cache""              # 缓存模式
  DokanVFS -m X -s ""E:\encrypted_storage"" --debug   # 动态模式
");
    }

    /// <summary>
    /// Records the mounted drive for a launcher. Write or move errors propagate to the VFS that
    /// invokes the callback.
    /// </summary>
    static void WriteMountReadyFile(string readyFile, string mountPoint)
    {
        // A blank or missing ready-file option makes reporting a no-op.
        if (String.IsNullOrWhiteSpace(readyFile)) return;

        var fullPath = Path.GetFullPath(readyFile);
        var dir = Path.GetDirectoryName(fullPath);
        // Creates missing parent folders so the temporary write cannot fail on a nonexistent
        // directory.
        if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var tempPath = fullPath + ".tmp";
        // Written without a BOM, so a reader gets exactly the mount point string.
        File.WriteAllText(tempPath, mountPoint, new UTF8Encoding(false));
        // Writing a temporary file and then renaming it over the target with overwrite means a
        // reader sees either the old file or the complete new one.
        File.Move(tempPath, fullPath, true);
        Log.Information("已报告实际挂载点: {MountPoint}", mountPoint);
    }
}

/// <summary>
/// Holds parsed options. StoragePath's empty default is always replaced in ParseArgs, and empty
/// strings elsewhere mean the option was not given.
/// </summary>
class VFSConfig
{
    public string MountPoint { get; set; } = "X";
    public string StoragePath { get; set; } = "";
    public string CachePath { get; set; } = "";
    public bool MemoryMode { get; set; }
    public string DataFile { get; set; } = "";
    public string ReadyFile { get; set; } = "";
    public string MountSessionId { get; set; } = "";
    public bool Debug { get; set; }
}
