/// <summary>
/// Runs in-place radix-2 Fourier transforms on doubles that interleave real and imaginary parts,
/// with a power-of-two length. Each transform reorders the data with BitReverse, runs the butterfly
/// stages, then scales through ApplyScaling according to ScalePower. Direction gives the sign of
/// the forward exponent, and its negation is used for the inverse. TransformWithTables caches
/// twiddle factors in fields across calls, and TransformReal builds a real-input transform on top
/// of it.
/// </summary>
internal class ComplexFft
{
  private int scalePower;
  private int direction;
  /// <summary>
  /// Cosines and sines for every stage in stage order. They are rebuilt whenever a call uses a
  /// different length.
  /// </summary>
  private double[] cosTable;
  private double[] sinTable;

  public void TransformComplex(double[] data, bool forward) {
    int n = data.Length;
    if ((n & n - 1) != 0) {
      throw new System.ArgumentException(StringResources.GetString(10267) + n.ToString() + StringResources.GetString(10278));
    }
    // From here n counts complex values, so data holds 2n doubles.
    n /= 2;
    BitReverse(data, n);
    double sign = forward ? Direction : -Direction;
    int mmax = 1;
    // Each pass merges blocks of mmax complex values into blocks of 2·mmax. The twiddle starts at
    // 1 and is rotated by theta for each of the mmax positions.
    while (n > mmax) {
      int step = 2 * mmax;
      double theta = sign * System.Math.PI / mmax;
      double wr = 1d;
      double wi = 0d;
      double wpr = System.Math.Cos(theta);
      double wpi = System.Math.Sin(theta);
      for (int m = 0; m < step; m += 2) {
        for (int i = m; i < 2 * n; i += 2 * step) {
          int j = i + step;
          double tempRe = wr * data[j] - wi * data[j + 1];
          double tempIm = wi * data[j] + wr * data[j + 1];
          data[j] = data[i] - tempRe;
          data[j + 1] = data[i + 1] - tempIm;
          data[i] = data[i] + tempRe;
          data[i + 1] = data[i + 1] + tempIm;
        }
        double wtemp = wr;
        wr = wr * wpr - wi * wpi;
        wi = wi * wpr + wtemp * wpi;
      }
      mmax = step;
    }
    ApplyScaling(data, n, forward);
  }

  public void TransformWithTables(double[] data, bool forward) {
    int n = data.Length;
    if ((n & n - 1) != 0) {
      throw new System.ArgumentException(StringResources.GetString(10267) + n.ToString() + StringResources.GetString(10278));
    }
    n /= 2;
    BitReverse(data, n);
    // The stages need 1 + 2 + ... + n/2 = n - 1 factors, read in order through k, so arrays of
    // length n suffice.
    if (cosTable == null || cosTable.Length != n) {
      BuildTables(n);
    }
    double sign = forward ? Direction : -Direction;
    int mmax = 1;
    int k = 0;
    while (n > mmax) {
      int step = 2 * mmax;
      for (int m = 0; m < step; m += 2) {
        double wr = cosTable[k];
        // The tables hold positive angles only; applying the sign here lets one table serve both
        // directions.
        double wi = sign * sinTable[k++];
        for (int i = m; i < 2 * n; i += 2 * step) {
          int j = i + step;
          double tempRe = wr * data[j] - wi * data[j + 1];
          double tempIm = wi * data[j] + wr * data[j + 1];
          data[j] = data[i] - tempRe;
          data[j + 1] = data[i + 1] - tempIm;
          data[i] = data[i] + tempRe;
          data[i + 1] = data[i + 1] + tempIm;
        }
      }
      mmax = step;
    }
    ApplyScaling(data, n, forward);
  }

