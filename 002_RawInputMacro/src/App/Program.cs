/*
 * Sets up display defaults, then parses the launch options and waits for the process whose id they
 * carry to exit. If the saved settings call for it, it starts an elevated copy of itself. It then
 * sizes the interface font to the primary screen's working area and runs the main window with the
 * final options.
 */
using System;
using RawInputMacro.Core;
using RawInputMacro.UI;
using System.Drawing;
using System.Windows.Forms;

namespace App;

static class DisplaySetup
{
  public static void ApplyDisplayDefaults()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }
}

static class Program
{
  [STAThread]
  static void Main(string[] args)
  {
    DisplaySetup.ApplyDisplayDefaults();

    var options = LaunchOptions.Parse(args);
    ProcessElevation.WaitForProcessExit(options.GetWaitProcessId());

    var settings = RawInputMacro.Core.UserSettings.Load();
    if (ProcessElevation.AllowsLaunch(settings.IpControlEnabled, ProcessElevation.IsElevated(), options.IsResume()))
    {
      var elevatedOptions = options.Clone();
      // Puts this process's id in the clone, so the new instance's wait at startup blocks until
      // this one exits.
      elevatedOptions.SetWaitProcessId(Environment.ProcessId);
      // A null result ends this instance before any window opens.
      if (ProcessElevation.RestartElevated(elevatedOptions) == null) { return; }
      var restartOptions = options.Clone();
      restartOptions.SetRestart(true);
      options = restartOptions;
    }

    using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
    {
      // Falls back to a 1920×1040 area when no primary screen is reported.
      var area = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea
        ?? new Rectangle(0, 0, 1920, 1040);
      // The largest size computed from the screen area and horizontal DPI is passed to ApplyFont
      // together with the saved font size.
      var largest = FontSettings.FitFontSize(settings.FontFamily, area, graphics.DpiX);
      FontSettings.ApplyFont(settings.FontFamily, settings.FontSize, largest);
    }

    Application.Run(new MainForm(options));
  }
}
