internal static class Exporter
{
  /// <summary>
  /// Adds up to two tones, the same on both channels, on top of the samples already present. It
  /// then fades in the first FftLength/4 samples and fades out the last FftSize/2 samples linearly.
  /// </summary>
  public static void RenderSignal(DoubleArrayCodec signal) {
    double frequency1;
    double frequency2;
    if (signal.Format.EnableFilter) {
      frequency1 = SignalMath.QuantizeToStep(signal.Format.SweepDuration, signal.Format.HopSize, signal.Format.FftSize);
      frequency2 = SignalMath.QuantizeToStep(signal.Format.HoldTimeMs, signal.Format.HopSize, signal.Format.FftSize);
    }
    else {
      frequency1 = signal.Format.SweepDuration;
      frequency2 = signal.Format.HoldTimeMs;
    }
    // The level is in dB. A value of 0 gives 0.999/AppSettings.Ratio, and −20 gives a tenth of
    // that.
    double amplitude1 = 0.999 * System.Math.Pow(10d, signal.Format.LowerLimitDb / 20d) / AppSettings.Ratio;
    double amplitude2 = 0.999 * System.Math.Pow(10d, signal.Format.FloorDb / 20d) / AppSettings.Ratio;
    int sampleIndex = 0;
    for (int i = 0; i < signal.LeftSamples.Length; i++) {
      if (signal.Format.AutoRange) {
        signal.LeftSamples[i] += amplitude1 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.HopSize * frequency1);
        signal.RightSamples[i] += amplitude1 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.HopSize * frequency1);
      }
      if (signal.Format.Normalize) {
        signal.LeftSamples[i] += amplitude2 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.HopSize * frequency2);
        signal.RightSamples[i] += amplitude2 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.HopSize * frequency2);
      }
      sampleIndex++;
    }
    int rampLength = signal.Format.FftLength / 4;
    for (int i = 0; i < rampLength; i++) {
      signal.LeftSamples[i] = (double)i / (double)rampLength * signal.LeftSamples[i];
      signal.RightSamples[i] = (double)i / (double)rampLength * signal.RightSamples[i];
    }
    for (int i = 0; i < AppSettings.FftSize / 2; i++) {
      // The fade reaches 2/FftSize on the last sample, not zero. Both arrays must hold at least
      // FftSize/2 samples.
      signal.LeftSamples[signal.LeftSamples.Length - AppSettings.FftSize / 2 + i] = (1d - i / (AppSettings.FftSize / 2d)) * signal.LeftSamples[signal.LeftSamples.Length - AppSettings.FftSize / 2 + i];
      signal.RightSamples[signal.LeftSamples.Length - AppSettings.FftSize / 2 + i] = (1d - i / (AppSettings.FftSize / 2d)) * signal.RightSamples[signal.LeftSamples.Length - AppSettings.FftSize / 2 + i];
    }
  }

  /// <summary>
  /// Overwrites FftSize samples starting at offset FftLength, using a fixed gain. Both inputs need at least
  /// FftSize values.
  /// </summary>
  public static void CopyChannels(DoubleArrayCodec signal, double[] left, double[] right) {
    double gain = 0.38899745532;
    for (int i = 0; i < signal.Format.FftSize; i++) {
      signal.LeftSamples[i + signal.Format.FftLength] = gain * left[i];
      signal.RightSamples[i + signal.Format.FftLength] = gain * right[i];
    }
  }
}
