/*
 * Shows a list of stop-listed products as a borderless, topmost, maximized overlay that the owning
 * code creates once and then shows and hides repeatedly. The constructor fills a three-column grid
 * from the item list with one card per named item, or a single "list is empty" message when there
 * are no items. Closing the window, pressing Escape and the close button all hide it instead of
 * destroying it, so the same instance can be shown again. StopListItem carries each product's
 * data, including an amount shown as a whole number and a terminal label derived from its optional
 * terminal id.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace StopList
{
    public partial class StopListDetailWindow : Window
    {
        /// <summary>
        /// The grid is filled before the window settings are applied, and all of this happens
        /// before the window is first shown.
        /// </summary>
        public StopListDetailWindow(string title, List<StopListItem> items)
        {
            InitializeComponent();
            TitleText.Text = title;
            UpdateItems(items);
            
            WindowStyle = WindowStyle.None;
            Topmost = true;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            WindowState = WindowState.Maximized;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            
            // Cancelling the close and hiding keeps this instance usable; a closed WPF window
            // cannot be shown again.
            Closing += (s, e) => 
            {
                e.Cancel = true;
                Hide();
            };
            
            // Escape only hides the window; other keys are ignored here.
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Hide();
                }
            };
            
            // Position is checked on Loaded, once layout values such as Width and Height have been
            // applied.
            Loaded += (s, e) =>
            {
                EnsureWindowOnScreen();
            };
        }
        
        /// <summary>
        /// Clamps Left and Top so the window fits on the primary screen, checking the left and top
        /// edges first. Any exception is swallowed, so a failed adjustment leaves the window where
        /// it was.
        /// </summary>
        private void EnsureWindowOnScreen()
        {
            try
            {
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                
                if (this.Left < 0)
                    this.Left = 0;
                if (this.Top < 0)
                    this.Top = 0;
                // For example, with a screen width of 1920, Left of 1800 and Width of 400, Left
                // becomes 1920 - 400 = 1520.
                if (this.Left + this.Width > screenWidth)
                    this.Left = screenWidth - this.Width;
                if (this.Top + this.Height > screenHeight)
                    this.Top = screenHeight - this.Height;
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Rebuilds the grid from scratch, so calling it again never leaves cards from an earlier
        /// list behind.
        /// </summary>
        private void UpdateItems(List<StopListItem> items)
        {
            ItemsGrid.Children.Clear();
            ItemsGrid.RowDefinitions.Clear();
            
            // Проверяем, заполнен ли stop-лист
            if (items == null || items.Count == 0)
            {
                // A null or empty list produces this single message spanning three columns, and
                // the method returns without adding any cards.
                TextBlock emptyText = new TextBlock
                {
                    Text = "Список пуст",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 32,
                    Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                
                Grid.SetRow(emptyText, 0);
                Grid.SetColumn(emptyText, 0);
                Grid.SetColumnSpan(emptyText, 3);
                
                ItemsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ItemsGrid.Children.Add(emptyText);
                return;
            }
            
            // Устанавливаем количество столбцов = 3 в строке
            int columnsPerRow = 3;
            // Rows are counted from every entry, including ones skipped below. For 7 items this
            // gives ceil(7 / 3.0) = 3 rows. Unused rows take no height because they are
            // Auto-sized.
            int totalRows = (int)Math.Ceiling((double)items.Count / columnsPerRow);
            
            // Создаем строки Grid
            for (int row = 0; row < totalRows; row++)
            {
                ItemsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            
            // Размещаем элементы по сетке построчно: заполняем строку полностью перед переходом к следующей
            int index = 0;
            // Null items and items without a name are skipped and do not advance index, so the
            // remaining cards stay packed with no gaps.
            foreach (var item in items)
            {
                if (item != null && !string.IsNullOrEmpty(item.ProductName))
                {
                    // Row-major placement. For example, the fifth shown card (index 4) goes to row
                    // 4 / 3 = 1 and column 4 % 3 = 1.
                    int row = index / columnsPerRow;
                    int col = index % columnsPerRow;
                    
                    var itemElement = CreateDetailItem(item);
                    Grid.SetRow(itemElement, row);
                    Grid.SetColumn(itemElement, col);
                    
                    ItemsGrid.Children.Add(itemElement);
                    index++;
                }
            }
        }



        /// <summary>
        /// Builds one card: a dark bordered box with a red outline and a red drop shadow, holding
        /// the product name above its amount.
        /// </summary>
        private UIElement CreateDetailItem(StopListItem item)
        {
            var itemDropShadowEffect = new DropShadowEffect
            {
                Color = Colors.Red,
                Direction = 315,
                ShadowDepth = 2,
                Opacity = 0.8,
                BlurRadius = 4,
                RenderingBias = RenderingBias.Performance
            };
            
            var itemBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                BorderBrush = new SolidColorBrush(Colors.Red),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(5, 4, 5, 4),
                Padding = new Thickness(6, 5, 6, 5),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Effect = itemDropShadowEffect
            };
            
            var sp = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical
            };
            
            var productName = new TextBlock
            {
                Text = item.ProductName ?? "Неизвестное блюдо",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = FontWeights.Normal,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 3)
            };
            
            // F0 formats the amount with no decimal places, so 12.000 is shown as 12.
            var amount = new TextBlock
            {
                Text = $"Количество: {item.Amount:F0}",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            
            sp.Children.Add(productName);
            sp.Children.Add(amount);
            
            itemBorder.Child = sp;
            return itemBorder;
        }



        /// <summary>
        /// Hides the window the same way as Escape and the Closing handler, so the instance can be
        /// shown again.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }

    /// <summary>
    /// Data for one stop-list entry. In this window, only ProductName and Amount are rendered, and
    /// entries without a ProductName are not shown.
    /// </summary>
    public class StopListItem
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public Guid? TerminalId { get; set; }
        public DateTime AddedTime { get; set; }
        
        /// <summary>
        /// Количество продукта в стоп-листе
        /// </summary>
        public decimal Amount { get; set; }
        
        /// <summary>
        /// Отображение привязки к терминалу
        /// </summary>
        public string TerminalDisplay
        {
            // Returns the all-terminals label when TerminalId is null or equals Guid.Empty.
            // Otherwise the label includes the id in the Guid's default text form.
            get
            {
                if (TerminalId.HasValue && TerminalId.Value != Guid.Empty)
                    return $"Терминал {TerminalId.Value}";
                else
                    return "Все терминалы";
            }
        }
    }
}
