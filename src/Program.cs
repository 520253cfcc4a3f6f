using Velopack;

namespace RgbLedStripController;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Must run first: it handles the installer's hooks and sets the locator that
        // UpdateManager needs.
        VelopackApp.Build().Run();

        var application = new System.Windows.Application();
        application.Run(new MainWindow());
    }
}
