/*
 * Exercises the analyzer's measurements through the running program that StartedProgram sets up,
 * with each test starting from the default settings. Most tests set generators and run a blocking
 * acquisition over HTTP, then read the result back through the ApiServer getters or the HTTP
 * routes. Other tests upload their own samples, drive the background acquisition, or call the
 * sample codec, the USB bridge and the spectrum helpers directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class MeasurementTests : StartedProgram
{
    [Fact]
    public void GeneratorToneReadsBackAtItsLevelAndPhase()
    {
        Acquire("Gen1/On/1000/-10");
        // With a single tone, the RMS, peak and A-weighted readings all land on the generator's
        // -10 dBV.
        foreach (UIntRangeValue level in new[] { Server.GetRmsDbv(20, 20000), Server.GetPeakDbv(20, 20000), Server.GetRmsDbvAWeighting(20, 20000) })
        {
            // Each reading is a range, so both Min and Max must match.
            Assert.Equal(-10.0, level.Min, 0.01);
            Assert.Equal(-10.0, level.Max, 0.01);
        }
        Assert.Equal(-1.104e-5, Server.GetPhaseSeconds().Min, 1e-8);
        // 1.104e-5 s at 1000 Hz is 1.104e-5 × 1000 × 360 ≈ 3.97 degrees, read here with the
        // opposite sign.
        Assert.Equal(3.97, Server.GetPhaseDegrees().Max, 0.01);
    }

    [Fact]
    public void DistortionCountsHarmonicsAndNotchesThemFromNoise()
    {
        // The 2 kHz tone sits 40 dB below the 1 kHz fundamental, so 10^(-40/20) gives 1% THD.
        Acquire("Gen1/On/1000/-10", "Gen2/On/2000/-50");
        Assert.Equal(1.0, Server.GetThdPct(1000, 20000).Min, 0.01);
        Assert.Equal(-40.0, Server.GetThdDb(1000, 20000).Max, 0.1);
        Assert.Equal(-40.0, Server.GetThdnDb(1000, 20, 20000).Min, 0.1);
        Assert.Equal(1.0, Server.GetThdnPct(1000, 20, 20000).Max, 0.01);
        // The harmonic is notched out of the noise, so SNR stays far above 40 dB.
        Assert.InRange(Server.GetSnrDb(1000, 20, 20000).Min, 100, 115);

        // Gen1 keeps its earlier setting, because Acquire only changes the generators it is given.
        Acquire("Gen2/On/1500/-50");
        Assert.InRange(Server.GetThdPct(1000, 20000).Min, 0, 0.001);
        // A 1500 Hz tone is not a harmonic, so THD drops to near zero and the tone counts as noise
        // instead.
        Assert.Equal(38.2, Server.GetSnrDb(1000, 20, 20000).Min, 0.1);
        Assert.Equal(-40.0, Server.GetThdnDb(1000, 20, 20000).Min, 0.1);
    }

    [Fact]
    public void DataGivesTheSpectrumAndTheTimeSeries()
    {
        Acquire("Gen1/On/1000/-10");
        SpectrumData freq = Server.GetFrequencyData();
        // A 32768-point FFT by default yields 16384 bins, each 48000 / 32768 ≈ 1.465 Hz wide.
        Assert.Equal(16384, freq.LeftSamples.Length);
        Assert.Equal(48000.0 / 32768, freq.Dx);
        // The strongest right-channel bin, scaled by Dx, must fall within one bin of 1000 Hz.
        Assert.Equal(1000, Array.IndexOf(freq.RightSamples, freq.RightSamples.Max()) * freq.Dx, freq.Dx);
        SpectrumData time = Server.GetTimeData();
        Assert.Equal(32768, time.LeftSamples.Length);
        Assert.Equal(1.0 / 48000, time.Dx);
        // -10 dBV is 10^(-0.5) ≈ 0.316 V RMS, and × √2 that gives a peak of ≈ 0.447.
        Assert.Equal(0.447, time.LeftSamples.Max(), 0.002);
    }

    [Fact]
    public void GraphsAreTonePngsOfEitherChannel()
    {
        Acquire("Gen1/On/1000/-10");
        foreach (string route in new[] { "Graph/Frequency/In/0", "Graph/Frequency/AWeighting/In/1" })
        {
            HttpResponseMessage response = Request("GET", route);
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            using (Bitmap graph = new Bitmap(response.Content.ReadAsStream()))
            {
                Assert.Equal(new Size(640, 480), graph.Size);
                // The -10 dB tone at 1 kHz reaches near the top of the plot, a few columns in.
                Assert.Contains(Enumerable.Range(40, 60), y => Enumerable.Range(60, 10).Any(x => graph.GetPixel(x, y).G > 100));
            }
        }
        // Only channels 0 and 1 are valid.
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "Graph/Frequency/In/2"));
    }

    [Fact]
    public void UploadedSamplesAreSentOutAndCapturedBack()
    {
        // The body carries base64 sample arrays at 48 kHz: the Key array is a 1500 Hz sine of peak
        // 0.5 and the Value array a 3000 Hz sine of peak 0.25.
        string body = "{\"Key\":\"" + Encode(Sine(32768, 1500, 0.5)) + "\",\"Value\":\"" + Encode(Sine(32768, 3000, 0.25)) + "\"}";
        Assert.Equal(HttpStatusCode.OK, Send("POST", "Acquisition", body));
        // A peak of 0.5 is 0.354 V RMS, or -9.03 dBV, and 0.25 gives -15.05 dBV.
        Assert.Equal(-9.03, Server.GetPeakDbv(1490, 1510).Min, 1.0);
        Assert.Equal(-15.05, Server.GetPeakDbv(2990, 3010).Max, 1.0);

        // With only 1000 samples the upload is still accepted, but no 1500 Hz tone reads back.
        body = "{\"Key\":\"" + Encode(Sine(1000, 1500, 0.5)) + "\",\"Value\":\"" + Encode(Sine(1000, 1500, 0.5)) + "\"}";
        Assert.Equal(HttpStatusCode.OK, Send("POST", "Acquisition", body));
        Assert.True(Server.GetPeakDbv(1490, 1510).Min < -100);
    }

    [Fact]
    public async Task AcquisitionRunsInTheBackgroundOrBlocksWhileBusy()
    {
        // A 262144-sample buffer makes the capture last long enough for the busy flag to be seen.
        Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/BufferSize/262144"));
        uint before = SignalAnalysis.LastResult.SessionId;
        // The async route answers at once while the capture runs.
        Assert.Equal(HttpStatusCode.OK, Send("POST", "AcquisitionAsync"));
        Assert.True(Server.GetAcquisitionBusy().Enabled);
        Assert.True(SpinWait.SpinUntil(() => !Server.GetAcquisitionBusy().Enabled, 10000));
        // The session id changes once the capture completes.
        Assert.NotEqual(before, SignalAnalysis.LastResult.SessionId);

        // The blocking route runs on another task so the busy flag can be watched while it waits.
        Task<HttpStatusCode> blocking = Task.Run(() => Send("POST", "Acquisition"));
        Assert.True(SpinWait.SpinUntil(() => Server.GetAcquisitionBusy().Enabled, 10000));
        Assert.Equal(HttpStatusCode.OK, await blocking);
        Assert.False(Server.GetAcquisitionBusy().Enabled);
    }

    [Fact]
    public void CapturesCutShortGiveOnlyWholeFrames()
    {
        DoubleArrayCodec.DecodeSamples(new byte[28], out double[] left, out double[] right);
        // 28 bytes hold three whole 8-byte frames, and the 4 trailing bytes are dropped.
        Assert.Equal(3, right.Length);

        // The loopback captures one frame, so a read of two times out with half its buffer.
        SignalAnalysis.InitializeDevice();
        UsbBridge.SetBits(4, 4u);
        UsbBridge.Write(new byte[8]);
        UsbBridge.SubmitRead(16);
        // A read that times out yields no result.
        Assert.Null(UsbBridge.DequeueReadResult());
    }

    [Fact]
    public void PeakFrequencyIsFoundUpToTheTopOfTheBand()
    {
        // The tolerance is one bin of 48000 / 8192 ≈ 5.86 Hz for a 15 kHz sine.
        Assert.Equal(15000, SpectrumAnalysis.FindPeakFrequency(SpectrumAnalysis.GenerateSine(48000f, 15000f, 1f, 8192), 48000), 48000.0 / 8192);
    }

    [Fact]
    public void MeasurementBandsAreChecked()
    {
        Acquire("Gen1/On/1000/-10");
        // A band whose start lies above its end is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "RmsDbv/20000/20"));
        // 24001 Hz is above half of the 48 kHz sample rate.
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "ThdnDb/1000/20/24001"));
        // An unknown route also gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "No/Such/Route"));
        // The band may reach exactly half the sample rate.
        Assert.Equal(HttpStatusCode.OK, Send("GET", "RmsDbv/20/24000"));
    }

    private static double[] Sine(int length, double frequency, double peak)
    {
        // Sample i lies at time i / 48000 seconds.
        return Enumerable.Range(0, length).Select(i => peak * Math.Sin(2 * Math.PI * frequency * i / 48000)).ToArray();
    }

    /// <summary>
    /// The doubles' raw bytes, in the machine's byte order, are encoded as base64.
    /// </summary>
    private static string Encode(double[] samples)
    {
        byte[] bytes = new byte[samples.Length * sizeof(double)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return Convert.ToBase64String(bytes);
    }
}
