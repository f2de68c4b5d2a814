using System.Windows;
using System.Windows.Threading;
using Diskat.Core;

namespace Diskat;

/// <summary>
/// Opens MainWindow, which reads the command line and shuts the program down when asked to quit.
/// </summary>
public partial class App : Application
{
    // An error that no handler caught is shown, and the program goes on.
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(Loc.F("MsgError", e.Exception.Message), "Diskat", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
