/*
 * Runs one stimulus and capture pass over a USB bridge. Analyze copies the current Parameters and
 * fills the output buffers from the caller's arrays or from the signal renderer. It encodes them
 * and streams them out while reading back a capture of the same byte length. The capture is
 * decoded, negated, trimmed past the lead-in and turned into windowed spectra next to spectra of
 * the sent signal. The other methods set or clear bits through UsbBridge; Analyze calls
 * InitializeDevice before BeginStreaming on every run.
 */
using System;
using System.Threading.Tasks;

internal static class SignalAnalysis
{
	public static AnalyzerSettings Parameters = new AnalyzerSettings();

	public static DoubleArrayCodec LastResult = new DoubleArrayCodec();

	private static Random random = new Random();

	/// <summary>
	/// Only 48000 and 192000 are accepted: 48000 sets mask 4 at address 5, 192000 clears it, and
	/// any other rate throws with the rate appended to the message.
	/// </summary>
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
			throw new Exception(StringResources.GetString(10652) + sampleRate);
		}
		// Set, clear, set pulses mask 1 at address 4 and leaves it set after the rate bit has
		// changed.
		UsbBridge.SetBits(4, 1u);
		UsbBridge.ClearBits(4, 1u);
		UsbBridge.SetBits(4, 1u);
	}

	public static void InitializeDevice()
	{
		// Clears mask 4, the bit that BeginStreaming later sets, then pulses mask 2.
		UsbBridge.ClearBits(4, 4u);
		UsbBridge.SetBits(4, 2u);
		UsbBridge.ClearBits(4, 2u);
	}

	private static void BeginStreaming()
	{
		UsbBridge.SetBits(4, 4u);
	}

	/// <summary>
	/// Passing true clears mask 2 at address 5, and passing false sets it.
	/// </summary>
	public static void SetAttenuator(bool attenuate)
	{
		if (attenuate)
		{
			UsbBridge.ClearBits(5, 2u);
		}
		else
		{
			UsbBridge.SetBits(5, 2u);
		}
	}

	private static uint NextSessionId()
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

	/// <summary>
	/// The caller's arrays are used only if both are non-null, of equal length and exactly FftSize
	/// long. Otherwise an enabled generator renders the signal, and if none is enabled the buffers
	/// stay all zeros.
	/// </summary>
	public static void Analyze(Action onComplete = null, double[] left = null, double[] right = null)
	{
		try
		{
			DateTime now = DateTime.Now;
			Logger.WriteLineColored(LogLevel.Info, string.Format(StringResources.GetString(10682), Parameters.SampleRateHz, Parameters.FftSize, Parameters.BinWidthHz, Parameters.WindowType, Parameters.RoundFrequencies, Parameters.MaxInputLevelDbv == 26), ConsoleColor.White);
			DoubleArrayCodec result = new DoubleArrayCodec();
			result.Format = Parameters.Clone();
			result.SessionId = NextSessionId();
			// For example, FftSize 8192 with LeadInLength 1000 plus AppSettings.FftSize 1024 gives
			// 10216 samples per channel.
			int sampleCount = result.Format.FftSize + result.Format.LeadInLength + AppSettings.FftSize;
			result.LeftSamples = new double[sampleCount];
			result.RightSamples = new double[sampleCount];
			if (left != null && right != null && left.Length == right.Length && left.Length == result.Format.FftSize)
			{
				Logger.WriteLineColored(LogLevel.Trace, StringResources.GetString(10538), ConsoleColor.Green);
				Exporter.CopyChannels(result, left, right);
			}
			else if (result.Format.Gen1Enabled || result.Format.Gen2Enabled)
			{
				Exporter.RenderSignal(result);
			}
			byte[] outputBytes = DoubleArrayCodec.EncodeSamples(result.LeftSamples, result.RightSamples);
			byte[] inputBytes = new byte[outputBytes.Length];
			// For example, 200000 encoded bytes gives 3 full 65536-byte blocks and a 3392-byte
			// tail.
			int fullBlocks = outputBytes.Length / 65536;
			int tailLength = outputBytes.Length - fullBlocks * 65536;
			InitializeDevice();
			UsbBridge.ClearTransfers();
			// Two reads are queued before streaming starts and two writes run ahead. Each loop
			// pass stores one finished read at block i-2 and queues the next read and write. The
			// final full block and then the tail are collected in submission order.
			if (fullBlocks > 1)
			{
				UsbBridge.SubmitRead(65536);
				UsbBridge.SubmitRead(65536);
				BeginStreaming();
				UsbBridge.SubmitWrite(outputBytes, 0, 65536);
				UsbBridge.SubmitWrite(outputBytes, 65536, 65536);
				for (int i = 2; i < fullBlocks; i++)
				{
					Array.Copy(UsbBridge.DequeueReadResult(), 0, inputBytes, (i - 2) * 65536, 65536);
					UsbBridge.SubmitRead(65536);
					UsbBridge.SubmitWrite(outputBytes, i * 65536, 65536);
				}
				Array.Copy(UsbBridge.DequeueReadResult(), 0, inputBytes, (fullBlocks - 2) * 65536, 65536);
				if (tailLength > 0)
				{
					UsbBridge.SubmitWrite(outputBytes, outputBytes.Length - tailLength, tailLength);
					UsbBridge.SubmitRead(tailLength);
				}
				Array.Copy(UsbBridge.DequeueReadResult(), 0, inputBytes, (fullBlocks - 1) * 65536, 65536);
				if (tailLength > 0)
				{
					Array.Copy(UsbBridge.DequeueReadResult(), 0, inputBytes, inputBytes.Length - tailLength, tailLength);
				}
			}
			else
			{
				// With at most one full block, one read covering the whole length is queued, a
				// single Write sends everything, and the returned buffer replaces inputBytes.
				UsbBridge.SubmitRead(inputBytes.Length);
				BeginStreaming();
				UsbBridge.Write(outputBytes);
				inputBytes = UsbBridge.DequeueReadResult();
			}
			DoubleArrayCodec.DecodeSamples(inputBytes, out result.LeftInputSamples, out result.RightInputSamples);
			// Both channels are indexed by the left channel's length.
			for (int j = 0; j < result.LeftInputSamples.Length; j++)
			{
				result.LeftInputSamples[j] = 0.0 - result.LeftInputSamples[j];
				result.RightInputSamples[j] = 0.0 - result.RightInputSamples[j];
			}
			double peak = SpectrumAnalysis.FindPeakMagnitude(result.Format.WindowType, result.Format.SampleRateHz, result.Format.FftSize, Math.Sqrt(2.0), out double[] reference);
			double[] spectrum = SpectrumAnalysis.ApplyWindowSpectrum(reference, result.Format.WindowType, true, peak);
			SignalMath.GetPeakInRange(spectrum, result.Format.BinWidthHz, 100.0, 2000.0);
			// WindowCorrectionDb is 20·log10 of the RMS of the reference signal's windowed
			// spectrum.
			result.WindowCorrectionDb = 20.0 * Math.Log10(SignalMath.ComputeRms(spectrum));
			double[] leftInput = new double[result.Format.FftSize];
			double[] rightInput = new double[result.Format.FftSize];
			double[] leftOutput = new double[result.Format.FftSize];
			double[] rightOutput = new double[result.Format.FftSize];
			// Skips the leading LeadInLength samples so captured and sent spans line up.
			Array.Copy(result.LeftInputSamples, Parameters.LeadInLength, leftInput, 0, result.Format.FftSize);
			Array.Copy(result.RightInputSamples, Parameters.LeadInLength, rightInput, 0, result.Format.FftSize);
			Array.Copy(result.LeftSamples, Parameters.LeadInLength, leftOutput, 0, result.Format.FftSize);
			Array.Copy(result.RightSamples, Parameters.LeadInLength, rightOutput, 0, result.Format.FftSize);
			// All four spectra share the same window type and peak value, so sent and captured
			// levels can be compared directly.
			result.LeftSpectrum = SpectrumAnalysis.ApplyWindowSpectrum(leftInput, result.Format.WindowType, true, peak);
			result.LeftOutputSpectrum = SpectrumAnalysis.ApplyWindowSpectrum(leftOutput, result.Format.WindowType, true, peak);
			result.RightSpectrum = SpectrumAnalysis.ApplyWindowSpectrum(rightInput, result.Format.WindowType, true, peak);
			result.RightOutputSpectrum = SpectrumAnalysis.ApplyWindowSpectrum(rightOutput, result.Format.WindowType, true, peak);
			// Gain scales only the captured spectra; the output spectra are left as computed.
			for (int k = 0; k < result.LeftSpectrum.Length; k++)
			{
				result.LeftSpectrum[k] *= AppSettings.Gain;
				result.RightSpectrum[k] *= AppSettings.Gain;
			}
			Logger.WriteLineColored(LogLevel.Info, string.Format(StringResources.GetString(10559), DateTime.Now.Subtract(now).TotalSeconds), ConsoleColor.White);
			// LastResult is replaced only when every step succeeds, so an exception keeps the
			// previous result.
			LastResult = result;
		}
		catch (Exception ex)
		{
			Logger.WriteLineColored(LogLevel.Error, StringResources.GetString(10478) + ex.Message, ConsoleColor.Red);
		}
		// onComplete runs after both success and failure, because it sits outside the try block.
		onComplete?.Invoke();
	}
}
