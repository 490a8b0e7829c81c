/*
 * Runs the update installer on behalf of another process, but only when started with the helper
 * flag; otherwise it returns 0 at once. Arguments arrive as "--key value" pairs, several of them
 * Base64-encoded UTF-8. A named global mutex allows one helper at a time. The helper waits for the
 * caller to exit, locks the installer file, checks the signatures of both its own executable and
 * the installer, and starts the installer through the shell before writing the marker and tag
 * files. Exit codes: 0 for success or no flag, 1 for any exception including a failed signature
 * check, 2 for a missing installer, 3 when no process is returned, and 4 when the mutex is busy or
 * the installer is already running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace VALDAZA.Updater;

internal static class Program
{
    private const string HelperArg = "--valdaza-update-helper";
    /// <summary>
    /// The "Global\" prefix makes the mutex visible across all sessions, not just the current one.
    /// </summary>
    private const string UpdateMutexName = @"Global\VALDAZA_PODC_UPDATE_INSTALLER_LAUNCH_MUTEX";

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (!args.Any(a => string.Equals(a, HelperArg, StringComparison.OrdinalIgnoreCase)))
                return 0;

            var options = ParseArgs(args);

            // A missing or non-numeric pid becomes 0, which skips the wait below.
            int pid = TryParseInt(Get(options, "pid"));
            string installerPath = Get(options, "installer") ?? "";
            // Base64 lets arguments with spaces or quotes travel as one token; invalid Base64
            // becomes an empty string.
            string installerArgs = FromBase64(Get(options, "installer-args"));
            string logPath = Get(options, "log");
            string restartExe = Get(options, "restart-exe");
            string restartArgs = FromBase64(Get(options, "restart-args"));
            string cleanupDir = Get(options, "cleanup-dir");
            string tagFile = Get(options, "tag-file");
            string tagValue = FromBase64(Get(options, "tag-value"));

            using var lockMutex = new Mutex(false, UpdateMutexName);
            // Gives up after two seconds with code 4 if another helper holds the lock.
            if (!lockMutex.WaitOne(TimeSpan.FromSeconds(2)))
                return 4;

            // The mutex is released on every way out, so a helper waiting for it gets it rather
            // than an abandoned mutex.
            try
            {
                // Even after the three-minute timeout, the update goes on.
                if (pid > 0)
                    WaitForProcessExit(pid, TimeSpan.FromMinutes(3));

                if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                    return 2;

                // The installer stays open, shared for reading only, from before its check until the
                // helper exits, so the file that is started is the one that was checked.
                using var installerFile = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                // Either call throws on failure. The finally block releases the mutex and the
                // outer catch returns 1.
                GarreVioSignatureValidator.ValidateSignedExecutable(GetCurrentExecutablePath(), "GarreVio");
                GarreVioSignatureValidator.ValidateSignedExecutable(installerPath, "Instalador VALDAZA");

                // For example, a log path of C:\a b\x.log appends  /LOG="C:\a b\x.log" to the
                // decoded arguments.
                var effectiveArgs = string.IsNullOrWhiteSpace(logPath)
                    ? installerArgs
                    : installerArgs + " /LOG=" + QuoteForInnoArgument(logPath);

                if (IsInstallerAlreadyRunning(installerPath))
                    return 4;

                // Pequena pausa para garantir que o app antigo já saiu e a memória foi liberada.
                Thread.Sleep(1500);

                // Shell execute starts the installer as a separate process and lets the shell
                // handle any elevation the installer asks for.
                var info = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = effectiveArgs,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    WorkingDirectory = Path.GetDirectoryName(installerPath) ?? AppContext.BaseDirectory
                };

                // Process.Start can return null with shell execute when no new process handle is
                // produced; that case yields code 3.
                var installerProcess = Process.Start(info);
                if (installerProcess is null)
                    return 3;

                // The marker and tag are written only after the installer has started, and neither
                // write can change the exit code.
                TryCleanupDownloadFolder(cleanupDir, installerPath);
                TryWriteTag(tagFile, tagValue);

                // Não depende de /RESTARTAPPLICATIONS para reabrir.
                // Não abre VALDAZA.PODC2.exe daqui.
                return 0;
            }
            finally
            {
                lockMutex.ReleaseMutex();
            }
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// MainModule can throw when access is denied, so the runtime's ProcessPath is the fallback,
    /// and an empty string is the last resort.
    /// </summary>
    private static string GetCurrentExecutablePath()
    {
        try
        {
            return Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath ?? string.Empty;
        }
        catch
        {
            return Environment.ProcessPath ?? string.Empty;
        }
    }

    /// <summary>
    /// Finds processes by file name without extension, then confirms the full path without regard
    /// to case. Processes it cannot inspect count as not running.
    /// </summary>
    private static bool IsInstallerAlreadyRunning(string installerPath)
    {
        try
        {
            var fullPath = Path.GetFullPath(installerPath);
            var processName = Path.GetFileNameWithoutExtension(fullPath);
            if (string.IsNullOrWhiteSpace(processName))
                return false;

            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        var currentPath = process.MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(currentPath)
                            && string.Equals(Path.GetFullPath(currentPath), fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // Processo sem permissão de leitura; tenta o próximo processo com o mesmo nome.
                    }
                }
            }
        }
        catch
        {
            // Se não conseguir inspecionar processos, seguimos o fluxo normal da atualização.
        }

        return false;
    }

    /// <summary>
    /// Polls every 500 ms. If GetProcessById throws, which happens once the pid no longer exists,
    /// the process is treated as exited.
    /// </summary>
    private static void WaitForProcessExit(int pid, TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < timeout)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited)
                    return;
            }
            catch
            {
                return;
            }

            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Writes nothing when either the path or the value is blank. It creates the parent folder
    /// first, and all errors are swallowed.
    /// </summary>
    private static void TryWriteTag(string? tagFile, string tagValue)
    {
        if (string.IsNullOrWhiteSpace(tagFile) || string.IsNullOrWhiteSpace(tagValue))
            return;

        try
        {
            var dir = Path.GetDirectoryName(tagFile);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(tagFile, tagValue);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the local time of completion into a marker file inside the folder, but only if the
    /// folder already exists.
    /// </summary>
    private static void TryCleanupDownloadFolder(string? cleanupDir, string installerPath)
    {
        if (string.IsNullOrWhiteSpace(cleanupDir) || !Directory.Exists(cleanupDir))
            return;

        try
        {
            File.WriteAllText(Path.Combine(cleanupDir, "atualizacao_concluida.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Polls every 500 ms until no installer-like process and no copy of restartExe is running,
    /// then pauses 1.5 s. On timeout it returns without that pause.
    /// </summary>
    private static void WaitForInstallerStability(string? restartExe, TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        while (DateTime.UtcNow - start < timeout)
        {
            // These are prefix matches against every process name, so any process whose name
            // starts with "setup", for example, keeps the loop waiting.
            bool installerRunning = IsProcessNameRunning("setup")
                || IsProcessNameRunning("unins")
                || IsProcessNameRunning("is-");
            bool appRunning = !string.IsNullOrWhiteSpace(restartExe) && IsExecutableRunning(restartExe!);

            if (!installerRunning && !appRunning)
            {
                // Deixa o instalador finalizar recursos/escrita antes de reabrir.
                Thread.Sleep(1500);
                return;
            }

            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Matches the same way IsInstallerAlreadyRunning does: by name first, then by full path,
    /// skipping processes it cannot read.
    /// </summary>
    private static bool IsExecutableRunning(string exePath)
    {
        try
        {
            var fullPath = Path.GetFullPath(exePath);
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
            {
                using (p)
                {
                    try
                    {
                        var current = p.MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(current)
                            && string.Equals(Path.GetFullPath(current), fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Returns true on the first process whose name starts with the prefix, ignoring case.
    /// Enumeration errors give false.
    /// </summary>
    private static bool IsProcessNameRunning(string processNamePrefix)
    {
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        if ((p.ProcessName ?? string.Empty).StartsWith(processNamePrefix, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Does nothing when the file is missing, and swallows start errors; a null restartArgs becomes
    /// an empty argument string.
    /// </summary>
    private static void TryRestart(string restartExe, string restartArgs)
    {
        if (string.IsNullOrWhiteSpace(restartExe) || !File.Exists(restartExe))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = restartExe,
                Arguments = restartArgs ?? string.Empty,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(restartExe) ?? AppContext.BaseDirectory
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote; for example, a"b becomes "a""b".
    /// </summary>
    private static string QuoteForInnoArgument(string value)
        => "\"" + value.Replace("\"", "\"\"") + "\"";

    private static string FromBase64(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int TryParseInt(string? value)
        => int.TryParse(value, out var parsed) ? parsed : 0;

    private static string? Get(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// A "--key" takes the next token as its value unless that token also starts with "--". For
    /// example, ["--pid","42","--log","--x"] gives pid=42, log="" and x="". A later duplicate key
    /// overwrites an earlier one, and lookups ignore case.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue;

            var key = arg[2..];
            var next = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[++i]
                : string.Empty;
            values[key] = next;
        }
        return values;
    }
}
