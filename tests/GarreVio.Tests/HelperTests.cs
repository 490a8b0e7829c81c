using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The helper takes a machine-wide mutex, so no two tests may start it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALDAZA.Updater.Tests;

/// <summary>
/// Starts the built GarreVio on Linux as the application does and reads its exit code. These jobs
/// end before the signature check, which needs Windows (see WineTests).
/// </summary>
public class HelperTests
{
    private static readonly string HelperDll = Path.Combine(AppContext.BaseDirectory, "GarreVio.dll");

    private static int RunHelper(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { HelperDll } };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var helper = Process.Start(info)!;
        helper.WaitForExit();
        return helper.ExitCode;
    }

    [Fact]
    public void PlainLaunchReturnsZeroAndWritesNothing()
    {
        var dir = Directory.CreateTempSubdirectory("garrevio").FullName;
        var tag = Path.Combine(dir, "tag.txt");

        var code = RunHelper("--cleanup-dir", dir, "--tag-file", tag, "--tag-value", Convert.ToBase64String("1.0"u8));

        Assert.Equal(0, code);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        Directory.Delete(dir);
    }

    [Fact]
    public void WaitsForTheApplicationThenReportsMissingInstaller()
    {
        using var app = Process.Start("sleep", "2");

        var code = RunHelper("--valdaza-update-helper", "--pid", app.Id.ToString(),
            "--installer", "/nonexistent/Setup.exe");

        Assert.Equal(2, code);
        Assert.True(app.HasExited);
    }

    [Fact]
    public void HeldMutexReturnsBusy()
    {
        using var held = new Mutex(true, @"Global\VALDAZA_PODC_UPDATE_INSTALLER_LAUNCH_MUTEX");

        Assert.Equal(4, RunHelper("--valdaza-update-helper", "--installer", "/nonexistent/Setup.exe"));
    }
}
