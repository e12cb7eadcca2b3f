/*
 * Shows a small window that displays the lock-screen stop-list setting and lets the user switch it
 * on or off. Each button writes through SettingsManager and then redraws the status from the
 * manager's cached value, so the label and buttons match what was saved. A failed save shows an
 * error box and leaves the display as it was.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace StopList
{
    /// <summary>
    /// Окно настроек плагина
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            // Must run after InitializeComponent, which creates StatusText and the two buttons
            // this method sets.
            UpdateStatus();
        }

        /// <summary>
        /// Only the button that would change the current value stays enabled; for example, with the
        /// setting on, Enable is greyed out and only Disable can be pressed.
        /// </summary>
        private void UpdateStatus()
        {
            if (SettingsManager.IsStopListOnLockScreenEnabled())
            {
                StatusText.Text = "Статус: Включено";
                StatusText.Foreground = Brushes.Green;
                EnableButton.IsEnabled = false;
                DisableButton.IsEnabled = true;
            }
            else
            {
                StatusText.Text = "Статус: Выключено";
                StatusText.Foreground = Brushes.Red;
                EnableButton.IsEnabled = true;
                DisableButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// A failed registry write reaches the catch below, so the success message appears only
        /// when the setting was saved.
        /// </summary>
        private void EnableButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsManager.SetStopListOnLockScreenEnabled(true);
                // The status is refreshed from the cache, which now holds the saved value.
                UpdateStatus();
                // The message box is modal, so it appears after the status has already been
                // redrawn.
                MessageBox.Show(
                    "Стоп-лист на экране входа включен.\n\n" +
                    "Изменения вступят в силу немедленно при следующей проверке состояния терминала (обычно в течение 1 секунды).",
                    "Настройки сохранены",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Reached when the save rethrows; the user sees its message, and the setting keeps
                // its previous value.
                MessageBox.Show(
                    $"Ошибка при сохранении настроек:\n{ex.Message}",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This mirrors EnableButton_Click with the value false, and errors are shown the same way.
        /// </summary>
        private void DisableButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SettingsManager.SetStopListOnLockScreenEnabled(false);
                // Runs only when the save did not throw, so on failure the display keeps the old
                // state.
                UpdateStatus();
                MessageBox.Show(
                    "Стоп-лист на экране входа выключен.\n\n" +
                    "Изменения вступят в силу немедленно при следующей проверке состояния терминала (обычно в течение 1 секунды).",
                    "Настройки сохранены",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Ошибка при сохранении настроек:\n{ex.Message}",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
