using System.Windows.Forms;

namespace ObveLia;

internal static class Program
{
    /// <summary>Starts the window; the online app's address is the first argument.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm(args[0]));
    }
}
