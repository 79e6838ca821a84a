/*
 * Makes the app single-instance: the first process owns a named mutex and runs Avalonia, while any
 * later process passes its arguments to the running instance and exits.
 */
using System;
using System.Threading;
using Avalonia;
using ZendeLia.Sender.App.Views;

namespace ZendeLia.Sender.App;

internal static class Program
{
    private static Mutex? singleInstanceMutex;

    [STAThread]
    public static void Main(string[] args)
    {
        singleInstanceMutex = new Mutex(true, SingleInstanceBridge.MutexName, out var createdNew);
        if (!createdNew)
        {
            SingleInstanceBridge.TrySendToExistingInstance(args);
            return;
        }

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // The mutex is released once the desktop lifetime returns, so the next launch can
            // become the primary instance.
            singleInstanceMutex.ReleaseMutex();
            singleInstanceMutex.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
