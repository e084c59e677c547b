/*
 * Holds one analyzer configuration as defaulted public fields plus a few checked or derived
 * properties. FftSize rejects bad sizes, BinWidthHz is computed from the sample rate and FFT size,
 * and setting MaxInputLevelDbv also switches the hardware attenuator. Clone copies every field
 * into a new instance, and since each field is a number, bool, enum or string, the copy can be
 * changed without touching the original.
 */
using System;
using System.IO;

internal class AnalyzerSettings
{
    /// <summary>
    /// These initial values skip the FftSize setter, so they are not checked against the
    /// power-of-two and range rules.
    /// </summary>
    private int fftSize = AppSettings.DefaultBufferSize;
    private int sampleRateHz = AppSettings.SampleRate;
    private int maxInputLevelDbv = 26;

    internal QA401H.WindowTypes WindowType = QA401H.WindowTypes.Hann;
    public int ChannelCount;
    public int MinDb = -180;
    public int SampleRate;
    public double MinFrequency = 20d;
    public double MaxFrequency = 20000d;
    public bool RoundFrequencies = true;
    public AveragingKind AveragingMode = AveragingKind.Linear;
    public double TimeoutMs = 1000d;
    public bool ShowLegend = true;
    public bool Gen1Enabled;
    public bool Gen2Enabled;
    public double Gen1Frequency = 1000d;
    public double Gen1AmplitudeDbv = -10d;
    public double Gen2Frequency = 1000d;
    public double Gen2AmplitudeDbv = -10d;
    public double StartFrequency;
    public double StopFrequency;
    public double ReferenceLevel;
    public double SmoothingFactor = 8d;
    public bool ShowPhase;
    public bool AutoScale = true;
    public double YMin = 20d;
    public double YMax = 20000d;
    public double PhaseOffset;
    public double XMax = 20000d;
    public bool ShowGrid;
    public bool ShowMarkers;
    public bool Smoothing;
    public SourceKind SignalSource;
    public double RangeDb = -30d;
    public int BitDepth = 24;
    public bool InvertInput = true;
    public UnitKind UnitMode = UnitKind.Dbv;
    public TriggerKind TriggerSource;
    public bool PauseOnOverload;
    public DisplayKind DisplayMode;
    public string ExportPath = AppSettings.DocumentsPath;
    public string ExportFormat = "";
    public int RetryCount = 20;
    public FormatKind OutputFormat = FormatKind.Csv;
    public int BufferLength;
    public int LeadInLength = 2048;
    public int HistoryDepth;

    internal int FftSize
    {
        get
        {
            return fftSize;
        }
        set
        {
            // value & (value - 1) clears the lowest set bit, so it is zero only for powers of two:
            // 4096 & 4095 is 0 and passes, while 3000 & 2999 is not 0 and fails. Out-of-range
            // sizes raise the same power-of-two message.
            if ((value & (value - 1)) != 0 || value < AppSettings.MinBufferSize || value > AppSettings.MaxBufferSize)
            {
                Logger.WriteLineColored(LogLevel.Error, "Invalid FFT size", ConsoleColor.Red);
                throw new InvalidDataException("FFT size must be a power of two");
            }
            fftSize = value;
        }
    }

    internal int SampleRateHz
    {
        get
        {
            return sampleRateHz;
        }
        set
        {
            // No check is made here; BinWidthHz is sampleRateHz/fftSize, so 48000 Hz over 32768 samples
            // gives about 1.46 Hz per bin.
            sampleRateHz = value;
        }
    }

    internal double BinWidthHz
    {
        get
        {
            // The cast to double comes before the division so the result keeps its fraction: 48000
            // / 4096 gives 11.71875, not 11.
            return (double)sampleRateHz / fftSize;
        }
    }

    public int MaxInputLevelDbv
    {
        get
        {
            return maxInputLevelDbv;
        }
        set
        {
            // The new level is stored before the attenuator call, so the getter returns it even if
            // that call throws.
            maxInputLevelDbv = value;
            // The attenuator is on only when the maximum input level is exactly 26 dBV; any other
            // value turns it off.
            SignalAnalysis.SetAttenuator(maxInputLevelDbv == 26);
        }
    }

    public AnalyzerSettings Clone()
    {
        // MemberwiseClone copies fields only, so no setter runs and SetAttenuator is not called
        // for the copy.
        return (AnalyzerSettings)MemberwiseClone();
    }
}

internal enum AveragingKind
{
    Linear
}

internal enum SourceKind
{
}

internal enum UnitKind
{
    Dbv
}

internal enum TriggerKind
{
}

internal enum DisplayKind
{
}

internal enum FormatKind
{
    Csv
}

namespace QA401H
{
    internal enum WindowTypes
    {
        Rectangle,
        Bartlett,
        Hamming,
        Hann,
        FlatTop
    }
}
