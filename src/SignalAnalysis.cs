using System;
using System.Threading.Tasks;

/// <summary>
/// Drives one capture: encodes the stimulus, streams it through the instrument in 64 KiB blocks
/// while reading back the same number of bytes, then builds windowed spectra and a level.
/// </summary>
internal static class SignalAnalysis
{
	public static AnalyzerSettings Parameters = new AnalyzerSettings();

	public static DoubleArrayCodec LastResult = new DoubleArrayCodec();

	private static Random random = new Random();

	public static void ConfigureSampleRate(int sampleRate)
	{
		if (sampleRate == 48000)
		{
			UsbBridge.SetBits(5, 4u);
		}
		else if (sampleRate == 192000)
		{
			UsbBridge.ClearBits(5, 4u);
		}
		else
		{
			// Only 48000 and 192000 are accepted; any other rate throws before register 4 is
			// touched.
			throw new Exception(StringResources.GetString(10652) + sampleRate);
		}
		// The bit on register 4 is driven high, low, high so the device sees an edge and applies
		// the new rate; the sequence is kept even if the bit was already set.
		UsbBridge.SetBits(4, 1u);
		UsbBridge.ClearBits(4, 1u);
		UsbBridge.SetBits(4, 1u);
	}

	public static void InitializeDevice()
	{
		// Clears the streaming bit before the device is reset, so streaming starts only when
		// BeginStreaming sets it again.
		UsbBridge.ClearBits(4, 4u);
		UsbBridge.SetBits(4, 2u);
		UsbBridge.ClearBits(4, 2u);
	}

	private static void BeginStreaming()
	{
		UsbBridge.SetBits(4, 4u);
	}

	public static void SetEnabled(bool enabled)
	{
		if (enabled)
		{
			UsbBridge.ClearBits(5, 2u);
		}
		else
		{
			UsbBridge.SetBits(5, 2u);
		}
	}

	private static uint NextRandomSeed()
	{
		byte[] array = new byte[4];
		random.NextBytes(array);
		return BitConverter.ToUInt32(array, 0);
	}

	public static void RunInBackground(Action onComplete)
	{
		Task.Run(delegate
		{
			Analyze(onComplete);
		});
	}

