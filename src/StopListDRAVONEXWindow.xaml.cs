/*
 * Implements a borderless, always-on-top stop-list window that draws two card lists (stopped items
 * and low-stock items) and lets the user move, resize and collapse it with the mouse. A 100 ms
 * dispatcher timer and the Activated, Deactivated and LostFocus events keep calling
 * BringWindowToTop, which reasserts topmost z-order without taking focus and then pulls the window
 * back inside the primary screen. MouseDown picks a resize edge or a drag from where the left
 * button went down, MouseMove applies it from saved start values, and MouseUp ends it.
 * UpdateStopList rebuilds the cards and remembers the lists so the header buttons can open detail
 * windows, and closing the window only hides it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;

namespace StopList
{
    public partial class StopListDRAVONEXWindow : Window
    {
        // Для перемещения окна
        private bool isDragging = false;
        /// <summary>
        /// Resize state: set in MouseDown, read in MouseMove, cleared in MouseUp.
        /// </summary>
        private bool isResizing = false;
        /// <summary>
        /// Pointer position inside the window at the start of a drag; MouseMove subtracts it from
        /// the pointer's screen position to get the new Left and Top.
        /// </summary>
        private Point dragStartPoint;
        /// <summary>
        /// Snapshot taken at the start of a resize. Each MouseDown branch stores only the start
        /// values its edge needs, and the matching MouseMove case reads only those.
        /// </summary>
        private Point resizeStartPoint;
        private double resizeStartWidth;
        private double resizeStartHeight;
        private double resizeStartLeft;
        private double resizeStartTop;
        /// <summary>
        /// Holds one of the HT* hit-test constants below, so MouseDown and MouseMove share one set
        /// of codes.
        /// </summary>
        private int resizeEdge = 0; // 0 = нет, 10 = левый, 11 = правый, 12 = верхний, 13 = верхний-левый, 14 = верхний-правый, 15 = нижний, 16 = нижний-левый, 17 = нижний-правый
        
        /// <summary>
        /// Last known size and position, written by the SizeChanged and LocationChanged handlers
        /// and by the mouse-move code.
        /// </summary>
        private double savedWidth = 0;
        private double savedHeight = 0;
        private double savedLeft = 0;
        private double savedTop = 0;
        /// <summary>
        /// Collapse state for MinimizeButton_Click; the height before collapsing is kept so it can
        /// be restored.
        /// </summary>
        private bool isMinimized = false;
        private double savedHeightBeforeMinimize = 0;
        /// <summary>
        /// Created and started in the constructor, stopped and released in OnClosed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? zOrderTimer;
        
        /// <summary>
        /// Win32 insert-after handles and flags for SetWindowPos.
        /// </summary>
        private static readonly IntPtr HWND_TOP = new IntPtr(0);
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// SWP_NOMOVE and SWP_NOSIZE keep the current position and size, and SWP_NOACTIVATE changes
        /// the z-order without moving focus to this window.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        
        // WM_NCHITTEST и коды результатов
        private const int WM_NCHITTEST = 0x0084;
        /// <summary>
        /// These hit-test codes also serve as the resizeEdge values set in MouseDown and switched
        /// on in MouseMove.
        /// </summary>
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        
        /// <summary>
        /// Win32 call used by BringWindowToTop to place the window in the topmost band.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Win32 call that returns the handle of the current foreground window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        // Метод для активации окна поверх других
        private void BringWindowToTop()
        {
            // Any failure is swallowed, so this can be called from timers and focus events without
            // throwing.
            try
            {
                // A hidden window is left alone. The timer also checks this, but the focus events
                // do not.
                if (!IsVisible) return;
                
                // Before SourceInitialized the handle is still zero, and the method returns
                // without doing anything.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                // Убеждаемся, что окно отображается правильно - используем HWND_TOPMOST
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, 
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                
                // Убеждаемся, что окно не выходит за границы экрана
                EnsureWindowOnScreen();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clamps Left and Top so the window lies inside the primary screen, using
        /// device-independent units like Left and Top.
        /// </summary>
        private void EnsureWindowOnScreen()
        {
            try
            {
                // Убеждаемся, что окно не выходит за границы PrimaryScreen
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                // Only the primary screen is considered, so a window dragged onto another monitor
                // is pulled back onto the primary one.
                double screenHeight = SystemParameters.PrimaryScreenHeight;

                // The checks run in order, and a later one can override an earlier one. For a
                // 712-wide window on a 1920 screen, Left=1500 becomes 1920-712=1208. If the window
                // is wider than the screen, the last check leaves Left negative.
                if (Left < 0) Left = 0;
                if (Top < 0) Top = 0;
                if (Left + Width > screenWidth) Left = screenWidth - Width;
                if (Top + Height > screenHeight) Top = screenHeight - Height;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Устанавливает HWND главного окна iikoFront для правильного отображения поверх всех элементов
        /// </summary>
        public void SetIikoFrontWindowHandle(IntPtr handle)
        {
            // The handle is stored even if it is zero; ownership is set only for a non-zero
            // handle.
            iikoFrontWindowHandle = handle;
            try
            {
                if (iikoFrontWindowHandle != IntPtr.Zero)
                {
                    // Setting Owner through WindowInteropHelper makes the given native window the
                    // Win32 owner. An owned window always stays above its owner in z-order.
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = iikoFrontWindowHandle;
                    // Окно будет активироваться через таймер и события, чтобы быть всегда поверх
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Храним HWND главного окна iikoFront для правильного отображения поверх всех элементов
        // Это критично для корректной работы WPF-окна в среде WinForms-приложения
        private IntPtr iikoFrontWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Last lists passed to UpdateStopList. Null arguments are stored as empty lists, so the
        /// header buttons always have a list to show.
        /// </summary>
        private List<StopListItem> currentStoppedItems = new List<StopListItem>();
        private List<StopListItem> currentLowStockItems = new List<StopListItem>();

        /// <summary>
        /// Sets up a borderless, transparent, topmost window that does not appear in the taskbar,
        /// then wires the size, position, mouse, focus and timer handlers.
        /// </summary>
        public StopListDRAVONEXWindow()
        {
            InitializeComponent();
            
            // НЕ используем MaximizeWindow - он перекрывает все приложение
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            Topmost = true;
            // WPF accepts AllowsTransparency only together with WindowStyle.None and before the
            // window is first shown, so both are set here in the constructor.
            AllowsTransparency = true;
            ShowInTaskbar = false;
            
            // Восстанавливаем размер и позицию из сохранённых
            if (savedWidth > 0 && savedHeight > 0)
            {
                // A new instance starts with all saved fields at zero, so the default 712 x 715 at
                // the top-left corner applies here.
                Width = savedWidth;
                Height = savedHeight;
                Left = savedLeft;
                Top = savedTop;
            }
            else
            {
                // Размер по умолчанию: 712 x 715 пикселей
                Width = 712;
                Height = 715;
                Left = 0;
                Top = 0;
            }
            
            // Обработчик изменения размера
            SizeChanged += (s, e) =>
            {
                // Keeps the saved size in step with every size change, including changes made by
                // code such as MinimizeButton_Click.
                savedWidth = Width;
                savedHeight = Height;
            };
            
            // Обработчик изменения позиции
            LocationChanged += (s, e) =>
            {
                // Any move, including one made by code, is clamped back onto the primary screen.
                savedLeft = Left;
                savedTop = Top;
                EnsureWindowOnScreen();
            };
            
            // Подключаем обработчики событий мыши ПЕРЕД другими событиями
            MouseDown += StopListDRAVONEXWindow_MouseDown;
            // These are attached to the window itself, so they only see mouse events that child
            // controls have not already handled.
            MouseMove += StopListDRAVONEXWindow_MouseMove;
            MouseUp += StopListDRAVONEXWindow_MouseUp;
            
            // Обработчик после загрузки - размер 712 x 715 пикселей
            Loaded += StopListDRAVONEXWindow_Loaded;
            
            // A WndProc hook can only be added once the native window exists, which is why it is
            // attached in SourceInitialized.
            SourceInitialized += StopListDRAVONEXWindow_SourceInitialized;
            
            // Предотвращаем закрытие окна (только скрытие)
            Closing += (s, e) =>
            {
                // Cancelling Closing keeps the instance and its state alive, so the window can be
                // shown again with Show().
                e.Cancel = true; // Отменяем закрытие
        Hide(); // Только скрываем
    };

            // Принудительно поддерживаем окно поверх всех элементов, не забирая фокус у других окон
            Deactivated += (s, e) =>
            {
                // Whenever focus moves elsewhere, the topmost position is reapplied.
                BringWindowToTop();
            };

            // При потере фокуса окно остаётся поверх, но фокус не возвращается
            LostFocus += (s, e) =>
            {
                BringWindowToTop();
            };

            // Обработчик активации для защиты окна
            Activated += (s, e) =>
            {
                BringWindowToTop();
            };

            // Таймер для периодического обновления z-order (наиболее надежный способ)
            zOrderTimer = new System.Windows.Threading.DispatcherTimer();
            // Every tick calls SetWindowPos while the window is visible. This keeps it above other
            // topmost windows that raise themselves later, without taking focus.
            zOrderTimer.Interval = TimeSpan.FromMilliseconds(100); // Увеличена частота проверок для более надежной защиты
            zOrderTimer.Tick += (s, e) =>
            {
                if (IsVisible)
                {
                    BringWindowToTop();
                }
            };
            // The timer starts right away; before the handle exists, BringWindowToTop returns
            // early.
            zOrderTimer.Start();
        }

        /// <summary>
        /// Stops the z-order timer so its Tick handler no longer calls into this window after it
        /// has closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Останавливаем таймер при закрытии окна
            if (zOrderTimer != null)
            {
                zOrderTimer.Stop();
                zOrderTimer = null;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Hooks WndProc into the window's HwndSource message loop once the native handle has been
        /// created.
        /// </summary>
        private void StopListDRAVONEXWindow_SourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                var source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    source.AddHook(WndProc);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Handles only WM_NCHITTEST. It sets the cursor for the zone under the pointer and returns
        /// IntPtr.Zero for every other message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Обработка WM_NCHITTEST для ресайза окна
            if (msg == WM_NCHITTEST)
            {
                // Извлекаем координаты из lParam (LOWORD и HIWORD как в WinAPI макросах)
                int x = (int)(lParam.ToInt64() & 0xFFFF);
                // The masks keep the low 16 bits of each word, so the values are read as unsigned.
                int y = (int)((lParam.ToInt64() >> 16) & 0xFFFF);
                
                // Преобразуем координаты из экрана в координаты окна
                Point screenPoint = new Point(x, y);
                // Converts the screen point to device-independent coordinates relative to this
                // window, the same units as Width and Height.
                Point windowPoint = PointFromScreen(screenPoint);
                
                // Same 10-unit band as MouseDown, so the cursor shape matches the action a press
                // will start.
                double cornerSize = 10; // Размер области ресайза в углах
                
                // Проверяем углы для ресайза (приоритет углов)
                if (windowPoint.X <= cornerSize && windowPoint.Y <= cornerSize)
                {
                    // The corner tests come before the side tests. For example, (5,5) shows
                    // SizeNWSE, not SizeWE.
                    this.Cursor = System.Windows.Input.Cursors.SizeNWSE;
                }
                else if (windowPoint.X >= Width - cornerSize && windowPoint.Y <= cornerSize)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeNESW;
                }
                else if (windowPoint.X <= cornerSize && windowPoint.Y >= Height - cornerSize)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeNESW;
                }
                else if (windowPoint.X >= Width - cornerSize && windowPoint.Y >= Height - cornerSize)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeNWSE;
                }
                // Проверяем края для ресайза
                else if (windowPoint.X <= cornerSize || windowPoint.X >= Width - cornerSize)
                {
                    // Left or right band outside the corners. In a 712 x 715 window, the point
                    // (5,300) shows SizeWE.
                    this.Cursor = System.Windows.Input.Cursors.SizeWE;
                }
                else if (windowPoint.Y <= cornerSize || windowPoint.Y >= Height - cornerSize)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeNS;
                }
                // Верхняя панель для перемещения (высота ~100px)
                else if (windowPoint.Y < 100)
                {
                    // Above y=100, outside the bands, the move cursor is shown.
                    this.Cursor = System.Windows.Input.Cursors.SizeAll;
                }
                else
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                
                // Every hit test in this branch returns HTCLIENT, whichever cursor was chosen.
                return new IntPtr(HTCLIENT);
            }
            
            return IntPtr.Zero;
        }

        /// <summary>
        /// Brings the window forward on any button press. For the left button, it chooses a resize
        /// edge from the press position, using a 10-unit band with corners checked first, or else
        /// starts a drag. It captures the mouse so MouseMove and MouseUp keep coming even when the
        /// pointer leaves the window.
        /// </summary>
        private void StopListDRAVONEXWindow_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // This runs for every button, not only the left one.
            BringWindowToTop(); // Активируем при нажатии
            Activate();
            
            if (e.ChangedButton == MouseButton.Left)
            {
                Point clickPoint = e.GetPosition(this);
                // Window origin plus the click point. MouseMove builds its current point the same
                // way, so the two can be subtracted.
                Point screenPoint = new Point(Left + clickPoint.X, Top + clickPoint.Y);
                // Corner squares are 10 x 10 units. For example, in a 712 x 715 window, a press at
                // (705,710) falls in the bottom-right corner.
                double cornerSize = 10;
                
                // Проверяем углы для ресайза
                if (clickPoint.X <= cornerSize && clickPoint.Y <= cornerSize)
                {
                    // Левый-верхний угол
                    isResizing = true;
                    resizeEdge = HTTOPLEFT;
                    // The start point is kept in screen units (window origin plus the click
                    // point), so the delta does not follow the window as it moves during left or
                    // top resizes.
                    resizeStartPoint = screenPoint;
                    resizeStartWidth = Width;
                    resizeStartHeight = Height;
                    resizeStartLeft = Left;
                    resizeStartTop = Top;
                    // Capture sends mouse events here until ReleaseMouseCapture runs in MouseUp,
                    // even while the pointer is outside the shrinking or growing window.
                    CaptureMouse();
                }
                else if (clickPoint.X >= Width - cornerSize && clickPoint.Y <= cornerSize)
                {
                    // Правый-верхний угол
                    isResizing = true;
                    // The top-right corner moves only the top edge, so resizeStartLeft is not
                    // needed and not set.
                    resizeEdge = HTTOPRIGHT;
                    resizeStartPoint = screenPoint;
                    resizeStartWidth = Width;
                    resizeStartHeight = Height;
                    resizeStartTop = Top;
                    CaptureMouse();
                }
                else if (clickPoint.X <= cornerSize && clickPoint.Y >= Height - cornerSize)
                {
                    // Левый-нижний угол
                    isResizing = true;
                    // The bottom-left corner moves only the left edge, so resizeStartTop is not
                    // set.
                    resizeEdge = HTBOTTOMLEFT;
                    resizeStartPoint = screenPoint;
                    resizeStartWidth = Width;
                    resizeStartHeight = Height;
                    resizeStartLeft = Left;
                    CaptureMouse();
                }
                else if (clickPoint.X >= Width - cornerSize && clickPoint.Y >= Height - cornerSize)
                {
                    // Правый-нижний угол
                    isResizing = true;
                    resizeEdge = HTBOTTOMRIGHT;
                    resizeStartPoint = screenPoint;
                    resizeStartWidth = Width;
                    resizeStartHeight = Height;
                    CaptureMouse();
                }
                // Проверяем края для ресайза
                else if (clickPoint.X <= cornerSize)
                {
                    // Левый край
                    isResizing = true;
                    resizeEdge = HTLEFT;
                    resizeStartPoint = screenPoint;
                    resizeStartWidth = Width;
                    resizeStartLeft = Left;
                    CaptureMouse();
                }
                else if (clickPoint.X >= Width - cornerSize)
                {
                    // Правый край
                    isResizing = true;
                    resizeEdge = HTRIGHT;
                    resizeStartPoint = screenPoint;
                    resizeStartWidth = Width;
                    CaptureMouse();
                }
                else if (clickPoint.Y <= cornerSize)
                {
                    // Верхний край
                    isResizing = true;
                    resizeEdge = HTTOP;
                    resizeStartPoint = screenPoint;
                    resizeStartHeight = Height;
                    resizeStartTop = Top;
                    CaptureMouse();
                }
                else if (clickPoint.Y >= Height - cornerSize)
                {
                    // Нижний край
                    isResizing = true;
                    resizeEdge = HTBOTTOM;
                    resizeStartPoint = screenPoint;
                    resizeStartHeight = Height;
                    CaptureMouse();
                }
                // Перемещение окна (верхняя панель)
                else
                {
                    // Any left press that reaches this handler outside the 10-unit bands starts a
                    // drag, not only a press on the header.
                    isDragging = true;
                    // Kept relative to the window. Since the window moves with the pointer, this
                    // offset stays the same during the drag.
                    dragStartPoint = e.GetPosition(this);
                    CaptureMouse();
                    Cursor = System.Windows.Input.Cursors.SizeAll;
                }
            }
        }

        /// <summary>
        /// Applies an active resize or drag while the left button is held. A resize recomputes size
        /// and position from the snapshot taken in MouseDown and the pointer's movement since then.
        /// A drag recomputes Left and Top from the grab offset. Both results are clamped to the
        /// primary screen and copied into the saved fields.
        /// </summary>
        private void StopListDRAVONEXWindow_MouseMove(object? sender, MouseEventArgs e)
        {
            if (isResizing && 
                e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPoint = e.GetPosition(this);
                // Offsetting by the current Left and Top gives the same screen-based units as
                // resizeStartPoint. For example, with Left=100 and the pointer at x=8, the point
                // is 108.
                currentPoint.Offset(Left, Top);
                double deltaX = currentPoint.X - resizeStartPoint.X;
                double deltaY = currentPoint.Y - resizeStartPoint.Y;
                
                double newWidth = resizeStartWidth;
                double newHeight = resizeStartHeight;
                // Edges that are not being dragged keep the current Left and Top.
                double newLeft = Left;
                double newTop = Top;
                
                // Ресайз в зависимости от выбранного края/угла
                switch (resizeEdge)
                {
                    case HTLEFT:
                        // Левый край
                        newWidth = Math.Max(MinWidth, resizeStartWidth - deltaX);
                        newLeft = resizeStartLeft + (resizeStartWidth - newWidth);
                        break;
                    case HTRIGHT:
                        // Правый край
                        newWidth = Math.Max(MinWidth, resizeStartWidth + deltaX);
                        break;
                    case HTTOP:
                        // Верхний край
                        newHeight = Math.Max(MinHeight, resizeStartHeight - deltaY);
                        newTop = resizeStartTop + (resizeStartHeight - newHeight);
                        break;
                    case HTBOTTOM:
                        // Нижний край
                        newHeight = Math.Max(MinHeight, resizeStartHeight + deltaY);
                        break;
                    case HTTOPLEFT:
                        // Левый-верхний угол
                        newWidth = Math.Max(MinWidth, resizeStartWidth - deltaX);
                        newHeight = Math.Max(MinHeight, resizeStartHeight - deltaY);
                        newLeft = resizeStartLeft + (resizeStartWidth - newWidth);
                        newTop = resizeStartTop + (resizeStartHeight - newHeight);
                        break;
                    case HTTOPRIGHT:
                        // Правый-верхний угол
                        newWidth = Math.Max(MinWidth, resizeStartWidth + deltaX);
                        newHeight = Math.Max(MinHeight, resizeStartHeight - deltaY);
                        newTop = resizeStartTop + (resizeStartHeight - newHeight);
                        break;
                    case HTBOTTOMLEFT:
                        // Левый-нижний угол
                        newWidth = Math.Max(MinWidth, resizeStartWidth - deltaX);
                        newHeight = Math.Max(MinHeight, resizeStartHeight + deltaY);
                        newLeft = resizeStartLeft + (resizeStartWidth - newWidth);
                        break;
                    case HTBOTTOMRIGHT:
                        // Правый-нижний угол
                        newWidth = Math.Max(MinWidth, resizeStartWidth + deltaX);
                        newHeight = Math.Max(MinHeight, resizeStartHeight + deltaY);
                        break;
                }
                
                // Проверяем границы экрана
                if (newLeft < 0)
                {
                    // Pushing past the left screen edge trims the width instead of moving the
                    // window. Left=-30 with width 762 becomes Left=0 with width 732.
                    newWidth = newWidth + newLeft;
                    newLeft = 0;
                }
                if (newTop < 0)
                {
                    newHeight = newHeight + newTop;
                    newTop = 0;
                }
                // The right and bottom screen edges cap the size. These caps come after the
                // MinWidth and MinHeight clamps, so near a screen edge they can give a smaller
                // size.
                if (newLeft + newWidth > SystemParameters.PrimaryScreenWidth)
                {
                    newWidth = SystemParameters.PrimaryScreenWidth - newLeft;
                }
                if (newTop + newHeight > SystemParameters.PrimaryScreenHeight)
                {
                    newHeight = SystemParameters.PrimaryScreenHeight - newTop;
                }
                
                Width = newWidth;
                Height = newHeight;
                Left = newLeft;
                Top = newTop;
                
                // Saved directly here as well as through the SizeChanged and LocationChanged
                // handlers, so the values match even when a handler does not fire.
                savedWidth = newWidth;
                savedHeight = newHeight;
                savedLeft = newLeft;
                savedTop = newTop;
            }
            else if (isDragging && 
                e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPoint = e.GetPosition(this);
                // The window origin plus the pointer inside it gives the pointer position in the
                // same device-independent units as Left and Top, at any display scaling.
                Point screenPoint = new Point(Left + currentPoint.X, Top + currentPoint.Y);
                
                // New origin is the pointer position minus the grab offset. With Left=100, a grab
                // at x=40 and the pointer now at x=60, the new Left is 100+60-40=120.
                double newLeft = screenPoint.X - dragStartPoint.X;
                double newTop = screenPoint.Y - dragStartPoint.Y;

                // These limits keep the whole window on the primary screen. If the window is
                // larger than the screen, the limit is negative and the outer Math.Max pins the
                // value to 0.
                double maxLeft = SystemParameters.PrimaryScreenWidth - Width;
                double maxTop = SystemParameters.PrimaryScreenHeight - Height;
                
                newLeft = Math.Max(0, Math.Min(newLeft, maxLeft));
                newTop = Math.Max(0, Math.Min(newTop, maxTop));

                Left = newLeft;
                Top = newTop;
                savedLeft = newLeft;
                savedTop = newTop;
            }
        }

        /// <summary>
        /// Ends any drag or resize when the left button is released and brings the window forward,
        /// as MouseDown does.
        /// </summary>
        private void StopListDRAVONEXWindow_MouseUp(object? sender, MouseButtonEventArgs e)
        {
            BringWindowToTop(); // Активируем при отпускании
            Activate();
            
            if (e.ChangedButton == MouseButton.Left)
            {
                // Clearing both flags and the edge means a stray MouseMove after release changes
                // nothing.
                isDragging = false;
                isResizing = false;
                resizeEdge = 0;
                // Releases the capture taken in MouseDown so other windows receive mouse input
                // again.
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// After loading, sets the window to 712 x 715 at the primary screen's top-left corner,
        /// whatever size and position it had before. The same values are set again in a
        /// Loaded-priority dispatcher callback, which then calls SetWindowTransparency.
        /// </summary>
        private void StopListDRAVONEXWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Устанавливаем размер 712 x 715 пикселей
                UpdateWindowSize();
                
                // Используем асинхронный вызов, чтобы гарантировать, что окно полностью загружено
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Loaded priority so it runs after the layout pass that follows
                    // Loaded, and its size and position values are the ones that remain.
                    try
                    {
                        // НИКОГДА НЕ устанавливаем WindowState = Maximized - это перекрывает приложение!
                        Width = 712;
                        Height = 715;
                        Left = 0;
                        Top = 0;
                        WindowState = WindowState.Normal;
                        
                        // Проверяем наличие HWND прямо сейчас
                        if (new WindowInteropHelper(this).Handle == IntPtr.Zero)
                        {
                            // Если HWND еще не создан, пробуем через Loaded event
                            Dispatcher.BeginInvoke(new Action(() => 
                            { 
                                // If the handle does not exist yet, the call is queued once more
                                // at Loaded priority so it runs after the current queue.
                                SetWindowTransparency(); 
                            }), System.Windows.Threading.DispatcherPriority.Loaded);
                        }
                        else
                        {
                            SetWindowTransparency();
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Gets the native handle and returns if there is none. It changes no window attributes.
        /// </summary>
        private void SetWindowTransparency()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                // НЕ используем SetLayeredWindowAttributes - это ломает отображение!
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Sets the fixed default size and the top-left position in Normal state. Called from the
        /// Loaded handler.
        /// </summary>
        private void UpdateWindowSize()
        {
            try
            {
                // Устанавливаем размер 712 x 715 пикселей
                Width = 712;
                Height = 715;
                Left = 0;
                Top = 0;
                WindowState = WindowState.Normal;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds both panels from scratch: it stores the lists for the header buttons, clears
        /// the panels, and adds one card for each item that has a name, red for stopped items and
        /// cyan for low-stock items. Then it hides or shows the empty-state panel.
        /// </summary>
        public void UpdateStopList(List<StopListItem> stoppedItems, List<StopListItem> lowStockItems)
        {
            try
            {
                // Сохраняем данные для отображения по клику на заголовки
                currentStoppedItems = stoppedItems ?? new List<StopListItem>();
                // The stored copies are never null, even if a null list was passed, so the detail
                // windows opened from the headers get an empty list in that case.
                currentLowStockItems = lowStockItems ?? new List<StopListItem>();
                
                // Очищаем панели
                StoppedItemsPanel.Children.Clear();
                LowStockItemsPanel.Children.Clear();
                
                // Добавляем товары в стопе
                if (stoppedItems != null && stoppedItems.Count > 0)
                {
                    foreach (var item in stoppedItems)
                    {
                        // Null items and items with an empty name are skipped without any error.
                        if (item != null && !string.IsNullOrEmpty(item.ProductName))
                        {
                            // A failure while building one card skips only that card; the loop
                            // continues with the next item.
                            try
                            {
                                var itemElement = CreateStopListItem(item, System.Windows.Media.Colors.Red);
                                StoppedItemsPanel.Children.Add(itemElement);
                            }
                            catch (Exception ex)
                            {
                                // Продолжаем с остальными элементами
                            }
                        }
                    }
                }
                
                // Добавляем товары, которые заканчиваются
                if (lowStockItems != null && lowStockItems.Count > 0)
                {
                    foreach (var item in lowStockItems)
                    {
                        if (item != null && !string.IsNullOrEmpty(item.ProductName))
                        {
                            try
                            {
                                // Cyan selects the non-red palette in CreateStopListItem: a brown
                                // fill with an orange shadow, while the border keeps the cyan.
                                var itemElement = CreateStopListItem(item, System.Windows.Media.Colors.Cyan);
                                LowStockItemsPanel.Children.Add(itemElement);
                            }
                            catch (Exception ex)
                            {
                                // Продолжаем с остальными элементами
                            }
                        }
                    }
                }
                
                // Скрываем сообщение "Стоп листа нет" если есть элементы
                if ((stoppedItems != null && stoppedItems.Count > 0) || 
                    (lowStockItems != null && lowStockItems.Count > 0))
                {
                    EmptyStatePanel.Visibility = System.Windows.Visibility.Hidden;
                    // Принудительно обновляем отображение - как в DRAVONEX
                    this.InvalidateVisual();
                    StoppedItemsPanel.InvalidateVisual();
                    LowStockItemsPanel.InvalidateVisual();
                }
                else
                {
                    EmptyStatePanel.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // On an outer failure, both panels are cleared and the empty state is shown. The
                // stored lists keep whatever was assigned before the failure.
                StoppedItemsPanel.Children.Clear();
                LowStockItemsPanel.Children.Clear();
                EmptyStatePanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one card: a rounded Border with a vertical gradient fill and a drop shadow,
        /// holding the product name and its amount. The palette is chosen from borderColor: exactly
        /// Colors.Red gives the red theme, and any other color gives the brown and orange theme.
        /// </summary>
        private UIElement CreateStopListItem(StopListItem item, System.Windows.Media.Color borderColor)
        {
            // Создаем элемент в стиле iikoFront - кнопка с ярким градиентом и 3D эффектами
            System.Windows.Media.Color topColor, bottomColor, shadowColor;
            
            if (borderColor == System.Windows.Media.Colors.Red)
            {
                // Alpha 217 of 255 makes the fill about 85 percent opaque, so a little of the
                // transparent window background shows through.
                topColor = System.Windows.Media.Color.FromArgb(217, 60, 20, 20);
                bottomColor = System.Windows.Media.Color.FromArgb(217, 40, 10, 10);
                shadowColor = System.Windows.Media.Colors.Red;
            }
            else
            {
                topColor = System.Windows.Media.Color.FromArgb(217, 60, 40, 20);
                bottomColor = System.Windows.Media.Color.FromArgb(217, 40, 25, 10);
                shadowColor = System.Windows.Media.Color.FromRgb(255, 136, 0);
            }
            
            // A vertical gradient from (0,0) to (0,1) runs the fill from the lighter top color to
            // the darker bottom color.
            var gradientBrush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1)
            };
            gradientBrush.GradientStops.Add(new System.Windows.Media.GradientStop(topColor, 0.0));
            gradientBrush.GradientStops.Add(new System.Windows.Media.GradientStop(bottomColor, 1.0));
            
            var shadowEffect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = shadowColor,
                Direction = 315,
                ShadowDepth = 5,
                Opacity = 0.7,
                BlurRadius = 12,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
            };
            
            // The border gradient runs diagonally from the full border color to the same color at
            // alpha 150, so the bottom-right edge is fainter.
            var border = new System.Windows.Controls.Border
            {
                Background = gradientBrush,
                BorderBrush = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 1),
                    GradientStops = new System.Windows.Media.GradientStopCollection
                    {
                        new System.Windows.Media.GradientStop(borderColor, 0.0),
                        new System.Windows.Media.GradientStop(
                            System.Windows.Media.Color.FromArgb(150, borderColor.R, borderColor.G, borderColor.B), 1.0)
                    }
                },
                BorderThickness = new System.Windows.Thickness(2),
                CornerRadius = new System.Windows.CornerRadius(8),
                Margin = new System.Windows.Thickness(0, 8, 0, 8),
                Padding = new System.Windows.Thickness(12, 10, 12, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Effect = shadowEffect
            };
            
            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical
            };
            
            // Название блюда - большой белый жирный шрифт
            var nameText = new System.Windows.Controls.TextBlock
            {
                Text = item.ProductName ?? "Неизвестное блюдо",
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(0, 1),
                    GradientStops = new System.Windows.Media.GradientStopCollection
                    {
                        new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 0.0),
                        new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(220, 220, 220), 1.0)
                    }
                },
                TextWrapping = System.Windows.TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };
            
            // Остаток
            var amountText = new System.Windows.Controls.TextBlock
            {
                Text = $"Остаток: {item.Amount:F2}",
                FontSize = 14,
                Foreground = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 0),
                    GradientStops = new System.Windows.Media.GradientStopCollection
                    {
                        new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(200, 200, 200), 0.0),
                        new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(150, 150, 150), 1.0)
                    }
                },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            
            // A newly created TextBlock has no effect, so this glow in the shadow color is always
            // applied.
            if (nameText.Effect == null)
            {
                nameText.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = shadowColor,
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.5
                };
            }
            
            panel.Children.Add(nameText);
            panel.Children.Add(amountText);
            
            // The Border takes a single child, so the name and amount are grouped in a StackPanel
            // first.
            border.Child = panel;
            border.Visibility = System.Windows.Visibility.Visible;
            border.Opacity = 1.0;
            
            return border;
        }

        /// <summary>
        /// Opens a non-modal detail window with the last stopped list. It is owned by this window,
        /// so it stays above it. Each click opens a new window, and errors are swallowed.
        /// </summary>
        private void StoppedHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var detailWindow = new StopListDetailWindow("В стопе", currentStoppedItems);
                detailWindow.Owner = this;
                detailWindow.Show();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same as the stopped-items header, but it shows the last low-stock list.
        /// </summary>
        private void LowStockHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var detailWindow = new StopListDetailWindow("Заканчиваются", currentLowStockItems);
                detailWindow.Owner = this;
                detailWindow.Show();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Toggles between the collapsed strip and the full view. Collapsing saves the current
        /// height, shrinks the window to 80 and hides ContentGrid. Restoring brings back the saved
        /// height, or 715 if none was saved, shows ContentGrid and flips the arrow glyph.
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (isMinimized)
                {
                    // Восстанавливаем окно - размер по умолчанию 712 x 715 пикселей
                    if (savedHeightBeforeMinimize > 0)
                    {
                        // A height saved before collapsing is used only if it is positive, so
                        // restoring before any collapse falls back to 715.
                        Height = savedHeightBeforeMinimize;
                    }
                    else
                    {
                        Height = 715;
                    }
                    ContentGrid.Visibility = System.Windows.Visibility.Visible;
                    MinimizeButton.Content = "▼";
                    isMinimized = false;
                }
                else
                {
                    // Сворачиваем окно
                    savedHeightBeforeMinimize = Height;
                    Height = 80; // Только заголовок
                    ContentGrid.Visibility = System.Windows.Visibility.Collapsed;
                    MinimizeButton.Content = "▲";
                    isMinimized = true;
                }
                // Keeps the saved height matching the new height in both directions. SizeChanged
                // also updates it once layout runs.
                savedHeight = Height;
            }
            catch (Exception ex)
            {
            }
        }
    }
}
