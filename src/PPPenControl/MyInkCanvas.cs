/*
 * Extends InkCanvas with a WinTab pressure plug-in placed before the dynamic renderer, a filter
 * plug-in at the end, and a switch between the default and a chalk dynamic renderer. When a stroke
 * is collected, it is either replaced by a ChalkStroke or given the points gathered by the WinTab
 * plug-in. The chalk renderer and ChalkStroke draw alike: line segments under a tiled 64-unit mask
 * image, each added only once the pointer has moved past a distance threshold.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PPPenControl
{
  class MyInkCanvas : InkCanvas
  {
    public bool UseWinTabPressure
    {
      get => winTabPlugIn.UseWinTabPressure;
      set => winTabPlugIn.UseWinTabPressure = value;
    }

    public MyStylusPlugIn FilterPlugIn { get; private set; } = new MyStylusPlugIn();

    private readonly WinTabStylusPlugIn winTabPlugIn = new WinTabStylusPlugIn();

    private readonly ChalkDynamicRenderer _chalkRenderer = new ChalkDynamicRenderer();
    private readonly DynamicRenderer _defaultDynamicRenderer;

    public MyInkCanvas()
    {
      // Inserting at the renderer's index puts the WinTab plug-in ahead of it, so the plug-in sees
      // input first.
      int index = StylusPlugIns.IndexOf(DynamicRenderer);
      StylusPlugIns.Insert(index, winTabPlugIn);
      StylusPlugIns.Add(FilterPlugIn);

      // The chalk renderer keeps the attributes instance current at construction; the default
      // renderer is saved for DisableChalk.
      _chalkRenderer.DrawingAttributes = DefaultDrawingAttributes;
      _defaultDynamicRenderer = DynamicRenderer;
    }

    public void EnableChalk()
    {
      DynamicRenderer = _chalkRenderer;
      isChalk = true;
      Console.WriteLine("Enable chalk, current renderer is " + DynamicRenderer);
    }

    public void DisableChalk()
    {
      DynamicRenderer = _defaultDynamicRenderer;
      isChalk = false;
      Console.WriteLine("Disable chalk, current renderer is " + DynamicRenderer);
    }

    private bool isChalk = false;

    /// <summary>
    /// In chalk mode, the collected stroke is swapped for a ChalkStroke over the same points, using
    /// the current colour and height, and the base receives new args carrying it.
    /// </summary>
    protected override void OnStrokeCollected(InkCanvasStrokeCollectedEventArgs e)
    {
      if (isChalk)
      {
        // Remove the stroke added by the dynamic renderer and
        // add a 'chalk-like' stroke instead.
        Strokes.Remove(e.Stroke);
        ChalkStroke stroke = new ChalkStroke(e.Stroke.StylusPoints, DefaultDrawingAttributes.Color, DefaultDrawingAttributes.Height);
        Strokes.Add(stroke);

        InkCanvasStrokeCollectedEventArgs args = new InkCanvasStrokeCollectedEventArgs(stroke);
        base.OnStrokeCollected(args);
      }
      else
      {
        try
        {
          // In WinTab mode, the stroke's points are replaced by the plug-in's list, minus its last
          // entry when it holds more than two; an exception is only logged, and the stroke is
          // still collected.
          if (UseWinTabPressure)
          {
            var winTabPoints = winTabPlugIn.WinTabPoints;
            if (winTabPoints != null)
            {
              if (winTabPoints.Count > 2)
              {
                winTabPoints.RemoveAt(winTabPoints.Count - 1);
              }

              e.Stroke.StylusPoints = winTabPoints;
            }
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex);
        }

        base.OnStrokeCollected(e);
      }


      // Cleared on both paths so the next stroke starts without old WinTab points.
      winTabPlugIn.WinTabPoints = null;
    }

  }

  class ChalkDynamicRenderer : DynamicRenderer
  {
    private Point prevPoint;
    /// <summary>
    /// ThreadStatic because OnDraw runs on the renderer's own thread; each thread builds and
    /// freezes its own mask brush on first draw.
    /// </summary>
    [ThreadStatic] private static ImageSource imageSource;
    [ThreadStatic] private static ImageBrush imageBrush;

    protected override void OnStylusDown(RawStylusInput rawStylusInput)
    {
      // Negative infinity makes the first point of a stroke always pass the distance test.
      prevPoint = new Point(double.NegativeInfinity, double.NegativeInfinity);
      base.OnStylusDown(rawStylusInput);
    }

    protected override void OnDraw(DrawingContext drawingContext, StylusPointCollection stylusPoints, Geometry geometry, Brush fillBrush)
    {
      if (imageSource == null)
      {
        imageSource = new BitmapImage(new Uri("pack://application:,,,/PPPenControl;Component/mask.png"));
        imageSource.Freeze();
      }

      if (imageBrush == null)
      {
        imageBrush = new ImageBrush();
        imageBrush.ImageSource = imageSource;
        imageBrush.TileMode = TileMode.FlipXY;
        imageBrush.Viewport = new Rect(0, 0, 64, 64);
        imageBrush.ViewportUnits = BrushMappingMode.Absolute;
        imageBrush.Freeze();
      }

      // Pen thickness comes from Height and spacing from Width: with Width 10, a segment is added
      // only for a point more than 10 units from the last drawn one.
      Pen pen = new Pen(fillBrush, DrawingAttributes.Height);

      for (int i = 0; i < stylusPoints.Count; i++)
      {
        Point currentPoint = (Point)stylusPoints[i];
        if (Point.Subtract(prevPoint, currentPoint).Length > DrawingAttributes.Width)
        {
          drawingContext.PushOpacityMask(imageBrush);
          drawingContext.DrawLine(pen, prevPoint, currentPoint);
          drawingContext.Pop();
          prevPoint = currentPoint;
        }
      }
    }
  }

  class ChalkStroke : Stroke
  {
    /// <summary>
    /// Shared by all instances; the first constructor sets the tiling and freezes both, guarded by
    /// the static isBrushSet.
    /// </summary>
    private static readonly ImageSource imageSource = new BitmapImage(new Uri("pack://application:,,,/PPPenControl;Component/mask.png"));
    private static readonly ImageBrush imageBrush = new ImageBrush(imageSource);

    private readonly Pen pen;
    private readonly double height;
    private readonly double width;
    private readonly SolidColorBrush brush;
    private static bool isBrushSet;

    public ChalkStroke(StylusPointCollection stylusPoints, Color color, double strokeHeight)
      : base(stylusPoints)
    {
      if (!isBrushSet)
      {
        imageSource.Freeze();

        imageBrush.TileMode = TileMode.FlipXY;
        imageBrush.Viewport = new Rect(0, 0, 64, 64);
        imageBrush.ViewportUnits = BrushMappingMode.Absolute;
        imageBrush.Freeze();

        isBrushSet = true;
      }

      // Spacing is half the height, so height 10 draws segments only between points more than 5
      // units apart; DrawCore ignores its drawingAttributes argument.
      height = strokeHeight;
      width = strokeHeight / 2;

      brush = new SolidColorBrush(color);
      pen = new Pen(brush, height);
    }

    protected override void DrawCore(DrawingContext drawingContext, DrawingAttributes drawingAttributes)
    {
      Point prevPoint = new Point(double.NegativeInfinity, double.NegativeInfinity);

      for (int i = 0; i < StylusPoints.Count; i++)
      {
        Point currentPoint = (Point)StylusPoints[i];
        if (Point.Subtract(prevPoint, currentPoint).Length > width)
        {
          drawingContext.PushOpacityMask(imageBrush);
          drawingContext.DrawLine(pen, prevPoint, currentPoint);
          drawingContext.Pop();
          prevPoint = currentPoint;
        }
      }
    }
  }
}
