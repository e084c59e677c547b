/*
 * Measures sampled signals and their magnitude spectra: root-sum-square levels over bin ranges,
 * peaks, THD, THD+N, SNR, an A-weighting curve and the phase delay between two waveforms.
 * Frequencies in hertz become bin indices by dividing by the resolution bandwidth, with Floor for
 * range starts, Ceiling for range stops and Round for single bins. BuildHarmonicIndexList and
 * AddNeighbourIndices build lists of bins around a tone and its harmonics, which
 * ComputeRmsExcluding then leaves out of its sum. Every method is static and shares no state. Most
 * range helpers return NaN on bad input, but FindMaxIndex throws.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Linq;

class SignalMath
{
    public static double ComputeRms(double[] abVals)
    {
        // The sum covers bins 1 through Length-2, because ComputeRmsExcluding stops before nStop.
        if (abVals == null || abVals.Length == 0) return double.NaN;
        return ComputeRmsExcluding(abVals, 1, abVals.Length - 1, new List<int>());
    }
    /// <summary>
    /// Returns the square root of the summed squares of bins in [nStart, nStop) that lie outside
    /// the inclusive notch range [nStartNotchBin, nStopNotchBin]. The result is not divided by the
    /// bin count.
    /// </summary>
    public static double ComputeRmsOutsideWindow(double[] abVals, int nStart, int nStop, int nStartNotchBin, int nStopNotchBin)
    {
        if (abVals == null || abVals.Length == 0) return double.NaN;
        if (nStart > abVals.Length - 1) return double.NaN;
        if (nStart < 0) return double.NaN;
        if (nStop > abVals.Length - 1) return double.NaN;
        if (nStop < 0) return double.NaN;
        double v = 0;
        // nStop itself is excluded, so nStart == nStop gives 0.
        for (int n = nStart; n < nStop; n++)
        {
            if (n < nStartNotchBin || n > nStopNotchBin)
            {
                v += abVals[n] * abVals[n];
            }
        }

        return Math.Sqrt(v);
    }

    /// <summary>
    /// Example: with rbw_used 10 and 95..1005 Hz, the bins run from 9 up to but not including 101.
    /// If the stop bin passes the last index, the result is NaN.
    /// </summary>
    public static double ComputeRmsInFrequencyRange(double[] abVals, double rbw_used, double startHz, double stopHz)
    {
        int nStart = (int)Math.Floor(startHz / rbw_used);
        int nStop = (int)Math.Ceiling(stopHz / rbw_used);
        return ComputeRmsExcluding(abVals, nStart, nStop, new List<int>());
    }
    /// <summary>
    /// Bins whose index appears in notchBins are skipped, and duplicates in the list change
    /// nothing. Other bins in [nStart, nStop) add their squares, and the square root of that sum is
    /// returned.
    /// </summary>
    public static double ComputeRmsExcluding(double[] abVals, int nStart, int nStop, List<int> notchBins)
    {
        if (abVals == null || abVals.Length == 0) return double.NaN;
        if (nStart > abVals.Length - 1) return double.NaN;
        if (nStart < 0) return double.NaN;
        if (nStop > abVals.Length - 1) return double.NaN;
        if (nStop < 0) return double.NaN;
        double v = 0;
        for (int n = nStart; n < nStop; n++)
        {
            if (notchBins != null && !notchBins.Contains(n))
            {
                v += abVals[n] * abVals[n];
            }
        }

        return Math.Sqrt(v);
    }

    /// <summary>
    /// Notches the harmonics k·toneBinNumber for k = 2..20, plus the tone itself when fullBand is
    /// set. The tone gets half-width nearNoiseStartOffset and each harmonic gets half of that,
    /// using integer division. Example: tone 100, offset 20, binCount 450 gives bins 80..120,
    /// 190..210, 290..310 and 390..410, then stops because 500 &gt; 450. The caller's list is
    /// filled in place and returned.
    /// </summary>
    public static List<int> BuildHarmonicIndexList( int toneBinNumber, int nearNoiseStartOffset, bool fullBand, int binCount, List<int> notchBinNumbers)
    {
        if (notchBinNumbers == null)
        {
            notchBinNumbers = new List<int>();
        }

        for (int n = 0; n < 20; n++)
        {
            if (n != 0 || fullBand == true)
            {
                if (toneBinNumber + n * toneBinNumber > binCount)
                {
                    break;
                }

                AddNeighbourIndices(toneBinNumber + n * toneBinNumber, n == 0 ? nearNoiseStartOffset : nearNoiseStartOffset / 2, notchBinNumbers);
            }
        }
        return notchBinNumbers;
    }

    /// <summary>
    /// Appends the 2·halfWidth+1 indices middle-halfWidth..middle+halfWidth. These are not clamped,
    /// so they can be negative. A negative halfWidth adds nothing.
    /// </summary>
    public static List<int> AddNeighbourIndices(int middle, int halfWidth, List<int> notchBins)
    {
        if (notchBins == null)
        {
            notchBins = new List<int>();
        }
        for (int n = -halfWidth; n < halfWidth + 1; n++)
        {
            int x = middle + n;
            notchBins.Add(x);
        }

        return notchBins;
    }

    public static double GetPeakInRange(double[] abVals, double rbw_used, double startHz, double stopHz)
    {
        int nStart = (int)Math.Floor(startHz / rbw_used);
        int nStop = (int)Math.Ceiling(stopHz / rbw_used);
        // The search stops before nStop, so the bin at the Ceiling stop frequency is not examined.
        int n = FindMaxIndex(abVals, nStart, nStop);
        return abVals[n];
    }

    /// <summary>
    /// Scans [nStart, nStop) and keeps the first index holding the largest value, since only a
    /// strictly greater value replaces it. It throws when the range is empty or nStop passes the
    /// last index.
    /// </summary>
    public static int FindMaxIndex(double[] abVals, int nStart, int nStop)
    {
        if (abVals == null || abVals.Length == 0) throw new InvalidOperationException(StringResources.GetString(505));
        if (nStart >= nStop) throw new InvalidOperationException(StringResources.GetString(505));
        if (nStop > abVals.Length - 1) throw new InvalidOperationException(StringResources.GetString(505));
        double max = double.MinValue;
        int binNumber = 0;
        for (int n = nStart; n < nStop; n++)
        {
            if (abVals[n] > max)
            {
                max = abVals[n];
                binNumber = n;
            }
        }

        return binNumber;
    }
    /// <summary>
    /// Takes the largest of the five bins nBin-2..nBin+2 to allow for a tone that spreads into its
    /// neighbours. Example: for Length 10, nBin can be 2 through 5, and anything else gives NaN.
    /// </summary>
    public static double GetLocalPeak(double[] abVals, int nBin)
    {
        if (abVals == null || abVals.Length == 0) return double.NaN;
        if (nBin < 2) return double.NaN;
        if (nBin > (abVals.Length - 5)) return double.NaN;

        return new List<double>(new double[5] { abVals[nBin - 2],
            abVals[nBin - 1],
            abVals[nBin],
            abVals[nBin + 1],
            abVals[nBin + 2]}).Max();
    }

    public static double GetMaxInWindow(double[] ab, double rbw_used, double centerHz, double halfWidthHz)
    {

        if (ab == null || ab.Length == 0) return double.NaN;

        int n1 = (int)Math.Round(centerHz / rbw_used);
        // Math.Round rounds halves to even. Example: rbw_used 10, centre 1000 Hz and half-width 25
        // Hz give n1 = 100 and n2 = 2, so the window is bins 98..102.
        int n2 = (int)Math.Round(halfWidthHz / rbw_used);
        // The window is bins n1-n2..n1+n2, clamped to the array.
        int start = n1 - n2 > 0 ? n1 - n2 : 0;
        int stop = n1 + n2 < ab.Length - 1 ? n1 + n2 : ab.Length - 1;
        List<double> list = new List<double>();
        for (int index = start; index <= stop; ++index)
            list.Add(ab[index]);
        if (list.Count > 0)
            return list.Max();
        // This is reached only when start exceeds stop, for example when the centre lies past the
        // end of the array.
        return double.NegativeInfinity;
    }

    public static double FindDominantPeak(Calibration adc, double centerHz, double halfWidthHz, out double freq_S)
    {
        if (adc == null || adc.Count == 0)
        {
            freq_S = 0.0;
            return double.NaN;
        }

        // The bin width comes from the spacing of the first two points, so the points are treated
        // as evenly spaced from key 0. The windowing then matches GetMaxInWindow.
        double binWidth = adc[1].Key - adc[0].Key;
        int centerBin = (int)Math.Round(centerHz / binWidth);
        int halfWidthBins = (int)Math.Round(halfWidthHz / binWidth);
        int start;
        if (centerBin - halfWidthBins > 0)
        {
            start = centerBin - halfWidthBins;
        }
        else
        {
            start = 0;
        }

        int stop = ((centerBin + halfWidthBins < adc.Count - 1) ? (centerBin + halfWidthBins) : (adc.Count - 1));
        List<SpectrumPoint> list = new List<SpectrumPoint>();
        for (int i = start; i <= stop; i++)
        {
            list.Add(new SpectrumPoint(adc[i].Key, adc[i].Value));
        }

        // OrderByDescending is stable, so among equal values the lowest-frequency point comes
        // first. That point supplies both the returned value and freq_S.
        list = list.OrderByDescending((SpectrumPoint iter) => iter.Value).ToList();
        freq_S = list[0].Key;
        return list[0].Value;
    }

    /// <summary>
    /// Returns 100·sqrt(sum of squared harmonic peaks)/S, where S is the local peak at the
    /// fundamental. An empty array returns 0.
    /// </summary>
    public static double CalculateThdPercent(double[] abVals, double fundamentalHz, double stopHz, double rbw_used)
    {
        if (abVals == null || abVals.Length == 0) return 0;
        // first get S
        double s = GetLocalPeak(abVals, (int)Math.Round(fundamentalHz / rbw_used));

        // second, sum the harmonics below the stop frequency
        double v = 0;
        double middleFreq = fundamentalHz;
        // middleFreq moves to the next harmonic before it is tested, so the last harmonic checked
        // may already be at or above stopHz. It is then skipped by the inner test. Example: a 1
        // kHz fundamental with stopHz 20 kHz sums harmonics 2..19.
        for (int harm = 2; middleFreq < stopHz; harm++)
        {
            middleFreq = fundamentalHz * harm;
            // At most harmonics 2..30 are considered.
            if (harm > 30) break;

            // This half-width is in hertz: 5 Hz plus 2·harm bins, so it widens for higher
            // harmonics.
            double f = GetMaxInWindow(abVals, rbw_used, middleFreq, 5 + 2 * harm * rbw_used);
            if (middleFreq < stopHz)
            {
                v += f * f;
            }
        }
        return 100 * Math.Sqrt(v) / s;
    }

    public static double ComputeThdDb(double[] abVals, double fundamentalHz, double stopHz, double rbw_used)
    {
        double thdPercent = CalculateThdPercent(abVals, fundamentalHz, stopHz, rbw_used);
        return PercentToDecibels(thdPercent);
    }

    public static double ComputeThdnPercent(double[] abVals, double rbw_used, double fundamentalHz, double startHz, double stopHz)
    {
        return DecibelsToPercent(ComputeThdnDb(abVals, rbw_used, fundamentalHz, startHz, stopHz));
    }

    public static double ComputeThdnDb(double[] abVals, double rbw_used, double fundamentalHz, double startHz, double stopHz)
    {
        // Every bin in [nStart, nStop) outside ±notchHalfWidth of the fundamental counts as noise
        // plus distortion.
        int nFundamental = (int)Math.Round(fundamentalHz / rbw_used);
        int nStart = (int)Math.Floor(startHz / rbw_used);
        int nStop = (int)Math.Ceiling(stopHz / rbw_used);
        double peak = GetLocalPeak(abVals, nFundamental);
        int notchHalfWidth = ComputeBinCount(abVals.Length, rbw_used);

        double rms_S = ComputeRmsOutsideWindow(abVals, nStart, nStop, nFundamental - notchHalfWidth, nFundamental + notchHalfWidth);

        // The result is 20·log10(noise/peak), and a fixed 1.74 dB is then subtracted.
        return -20.0 * Math.Log10(peak / rms_S) - 1.74;
    }

    /// <summary>
    /// Example: 1% gives -40 dB and 100% gives 0 dB. Zero gives negative infinity.
    /// </summary>
    public static double PercentToDecibels(double v)
    {
        return 20.0 * Math.Log10(v / 100.0);
    }

    public static double DecibelsToPercent(double d)
    {
        // This is the inverse of PercentToDecibels. Example: -60 dB gives 0.1%.
        return Math.Pow(10.0, d / 20.0) * 100.0;
    }

    /// <summary>
    /// Returns round(200 Hz / rbw_hz) bins, at least 1 and at most length/10. The loop runs once.
    /// Example: rbw 10 Hz with 4096 bins gives 20. With fewer than 10 bins, length/10 is 0, so the
    /// result is 0.
    /// </summary>
    public static int ComputeBinCount(int length, double rbw_hz)
    {
        int notchBins = 0;
        while(true)
        {
            int n = (int)Math.Round(200.0 / rbw_hz);
            notchBins = n;

            int minBW = notchBins = (notchBins < 1) ? 1 : notchBins;

            notchBins = minBW;
            notchBins = notchBins > length / 10 ? length / 10 : notchBins;
            break;
        }
        return notchBins;
    }

    public static double ComputeSnrDb(double[] abVals, double rbw_hz, double centerHz, double startHz, double stopHz, double ratio)
    {
        if (abVals == null || abVals.Length == 0) return 0;
        int binCenter = (int)Math.Round(centerHz / rbw_hz);
        int binStart = (int)Math.Floor(startHz / rbw_hz);
        int binStop = (int)Math.Ceiling(stopHz / rbw_hz);
        double v1 = GetLocalPeak(abVals, binCenter);
        int notchHalfWidth = ComputeBinCount(abVals.Length, rbw_hz);
        List<int> notchBins = new List<int>();
        // binStop serves as the harmonic limit, so every harmonic at or below the top of the
        // measured range is notched along with the fundamental.
        List<int> notchBins2 = BuildHarmonicIndexList(binCenter, notchHalfWidth, true, binStop, notchBins);
        double v2 = ComputeRmsExcluding(abVals, binStart, binStop, notchBins2);
        // The result is 20·log10(peak/remaining noise), and ratio is then added in dB.
        return 20.0 * Math.Log10(v1 / v2) + ratio;
    }


    public static Calibration BuildWeightingCurve(WeightingType selection)
    {
        Calibration result = new Calibration();

        switch (selection)
        {
            case WeightingType.None:
                // Gain is 1 at both ends, giving a flat curve.
                result.AddPoint(0, 1);
                result.AddPoint(100000, 1);
                break;
            case WeightingType.AWeighting:
                // Points are placed every 100 Hz from 1 Hz to 99,901 Hz.
                for (int f = 1; f < 100000; f += 100)
                {
                    // 10^0.1 is +2 dB in amplitude. This is the standard offset that puts the
                    // A-weighting response R_A(f) at 0 dB near 1 kHz.
                    double gain = Math.Pow(10, 0.10);
                    double aWeight = Math.Pow(12200, 2) * Math.Pow(f, 4.0) / ((Math.Pow(f, 2) + Math.Pow(20.6, 2)) * Math.Sqrt((Math.Pow(f, 2) + Math.Pow(107.7, 2)) * (Math.Pow(f, 2) + Math.Pow(737.9, 2))) * (Math.Pow(f, 2) + Math.Pow(12200, 2)));
                    result.AddPoint(f, aWeight * gain);
                }
                break;
            default:
                throw new NotSupportedException();
        }

        return result;
    }
    /// <summary>
    /// Linear interpolation between the two points gives the x where the line crosses zero.
    /// Example: (5,-1) and (6,1) give 5.5.
    /// </summary>
    static double FindZeroCrossing(double x0, double y0, double x1, double y1)
    {
        double slope = (y1 - y0) / (x1 - x0);
        return -y0 / slope + x0;
    }

    /// <summary>
    /// Pairs rising zero crossings of the two waveforms, beginning at sample 256, and averages the
    /// offsets between pairs.
    /// </summary>
    public static void ComputePhaseStatistics(double[] data, double[] data2, double frequencyHz, double rate, out double phaseDegrees, out double meanOffsetSamples, out double delaySeconds)
    {
        List<double> list1 = new List<double>();
        List<double> list2 = new List<double>();

        int startIndex = 256;
        for (int index = startIndex; index < data.Length - 1; ++index)
        {
            if (data[index] < 0.0 && data[index + 1] >= 0.0)
            {
                list1.Add(FindZeroCrossing(index, data[index], index + 1, data[index + 1]));
                // Each rising crossing in data triggers a scan of data2 from that index to the
                // end. The first entries of list2 are therefore data2's crossings from the first
                // data crossing onward, and those are the entries paired by index below.
                for (int index2 = index; index2 < data2.Length - 1; ++index2)
                {
                    if (data2[index2] < 0.0 && data2[index2 + 1] >= 0.0)
                    {
                        list2.Add(FindZeroCrossing(index2, data2[index2], index2 + 1, data2[index2 + 1]));
                    }
                }
                // Stops after six crossings in data.
                if (list1.Count > 5)
                    break;
            }
        }
        List<double> list3 = new List<double>();
        for (int index = 0; index < Math.Min(list1.Count, list2.Count); ++index)
            list3.Add(list2[index] - list1[index]);
        // More than three pairs are required. Otherwise the outputs are NaN and 0.
        if (list3.Count > 3)
        {
            meanOffsetSamples = list3.Average();
            delaySeconds = meanOffsetSamples * 1.0 / rate;
            // A fixed delay is removed: one constant applies at 192 kHz and another at every other
            // rate. Example: 48 kHz with a mean offset of 4.8 samples gives 1e-4 - 1.10402e-5 ≈
            // 8.896e-5 s, which is about -32.0° at 1 kHz.
            delaySeconds = delaySeconds - (rate == 192000 ? 1.01042E-05 : 1.10402E-05);
            phaseDegrees = -delaySeconds * 360.0 * frequencyHz;
            // The phase is wrapped into [-180, 180].
            while (phaseDegrees < -180.0)
                phaseDegrees = phaseDegrees + 360.0;
            while (phaseDegrees > 180.0)
                phaseDegrees = phaseDegrees - 360.0;
        }
        else
        {
            phaseDegrees = double.NaN;
            meanOffsetSamples = 0.0;
            delaySeconds = 0.0;
        }
    }
    /// <summary>
    /// Returns true as soon as any sample's magnitude exceeds 0.995. An empty array returns false.
    /// </summary>
    public static bool HasSaturatedSample(double[] data)
    {
        for (int index = 0; index < data.Length; ++index)
        {
            double d = Math.Abs(data[index]);
            double v = 0.995;
            if (d > v)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Rounds freq to the nearest multiple of range/nWidth. Example: range 1000 and nWidth 8 give a
    /// step of 125, so 300 becomes 250.
    /// </summary>
    public static double QuantizeToStep(double freq, double range, int nWidth)
    {
        double v = range / nWidth;
        return (int)Math.Round(freq / v) * v;
    }

    public enum WeightingType
    {
        None = 0,
        AWeighting = 1,
        /// <summary>
        /// BuildWeightingCurve has no case for this value and throws NotSupportedException.
        /// </summary>
        Two = 2,
    }
}
