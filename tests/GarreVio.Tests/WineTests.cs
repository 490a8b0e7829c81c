using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace VALDAZA.Updater.Tests;

/// <summary>
/// A signed Windows build of GarreVio and the installer stand-in, made once by stubs/wine-publish,
/// and a Wine prefix of their own, all in one temp folder.
/// </summary>
public sealed class WineRelease : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("garrevio-wine").FullName;
    public readonly string Thumbprint;

    public WineRelease()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "wine-publish")))
            repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
        Assert.Equal(0, Run("bash", new(), Path.Combine(repo, "stubs", "wine-publish"), Root));
        // Makes the prefix now, so that no test's timing includes it.
        Run("wineboot", new());
        Thumbprint = File.ReadAllText(Path.Combine(Root, "thumbprint.txt")).Trim();
    }

    public string Prefix => Path.Combine(Root, "prefix");

    public string Setup => Path.Combine(Root, "Setup", "Setup.exe");

    public string GarreVio => Path.Combine(Root, "GarreVio", "GarreVio.exe");

    public static string WindowsPath(string path) => "Z:" + path.Replace('/', '\\');

    /// <summary>Starts a command with only the VALDAZA_ settings given here.</summary>
    public Process Start(string command, Dictionary<string, string> settings, params string[] args)
    {
        var info = new ProcessStartInfo(command);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment.Remove("VALDAZA_CODESIGNING_THUMBPRINT");
        info.Environment.Remove("VALDAZA_CODESIGNING_SUBJECT_CONTAINS");
        foreach (var (key, value) in settings)
            info.Environment[key] = value;
        info.Environment["WINEPREFIX"] = Prefix;
        info.Environment["WINEDEBUG"] = "-all";
        return Process.Start(info)!;
    }

    public int Run(string command, Dictionary<string, string> settings, params string[] args)
        => ExitCode(Start(command, settings, args));

    public static int ExitCode(Process process)
    {
        using (process)
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public void Dispose()
    {
        Run("wineserver", new(), "-k");
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// The update job past the signature check, on Windows' own trust check as Wine gives it: the
/// helper starts under wine as the application starts it, and the installer runs on after it exits.
/// </summary>
public class WineTests : IClassFixture<WineRelease>
{
    private readonly WineRelease release;
    private readonly string job;

    public WineTests(WineRelease release)
    {
        this.release = release;
        job = Directory.CreateDirectory(Path.Combine(release.Root, "job " + Guid.NewGuid())).FullName;
    }

    private string Log => Path.Combine(job, "install log.txt");

    private Process StartUpdate(string installer, Dictionary<string, string> settings, params string[] extra)
    {
        var args = new List<string>
        {
            WineRelease.WindowsPath(release.GarreVio), "--valdaza-update-helper",
            "--installer", WineRelease.WindowsPath(installer), "--log", WineRelease.WindowsPath(Log),
        };
        args.AddRange(extra);
        return release.Start("wine", settings, args.ToArray());
    }

    private int Update(string installer, Dictionary<string, string> settings, params string[] extra)
        => WineRelease.ExitCode(StartUpdate(installer, settings, extra));

    private Dictionary<string, string> Signed => new() { ["VALDAZA_CODESIGNING_THUMBPRINT"] = release.Thumbprint };

    /// <summary>Waits for the installer, which runs on after the helper, to write its log, and takes it away.</summary>
    private string TakeLog()
    {
        for (var i = 0; i < 120 && !(File.Exists(Log) && File.ReadAllText(Log).Contains("/LOG=")); i++)
            Thread.Sleep(500);
        var text = File.ReadAllText(Log);
        File.Delete(Log);
        return text;
    }

    private void AssertRefused(int expected, string installer, Dictionary<string, string> settings)
    {
        Assert.Equal(expected, Update(installer, settings));
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void UpdateJobLaunchesInstallerAndWritesMarkerAndTag()
    {
        var cleanup = Directory.CreateDirectory(Path.Combine(job, "download")).FullName;
        var tag = Path.Combine(job, "new folder", "version.txt");

        var code = Update(release.Setup, Signed,
            "--installer-args", Convert.ToBase64String("/VERYSILENT /SUPPRESSMSGBOXES"u8),
            "--cleanup-dir", WineRelease.WindowsPath(cleanup),
            "--tag-file", WineRelease.WindowsPath(tag), "--tag-value", Convert.ToBase64String("2.4.1"u8));

        Assert.Equal(0, code);
        Assert.EndsWith(" /VERYSILENT /SUPPRESSMSGBOXES /LOG=\"" + WineRelease.WindowsPath(Log) + "\"", TakeLog());
        Assert.True(File.Exists(Path.Combine(cleanup, "atualizacao_concluida.txt")));
        Assert.Equal("2.4.1", File.ReadAllText(tag));
    }

    [Fact]
    public void InstallerOverwrittenBeforeItsLaunchStaysTheCheckedOne()
    {
        // A copy of the installer's folder, so that the release's own stays as it is.
        Assert.Equal(0, release.Run("cp", new(), "-r", Path.GetDirectoryName(release.Setup)!, job));
        var setup = Path.Combine(job, "Setup", "Setup.exe");

        // Another program is copied over the installer while the helper, past the signature
        // check, waits 1.5 s before starting it.
        var helper = StartUpdate(setup, Signed);
        Thread.Sleep(1000);
        var copy = release.Run("wine", new(), "cmd", "/c", "copy", "/y",
            WineRelease.WindowsPath(release.GarreVio), WineRelease.WindowsPath(setup));

        Assert.Equal(0, WineRelease.ExitCode(helper));
        Assert.NotEqual(0, copy);
        Assert.Equal(File.ReadAllBytes(release.Setup), File.ReadAllBytes(setup));
        Assert.Contains("/LOG=", TakeLog());
    }

    [Fact]
    public void SignatureRulesAndBusyInstaller()
    {
        var unsigned = Path.Combine(job, "Unsigned.exe");
        Assert.Equal(0, release.Run("osslsigncode", new(), "remove-signature", "-in", release.Setup, "-out", unsigned));
        AssertRefused(1, unsigned, Signed);

        // With nothing configured the built-in official thumbprints apply, and the throwaway
        // certificate is none of them.
        AssertRefused(1, release.Setup, new());

        var config = Directory.CreateDirectory(Path.Combine(release.Prefix, "drive_c", "VALDAZASistemasIntegrados", "Config")).FullName;
        var thumbprintFile = Path.Combine(config, "valdaza_codesigning_thumbprint.txt");
        File.WriteAllText(thumbprintFile, release.Thumbprint);
        Assert.Equal(0, Update(release.Setup, new()));
        File.Delete(thumbprintFile);
        TakeLog();

        // A thumbprint setting that holds none falls to the subject rule.
        var noThumbprint = new Dictionary<string, string> { ["VALDAZA_CODESIGNING_THUMBPRINT"] = " ; " };
        Assert.Equal(0, Update(release.Setup, noThumbprint));
        TakeLog();
        noThumbprint["VALDAZA_CODESIGNING_SUBJECT_CONTAINS"] = "ACME";
        AssertRefused(1, release.Setup, noThumbprint);

        // GarreVio.exe is signed and running: as the installer it counts as one already running.
        AssertRefused(4, release.GarreVio, Signed);
    }
}
