/*
 * The program's start: opens the valve radio, or the stereo with --stereo.
 */
using System.Windows;

namespace ValveRadioSdr;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--stereo")) new StereoWindow().Show();
        else new MainWindow().Show();
    }
}
