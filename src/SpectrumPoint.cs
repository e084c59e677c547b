/// <summary>
/// A mutable pair of doubles, the point type that Calibration interpolates between.
/// </summary>
internal class SpectrumPoint
{
  public double Key;
  public double Value;
  public SpectrumPoint(double key, double value) {
    Key = key;
    Value = value;
  }
}
