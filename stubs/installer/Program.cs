// Stand-in for the Inno Setup installer (a host program, not rebuilt here). It installs nothing:
// it writes the command line it was started with, quotes as given, to the file named by its /LOG=
// argument and exits with 0.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace VALDAZA.Updater;

internal static class Program
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetCommandLineW();

    private static int Main(string[] args)
    {
        var log = args.FirstOrDefault(a => a.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase));
        if (log is not null)
            File.WriteAllText(log[5..], Marshal.PtrToStringUni(GetCommandLineW()));
        return 0;
    }
}
