/*
 * Lets the user pick a reporting period and exposes it through StartDate, EndDate and IsConfirmed
 * after the window closes. The pickers start at seven days ago and today. Apply checks that both
 * dates are set and in order, then widens them to whole days.
 */
using System;
using System.Windows;

namespace StopList
{
    /// <summary>
    /// Окно выбора периода для отчета PrintStoplistItemsRemoved
    /// </summary>
    public partial class PeriodSelectionDialog : Window
    {
        /// <summary>
        /// Выбранная начальная дата
        /// </summary>
        public DateTime? StartDate { get; private set; }
        
        /// <summary>
        /// Выбранная конечная дата
        /// </summary>
        public DateTime? EndDate { get; private set; }
        
        /// <summary>
        /// Был ли подтвержден выбор периода
        /// </summary>
        public bool IsConfirmed { get; private set; }
        
        public PeriodSelectionDialog()
        {
            InitializeComponent();
            
            // Устанавливаем даты по умолчанию: неделя назад и конец сегодняшнего дня
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
            // Today plus one day minus one second is 23:59:59 today; the picker itself shows only
            // the date.
            EndDatePicker.SelectedDate = DateTime.Today.AddDays(1).AddSeconds(-1);
            
            IsConfirmed = false;
        }
        
        /// <summary>
        /// Конструктор с предустановленными значениями дат
        /// </summary>
        public PeriodSelectionDialog(DateTime startDate, DateTime endDate) : this()
        {
            // this() runs first, so these values replace its defaults.
            StartDatePicker.SelectedDate = startDate;
            EndDatePicker.SelectedDate = endDate;
        }
        
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем, что даты выбраны
            if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "Пожалуйста, выберите обе даты: начальную и конечную.",
                    "Внимание",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            
            var startDate = StartDatePicker.SelectedDate.Value;
            var endDate = EndDatePicker.SelectedDate.Value;
            
            // Проверяем, что начальная дата не позже конечной
            if (startDate > endDate)
            {
                MessageBox.Show(
                    "Начальная дата не может быть позже конечной даты.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            
            // Сохраняем выбранный период
            StartDate = startDate.Date; // Начало дня
            // The order check above compares the picked values before this widening. Choosing the
            // same day for both is therefore accepted and yields that day from 00:00:00 to
            // 23:59:59.
            EndDate = endDate.Date.AddDays(1).AddSeconds(-1); // Конец дня (23:59:59)
            IsConfirmed = true;
            
            // DialogResult reports the choice to the caller of ShowDialog, which can also read
            // IsConfirmed.
            DialogResult = true;
            Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves StartDate and EndDate null, because only Apply assigns them.
            IsConfirmed = false;
            DialogResult = false;
            Close();
        }
    }
}
