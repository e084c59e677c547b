/*
 * Spectrum helpers built on an in-place radix-2 FFT over interleaved real/imaginary arrays.
 * ForwardTransform and InverseTransform call RadixFft, which bit-reverses the points and then runs
 * butterfly stages; InverseTransform then divides by the point count. The window-and-spectrum
 * routines window the caller's array in place and pack it into a complex buffer with zero
 * imaginary parts. They transform it (the double path through ComplexFft, the float path through
 * RadixFft) and return first-half magnitudes or the full complex result. Test helpers build sine
 * and random buffers, find the peak bin frequency or the peak magnitude of a quantized 1000 Hz
 * tone, and measure round-trip RMS error. Log2 throws on lengths that are not powers of two, and
 * IsValidFftLength also bounds lengths by AppSettings.
 */
using System;
using System.Linq;

// FFT support functions.
internal class SpectrumAnalysis
{
    private QA401H.WindowTypes windowType = QA401H.WindowTypes.Hamming;

    // Evaluate (5n - 2) * log2(n) + 2 * (n + 1) for an FFT size n.
    public static double EvaluateTerm(int n)
    {
        double L = n;
        var M = Log2(n);

        // Log2 throws unless n is a power of two. Example: n = 8 gives M = 3, so (40 - 2) * 3 + 2
        // * 9 = 132.
        double enbw = (5 * L - 2) * M + 2 * (L + 1);
        return enbw;
    }

    // Transform Time to Frequency domain with the default precision.
    public static void ForwardTransform(double[] data)
    {
        // The data is interleaved real/imaginary pairs, so its length must be twice a power of
        // two. An isign of -1 selects negative twiddle angles. The result overwrites the input and
        // is not scaled.
        RadixFft(data, -1);
    }

    // Transform Time to Frequency domain with full speed 32-bit precision.
    public static void ForwardTransform(float[] data)
    {
        // Same in-place contract as the double overload, computed in float throughout.
        RadixFft(data, -1);
    }

    // Transform Frequency to Time domain with full speed 32-bit precision.
    public static void InverseTransform(float[] data)
    {
        // The +1 sign runs the butterflies with positive twiddle angles. The raw result is N/2
        // times the original, which the loop below divides out.
        RadixFft(data, 1);

        var N = data.Length;

        // N counts floats, so N / 2 is the number of complex points. Example: 8 floats hold 4
        // points, giving a scale of 0.25. The integer division happens before the float divide.
        var scale = 1.0f / (N / 2);

        for (int i = 0; i < N; ++i)
        {
            data[i] *= scale;
        }
    }


    // Measure the RMS error of a forward/inverse transform round trip.
    public static double RoundTripRms(float[] v)
    {
        // invFft is the same array as v, so the caller's buffer ends up holding the round-trip
        // result. data keeps a double copy of the original for comparison.
        float[] invFft = v;
        double[] data;

        double n = invFft.Length;
        data = new double[(int)n];

        Array.Copy(invFft, 0, data, 0, (int)n);

        ForwardTransform(invFft);
        InverseTransform(invFft);

        double error = 0.0;

        // Every float is compared, real and imaginary alike, and the squared differences are
        // averaged over all n values before the square root. An empty array leaves error / n as 0
        // / 0, which is NaN.
        for (int i = 0; i < Math.Round(n); i++)
        {
            double diff = invFft[i] - data[i];
            error += diff * diff;
        }

        error = (double)Math.Sqrt((double)(error / n));

        return error;
    }

    // Mock buffer creation for Time/Frequency domain.
    public static float[] RandomSignal(int n)
    {
        // n is a count of complex points. Doubling makes room for interleaved pairs, so both real
        // and imaginary parts get random values in [0, 1).
        n *= 2;

        float[] fdata = new float[n];
        Random rand = new Random();

        for (int i = 0; i < n; i++)
            fdata[i] = (float)rand.NextDouble();
        return fdata;
    }

    // Calculate the base 2 log of an FFT size.
    protected internal static int Log2(int n)
    {
        int m = 0;
        int size = 1;

        // Doubles size until it reaches or passes n, counting the steps in m. Example: n = 8 goes
        // 1, 2, 4, 8 with m = 3; n = 6 also ends at m = 3.
        while (size < n)
        {
            int new_size = size * 2;
            m++;
            size = new_size;
        }

        // Rejects anything that is not exactly 2^m: n = 6 fails against 8, and zero or negative n
        // leaves m at 0 and fails against 1. n = 1 passes with m = 0.
        if (n != 1 << m)
            throw new ApplicationException("FFT length must be power of 2." + n.ToString());

        return m;
    }

