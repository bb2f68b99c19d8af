/*
 * Runs one query-and-transfer pass at startup, then shuts the application down with exit code 1,
 * so no window stays open.
 */
using System.Windows;

namespace MelnoLor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            ESA esa = new ESA();
            esa.QueryAndTransfer();

            Shutdown(1);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }
    }
}
