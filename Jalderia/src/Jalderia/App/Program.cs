using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;
using WinRT;

namespace Jalderia.App;

public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Handle Velopack install/update hooks (--veloapp-*) before anything else;
        // these run and exit without starting the app.
        VelopackApp.Build().Run();

        // COM wrappers must be set up before any WinRT object is created by Application.Start.
        ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            // Installs the UI dispatcher as the synchronization context so awaits in app code
            // resume on the UI thread.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}
