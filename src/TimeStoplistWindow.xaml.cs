/*
 * Shows the stop-list history in a grid, with a count of stopped products, text search, a 24-hour
 * filter, a seven-day view, removal of records older than 30 days and a button that passes the
 * 24-hour selection to TelegramNotifier. allRecords holds the set last loaded from the service. On
 * every filter change, ApplySearchFilter derives filteredRecords and the grid source from it, so
 * the search and the 24-hour flag always apply on top of whichever set was loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StopList
{
    public partial class TimeStoplistWindow : Window
    {
        private readonly TimeStoplistService service;
        /// <summary>
        /// The base set; filters never change it, and only LoadData replaces it.
        /// </summary>
        private List<TimeStoplistRecord> allRecords;
        private List<TimeStoplistRecord> filteredRecords;
        /// <summary>
        /// Set by the checkbox handlers and read by ApplySearchFilter.
        /// </summary>
        private bool filter24Hours;

        public TimeStoplistWindow(TimeStoplistService service)
        {
            InitializeComponent();
            this.service = service;
            LoadData();
        }

        /// <summary>
        /// With no argument the full history is fetched; a given list, such as the weekly view,
        /// stays the base set until the next call without one.
        /// </summary>
        private void LoadData(List<TimeStoplistRecord> records = null)
        {
            try
            {
                if (records == null)
                {
                    allRecords = service.GetAllRecords();
                }
                else
                {
                    allRecords = records;
                }
                filteredRecords = new List<TimeStoplistRecord>(allRecords);

                ApplySearchFilter();

                UpdateStatistics();

                RecordsDataGrid.ItemsSource = filteredRecords;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки данных: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStatistics()
        {
            // Counts distinct products with an open record in the loaded set only, so the weekly
            // view leaves out older open stops.
            var currentInStop = allRecords.Where(r => !r.EndTime.HasValue).GroupBy(r => r.ProductId).Count();

            CurrentInStopText.Text = currentInStop.ToString();
        }

        private void ApplySearchFilter()
        {
            // Lower-casing both sides makes the match case-insensitive; an empty or whitespace
            // query applies no text filter.
            string searchText = SearchTextBox.Text?.Trim().ToLower() ?? "";

            IEnumerable<TimeStoplistRecord> filtered = allRecords;

            if (!string.IsNullOrEmpty(searchText))
            {
                filtered = filtered.Where(r =>
                    r.ProductName.ToLower().Contains(searchText) ||
                    r.CategoryName.ToLower().Contains(searchText) ||
                    (r.UserName != null && r.UserName.ToLower().Contains(searchText)) ||
                    (r.RemovedByUserName != null && r.RemovedByUserName.ToLower().Contains(searchText))
                );
            }

            // Keeps stops lasting 24 hours or more: an open one started 25 hours ago passes, and a
            // closed one that lasted 23 hours does not.
            if (filter24Hours)
            {
                filtered = filtered.Where(r =>
                {
                    if (!r.EndTime.HasValue)
                        return (DateTime.Now - r.StartTime).TotalHours >= 24;
                    else
                        return (r.EndTime.Value - r.StartTime).TotalHours >= 24;
                });
            }

            filteredRecords = filtered.ToList();
            RecordsDataGrid.ItemsSource = filteredRecords;

            // The send button shows only while the 24-hour filter is on and has matched something.
            if (filter24Hours && filteredRecords != null && filteredRecords.Count > 0)
            {
                Send24HoursButton.Visibility = Visibility.Visible;
            }
            else
            {
                Send24HoursButton.Visibility = Visibility.Collapsed;
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
            MessageBox.Show("Данные обновлены", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void WeekButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs from local midnight seven days ago to midnight starting tomorrow, so today's
            // records are included.
            var startDate = DateTime.Today.AddDays(-7);
            var endDate = DateTime.Today.AddDays(1);

            LoadData(service.GetRecordsByPeriod(startDate, endDate));
        }

        private void ClearOldButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Вы уверены, что хотите удалить записи старше 30 дней?\nЭто действие нельзя отменить.",
                "Подтверждение",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // After removal the full history is reloaded, which leaves any weekly view.
                    service.ClearOldRecords(30);
                    LoadData();
                    MessageBox.Show("Старые записи успешно удалены", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при удалении записей: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Filter24HoursCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            filter24Hours = true;
            ApplySearchFilter();
            if (filteredRecords != null && filteredRecords.Count > 0)
            {
                Send24HoursButton.Visibility = Visibility.Visible;
            }
            else
            {
                Send24HoursButton.Visibility = Visibility.Collapsed;
            }
        }

        private void Filter24HoursCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            filter24Hours = false;
            ApplySearchFilter();
            Send24HoursButton.Visibility = Visibility.Collapsed;
        }

        private void Send24HoursButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends exactly what the grid shows, so any search text narrows the report as
                // well.
                if (filteredRecords == null || filteredRecords.Count == 0)
                {
                    MessageBox.Show("Нет блюд для отправки.", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                TelegramNotifier.Send24HoursReport(filteredRecords);
                MessageBox.Show(string.Format("Список из {0} блюд отправлен в Telegram.", filteredRecords.Count), "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при отправке: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
