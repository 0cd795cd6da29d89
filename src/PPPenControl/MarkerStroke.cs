/*
 * Holds a point list seeded with its start point; a default instance has null Points.
 */
using System.Collections.Generic;
using System.Windows;

namespace PPPenControl
{
  struct MarkerStroke
  {
    public MarkerStroke(Point startPoint)
    {
      Points = new List<Point>() { startPoint };
    }

    public List<Point> Points;
  }
}
