using System;
using System.Diagnostics;
using System.IO;

/// <summary>Native file-open dialog: zenity or kdialog on Linux; null where there is none.</summary>
public static class KFileDlg
{
    public static string OpenImage(string title) => !OperatingSystem.IsLinux() ? null
        : Run("zenity", "--file-selection", "--title=" + title, "--file-filter=*.png *.jpg *.jpeg")
          ?? Run("kdialog", "--title", title, "--getopenfilename", ".", "*.png *.jpg *.jpeg");

    // The chosen path, or null when the tool is missing or the dialog was cancelled.
    static string Run(string exe, params string[] args)
    {
        var si = new ProcessStartInfo(exe) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) si.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(si);
            string path = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return p.ExitCode == 0 && File.Exists(path) ? path : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }
}
