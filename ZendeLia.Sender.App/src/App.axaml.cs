/*
 * Builds the app's services and one main window, then routes files to the view model from four
 * sources: start-up arguments, a second instance, platform activation and macOS open-document
 * events. Closing the window only hides it. The process ends only through ExitAsync, which the
 * application menu and the tray menu call; it shuts down the view model and the single-instance
 * bridge before calling Shutdown. Paths from activation, open-document events and a second
 * instance wait on _initializationReady, which the first Opened handler completes after
 * InitializeAsync, so no path reaches the view model before it is ready. MacMiniaturizeButton
 * calls the Objective-C runtime to keep the Dock icon and the standard window buttons visible, and
 * can turn the minimize button into a hide button.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using ZendeLia.Sender.App.ViewModels;
using ZendeLia.Sender.App.Views;
using ZendeLia.Sender.Core.Models;
using ZendeLia.Sender.Core.Services;

namespace ZendeLia.Sender.App;

public partial class App : Application
{
    /// <summary>
    /// Completed by the first Opened handler once InitializeAsync has finished, and awaited by the
    /// other file handlers. RunContinuationsAsynchronously stops those awaiters from running inline
    /// inside TrySetResult, which would be inside the Opened handler.
    /// </summary>
    private readonly TaskCompletionSource _initializationReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private MainWindow? _mainWindow;
    private TrayIcon? _trayIcon;
    private MainWindowViewModel? _viewModel;
    private SingleInstanceBridge? _singleInstanceBridge;
    /// <summary>
    /// Set by ShowMainWindow and cleared by HideMainWindow. Incoming files hide the window only
    /// while this is false, so a window the user opened is not taken away.
    /// </summary>
    private bool _manualOpenRequested;
    /// <summary>
    /// Guards the start-up work in the Opened handler.
    /// </summary>
    private bool _startupHandled;
    /// <summary>
    /// Stays false until ExitAsync starts, and the Closing handler cancels every close while it is
    /// false.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Makes a second ExitAsync call, such as a repeated menu click, return at once.
    /// </summary>
    private bool _isExiting;
    internal static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        _desktop = desktop;
        // With explicit shutdown the process keeps running while the window is hidden and the tray
        // icon is the only UI.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The services are wired by hand, and the HttpClient is created once and handed to the
        // authentication service.
        var paths = new AppPaths();
        var apiOptions = LoadApiOptions(paths);
        var httpClient = new HttpClient();
        var store = new JsonSettingsStore(paths);
        var tokenStore = new ProtectedTokenStore(paths);
        var credentialStore = new ProtectedCredentialStore(paths);
        var authService = new AuthenticationService(httpClient, apiOptions, tokenStore, credentialStore);
        var senderService = new DesktopSenderService(apiOptions);
        var preparationService = new FilePreparationService(paths);

        _viewModel = new MainWindowViewModel(store, authService, senderService, preparationService);
        // The view model hides the window through the same method as the tray, so the macOS and
        // other-platform branches in HideMainWindow also apply here.
        _viewModel.RequestHide += HideMainWindow;

        _mainWindow = new MainWindow
        {
            DataContext = _viewModel
        };
        desktop.MainWindow = _mainWindow;
        // With OnExplicitShutdown a closed window would be gone for good, so closing only hides it
        // until ExitAsync allows the close.
        _mainWindow.Closing += (_, e) =>
        {
            if (!CanCloseMainWindow)
            {
                e.Cancel = true;
                HideMainWindow();
            }
        };
        // On macOS this sets the regular activation policy before the window is first shown. It
        // does nothing on other platforms.
        MacMiniaturizeButton.EnsureDockIconVisible();

        CreateApplicationMenu();
        CreateTrayIcon();
        // Requests from a second instance can arrive before initialization ends;
        // HandleSecondInstanceRequestAsync waits on _initializationReady itself when the request
        // carries paths.
        _singleInstanceBridge = new SingleInstanceBridge();
        _singleInstanceBridge.Start(HandleSecondInstanceRequestAsync);
        RegisterActivationHandlers();
        // The handler only starts the async method and does not await it; that method queues the
        // paths behind initialization.
        MacOpenDocumentEvents.Register(paths =>
        {
            _ = HandleActivatedFilePathsAsync(paths);
        });

        // A null argument array is treated as empty.
        var startupArguments = desktop.Args ?? [];
        _mainWindow.Opened += async (_, _) =>
        {
            // Opened is raised on every show, and the start-up work runs on the first one only.
            if (_startupHandled)
            {
                return;
            }

            _startupHandled = true;
            // When the app is launched with files, the window is hidden at once unless the user
            // has already opened it. Settings are not loaded yet, so it stays hidden until they
            // decide.
            if (startupArguments.Length > 0 && !_manualOpenRequested)
            {
                HideMainWindow();
            }

            // Start-up arguments are not passed to InitializeAsync. They are added below, once the
            // sign-in state and the settings are known.
            await _viewModel.InitializeAsync([]);
            _initializationReady.TrySetResult();

            if (startupArguments.Length == 0)
            {
                return;
            }

            // For a start-up send, the window is shown only when the user is signed in and
            // ShowWindowForExternalSend is set. Otherwise it stays hidden unless the user opened
            // it meanwhile.
            if (_viewModel.IsAuthenticated && _viewModel.ShowWindowForExternalSend)
            {
                ShowMainWindow();
            }
            else if (!_manualOpenRequested)
            {
                HideMainWindow();
            }

            // The paths go to the view model together with the current sign-in state.
            await _viewModel.AddPathsAsync(startupArguments, _viewModel.IsAuthenticated);
        };

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// True only after ExitAsync has begun, so any Closing event raised by Shutdown goes through.
    /// </summary>
    internal bool CanCloseMainWindow => _allowExit;

    /// <summary>
    /// An optional api.json beside settings.json points the app at other hosts; without it the
    /// defaults stand.
    /// </summary>
    private static ApiOptions LoadApiOptions(AppPaths paths)
    {
        // The Web defaults match property names without regard to case. A file holding the JSON
        // literal null falls back to new ApiOptions(), and malformed JSON makes Deserialize throw
        // during start-up.
        var file = Path.Combine(paths.AppDirectory, "api.json");
        return File.Exists(file)
            ? JsonSerializer.Deserialize<ApiOptions>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new ApiOptions()
            : new ApiOptions();
    }

    /// <summary>
    /// Returns without effect before the window exists. Otherwise it marks the window as opened by
    /// the user, puts it back in the taskbar and brings it to the front.
    /// </summary>
    internal void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _manualOpenRequested = true;
        _mainWindow.ShowInTaskbar = true;
        _mainWindow.Show();

        // Show does not un-minimize a window on its own, so the state is reset here.
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        // Re-enables the macOS close, minimize and zoom buttons each time the window is shown;
        // both calls do nothing on other platforms.
        MacMiniaturizeButton.EnsureDockIconVisible();
        MacMiniaturizeButton.RestoreWindowControls(_mainWindow);
        _mainWindow.Activate();
    }

    /// <summary>
    /// Clears the user-opened flag so later file arrivals may keep the window hidden.
    /// </summary>
    internal void HideMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _manualOpenRequested = false;

        // On macOS the window keeps ShowInTaskbar and is taken out of the minimized state before
        // hiding, so a later Show brings back a normal window. Elsewhere it leaves the taskbar and
        // only the tray icon remains.
        if (IsMacOS)
        {
            _mainWindow.ShowInTaskbar = true;
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }

            MacMiniaturizeButton.EnsureDockIconVisible();
            _mainWindow.Hide();
        }
        else
        {
            _mainWindow.ShowInTaskbar = false;
            _mainWindow.Hide();
        }
    }

    /// <summary>
    /// Steps run in this order: close permission, tray icon, view model shutdown, bridge disposal,
    /// and finally Shutdown, so the view model and bridge are finished before the lifetime ends.
    /// </summary>
    internal async Task ExitAsync()
    {
        if (_isExiting)
        {
            return;
        }

        _isExiting = true;
        _allowExit = true;

        if (_trayIcon is not null)
        {
            _trayIcon.IsVisible = false;
        }

        if (_viewModel is not null)
        {
            await _viewModel.ShutdownAsync();
        }

        if (_singleInstanceBridge is not null)
        {
            await _singleInstanceBridge.DisposeAsync();
        }

        _desktop?.Shutdown();
    }

    private void RegisterActivationHandlers()
    {
        // Platforms without IActivatableLifetime get no Reopen or file-activation handling.
        if (this.TryGetFeature<IActivatableLifetime>() is not { } activatableLifetime)
        {
            return;
        }

        activatableLifetime.Activated += (_, args) =>
        {
            // Reopen, for example from the macOS Dock, only shows the window.
            if (args.Kind == ActivationKind.Reopen)
            {
                ShowMainWindow();
                return;
            }

            if (args is FileActivatedEventArgs fileActivation)
            {
                // Each activated file becomes its local path and blank paths are dropped; when
                // none remain, nothing is queued.
                var paths = fileActivation.Files
                    .Select(file => file.Path.LocalPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .ToArray();

                if (paths.Length > 0)
                {
                    _ = HandleActivatedFilePathsAsync(paths);
                }
            }
        };
    }

    /// <summary>
    /// Waits for initialization and then works on the UI thread. The window is shown when
    /// ShowWindowForExternalSend is set, whatever the sign-in state, and hidden otherwise unless
    /// the user opened it.
    /// </summary>
    private async Task HandleActivatedFilePathsAsync(IReadOnlyList<string> paths)
    {
        await _initializationReady.Task;
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (_viewModel is null)
            {
                return;
            }

            if (_viewModel.ShowWindowForExternalSend)
            {
                ShowMainWindow();
            }
            else if (!_manualOpenRequested)
            {
                HideMainWindow();
            }

            await _viewModel.AddPathsAsync(paths, _viewModel.IsAuthenticated);
        });
    }

    /// <summary>
    /// A request with no arguments is a plain relaunch: it shows the window at once without waiting
    /// for initialization. With paths it waits, shows the window only if ShowWindowForExternalSend
    /// is set, never hides it, and adds the paths.
    /// </summary>
    private async Task HandleSecondInstanceRequestAsync(IReadOnlyList<string> args)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (args.Count == 0)
            {
                ShowMainWindow();
                return;
            }

            await _initializationReady.Task;
            if (_viewModel is null)
            {
                return;
            }

            if (args.Count == 0 || _viewModel.ShowWindowForExternalSend)
            {
                ShowMainWindow();
            }

            if (args.Count > 0)
            {
                await _viewModel.AddPathsAsync(args, _viewModel.IsAuthenticated);
            }
        });
    }

    /// <summary>
    /// Attaches a native application menu to the Application itself, with Open and Exit items that
    /// call the same methods as the tray menu.
    /// </summary>
    private void CreateApplicationMenu()
    {
        var nativeMenu = new NativeMenu();
        var appMenu = new NativeMenuItem("JALDEVIO Sender")
        {
            Menu = new NativeMenu()
        };

        var show = new NativeMenuItem("Open sender");
        show.Click += (_, _) => ShowMainWindow();
        appMenu.Menu.Items.Add(show);
        appMenu.Menu.Items.Add(new NativeMenuItemSeparator());

        var exit = new NativeMenuItem("Exit JALDEVIO Sender");
        exit.Click += async (_, _) => await ExitAsync();
        appMenu.Menu.Items.Add(exit);
        nativeMenu.Items.Add(appMenu);

        NativeMenu.SetMenu(this, nativeMenu);
    }

    /// <summary>
    /// Kept in _trayIcon so that ExitAsync can hide it. The icon is loaded from an embedded
    /// Avalonia resource.
    /// </summary>
    private void CreateTrayIcon()
    {
        var menu = new NativeMenu();

        var open = new NativeMenuItem("Open sender");
        open.Click += (_, _) => ShowMainWindow();
        menu.Items.Add(open);
        menu.Items.Add(new NativeMenuItemSeparator());

        var exit = new NativeMenuItem("Exit");
        exit.Click += async (_, _) => await ExitAsync();
        menu.Items.Add(exit);

        _trayIcon = new TrayIcon
        {
            ToolTipText = "JALDEVIO Sender",
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZendeLia.Sender.App/Assets/jaldevio.ico"))),
            Menu = menu,
            IsVisible = true
        };
    }
}

/// <summary>
/// Reaches AppKit through objc_msgSend, with one P/Invoke stub for each argument signature. Each
/// entry point first checks IsMacOS or that the window has an NSWindow handle.
/// </summary>
internal static class MacMiniaturizeButton
{
    private const int NSWindowCloseButton = 0;
    private const int NSWindowMiniaturizeButton = 1;
    private const int NSWindowZoomButton = 2;
    private const nint NSApplicationActivationPolicyRegular = 0;
    /// <summary>
    /// Keyed by the native target instance. The runtime passes that pointer as self to
    /// HandleMiniaturizeButton, which finds its window action here.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, Action> Actions = new();
    private static readonly object SyncRoot = new();
    private static nint _targetClass;
    private static nint _actionSelector;
    /// <summary>
    /// A static field keeps the delegate reachable, so the function pointer given to the runtime
    /// stays valid for the whole process.
    /// </summary>
    private static readonly ObjectiveCAction Callback = HandleMiniaturizeButton;

    internal static void EnsureDockIconVisible()
    {
        if (!App.IsMacOS)
        {
            return;
        }

        // A zero class means AppKit is not available, and nothing happens.
        var applicationClass = objc_getClass("NSApplication");
        if (applicationClass == IntPtr.Zero)
        {
            return;
        }

        var sharedApplication = objc_msgSend_IntPtr(applicationClass, sel_registerName("sharedApplication"));
        if (sharedApplication != IntPtr.Zero)
        {
            // The regular activation policy gives the app a normal Dock icon.
            objc_msgSend_void_IntPtr_nint(sharedApplication, sel_registerName("setActivationPolicy:"), NSApplicationActivationPolicyRegular);
        }
    }

    /// <summary>
    /// Unhides and enables the three standard title-bar buttons; a button that the window lacks is
    /// skipped.
    /// </summary>
    internal static void RestoreWindowControls(Window window)
    {
        if (!TryGetNsWindow(window, out var nsWindow))
        {
            return;
        }

        RestoreStandardButton(nsWindow, NSWindowCloseButton);
        RestoreStandardButton(nsWindow, NSWindowMiniaturizeButton);
        RestoreStandardButton(nsWindow, NSWindowZoomButton);
    }

    /// <summary>
    /// Points this window's minimize button at a new native target, so pressing minimize hides the
    /// window rather than miniaturizing it. Returns early if there is no NSWindow or no minimize
    /// button.
    /// </summary>
    internal static void Install(Window window)
    {
        if (!TryGetNsWindow(window, out var nsWindow))
        {
            return;
        }

        EnsureDockIconVisible();
        RestoreWindowControls(window);

        var miniaturize = objc_msgSend_IntPtr_IntPtr_int(nsWindow, sel_registerName("standardWindowButton:"), NSWindowMiniaturizeButton);
        if (miniaturize == IntPtr.Zero)
        {
            return;
        }

        EnsureObjectiveCClass();
        // Creates a new instance of the runtime class with alloc and then init; its pointer is the
        // key for this window's action.
        var target = objc_msgSend_IntPtr(objc_msgSend_IntPtr(_targetClass, sel_registerName("alloc")), sel_registerName("init"));
        Actions[target] = () =>
        {
            // Posting defers the window work to the UI dispatcher until after the native action
            // has returned. App.HideMainWindow is preferred so the app's own hide rules apply.
            Dispatcher.UIThread.Post(() =>
            {
                EnsureDockIconVisible();
                RestoreWindowControls(window);

                if (Avalonia.Application.Current is App app)
                {
                    app.HideMainWindow();
                }
                else
                {
                    window.ShowInTaskbar = true;
                    window.Hide();
                }
            });
        };

        // The new target and selector replace the button's default target and action.
        objc_msgSend_void_IntPtr(miniaturize, sel_registerName("setTarget:"), target);
        objc_msgSend_void_IntPtr(miniaturize, sel_registerName("setAction:"), _actionSelector);
    }

    private static bool TryGetNsWindow(Window window, out nint nsWindow)
    {
        nsWindow = IntPtr.Zero;
        // Off macOS, before the window has a platform handle, or with a handle of any other kind,
        // this returns false with a zero pointer.
        if (!App.IsMacOS || window.TryGetPlatformHandle() is not { } handle || handle.Handle == IntPtr.Zero || handle.HandleDescriptor != "NSWindow")
        {
            return false;
        }

        nsWindow = handle.Handle;
        return true;
    }

    private static void RestoreStandardButton(nint nsWindow, int buttonKind)
    {
        var button = objc_msgSend_IntPtr_IntPtr_int(nsWindow, sel_registerName("standardWindowButton:"), buttonKind);
        if (button == IntPtr.Zero)
        {
            return;
        }

        objc_msgSend_void_bool(button, sel_registerName("setHidden:"), false);
        objc_msgSend_void_bool(button, sel_registerName("setEnabled:"), true);
    }

    /// <summary>
    /// A double-checked lock creates the runtime class once per process.
    /// </summary>
    private static void EnsureObjectiveCClass()
    {
        if (_targetClass != IntPtr.Zero)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_targetClass != IntPtr.Zero)
            {
                return;
            }

            _actionSelector = sel_registerName("jaldevioHideInsteadOfMiniaturize:");
            // A zero result means a class with this name already exists, so the existing class is
            // reused and no method is added. A new class gets the handler with the type encoding
            // for a void method taking self, a selector and one object.
            var cls = objc_allocateClassPair(objc_getClass("NSObject"), "JaldeVioMiniaturizeButtonTarget", 0);
            if (cls == IntPtr.Zero)
            {
                cls = objc_getClass("JaldeVioMiniaturizeButtonTarget");
            }
            else
            {
                var implementation = Marshal.GetFunctionPointerForDelegate(Callback);
                class_addMethod(cls, _actionSelector, implementation, "v@:@");
                objc_registerClassPair(cls);
            }

            _targetClass = cls;
        }
    }

    /// <summary>
    /// The runtime calls this with self, the selector and the sender button. A target with no
    /// registered action is ignored.
    /// </summary>
    private static void HandleMiniaturizeButton(nint self, nint command, nint sender)
    {
        if (Actions.TryGetValue(self, out var action))
        {
            action();
        }
    }

    /// <summary>
    /// Its signature matches the "v@:@" encoding given to class_addMethod.
    /// </summary>
    private delegate void ObjectiveCAction(nint self, nint command, nint sender);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nuint extraBytes);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr_IntPtr_int(nint receiver, nint selector, int value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_IntPtr(nint receiver, nint selector, nint value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_bool(nint receiver, nint selector, bool value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_IntPtr_nint(nint receiver, nint selector, nint value);
}
