/*
 * Mutable trail point in screen pixels; dummy entries only delay erasing.
 */
namespace PPPenControl
{
  class LazerPoint
  {
    public int X;
    public int Y;
    public int Pressure;
    public bool IsDummy;
  }
}
