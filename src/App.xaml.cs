/*
 * Allows only one running instance per session. The first process creates a named mutex and a
 * named auto-reset event, and registers a thread-pool wait that passes each signal to the UI
 * dispatcher to restore the main window. Any later process finds the mutex already taken, signals
 * that event, shows a notice and exits. The first instance also sends unhandled UI, domain and
 * unobserved task exceptions to the logging service. OnExit releases the mutex only when this
 * process owns it.
 */
using System;
using System.Threading;
using System.Windows;

using KickStreamHub.Services;
using KickStreamHub.Views;

namespace KickStreamHub
{
    public partial class App : Application
    {
        private const string MutexName = @"Local\TalroNor_SingleInstance_Mutex";
        private const string ActivateEventName = @"Local\TalroNor_Activate_Event";
        private static Mutex? _singleInstanceMutex;
        private static EventWaitHandle? _activateEvent;
        /// <summary>
        /// Kept so that OnExit calls ReleaseMutex only in the process that acquired the mutex,
        /// because releasing a mutex the calling thread does not own throws.
        /// </summary>
        private static bool _ownsMutex;
        private MainWindow? _mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Passing true for initiallyOwned makes the first creator hold the mutex.
            // isFirstInstance is false when the name already exists in this session's Local
            // namespace.
            _singleInstanceMutex = new Mutex(true, MutexName, out bool isFirstInstance);
            _ownsMutex = isFirstInstance;
            if (!isFirstInstance)
            {
                try
                {
                    using var existing = EventWaitHandle.OpenExisting(ActivateEventName);
                    existing.Set();
                }
                catch
                {
                    // Öteki süreci uyandıramazsak yine de bilgilendirir
                }
                MessageBox.Show("TalroNor zaten çalışıyor! Açık olan pencere ekrana getirildi.", "TalroNor", MessageBoxButton.OK, MessageBoxImage.Information);
                // Environment.Exit ends the process at once, so the WPF shutdown path and OnExit
                // do not run for this instance.
                Environment.Exit(0);
                return;
            }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The event is created only after the mutex is won. If a second instance starts before
            // this line runs, its OpenExisting fails and it only shows the message.
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            // The callback runs on a thread-pool thread, so window work goes through the
            // Dispatcher. Setting executeOnlyOnce to false keeps the wait registered for every
            // later signal.
            ThreadPool.RegisterWaitForSingleObject(_activateEvent, (_, _) =>
            {
                // The null check covers a signal that arrives before the window is created below.
                Dispatcher.BeginInvoke(() => _mainWindow?.RestoreAndBringToFront());
            }, null, Timeout.Infinite, executeOnlyOnce: false);
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            _mainWindow = new MainWindow();
            MainWindow = _mainWindow;
            _mainWindow.Show();
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LoggingService.Instance.Error("Yakalanmayan UI hatası", e.Exception);
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exception objects that are not of type Exception are not logged.
            if (e.ExceptionObject is Exception ex)
            {
                LoggingService.Instance.Error("Yakalanmayan genel hata", ex);
            }
        }

        private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LoggingService.Instance.Error("Gözlemlenmeyen görev (task) hatası", e.Exception);
            // SetObserved marks the task exception as observed once it has been logged.
            e.SetObserved();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                _activateEvent?.Dispose();
            }
            catch { }
            if (_ownsMutex)
            {
                try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            }
            try { _singleInstanceMutex?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
