/*
 * With --play, starts bbport-run.exe from the package directory in the background and exits
 * without any launcher window; otherwise WPF startup proceeds normally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace BbportLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains("--play"))
        {
            var run = Path.Combine(Store.PackageDir, "bbport-run.exe");
            if (File.Exists(run))
            {
                Process.Start(new ProcessStartInfo(run, "--play")
                {
                    WorkingDirectory = Store.PackageDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
            // Shutdown happens even when the runner file is missing, so --play never opens the
            // launcher UI.
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }
}
