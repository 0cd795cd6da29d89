/*
 * Hosts two drawing modes: freehand ink on the custom inkCanvas with per-press undo, and a
 * laser-pointer trail drawn through the PPWRCTRL control. Stylus and mouse handlers pass screen
 * points to MoveLazer, which draws each new segment in the red pen style and appends the point to
 * lazerQueue. A 10 ms DispatcherTimer then redraws the oldest segment in the white eraser style,
 * so the trail shrinks from its tail. Stop and Resume switch click-through with WS_EX_TRANSPARENT
 * on the handle captured in OnSourceInitialized, which runs before OnLoaded builds the laser
 * control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;

namespace PPPenControl
{
  /// <summary>
  /// InkWindow.xaml 的交互逻辑
  /// </summary>
  public partial class InkWindow : Window
  {
    /// <summary>
    /// Drawing control for the virtual laser pointer.
    /// </summary>
    private PPWRCTRL ppInkLazer = null;
    /// <summary>
    /// Laser segments are drawn red with penStyle and later redrawn white with penStyleLazerEraser,
    /// the colour also given to the PPWRCTRL constructor.
    /// </summary>
    private PPWRCTRL.PEN_STYLE penStyle;
    private PPWRCTRL.PEN_STYLE penStyleLazerEraser;
    /// <summary>
    /// Set to NORMAL on load; only GetCurrentPressure reads it.
    /// </summary>
    private PPWRCTRL.PPPenType penType;
    private bool isLazer;
    /// <summary>
    /// Created in OnLoaded with a 10 ms interval; each tick takes one entry off the head of
    /// lazerQueue.
    /// </summary>
    private DispatcherTimer lazerTimer;
    /// <summary>
    /// Trail points in screen pixels, oldest first; dummy entries at the head only delay erasing,
    /// by one tick each.
    /// </summary>
    private readonly List<LazerPoint> lazerQueue = new List<LazerPoint>();

    /// <summary>
    /// Pen down flag to detect pre mouse down event.
    /// </summary>
    private bool isPenDown = false;

    /// <summary>
    /// My Window handle.
    /// </summary>
    private IntPtr myHandle;

    /// <summary>
    /// Minimum pressure of lazer pointer.
    /// </summary>
    private const int MIN_PRESSURE = 10;

    /// <summary>
    /// Maximum pressure of lazer pointer.
    /// </summary>
    private const int MAX_PRESSURE = 255;

    /// <summary>
    /// Assigned to inkCanvas.DefaultDrawingAttributes on load, then changed in place by the colour,
    /// pen type and width handlers.
    /// </summary>
    private DrawingAttributes inkAttributes;

    /// <summary>
    /// Parallel undo stacks with one entry per left-button press, each listing the stroke
    /// collections added or removed; they are pushed, popped and cleared together, so their counts
    /// stay equal.
    /// </summary>
    private readonly Stack<List<StrokeCollection>> addStack = new Stack<List<StrokeCollection>>();
    private readonly Stack<List<StrokeCollection>> removeStack = new Stack<List<StrokeCollection>>();

    /// <summary>
    /// Raised by choosing a pen type or turning the laser off; it gates undo grouping and Undo.
    /// </summary>
    private bool useInk = false;
    /// <summary>
    /// Lowered while Clear and UndoInk change strokes, so those changes are not recorded as a new
    /// group.
    /// </summary>
    private bool strokeHandle = true;
    /// <summary>
    /// While set, the mouse handlers return early, since WPF also raises promoted mouse events for
    /// the same stylus contact.
    /// </summary>
    private bool isLazerAndStylus = false; // Lazer and Stylus detected at the same time

    public InkWindow()
    {
      InitializeComponent();

      // Scale factors where 1.0 means 96 DPI, read at construction.
      var dpi = VisualTreeHelper.GetDpi(this);
      dpiX = dpi.DpiScaleX;
      dpiY = dpi.DpiScaleY;
    }

    private readonly double dpiX;
    private readonly double dpiY;

    private void InkWindow_OnSourceInitialized(object sender, EventArgs e)
    {
      // The handle exists only from SourceInitialized on; OnLoaded parents the laser control to
      // it, and Stop and Resume change its style.
      this.myHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

      // init wintab
      if (PPWTPRES.Init(1))
      {
        Console.WriteLine("PPWTPRES init success.");
      }
      else
      {
        Console.WriteLine("PPWTPRES init fail!");
      }
    }

    private void InkWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
      // WorkingArea is in device pixels, like the PointToScreen results that the laser handlers
      // pass to the control created here at 0,0.
      Rectangle mainDisplay = Screen.PrimaryScreen.WorkingArea;

      try
      {
        this.ppInkLazer = new PPWRCTRL(
          0,
          0,
          0,
          mainDisplay.Width,
          mainDisplay.Height,
          this.myHandle,
          101,
          PPWRCTRL.WRC_WRITE_MODE_INFINITY,
          PPWRCTRL.WRC_BG_BY_LAYERED_TRANSPARENT,
          string.Empty,
          RGB(System.Windows.Media.Colors.White),
          1000,
          null,
          0,
          IntPtr.Zero);
      }
      catch (Exception err)
      {
        MessageBox.Show("Init error: " + err);
        this.Close();
        return;
      }

      penStyle = new PPWRCTRL.PEN_STYLE(3, 0, 0, RGB(System.Windows.Media.Colors.Red), 0, false, 50, 1, "");
      penStyle.lpBmpPath = string.Empty;

      penType = PPWRCTRL.PPPenType.NORMAL;

      penStyleLazerEraser = new PPWRCTRL.PEN_STYLE(3, 0, 0, RGB(System.Windows.Media.Colors.White), 0, false, byte.MaxValue, 0, "");

      // set display max size, 设置最大绘图面积
      ppInkLazer?.Show(PPWRCTRL.SW_SHOWNOACTIVATE);

      inkAttributes = new DrawingAttributes();
      inkAttributes.Color = Colors.Black;
      inkAttributes.IsHighlighter = false;
      inkAttributes.IgnorePressure = false;
      inkAttributes.FitToCurve = true;
      inkAttributes.StylusTip = StylusTip.Rectangle;
      inkAttributes.Width = 5;
      inkAttributes.Height = 5;

      inkCanvas.DefaultDrawingAttributes = inkAttributes;
      inkCanvas.IsEnabled = true;
      inkCanvas.EditingMode = InkCanvasEditingMode.None;
      inkCanvas.EraserShape = new RectangleStylusShape(5, 10);
      // The preview event runs before the canvas starts a stroke, so the undo group exists before
      // Strokes_StrokesChanged appends to it.
      inkCanvas.PreviewMouseLeftButtonDown += InkCanvas_PreviewMouseLeftButtonDown;
      inkCanvas.Strokes.StrokesChanged += Strokes_StrokesChanged;
      inkCanvas.FilterPlugIn.StylusDown += Filter_StylusDown;
      inkCanvas.FilterPlugIn.StylusMove += Filter_StylusMove;
      inkCanvas.FilterPlugIn.StylusUp += Filter_StylusUp;

      lazerTimer = new DispatcherTimer();
      lazerTimer.Interval = TimeSpan.FromMilliseconds(10);
      lazerTimer.Tick += LazerTimer_Tick;

      // When the index changes, these assignments raise the selection handlers; PenWidth 1 gives
      // height and width (1 + 1) * 5 = 10 and a 20 by 20 eraser.
      this.ColorPalette.colorBox.SelectedIndex = 0;
      PenType.SelectedIndex = 0;
      PenWidth.SelectedIndex = 1;
    }

    /// <summary>
    /// Ends a laser press for pen input, since InkWindow_OnStylusUp does not lower isPenDown.
    /// </summary>
    private void Filter_StylusUp(object sender, System.Windows.Input.StylusPlugIns.RawStylusInput e)
    {
      isPenDown = false;
    }

    private void Filter_StylusMove(object sender, System.Windows.Input.StylusPlugIns.RawStylusInput e)
    {
    }

    private void Filter_StylusDown(object sender, System.Windows.Input.StylusPlugIns.RawStylusInput e)
    {
    }

    private void InkWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      this.ppInkLazer?.Destroy();
      PPWTPRES.UnInit();
      Console.WriteLine("Close ink window.");
    }

    /// <summary>
    /// Stylus press in laser mode; isLazerAndStylus makes the window ignore the promoted mouse
    /// press.
    /// </summary>
    private void InkWindow_OnStylusDown(object sender, StylusDownEventArgs e)
    {
      if (ppInkLazer != null && !isPenDown && isLazer)
      {
        isPenDown = true;
        isLazerAndStylus = true;
        var pt = e.GetPosition(this);
        pt = this.PointToScreen(pt);
        int pressure = MIN_PRESSURE;
        StartLazer(pt, pressure);

        Console.WriteLine("lazerTimer Start from stylus");
      }
    }

    private void InkWindow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (isLazerAndStylus) return;
      if (ppInkLazer != null && !isPenDown && isLazer)
      {
        isPenDown = true;
        var pt = e.GetPosition(this);
        pt = this.PointToScreen(pt);
        int pressure = MIN_PRESSURE;
        StartLazer(pt, pressure);
        Console.WriteLine("lazerTimer Start from mouse");
      }
    }

    private void InkWindow_OnStylusMove(object sender, StylusEventArgs e)
    {
      if (isPenDown && isLazer)
      {
        var pt = e.GetPosition(this);
        pt = this.PointToScreen(pt);
        int pressure = MIN_PRESSURE; // 手写笔
        MoveLazer(pt, pressure);
      }
    }

    private void InkWindow_OnMouseMove(object sender, MouseEventArgs e)
    {
      if (isLazerAndStylus) return;
      if (isPenDown && isLazer)
      {
        var pt = e.GetPosition(this);
        pt = this.PointToScreen(pt);
        int pressure = MIN_PRESSURE; // 没有压感
        MoveLazer(pt, pressure);
      }
    }

    private void InkWindow_OnStylusUp(object sender, StylusEventArgs e)
    {
      isLazerAndStylus = false;
    }

    /// <summary>
    /// During a stylus contact, the stylus path clears isPenDown instead.
    /// </summary>
    private void InkWindow_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (isLazerAndStylus) return;
      isPenDown = false;
    }

    /// <summary>
    /// Replaces the queue with two dummies and the first point, so erasing starts two ticks after
    /// the press.
    /// </summary>
    private void StartLazer(Point pt, int pressure)
    {
      lazerTimer.Stop();
      lock (lazerQueue)
      {
        lazerQueue.Clear();
        // add dummy points to create a solid start
        lazerQueue.Add(new LazerPoint() { IsDummy = true });
        lazerQueue.Add(new LazerPoint() { IsDummy = true });
        lazerQueue.Add(new LazerPoint() { X = (int)pt.X, Y = (int)pt.Y, Pressure = pressure });
      }

      lazerTimer.Start();
    }

    /// <summary>
    /// Draws the segment from the last queued point to pt as its own down-move-move-up in red, then
    /// queues pt so the timer can later erase that same segment. With an empty queue nothing is
    /// drawn, and three dummies go in before pt.
    /// </summary>
    private void MoveLazer(Point pt, int pressure)
    {
      LazerPoint lastPoint = lazerQueue.LastOrDefault();
      if (lastPoint != null)
      {
        // 需要设置笔型
        ppInkLazer.SetPen(PPWRCTRL.PPPenType.NORMAL, penStyle);
        ppInkLazer.LButtonDown(0, lastPoint.X, lastPoint.Y, lastPoint.Pressure);
        ppInkLazer.MouseMove(0, lastPoint.X, lastPoint.Y, lastPoint.Pressure);
        ppInkLazer.MouseMove(0, (int)pt.X, (int)pt.Y, pressure);
        ppInkLazer.LButtonUp(0, (int)pt.X, (int)pt.Y, pressure);
      }
      else
      {
        // add dummy points to create a solid start
        lazerQueue.Add(new LazerPoint() { IsDummy = true });
        lazerQueue.Add(new LazerPoint() { IsDummy = true });
        lazerQueue.Add(new LazerPoint() { IsDummy = true });
      }

      lazerQueue.Add(new LazerPoint()
      {
        X = (int)pt.X,
        Y = (int)pt.Y,
        Pressure = pressure,
      });
    }

    /// <summary>
    /// Erases one segment per tick; with one entry or none left, it clears the queue and canvas,
    /// and it stops the timer only after release. Example: a press held still gives [d, d, p0];
    /// ticks 1 and 2 drop the dummies, and tick 3 clears p0 but keeps ticking.
    /// </summary>
    private void LazerTimer_Tick(object sender, EventArgs e)
    {
      if (lazerQueue.Count > 1)
      {
        EraseFirstPoint();
      }
      else
      {
        if (!isPenDown) lazerTimer.Stop();
        lazerQueue.Clear();
        ppInkLazer.ClearCanvas();
      }
    }

    /// <summary>
    /// A real head is erased by redrawing its segment to the new head in white; a dummy head is
    /// just dropped.
    /// </summary>
    private void EraseFirstPoint()
    {
      LazerPoint first, second;
      lock (lazerQueue)
      {
        if (lazerQueue.Count <= 1) return;

        if (lazerQueue[0].IsDummy)
        {
          // drop dummy points
          lazerQueue.RemoveAt(0);
          return;
        }

        first = lazerQueue[0];
        second = lazerQueue[1];

        lazerQueue.RemoveAt(0);
      }

      ppInkLazer.SetPen(PPWRCTRL.PPPenType.NORMAL, penStyleLazerEraser);
      ppInkLazer.LButtonDown(0, first.X, first.Y, first.Pressure);
      ppInkLazer.MouseMove(0, first.X, first.Y, first.Pressure);
      ppInkLazer.MouseMove(0, second.X, second.Y, second.Pressure);
      ppInkLazer.LButtonUp(0, second.X, second.Y, second.Pressure);
    }


    /// <summary>
    /// Needs a group pushed by the press handler, since Peek on an empty stack throws
    /// InvalidOperationException.
    /// </summary>
    private void Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
    {
      if (strokeHandle)
      {
        addStack.Peek().Add(e.Added);
        removeStack.Peek().Add(e.Removed);
      }
    }

    /// <summary>
    /// Runs only in ink mode; a press that changes no strokes leaves an empty group, and undoing
    /// that group changes nothing.
    /// </summary>
    private void InkCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (useInk)
      {
        addStack.Push(new List<StrokeCollection>());
        removeStack.Push(new List<StrokeCollection>());
      }
    }

    private void ColorPalette_OnColorChanged(object sender, ColorChangedArgs e)
    {
      inkAttributes.Color = e.NewColor.Color;
    }

    private void PenType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      useInk = true;
      SetInkModes();
      SetInkSize();
    }

    private void PenWidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      SetInkSize();
    }

    /// <summary>
    /// Height is 5 per width step; types 1 and 4 are half as wide, and the others are square with
    /// an eraser of 10 per step. Example: PenWidth 2 gives height 15 and width 7.5 or 15.
    /// </summary>
    private void SetInkSize()
    {
      if (PenType.SelectedIndex < 0) return;
      if (PenWidth.SelectedIndex < 0) return;
      inkAttributes.Height = (PenWidth.SelectedIndex + 1) * 5;
      if (PenType.SelectedIndex == 1 || PenType.SelectedIndex == 4)
      {
        inkAttributes.Width = inkAttributes.Height / 2;
      }
      else
      {
        inkAttributes.Width = inkAttributes.Height;
        inkCanvas.EraserShape = new RectangleStylusShape((PenWidth.SelectedIndex + 1) * 10, (PenWidth.SelectedIndex + 1) * 10);
      }
    }

    /// <summary>
    /// Resets every setting a type may change so that none carries over, then applies the index: 1
    /// shears the rectangular tip, 2 uses WinTab pressure, 3 uses chalk, 4 draws as highlighter and
    /// 5 erases whole strokes.
    /// </summary>
    private void SetInkModes()
    {
      inkAttributes.IsHighlighter = false;
      inkAttributes.Width = inkAttributes.Height;
      inkAttributes.StylusTipTransform = new Matrix(1, 0, 0, 1, 0, 0);
      inkAttributes.IgnorePressure = true;

      inkCanvas.DisableChalk();
      inkCanvas.UseWinTabPressure = false;
      inkCanvas.EditingMode = InkCanvasEditingMode.Ink;

      if (PenType.SelectedIndex == 0) // 钢笔
      {
        inkAttributes.StylusTip = StylusTip.Ellipse;
      }
      if (PenType.SelectedIndex == 1) // 斜尖笔
      {
        inkAttributes.StylusTip = StylusTip.Rectangle; // 斜笔头
        inkAttributes.Width = inkAttributes.Height / 2;
        inkAttributes.StylusTipTransform = new Matrix(1, 1.1, -0.1, 1, 0, 0);
      }
      if (PenType.SelectedIndex == 2) // 压感笔
      {
        inkAttributes.StylusTip = StylusTip.Ellipse; // 圆笔头
        inkAttributes.IgnorePressure = false;
        inkCanvas.UseWinTabPressure = true;
      }
      if (PenType.SelectedIndex == 3) // 粉笔
      {
        inkAttributes.StylusTip = StylusTip.Rectangle; // 斜笔头
        inkCanvas.EnableChalk();
      }
      else if (PenType.SelectedIndex == 4) // 荧光笔
      {
        inkAttributes.StylusTip = StylusTip.Rectangle; // 斜笔头
        inkAttributes.IsHighlighter = true;
      }
      else if (PenType.SelectedIndex == 5) // 白板笔
      {
        inkAttributes.StylusTip = StylusTip.Rectangle; // 斜笔头
        inkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
      }
      Console.WriteLine("EditingMode=" + inkCanvas.EditingMode.ToString());
    }

    private void BtnUndo_OnClick(object sender, RoutedEventArgs e)
    {
      Undo();
    }

    private void BtnClear_OnClick(object sender, RoutedEventArgs e)
    {
      Clear();
    }


    /// <summary>
    /// Recording is off while strokes are cleared, so the change is not recorded and
    /// Strokes_StrokesChanged never calls Peek on stacks that may be empty.
    /// </summary>
    private void Clear()
    {
      ppInkLazer?.ClearCanvas();
      lazerQueue.Clear();
      lazerTimer.Stop();
      strokeHandle = false;
      inkCanvas.Strokes.Clear();
      addStack.Clear();
      removeStack.Clear();
      strokeHandle = true;
      Console.WriteLine("Clear ink.");
    }

    private void Undo()
    {
      if (useInk)
      {
        UndoInk();
      }
    }

    /// <summary>
    /// Re-adds what the newest group removed, then removes what it added, with recording off.
    /// </summary>
    private void UndoInk()
    {
      strokeHandle = false;
      if (removeStack.Count > 0)
      {
        List<StrokeCollection> lst = removeStack.Pop();
        foreach (StrokeCollection strokes in lst)
        {
          inkCanvas.Strokes.Add(strokes);
        }
      }
      if (addStack.Count > 0)
      {
        List<StrokeCollection> lst = addStack.Pop();
        foreach (StrokeCollection strokes in lst)
        {
          inkCanvas.Strokes.Remove(strokes);
        }
      }
      strokeHandle = true;
    }


    /// <summary>
    /// Builds the Win32 COLORREF layout 0x00BBGGRR with red in the low byte; RGB(255, 0, 0) =
    /// 0x0000FF.
    /// </summary>
    public static uint RGB(int r, int g, int b)
    {
      return (uint)((byte)r | (byte)g << 8 | (byte)b << 16);
    }

    public static uint RGB(System.Windows.Media.Color color)
    {
      return (uint)(color.R | color.G << 8 | color.B << 16);
    }

    /// <summary>
    /// Uses WinTab pressure only for the two brush types; NORMAL, set on load, yields MIN_PRESSURE.
    /// </summary>
    private int GetCurrentPressure()
    {
      return penType == PPWRCTRL.PPPenType.WRITING_BRUSH_BY_SPEED ||
             penType == PPWRCTRL.PPPenType.WRITING_BRUSH_BY_PRESSURE
        ? PPWTPRES.GetCurrentPressure()
        : MIN_PRESSURE;
    }

    private void BtnClose_OnClick(object sender, RoutedEventArgs e)
    {
      Stop();
      btnClose.Content = "Resume";
    }

    private void BtnClose_OnUnchecked(object sender, RoutedEventArgs e)
    {
      Resume();
      btnClose.Content = "Stop";
    }

    private void InkWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        btnClose.IsChecked = true;
      }
    }

    /// <summary>
    /// Disables inking and sets WS_EX_TRANSPARENT so mouse input passes through to the windows
    /// beneath.
    /// </summary>
    public void Stop()
    {
      btnClose.IsChecked = true; // keeps the toggle in step, so that ResumeFromOutside() resumes
      inkCanvas.IsEnabled = false;
      SetWindowExTransparent(this.myHandle);
      Console.WriteLine("Stopped");
    }

    private void Resume()
    {
      inkCanvas.IsEnabled = true;
      SetWindowExNotTransparent(this.myHandle);
      Console.WriteLine("Resunmed");
    }

    public void ResumeFromOutside()
    {
      btnClose.IsChecked = false;
    }

    [DllImport("user32.dll")]
    internal static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")]
    internal static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
    private const int GWL_EXSTYLE = (-20);
    private const int WS_EX_TRANSPARENT = 0x00000020;

    private InkCanvasEditingMode lastModeBeforeLazer;

    /// <summary>
    /// Saves the ink editing mode and sets None so pointer input draws only the laser; useInk false
    /// stops undo grouping.
    /// </summary>
    private void BtnLazer_OnChecked(object sender, RoutedEventArgs e)
    {
      isLazer = true;
      useInk = false;
      lastModeBeforeLazer = inkCanvas.EditingMode;
      inkCanvas.EditingMode = InkCanvasEditingMode.None;
    }

    /// <summary>
    /// Restores the saved mode; useInk becomes true even if no pen type was chosen.
    /// </summary>
    private void BtnLazer_OnUnchecked(object sender, RoutedEventArgs e)
    {
      isLazer = false;
      useInk = true;
      inkCanvas.EditingMode = lastModeBeforeLazer;
    }

    /// <summary>
    /// Reads and rewrites the extended style so only the transparent bit changes.
    /// </summary>
    public static void SetWindowExTransparent(IntPtr hwnd)
    {
      var extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
      SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT);
    }

    public static void SetWindowExNotTransparent(IntPtr hwnd)
    {
      var extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
      SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle & ~WS_EX_TRANSPARENT);
    }


    /// <summary>
    /// The mask keeps the upper 24 bits of the message extra info; a match with MI_WP_SIGNATURE
    /// marks a mouse message that came from pen or touch input.
    /// </summary>
    private const uint SIGNATURE_MASK = 0xFFFFFF00;
    private const uint MI_WP_SIGNATURE = 0xFF515700;

    [DllImport("user32.dll")]
    private static extern uint GetMessageExtraInfo();

    private bool IsStylus()
    {
      uint extraInfo = GetMessageExtraInfo();
      // Check if the signature matches that of a pen
      return (extraInfo & SIGNATURE_MASK) == MI_WP_SIGNATURE;
    }
  }
}
