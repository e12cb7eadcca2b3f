using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Resto.Front.Api;
 
namespace StopList
{
    /// <summary>
    /// Класс плагина, который создаёт хост: проверяет лицензию, ведёт историю стоп-листа, запускает
    /// очереди уведомлений, показывает стоп-лист на экране входа и добавляет кнопки в меню плагинов.
    /// </summary>
    public class StopListPlugin : IFrontPlugin
    {
        private readonly TimeStoplistService history;
        private readonly StopListService service;
        private readonly Dispatcher uiDispatcher;
        private readonly IDisposable[] menuButtons;
        private readonly Timer stateTimer;
        /// <summary>
        /// Set on the UI thread once the overlay exists; it updates the overlay and shows or hides it.
        /// No field holds the window itself, so this class loads where WPF does not.
        /// </summary>
        private Action<List<StopListItem>, List<StopListItem>, bool> updateOverlay;

        public StopListPlugin()
        {
            LicenseGate.IsActive = LicenseManager.IsLicenseValid(out var message);
            PluginContext.Log.Info("[StopList] Проверка лицензии: " + message);

            history = new TimeStoplistService();
            service = new StopListService(history);
            TelegramRelayNotifier.StopListReportProvider = () =>
            {
                service.GetStopListItems(out var stoppedItems, out var lowStockItems);
                return (stoppedItems, lowStockItems);
            };

            TelegramNotifier.StartOutboxWorker();
            MaxRelayNotifier.StartOutboxWorker();
            TelegramRelayNotifier.StartOutboxWorker();

            uiDispatcher = StartUiThread();
            OnUiThread(() =>
            {
                var overlay = new StopListDRAVONEXWindow();
                overlay.SetIikoFrontWindowHandle(Process.GetCurrentProcess().MainWindowHandle);
                updateOverlay = (stoppedItems, lowStockItems, show) =>
                {
                    overlay.UpdateStopList(stoppedItems, lowStockItems);
                    if (show) overlay.Show();
                    else overlay.Hide();
                };
            });

            menuButtons = new[]
            {
                PluginContext.Operations.AddPluginsMenuButton("История стоп-листа", () => OnUiThread(() => new TimeStoplistWindow(history).Show())),
                PluginContext.Operations.AddPluginsMenuButton("Настройки стоп-листа", () => OnUiThread(() => new SettingsWindow().Show()))
            };

            // Состояние терминала проверяется раз в секунду, вне UI-потока.
            stateTimer = new Timer(_ => CheckTerminalState(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Starts the STA thread that runs the WPF dispatcher of all the plug-in's windows.
        /// </summary>
        private static Dispatcher StartUiThread()
        {
            Dispatcher dispatcher = null;
            using (var started = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    started.Set();
                    Dispatcher.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                started.Wait();
            }
            return dispatcher;
        }

        /// <summary>
        /// Runs the action on the UI thread; a failure there is logged and the plug-in keeps running.
        /// </summary>
        private void OnUiThread(Action action)
        {
            uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("[StopList] Ошибка окна плагина: " + ex.Message, ex);
                }
            }));
        }

        /// <summary>
        /// Reading the stop list also updates the history, which sends the added and removed events.
        /// The overlay is shown only at the login screen and only while the setting allows it.
        /// </summary>
        private void CheckTerminalState()
        {
            try
            {
                service.GetStopListItems(out var stoppedItems, out var lowStockItems);
                var atLoginScreen = PluginContext.Operations.GetCurrentUser() == null;
                var show = atLoginScreen && SettingsManager.IsStopListOnLockScreenEnabled();
                var update = updateOverlay;
                if (update != null)
                {
                    OnUiThread(() => update(stoppedItems, lowStockItems, show));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[StopList] Ошибка проверки состояния терминала: " + ex.Message, ex);
            }
        }

        public void Dispose()
        {
            stateTimer.Dispose();
            foreach (var button in menuButtons)
            {
                button.Dispose();
            }

            TelegramNotifier.StopOutboxWorker();
            MaxRelayNotifier.StopOutboxWorker();
            TelegramRelayNotifier.StopOutboxWorker();
            uiDispatcher.InvokeShutdown();
        }
    }
}
