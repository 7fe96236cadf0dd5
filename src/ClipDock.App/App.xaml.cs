/*
 * Makes the app single-instance per Windows user, using a named mutex and an auto-reset event
 * whose names both carry the user's SID. A later launch signals the event and exits. The first
 * launch creates the main window with that event, and turns unhandled UI-thread exceptions into
 * error boxes.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ClipDock.App;

public partial class App : Application
{
    Mutex? instance;
    EventWaitHandle? activation;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ClipDock-activate-" + user);
        // `first` is true only when this call created the mutex. A later process instead sets the
        // activation event and shuts down. The `return` keeps it from building a window.
        instance = new Mutex(true, @"Local\ClipDock-" + user, out bool first);
        if (!first)
        {
            activation.Set();
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "ClipDock", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow(activation);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        activation?.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }
}