  public void TransformReal(double[] data, bool forward) {
    int n = data.Length;
    if ((n & n - 1) != 0) {
      throw new System.ArgumentException(StringResources.GetString(10267) + n.ToString() + StringResources.GetString(10278));
    }
    // c2 is +1 forward and -1 inverse; it flips the angle and the sign of the mixing terms in the
    // split loop.
    double c2 = -1d;
    if (forward) {
      TransformWithTables(data, true);
      c2 = 1d;
      // ApplyScaling used the complex length n/2. This extra 2^((P-1)/2) makes the total
      // n^((P-1)/2) for the full real length n.
      if (ScalePower != 1) {
        double forwardScale = System.Math.Pow(2d, (ScalePower - 1) / 2d);
        for (int i = 0; i < data.Length; i++) {
          data[i] *= forwardScale;
        }
      }
    }
    double theta = Direction * c2 * 2d * System.Math.PI / n;
    double wpr = System.Math.Cos(theta);
    double wpi = System.Math.Sin(theta);
    double wr = wpr;
    double wi = wpi;
    // Combines bin i with its mirror n/2 - i, which forms the real signal's half-spectrum forward
    // or repacks it for the inverse. At i = n/4 both indices meet.
    for (int i = 1; i <= n / 4; i++) {
      int j = n / 2 - i;
      double mirrorRe = data[2 * j];
      double mirrorIm = data[2 * j + 1];
      double re = data[2 * i];
      double im = data[2 * i + 1];
      double t1 = (re - mirrorRe) * wi;
      double t2 = (im + mirrorIm) * wr;
      double t3 = (re - mirrorRe) * wr;
      double t4 = (im + mirrorIm) * wi;
      double sumRe = re + mirrorRe;
      double diffIm = im - mirrorIm;
      data[2 * i] = 0.5 * (sumRe + c2 * (t1 + t2));
      data[2 * i + 1] = 0.5 * (diffIm + c2 * (t4 - t3));
      data[2 * j] = 0.5 * (sumRe - c2 * (t2 + t1));
      data[2 * j + 1] = 0.5 * (c2 * (t4 - t3) - diffIm);
      double wtemp = wr;
      wr = wr * wpr - wi * wpi;
      wi = wtemp * wpi + wi * wpr;
    }
    // The forward output packs the zero-frequency term in data[0] and the n/2 term in data[1].
    if (forward) {
      double temp = data[0];
      data[0] += data[1];
      data[1] = temp - data[1];
      return;
    }
    double first = data[0];
    data[0] = 0.5 * (first + data[1]);
    data[1] = 0.5 * (first - data[1]);
    TransformWithTables(data, false);
    // The inverse complex pass scaled by (n/2)^(-(P+1)/2). The power of 2 turns that into
    // n^(-(P+1)/2), and the factor 2 undoes the halving above.
    double inverseScale = System.Math.Pow(2d, -(ScalePower + 1) / 2d) * 2d;
    for (int i = 0; i < data.Length; i++) {
      data[i] *= inverseScale;
    }
  }

  public int ScalePower {
    get { return scalePower; }
    set { scalePower = value; }
  }

  public int Direction {
    get { return direction; }
    set { direction = value; }
  }

  public ComplexFft() {
    ScalePower = 0;
    Direction = 1;
  }

  /// <summary>
  /// With the default ScalePower 0, both directions scale by n^-1/2. For n = 1024 that is 1/32 each
  /// way, so forward then inverse returns the input.
  /// </summary>
  private void ApplyScaling(double[] data, int n, bool forward) {
    if (forward) {
      if (ScalePower != 1) {
        double scale = System.Math.Pow(n, (ScalePower - 1) / 2d);
        for (int i = 0; i < data.Length; i++) {
          data[i] *= scale;
        }
      }
      return;
    }
    if (ScalePower != -1) {
      double scale = System.Math.Pow(n, -(ScalePower + 1) / 2d);
      for (int i = 0; i < data.Length; i++) {
        data[i] *= scale;
      }
    }
  }

  private void BuildTables(int n) {
    cosTable = new double[n];
    sinTable = new double[n];
    int k = 0;
    int mmax = 1;
    while (n > mmax) {
      int step = 2 * mmax;
      double theta = System.Math.PI / mmax;
      double wr = 1d;
      double wi = 0d;
      double wpi = System.Math.Sin(theta);
      // wpr becomes cos(theta) - 1, and the update adds w back, so each step multiplies w by
      // e^(i·theta).
      double wpr = System.Math.Sin(theta / 2d);
      wpr = -2d * wpr * wpr;
      for (int m = 0; m < step; m += 2) {
        cosTable[k] = wr;
        sinTable[k++] = wi;
        double wtemp = wr;
        wr = wr * wpr - wi * wpi + wr;
        wi = wi * wpr + wtemp * wpi + wi;
      }
      mmax = step;
    }
  }

  /// <summary>
  /// i walks the lower half two complex values at a time while j tracks i's bit-reversed position.
  /// The first swap exchanges the value after j with the one at i + n. The guarded swaps run only
  /// when j &gt; i, so they happen once per pair.
  /// </summary>
  private static void BitReverse(double[] data, int n) {
    int j = 0;
    int i = 0;
    int half = n / 2;
    while (true) {
      double temp = data[j + 2];
      data[j + 2] = data[i + n];
      data[i + n] = temp;
      temp = data[j + 3];
      data[j + 3] = data[i + n + 1];
      data[i + n + 1] = temp;
      if (j > i) {
        temp = data[j];
        data[j] = data[i];
        data[i] = temp;
        temp = data[j + 1];
        data[j + 1] = data[i + 1];
        data[i + 1] = temp;
        temp = data[j + n + 2];
        data[j + n + 2] = data[i + n + 2];
        data[i + n + 2] = temp;
        temp = data[j + n + 3];
        data[j + n + 3] = data[i + n + 3];
        data[i + n + 3] = temp;
      }
      i += 4;
      if (i >= n) {
        break;
      }
      int m = half;
      // Advances j by one in reversed bit order: it clears set bits from the top down, then sets
      // the first clear one.
      while (j >= m) {
        j -= m;
        m /= 2;
      }
      j += m;
    }
  }
}
