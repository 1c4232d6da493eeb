using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace GarleTec;

/// <summary>
/// The entry point the XAML compiler would generate, written here because App.Main is the
/// window field (DISABLE_XAML_GENERATED_MAIN).
/// </summary>
public static class Program
{
    [STAThread]
    static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