    // Generate a quantized test tone and return its peak windowed magnitude.
    public static double FindPeakMagnitude(QA401H.WindowTypes win, double sampleRate, int fft_length, double dbfsCorrection, out double[] wndpdata)
    {
        // Length must lie between AppSettings.MinBufferSize and AppSettings.MaxBufferSize and be a
        // power of two.
        if (!IsValidFftLength((uint)fft_length))
            throw new InvalidOperationException("FFT length must be power of 2.");

        double targetFrequency = 1000;
        // The quantized frequency is narrowed through float before use.
        double freq = (float)SignalMath.QuantizeToStep(targetFrequency, sampleRate, fft_length);

        // The amplitude argument is dbfsCorrection, so the tone peaks at that value. wndpdata
        // hands back this unwindowed sine, because the windowing below works on a clone.
        wndpdata = GenerateSine(sampleRate, freq, dbfsCorrection, fft_length);

        // ApplyWindowSpectrum windows its input in place, which is why a clone is passed. The
        // return is the largest unnormalized first-half magnitude of the windowed spectrum.
        return Enumerable.Max(ApplyWindowSpectrum((double[])wndpdata.Clone(), win, false, 0.0));
    }

    // Generate a sine wave in double precision.
    public static double[] GenerateSine(double FS, double freq, double amp, int n)
    {
        double[] vals = new double[n];

        for (int i = 0; i < n; i++)
            vals[i] = amp * Math.Sin(2 * Math.PI * i * freq / FS);

        return vals;
    }

    // Generate a sine wave in single precision.
    public static float[] GenerateSine(float FS, float freq, float amp, int n)
    {
        float[] vals = new float[n];

        for (int i = 0; i < n; i++)
            vals[i] = amp * (float)Math.Sin(2 * Math.PI * i * freq / FS);

        return vals;
    }

    // Frequency @ Peak Amplitude
    public static double FindPeakFrequency(float[] buffer, double fs)
    {
        // The buffer is treated as real samples and is windowed in place, so the caller's data
        // changes. The returned magnitudes cover buffer.Length / 2 bins.
        var data = ApplyWindowSpectrum(buffer, QA401H.WindowTypes.Hamming, false, 0);

        var maxPeak = float.MinValue;
        // -1 marks that no peak was found. It survives when there are four or fewer bins, since
        // the loop then never runs.
        var maxPeakIndex = -1;
        // Bins 0-1 and the top bins are skipped, so DC and edge leakage cannot win. The magnitude
        // array already holds only the first half of the bins.
        for (int i = 2; i < data.Length - 2; i++)
        {
            if (data[i] > maxPeak)
            {
                maxPeak = data[i];
                maxPeakIndex = i;
            }
        }
        // Bin spacing is fs / buffer.Length. Example: fs = 48000 with 4096 samples gives 11.71875
        // Hz per bin, so bin 85 maps to about 996.1 Hz. Any found index is at least 2, so this
        // test only screens out the -1 case, which returns 0.
        if (maxPeakIndex > 0)
            return fs / buffer.Length * maxPeakIndex;
        return 0;
    }