	public static void Analyze(Action onComplete = null, double[] left = null, double[] right = null)
	{
		try
		{
			DateTime now = DateTime.Now;
			Logger.WriteLineColored(LogLevel.Info, string.Format(StringResources.GetString(10682), Parameters.HopSize, Parameters.FftSize, Parameters.HopRatio, Parameters.WindowType, Parameters.EnableFilter, Parameters.DisplayRate == 26), ConsoleColor.White);
			DoubleArrayCodec bnVar = new DoubleArrayCodec();
			bnVar.Format = Parameters.Clone();
			bnVar.SessionId = NextRandomSeed();
			// Each channel buffer holds the analysed span plus the leading offset plus
			// AppSettings.FftSize extra samples.
			int num = bnVar.Format.FftSize + bnVar.Format.FftLength + AppSettings.FftSize;
			bnVar.LeftSamples = new double[num];
			bnVar.RightSamples = new double[num];
			// Caller samples are used only if both channels are given and each has exactly FftSize
			// samples; otherwise they are ignored.
			if (left != null && right != null && left.Length == right.Length && left.Length == bnVar.Format.FftSize)
			{
				Logger.WriteLineColored(LogLevel.Trace, StringResources.GetString(10538), ConsoleColor.Green);
				Exporter.CopyChannels(bnVar, left, right);
			}
			else if (bnVar.Format.AutoRange || bnVar.Format.Normalize)
			{
				Exporter.RenderSignal(bnVar);
			}
			byte[] array = DoubleArrayCodec.EncodeSamples(bnVar.LeftSamples, bnVar.RightSamples);
			byte[] array2 = new byte[array.Length];
			int num2 = array.Length / 65536;
			int num3 = array.Length - num2 * 65536;
			InitializeDevice();
			UsbBridge.ClearTransfers();
			// Two reads are queued before streaming starts so the device always has a pending read
			// while writes run; each dequeue then fills the block two places behind the current
			// write.
			if (num2 > 1)
			{
				UsbBridge.SubmitRead(65536);
				UsbBridge.SubmitRead(65536);
				BeginStreaming();
				UsbBridge.SubmitWrite(array, 0, 65536);
				UsbBridge.SubmitWrite(array, 65536, 65536);
				for (int i = 2; i < num2; i++)
				{
					Array.Copy(UsbBridge.DequeueReadResult(), 0, array2, (i - 2) * 65536, 65536);
					UsbBridge.SubmitRead(65536);
					UsbBridge.SubmitWrite(array, i * 65536, 65536);
				}
				Array.Copy(UsbBridge.DequeueReadResult(), 0, array2, (num2 - 2) * 65536, 65536);
				// A tail shorter than 64 KiB is written and read after the full blocks, so it must
				// be dequeued after the last full block.
				if (num3 > 0)
				{
					UsbBridge.SubmitWrite(array, array.Length - num3, num3);
					UsbBridge.SubmitRead(num3);
				}
				Array.Copy(UsbBridge.DequeueReadResult(), 0, array2, (num2 - 1) * 65536, 65536);
				if (num3 > 0)
				{
					Array.Copy(UsbBridge.DequeueReadResult(), 0, array2, array2.Length - num3, num3);
				}
			}
			else
			{
				// Up to two full blocks go as one transfer; the read is queued before streaming
				// starts so no input is lost.
				UsbBridge.SubmitRead(array2.Length);
				BeginStreaming();
				UsbBridge.Write(array);
				array2 = UsbBridge.DequeueReadResult();
			}
			DoubleArrayCodec.DecodeSamples(array2, out bnVar.LeftCoefficients, out bnVar.RightCoefficients);
			for (int j = 0; j < bnVar.LeftCoefficients.Length; j++)
			{
				// Both captured channels are sign-inverted before analysis.
				bnVar.LeftCoefficients[j] = 0.0 - bnVar.LeftCoefficients[j];
				bnVar.RightCoefficients[j] = 0.0 - bnVar.RightCoefficients[j];
			}
			double peak = SpectrumAnalysis.FindPeakMagnitude(bnVar.Format.WindowType, bnVar.Format.HopSize, bnVar.Format.FftSize, Math.Sqrt(2.0), out double[] reference);
			double[] spectrum = SpectrumAnalysis.ApplyWindowSpectrum(reference, bnVar.Format.WindowType, true, peak);
			SignalMath.GetPeakInRange(spectrum, bnVar.Format.HopRatio, 100.0, 2000.0);
			bnVar.WindowCorrectionDb = 20.0 * Math.Log10(SignalMath.ComputeRms(spectrum));
			double[] array3 = new double[bnVar.Format.FftSize];
			double[] array4 = new double[bnVar.Format.FftSize];
			double[] array5 = new double[bnVar.Format.FftSize];
			double[] array6 = new double[bnVar.Format.FftSize];
			// Skips the leading FftLength samples so captured and sent spans line up.
			Array.Copy(bnVar.LeftCoefficients, Parameters.FftLength, array3, 0, bnVar.Format.FftSize);
			Array.Copy(bnVar.RightCoefficients, Parameters.FftLength, array4, 0, bnVar.Format.FftSize);
			Array.Copy(bnVar.LeftSamples, Parameters.FftLength, array5, 0, bnVar.Format.FftSize);
			Array.Copy(bnVar.RightSamples, Parameters.FftLength, array6, 0, bnVar.Format.FftSize);
			bnVar.LeftSpectrum = SpectrumAnalysis.ApplyWindowSpectrum(array3, bnVar.Format.WindowType, true, peak);
			bnVar.LeftWeights = SpectrumAnalysis.ApplyWindowSpectrum(array5, bnVar.Format.WindowType, true, peak);
			bnVar.RightSpectrum = SpectrumAnalysis.ApplyWindowSpectrum(array4, bnVar.Format.WindowType, true, peak);
			bnVar.RightWeights = SpectrumAnalysis.ApplyWindowSpectrum(array6, bnVar.Format.WindowType, true, peak);
			for (int k = 0; k < bnVar.LeftSpectrum.Length; k++)
			{
				bnVar.LeftSpectrum[k] *= AppSettings.Gain;
				bnVar.RightSpectrum[k] *= AppSettings.Gain;
			}
			Logger.WriteLineColored(LogLevel.Info, string.Format(StringResources.GetString(10559), DateTime.Now.Subtract(now).TotalSeconds), ConsoleColor.White);
			LastResult = bnVar;
		}
		catch (Exception ex)
		{
			Logger.WriteLineColored(LogLevel.Error, StringResources.GetString(10478) + ex.Message, ConsoleColor.Red);
		}
		// Runs whether the analysis succeeded or failed; LastResult is replaced only on success.
		onComplete?.Invoke();
	}
}
