/*
 * The program's start: opens the valve radio.
 */
using System.Windows;

namespace ValveRadioSdr;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