    // Apply the window and return the FFT magnitudes.
    public static double[] ApplyWindowSpectrum(double[] data, QA401H.WindowTypes win, bool norm, double fsOverAmplitude)
    {
        // output holds data.Length complex values as interleaved pairs. amp keeps only the first
        // half of the bins, since for real input the upper half mirrors the lower.
        double[] output = new double[data.Length * 2];
        double[] amp = new double[data.Length / 2];

        double N;

        // Window the data.
        switch (win)
        {
            // Each window scales the caller's array in place. Bartlett is a triangle over N =
            // length - 1: with 5 samples, N = 4 and the weights run 0, 0.5, 1, 0.5, 0.
            case QA401H.WindowTypes.Bartlett:
                N = data.Length - 1;
                for (int i = 0; i < data.Length; i++)
                    data[i] *= 2 / N * (N / 2 - Math.Abs(i - N / 2));
                break;
            case QA401H.WindowTypes.Hamming:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (0.54 - 0.46 * Math.Cos(2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            case QA401H.WindowTypes.Hann:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (0.5 - 0.5 * Math.Cos(2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            case QA401H.WindowTypes.FlatTop:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (1.0 - 1.93 * Math.Cos(1 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                + 1.29 * Math.Cos(2 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                - 0.388 * Math.Cos(3 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                + 0.032 * Math.Cos(4 * 2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            // Any other window value leaves the samples unchanged, which is a rectangular window.
            default:
                break;
        }

        // Real samples go into even slots with zero imaginary parts, the layout the complex
        // transform works on.
        for (int i = 0; i < data.Length; i++)
        {
            output[i * 2] = data[i];
            output[(i * 2) + 1] = 0;
        }


        ComplexFft fft = new ComplexFft();

        // ComplexFft.TransformComplex works in place on the interleaved buffer.
        fft.TransformComplex(output, true);
        // i steps over real indices in the first half of output, so i >> 1 is the bin number.
        // Example: 8 samples give 16 doubles; i = 0, 2, 4, 6 fill amp[0..3] with the magnitudes of
        // bins 0 to 3.
        for (var i = 0; i < output.Length / 2; i += 2)
            amp[i >> 1] = (double)Math.Sqrt(output[i] * output[i] + output[i + 1] * output[i + 1]);

        // Normalization divides only when fsOverAmplitude is nonzero. A zero value returns the raw
        // magnitudes instead of dividing by zero.
        if (norm)
        {
            double divAmount = fsOverAmplitude;

            if (divAmount == 0)
                return amp;

            else
                for (var i = 0; i < amp.Length; ++i)
                    amp[i] = amp[i] / divAmount;
        }

        return amp;
    }

    // Apply the window and return the FFT magnitudes.
    public static float[] ApplyWindowSpectrum(float[] data, QA401H.WindowTypes win, bool norm, float fsOverAmplitude)
    {
        // Same layout as the double overload: two floats per complex sample, with magnitudes kept
        // for the first half of the bins.
        float[] output = new float[data.Length * 2];
        float[] amp = new float[data.Length / 2];

        double N;

        // Window the data.
        switch (win)
        {
            case QA401H.WindowTypes.Bartlett:
                N = data.Length - 1;
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (float)(2 / N * (N / 2 - Math.Abs(i - N / 2)));
                break;
            case QA401H.WindowTypes.Hamming:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (0.54f - 0.46f * (float)Math.Cos(2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            case QA401H.WindowTypes.Hann:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            // The FlatTop sum mixes float and double terms, and the whole expression is cast back
            // to float before it scales the sample.
            case QA401H.WindowTypes.FlatTop:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (float)(1.0f - 1.93f * (float)Math.Cos(1 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                       + 1.29f * (float)Math.Cos(2 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                       - 0.388 * (float)Math.Cos(3 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                       + 0.032 * (float)Math.Cos(4 * 2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            default:
                break;
        }

        for (int i = 0; i < data.Length; i++)
        {
            output[i * 2] = data[i];
            output[(i * 2) + 1] = 0;
        }

        // Unlike the double overload, this path uses the class's own RadixFft. data.Length must
        // therefore be a power of two or Log2 throws, and a length of 1 returns the sample
        // untransformed.
        ForwardTransform(output);

        for (var i = 0; i < output.Length / 2; i += 2)
            amp[i >> 1] = (float)Math.Sqrt(output[i] * output[i] + output[i + 1] * output[i + 1]);

        // A zero fsOverAmplitude again skips normalization.
        if (norm)
        {
            float divAmount = fsOverAmplitude;

            if (divAmount == 0)
                return amp;

            else
                for (var i = 0; i < amp.Length; ++i)
                    amp[i] = (float)(amp[i] / divAmount);
        }
        return amp;
    }

    // Apply the window and return the complex FFT.
    public static double[] WindowToComplex(double[] data, QA401H.WindowTypes win)
    {
        // Returns the whole interleaved spectrum of 2 · data.Length doubles, every bin with its
        // real and imaginary parts, rather than first-half magnitudes. The input array is windowed
        // in place as in ApplyWindowSpectrum.
        double[] output = new double[data.Length * 2];

        double N;

        // Window the data.
        switch (win)
        {
            case QA401H.WindowTypes.Bartlett:
                N = data.Length - 1;
                for (int i = 0; i < data.Length; i++)
                    data[i] *= 2 / N * (N / 2 - Math.Abs(i - N / 2));
                break;
            case QA401H.WindowTypes.Hamming:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (0.54 - 0.46 * Math.Cos(2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            case QA401H.WindowTypes.Hann:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (0.5 - 0.5 * Math.Cos(2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            case QA401H.WindowTypes.FlatTop:
                for (int i = 0; i < data.Length; i++)
                    data[i] *= (1.0 - 1.93 * Math.Cos(1 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                + 1.29 * Math.Cos(2 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                - 0.388 * Math.Cos(3 * 2 * Math.PI * (i - 1) / (data.Length - 1))
                                + 0.032 * Math.Cos(4 * 2 * Math.PI * (i - 1) / (data.Length - 1)));
                break;
            default:
                break;
        }

        for (int i = 0; i < data.Length; i++)
        {
            output[i * 2] = data[i];
            output[(i * 2) + 1] = 0;
        }

        ComplexFft fft = new ComplexFft();

        fft.TransformComplex(output, true);
        return output;
    }

    // FFT functions.
    // Calculate the Cooley-Tukey FFT algorithm
    // Using double-precision arithmetic.
    protected internal static void RadixFft(double[] data, int isign)
    {
        // data holds interleaved pairs, and n is the number of complex points. Zero or one point
        // needs no work, since a one-point DFT equals its input.
        if (data.Length == 0) return;

        var n = data.Length / 2;

        if (n == 1)
            return;

        // Throws unless n is a power of two, so every stage below splits its groups evenly.
        int logn = Log2(n);

        // rearrange the data.
        double[] fft_data = data;
        // Bit-reversed order lets each stage combine adjacent blocks in place.
        BitReversePermute(fft_data);

        // Butterfly stages.
        var isnsqr = 1;
        // isnsqr is half the butterfly span: 1, 2, 4 and so on, doubling after each of the logn
        // stages.
        for (int j = 1; j <= logn; j++, isnsqr *= 2)
        {
            double alpha = 1;
            double beta = 0;

            // alpha is 1 here, so arg = isign · π / isnsqr, the angle step between twiddles in
            // this stage. Example: isnsqr = 2 in a forward transform gives -π/2.
            double arg = 2 * alpha * isign * Math.PI / (2f * isnsqr);
            double new_alpha, new_beta;
            double wtemp = Math.Sin(arg);

            double beta_temp = Math.Sin(arg * 0.5);
            // tmp = 2 sin²(arg/2) equals 1 - cos(arg), and it loses less precision than computing
            // 1 - cos(arg) directly when arg is small.
            double tmp = 2f * beta_temp * beta_temp;

            // The first butterfly of each group uses twiddle 1, so no multiply is needed. k1 and
            // k2 are doubled indices into the interleaved array; the top becomes a + b and the
            // bottom a - b.
            for (int q = 0; q < n; q += 2 * isnsqr)
            {
                int k1 = 2 * q;
                int k2 = 2 * (q + isnsqr);
                double tmp_r = fft_data[k2];
                double tmp_i = fft_data[k2 + 1];

                fft_data[k2] = fft_data[k1] - tmp_r;
                fft_data[k2 + 1] = fft_data[k1 + 1] - tmp_i;
                fft_data[k1] += tmp_r;
                fft_data[k1 + 1] += tmp_i;
            }

            for (int e = 1; e < isnsqr; ++e)
            {
                // Multiplies the running twiddle (alpha, beta) by e^(i·arg), giving alpha·cos -
                // beta·sin and beta·cos + alpha·sin. Example: from (1, 0) with arg = -π/2, sin =
                // -1 and tmp = 1 give (0, -1), which is -i.
                double wr = alpha - wtemp * beta - tmp * alpha;
                double wi = beta + wtemp * alpha - tmp * beta;

                alpha = wr;
                beta = wi;

                // Applies twiddle e to the matching pair in every group. The top becomes a + w·b
                // and the bottom a - w·b, where new_alpha and new_beta hold w·b.
                for (int q = 0; q < n; q += 2 * isnsqr)
                {
                    int k1 = 2 * (q + e);
                    int k2 = 2 * (q + e + isnsqr);


                    double tempr = fft_data[k2];
                    double tempi = fft_data[k2 + 1];
                    new_alpha = alpha * tempr - beta * tempi;
                    new_beta = alpha * tempi + beta * tempr;

                    fft_data[k2] = fft_data[k1] - new_alpha;
                    fft_data[k2 + 1] = fft_data[k1 + 1] - new_beta;
                    fft_data[k1] += new_alpha;
                    fft_data[k1 + 1] += new_beta;
                }
            }
        }
    }

    // Calculate the Cooley-Tukey FFT algorithm using single-precision arithmetic (high speed).
    protected internal static void RadixFft(float[] data, int isign)
    {
        // Same algorithm as the double overload in single precision. The twiddle recurrence
        // carries float rounding forward across e within each stage.
        if (data.Length == 0)
            return;

        var n = data.Length / 2;

        if (n == 1)
            return;

        int logn = Log2(n);

        // rearrange the data.
        float[] fft_data = data;
        BitReversePermute(fft_data);

        // Butterfly stages.
        var isnsqr = 1;
        for (int j = 1; j <= logn; j++, isnsqr *= 2)
        {
            float alpha = 1;
            float beta = 0;

            // alpha is 1 here, as in the double version, so arg = isign · π / isnsqr, computed in
            // float.
            float arg = 2f * alpha * isign * (float)Math.PI / (2f * isnsqr);
            float wtemp = (float)Math.Sin(arg);

            float beta_temp = (float)Math.Sin(arg * 0.5f);
            float tmp = 2f * beta_temp * beta_temp;

            for (int q = 0; q < n; q += 2 * isnsqr)
            {
                int k1 = 2 * q;
                int k2 = 2 * (q + isnsqr);

                float tmp_r = fft_data[k2];
                float tmp_i = fft_data[k2 + 1];

                fft_data[k2] = fft_data[k1] - tmp_r;
                fft_data[k2 + 1] = fft_data[k1 + 1] - tmp_i;
                fft_data[k1] += tmp_r;
                fft_data[k1 + 1] += tmp_i;
            }

            for (int e = 1; e < isnsqr; ++e)
            {
                float wr = alpha - wtemp * beta - tmp * alpha;
                float wi = beta + wtemp * alpha - tmp * beta;

                alpha = wr;
                beta = wi;

                for (int q = 0; q < n; q += 2 * isnsqr)
                {
                    int k1 = 2 * (q + e);
                    int k2 = 2 * (q + e + isnsqr);

                    float tempr = fft_data[k2];
                    float tempi = fft_data[k2 + 1];
                    float new_alpha = alpha * tempr - beta * tempi;
                    float new_beta = alpha * tempi + beta * tempr;

                    fft_data[k2] = fft_data[k1] - new_alpha;
                    fft_data[k2 + 1] = fft_data[k1 + 1] - new_beta;
                    fft_data[k1] += new_alpha;
                    fft_data[k1 + 1] += new_beta;
                }
            }
        }
    }

    // Reverse the bit order of input/output data before/after FFT transform.
    protected internal static void BitReversePermute(double[] data)
    {
        // nn is the number of complex points. The loop stops at nn - 2 because the last index
        // reverses to itself.
        int nn = data.Length / 2;
        var n = nn - 1;

        // j tracks the bit reversal of i, and swapping only when i < j swaps each pair once.
        // Example: with nn = 8, points 1 and 4 and points 3 and 6 are swapped, while 0, 2, 5 and 7
        // stay put.
        for (int i = 0, j = 0; i < n; ++i)
        {
            if (i < j)
            {
                int ii = i << 1;
                int jj = j << 1;

                // Swap the two complex numbers
                double tmp = data[ii];
                double tmp_i = data[ii + 1];

                data[ii] = data[jj];
                data[ii + 1] = data[jj + 1];
                data[jj] = tmp;
                data[jj + 1] = tmp_i;
            }

            // Start the backwards add at the half-way point
            int m = nn >> 1;

            // Adds one to the reversed value by clearing set bits from the top down and then
            // setting the first clear one. Example: nn = 8 and j = 6 (110) clears 4 and 2, then
            // sets 1, giving the reversal of 4.
            while (m <= j)
            {
                // Then decrement by the halving of the highest remaining bit
                j -= m;
                m >>= 1;
            }

            // Increment by the highest remaining bit
            j += m;
        }
    }

    // Reverse the bit order of input/output data before/after FFT transform.
    protected internal static void BitReversePermute(float[] data)
    {
        // Same permutation as the double overload, applied to a float array.
        int nn = data.Length / 2;
        var n = nn - 1;

        for (int i = 0, j = 0; i < n; ++i)
        {
            if (i < j)
            {
                int ii = i << 1;
                int jj = j << 1;

                // Swap the two complex numbers
                float tmp = data[ii];
                float tmp_i = data[ii + 1];

                data[ii] = data[jj];
                data[ii + 1] = data[jj + 1];
                data[jj] = tmp;
                data[jj + 1] = tmp_i;
            }

            // Start the backwards add at the half-way point
            int m = nn >> 1;

            while (m <= j)
            {
                // Then decrement by the halving of the highest remaining bit
                j -= m;
                m >>= 1;
            }

            // Increment by the highest remaining bit
            j += m;
        }
    }

    private static bool IsValidFftLength(uint v)
    {
        // v is widened so the comparison against the signed minimum is done in long for any uint
        // value. Both bounds are inclusive.
        ulong ux = v;
        long minSize = AppSettings.MinBufferSize;

        if ((long)ux < minSize)
            return false;

        if (v > AppSettings.MaxBufferSize)
            return false;

        uint x = v;
        // v & (v - 1) is zero only for powers of two. Zero never reaches this step because of the
        // minimum size check, as long as MinBufferSize > 0.
        x--;
        // Example: 4096 & 4095 = 0 passes, while 6144 & 6143 = 4096 fails.
        return ((v & x) == 0);
    }
}
