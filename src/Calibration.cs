/// <summary>
/// Holds key/value points and maps between them by piecewise linear interpolation.
/// InterpolateOutput finds a value for a key, and InterpolateInput finds a key for a value. Each
/// does a binary search over the column it reads, so that column must ascend. Inputs beyond either
/// end are extrapolated along the first or last segment, and fewer than two points throws. For
/// points (0,0) and (10,100), an input of 5 gives 50 and an input of 20 gives 200.
/// </summary>
internal class Calibration
{
  /// <summary>
  /// The initial capacity of 32768 only reserves space; Count still starts at zero.
  /// </summary>
  private System.Collections.Generic.List<SpectrumPoint> points = new System.Collections.Generic.List<SpectrumPoint>(32768);

  public void Add(SpectrumPoint point) {
    points.Add(point);
  }

  public void AddPoint(double key, double value) {
    points.Add(new SpectrumPoint(key, value));
  }

  public int Count {
    get { return points.Count; }
  }

  public SpectrumPoint this[int index] {
    get { return points[index]; }
    set { points[index] = value; }
  }

  public double InterpolateOutput(double input) {
    if (Count < 2) {
      throw new System.Exception(StringResources.GetString(11256));
    }
    int lower;
    int upper;
    if (input <= this[0].Key) {
      lower = 0;
      upper = 1;
    }
    else if (input >= this[Count - 1].Key) {
      lower = Count - 2;
      upper = Count - 1;
    }
    else {
      lower = 0;
      upper = Count - 1;
      int iterations = 0;
      // Keeps Key[lower] < input <= Key[upper] while halving the gap, and stops once the indices
      // are adjacent or after 1000 halvings.
      while (iterations < 1000 && upper > lower + 1) {
        int middle = (upper + lower) / 2;
        if (input > this[middle].Key) {
          lower = middle;
        }
        else {
          upper = middle;
        }
        iterations++;
      }
      if (iterations >= 1000) {
        throw new System.Exception(StringResources.GetString(11179));
      }
    }
    return (input - this[lower].Key) / (this[upper].Key - this[lower].Key) * (this[upper].Value - this[lower].Value) + this[lower].Value;
  }

  public double InterpolateInput(double output) {
    if (Count < 2) {
      throw new System.Exception(StringResources.GetString(11256));
    }
    int lower;
    int upper;
    if (output <= this[0].Value) {
      lower = 0;
      upper = 1;
    }
    else if (output >= this[Count - 1].Value) {
      lower = Count - 2;
      upper = Count - 1;
    }
    else {
      lower = 0;
      upper = Count - 1;
      int iterations = 0;
      while (iterations < 1000 && upper > lower + 1) {
        int middle = (upper + lower) / 2;
        if (output > this[middle].Value) {
          lower = middle;
        }
        else {
          upper = middle;
        }
        iterations++;
      }
      if (iterations >= 1000) {
        throw new System.Exception(StringResources.GetString(11179));
      }
    }
    return (output - this[lower].Value) / (this[upper].Value - this[lower].Value) * (this[upper].Key - this[lower].Key) + this[lower].Key;
  }
}
