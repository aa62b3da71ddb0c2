/*
 * Disables WPF stylus and touch input through an AppContext switch before base startup runs.
 */
using System;
using System.Windows;

namespace WpfSpeechDemo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.DisableStylusAndTouchSupport", true);
        base.OnStartup(e);
    }
}
