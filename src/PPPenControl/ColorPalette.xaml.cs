/*
 * Turns a selection in colorBox into a ColorChanged event carrying the chosen brush;
 * InitializeComponent in the constructor builds colorBox before any selection can arrive.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace PPPenControl
{
  /// <summary>
  /// Ink colour chooser: raises ColorChanged with the chosen colour.
  /// </summary>
  public partial class ColorPalette : UserControl
  {
    public event EventHandler<ColorChangedArgs> ColorChanged;

    public ColorPalette()
    {
      InitializeComponent();
    }

    private void ColorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // A cleared selection (null) or an item that is not a SolidColorBrush raises nothing, so
      // listeners only receive a brush.
      if (colorBox.SelectedItem is SolidColorBrush brush)
      {
        ColorChanged?.Invoke(this, new ColorChangedArgs { NewColor = brush });
      }
    }
  }

  public class ColorChangedArgs : EventArgs
  {
    public SolidColorBrush NewColor { get; set; }
  }
}
