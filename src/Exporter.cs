internal static class Exporter
{
  /// <summary>
  /// Adds up to two tones, the same on both channels, on top of the samples already present. It
  /// then fades in the first LeadInLength/4 samples and fades out the last FftSize/2 samples linearly.
  /// </summary>
  public static void RenderSignal(DoubleArrayCodec signal) {
    double frequency1;
    double frequency2;
    if (signal.Format.RoundFrequencies) {
      frequency1 = SignalMath.QuantizeToStep(signal.Format.Gen1Frequency, signal.Format.SampleRateHz, signal.Format.FftSize);
      frequency2 = SignalMath.QuantizeToStep(signal.Format.Gen2Frequency, signal.Format.SampleRateHz, signal.Format.FftSize);
    }
    else {
      frequency1 = signal.Format.Gen1Frequency;
      frequency2 = signal.Format.Gen2Frequency;
    }
    // The level is in dB. A value of 0 gives 0.999/AppSettings.Ratio, and −20 gives a tenth of
    // that.
    double amplitude1 = 0.999 * System.Math.Pow(10d, signal.Format.Gen1AmplitudeDbv / 20d) / AppSettings.Ratio;
    double amplitude2 = 0.999 * System.Math.Pow(10d, signal.Format.Gen2AmplitudeDbv / 20d) / AppSettings.Ratio;
    int sampleIndex = 0;
    for (int i = 0; i < signal.LeftSamples.Length; i++) {
      if (signal.Format.Gen1Enabled) {
        signal.LeftSamples[i] += amplitude1 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.SampleRateHz * frequency1);
        signal.RightSamples[i] += amplitude1 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.SampleRateHz * frequency1);
      }
      if (signal.Format.Gen2Enabled) {
        signal.LeftSamples[i] += amplitude2 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.SampleRateHz * frequency2);
        signal.RightSamples[i] += amplitude2 * System.Math.Sin(2d * System.Math.PI * sampleIndex / signal.Format.SampleRateHz * frequency2);
      }
      sampleIndex++;
    }
    int rampLength = signal.Format.LeadInLength / 4;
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
  /// Overwrites FftSize samples starting at offset LeadInLength, using a fixed gain. Both inputs need at least
  /// FftSize values.
  /// </summary>
  public static void CopyChannels(DoubleArrayCodec signal, double[] left, double[] right) {
    double gain = 0.38899745532;
    for (int i = 0; i < signal.Format.FftSize; i++) {
      signal.LeftSamples[i + signal.Format.LeadInLength] = gain * left[i];
      signal.RightSamples[i + signal.Format.LeadInLength] = gain * right[i];
    }
  }
}
