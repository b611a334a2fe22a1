/*
 * Runs the app's lifetime. Startup starts the background services, an optional web server, a tray
 * icon and an idle timer, and the main window appears only after a successful login. After that,
 * the authentication state drives the flow: a logout hides the main window and reopens the login
 * dialog, unless the logout came from the tray or from closing the window. Three flags coordinate
 * this: _isShowingLogin blocks nested login dialogs, _suppressLogoutDialog silences the session
 * handler during tray logouts, and _isRealExit lets the window truly close on exit.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Controls;
using System.Drawing;
using WinForms = System.Windows.Forms;
using Bitmap = System.Drawing.Bitmap;
using Icon = System.Drawing.Icon;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Windows;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Ticks after the configured idle period. Mouse button, wheel and key input restart it,
        /// but only while a user is signed in.
        /// </summary>
        private DispatcherTimer? _idleTimer;
        private WinForms.NotifyIcon? _notifyIcon;
        private MainWindow? _mainWindow;
        /// <summary>
        /// Set only by ExitApplication, so MainWindow_Closing lets the window close instead of
        /// cancelling the close.
        /// </summary>
        private bool _isRealExit;
        /// <summary>
        /// Stops a second login dialog from opening when a session change arrives while one is
        /// already modal.
        /// </summary>
        private bool _isShowingLogin;
        /// <summary>
        /// True only while LogoutToTray's Logout call runs, so any session change it raises does
        /// not pop up the login dialog.
        /// </summary>
        private bool _suppressLogoutDialog;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Makes code-page encodings beyond the built-in ones available to Encoding.GetEncoding
            // for the rest of the process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            LocalizationService.ApplyLanguage(AppState.Instance.LanguageCode);
            base.OnStartup(e);
            // Closing or hiding windows never ends the process, so the app stays alive in the tray
            // until ExitApplication calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            JwtTokenCleanupService.Instance.Start();
            PromptRuntimeLogService.Instance.Start();
            DatasourceVectorSyncService.Instance.Start();
            AutoUpdateService.Instance.Start();
            // The method is async void, so startup goes on without waiting for the server to come
            // up.
            StartWebServerIfNeeded();
            AppGeneralSetting.Instance.ApplyStartupRegistration();
            InitializeTrayIcon();
            AppGeneralSetting.Instance.SettingChanged += AppGeneralSetting_SettingChanged;
            AuthSessionService.Instance.SessionChanged += AuthSessionService_SessionChanged;
            RegisterIdleTracking();

            // Blocks until the user signs in or cancels. Cancelling exits the app before the main
            // window is ever created.
            if (!ShowLoginDialog())
            {
                ExitApplication();
                return;
            }

            ShowMainWindow();
        }

        /// <summary>
        /// The web server stop is awaited before base.OnExit runs.
        /// </summary>
        protected override async void OnExit(ExitEventArgs e)
        {
            _idleTimer?.Stop();
            _notifyIcon?.Dispose();
            JwtTokenCleanupService.Instance.Stop();
            PromptRuntimeLogService.Instance.Stop();
            DatasourceVectorSyncService.Instance.Stop();
            AutoUpdateService.Instance.Stop();
            AppGeneralSetting.Instance.SettingChanged -= AppGeneralSetting_SettingChanged;
            if (WebServerHostService.Instance.IsRunning)
                await WebServerHostService.Instance.StopAsync();
            base.OnExit(e);
        }

        private void InitializeTrayIcon()
        {
            var contextMenu = new WinForms.ContextMenuStrip();
            // Logout hides the window without offering the login dialog; the user comes back
            // through Show or a double-click.
            contextMenu.Items.Add("Show", null, (_, _) => ShowFromTray());
            contextMenu.Items.Add("Logout", null, (_, _) => LogoutToTray(showLogin: false));
            contextMenu.Items.Add("Exit", null, (_, _) => ExitApplication());

            _notifyIcon = new WinForms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Text = "OBDENIX AI Bridge",
                Visible = true,
                ContextMenuStrip = contextMenu,
            };
            _notifyIcon.DoubleClick += (_, _) => ShowFromTray();
        }

        /// <summary>
        /// Returns a clone so the icon does not depend on the stream-backed source disposed at the
        /// end of the block. A missing resource or any exception falls back to the stock
        /// application icon.
        /// </summary>
        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var iconResource = GetResourceStream(
                    new Uri("pack://application:,,,/Resources/Icons/app.ico", UriKind.Absolute));
                if (iconResource?.Stream == null)
                    return System.Drawing.SystemIcons.Application;

                using var source = new System.Drawing.Icon(iconResource.Stream);
                return (System.Drawing.Icon)source.Clone();
            }
            catch
            {
                return System.Drawing.SystemIcons.Application;
            }
        }

        private void RegisterIdleTracking()
        {
            _idleTimer = new DispatcherTimer
            {
                Interval = GetIdleTimeout()
            };
            _idleTimer.Tick += (_, _) => LogoutByIdleTimeout();
            _idleTimer.Start();

            // PreProcessInput sees input application-wide before it is routed to elements. Only
            // button, wheel and key events count, so moving the mouse alone does not keep a
            // session alive.
            InputManager.Current.PreProcessInput += (_, e) =>
            {
                if (e.StagingItem.Input is MouseButtonEventArgs or MouseWheelEventArgs or KeyEventArgs)
                    ResetIdleTimer();
            };
        }

        /// <summary>
        /// Re-reads the timeout on each restart, so a changed setting applies at the next input. It
        /// does nothing while signed out, and the timer keeps its old interval.
        /// </summary>
        private void ResetIdleTimer()
        {
            if (_idleTimer is null || !AuthSessionService.Instance.IsAuthenticated)
                return;
            _idleTimer.Stop();
            _idleTimer.Interval = GetIdleTimeout();
            _idleTimer.Start();
        }

        /// <summary>
        /// The timer is stopped and restarted only when signed in, so a settings change made while
        /// logged out leaves it stopped.
        /// </summary>
        private void AppGeneralSetting_SettingChanged(object? sender, EventArgs e)
        {
            if (_idleTimer is null)
                return;
            _idleTimer.Stop();
            _idleTimer.Interval = GetIdleTimeout();
            if (AuthSessionService.Instance.IsAuthenticated)
                _idleTimer.Start();
        }

        private static TimeSpan GetIdleTimeout()
        {
            // Clamped to at least one minute: a setting of 0 or -5 gives one minute, and 15 gives
            // fifteen minutes.
            return TimeSpan.FromMinutes(Math.Max(1, AppGeneralSetting.Instance.Setting.AutoLogoutMinutes));
        }

        /// <summary>
        /// The authentication check makes ticks harmless after a logout, since the timer keeps
        /// running then.
        /// </summary>
        private void LogoutByIdleTimeout()
        {
            if (!AuthSessionService.Instance.IsAuthenticated)
                return;
            AuthSessionService.Instance.Logout();
        }

        /// <summary>
        /// Sign-in restarts the idle countdown. Any other sign-out hides the main window and asks
        /// for login again; if that is cancelled, the window stays hidden and the app remains in
        /// the tray.
        /// </summary>
        private void AuthSessionService_SessionChanged(object? sender, EventArgs e)
        {
            if (AuthSessionService.Instance.IsAuthenticated)
            {
                ResetIdleTimer();
                return;
            }

            if (_suppressLogoutDialog)
                return;

            _mainWindow?.Hide();
            if (ShowLoginDialog())
                ShowMainWindow();
        }

        /// <summary>
        /// Returns false without showing anything when a dialog is already open, so callers treat a
        /// nested request like a cancelled login. The main window becomes the owner only while it
        /// is visible.
        /// </summary>
        private bool ShowLoginDialog()
        {
            if (_isShowingLogin)
                return false;

            _isShowingLogin = true;
            try
            {
                var loginWindow = new LoginWindow
                {
                    Owner = _mainWindow?.IsVisible == true ? _mainWindow : null
                };

                var result = loginWindow.ShowDialog() == true;
                if (result)
                    ResetIdleTimer();
                return result;
            }
            finally
            {
                // Reset in finally so an exception from the dialog cannot block all later logins.
                _isShowingLogin = false;
            }
        }

        /// <summary>
        /// Creates the window once and reuses it after each hide, so the Closing handler is
        /// attached only once.
        /// </summary>
        private void ShowMainWindow()
        {
            if (_mainWindow is null)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Closing += MainWindow_Closing;
            }

            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Maximized;
            _mainWindow.Activate();
        }

        /// <summary>
        /// On exit the close goes through. Otherwise it either exits the app, or, with
        /// minimize-to-tray enabled, cancels the close and logs out to the tray.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_isRealExit)
                return;

            if (!AppGeneralSetting.Instance.Setting.MinimizeToTrayOnClose)
            {
                ExitApplication();
                return;
            }

            e.Cancel = true;
            LogoutToTray(showLogin: false);
        }

        private void LogoutToTray(bool showLogin)
        {
            // Reset in finally so a throwing Logout cannot silence later session-change dialogs.
            _suppressLogoutDialog = true;
            try
            {
                AuthSessionService.Instance.Logout();
            }
            finally
            {
                _suppressLogoutDialog = false;
            }

            _mainWindow?.Hide();

            // Both callers shown pass false, so the window simply hides.
            if (showLogin && ShowLoginDialog())
                ShowMainWindow();
        }

        /// <summary>
        /// A signed-out user must log in first; cancelling leaves the app in the tray.
        /// </summary>
        private void ShowFromTray()
        {
            if (!AuthSessionService.Instance.IsAuthenticated)
            {
                if (!ShowLoginDialog())
                    return;
            }

            ShowMainWindow();
        }

        private void ExitApplication()
        {
            // Set before Shutdown so MainWindow_Closing does not cancel the window's close.
            _isRealExit = true;
            _notifyIcon?.Dispose();
            Shutdown();
        }

        /// <summary>
        /// Starts the server only when the saved setting marks it as running. Startup exceptions
        /// are swallowed so the app still opens.
        /// </summary>
        private static async void StartWebServerIfNeeded()
        {
            var info = WebServerSetting.Instance.Setting.WebServer;
            if (!info.IsRunning)
                return;

            try
            {
                await WebServerHostService.Instance.StartAsync(info);
            }
            catch
            {
                // Best-effort startup
            }
        }
    }
}
