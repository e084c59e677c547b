/*
 * Packs two equal-length channels of doubles into interleaved 8-byte frames and unpacks such
 * frames back into two double arrays. Each sample is scaled by int.MaxValue and kept as 24
 * significant bits in a 32-bit big-endian slot. EncodeSamples converts each channel with
 * DoubleTo2sComplSamples and then interleaves the results, while DecodeSamples reads the frames
 * directly. The instance fields are not touched by these static methods.
 */
using System;

internal class DoubleArrayCodec
{
    public uint SessionId;
    public AnalyzerSettings Format;

    public double[] LeftSamples;
    public double[] RightSamples;
    public double[] LeftInputSamples;
    public double[] RightInputSamples;
    public double[] LeftSpectrum;
    public double[] RightSpectrum;
    public double[] LeftOutputSpectrum;
    public double[] RightOutputSpectrum;

    public bool FlagOne;
    public bool FlagTwo;
    public bool FlagThree;
    public bool FlagFour;
    public double WindowCorrectionDb;

    public static byte[] EncodeSamples(double[] d1, double[] d2)
    {
        int length = d1.Length;
        int length2 = d2.Length;
        // Each frame pairs one left sample with one right sample, so unequal lengths are rejected
        // before anything is allocated.
        if (length != length2)
        {
            throw new System.InvalidOperationException("Left and Right buffers must be the same");
        }
        byte[] outDat = new byte[d1.Length * 8];
        byte[] bl = DoubleTo2sComplSamples(d1);
        byte[] br = DoubleTo2sComplSamples(d2);
        // Frame x takes bytes 8x to 8x+3 from the left buffer and bytes 8x+4 to 8x+7 from the
        // right buffer.
        for(int x = 0; x < d1.Length; x++)
        {
            outDat[x * 8 + 0] = bl[x * 4 + 0];
            outDat[x * 8 + 1] = bl[x * 4 + 1];
            outDat[x * 8 + 2] = bl[x * 4 + 2];
            outDat[x * 8 + 3] = bl[x * 4 + 3];
            outDat[x * 8 + 4] = br[x * 4 + 0];
            outDat[x * 8 + 5] = br[x * 4 + 1];
            outDat[x * 8 + 6] = br[x * 4 + 2];
            outDat[x * 8 + 7] = br[x * 4 + 3];
        }
        return outDat;
    }

    public static void DecodeSamples(byte[] input, out double[] d1, out double[] d2)
    {
        double[] l = new double[input.Length / 8];
        double[] r = new double[input.Length / 8];
        // The bounds test stops at the last complete 8-byte frame, so any trailing partial frame
        // is ignored.
        for (int i = 16; i + 8 <= input.Length; i += 8)
        {
            {
                // The three bytes rebuild the upper 24 bits; for example, 3F FF FF gives
                // 0x3FFFFF00, which is about 0.49999988 after the division.
                int v = (((input[i]) << 24) + ((input[i + 1]) << 16) + ((input[i + 2]) << 8));
                r[i / 8] = (((double)(v)) / int.MaxValue);
                int v2 = (((input[i + 4]) << 24) + ((input[i + 5]) << 16) + ((input[i + 6]) << 8));
                l[i / 8] = -(((double)(v2)) / int.MaxValue);
            }
        }
        d1 = l;
        d2 = r;
    }
    static byte[] DoubleTo2sComplSamples(double[] samples)
    {
        byte[] dataOut = new byte[samples.Length * 4];

        for (int i = 0; i < (samples.Length); i++)
        {
            // For example, 0.5 gives 1073741823 (0x3FFFFFFF) after truncation and is stored as 3F
            // FF FF 00.
            int sampleInt = (int)(samples[i] * int.MaxValue);

            dataOut[i * 4 + 0] = (byte)((sampleInt >> 24) & 0xFF);
            dataOut[i * 4 + 1] = (byte)((sampleInt >> 16) & 0xFF);
            dataOut[i * 4 + 2] = (byte)((sampleInt >> 8) & 0xFF);
            // The lowest byte is always zero, which leaves 24 significant bits stored most
            // significant byte first.
            dataOut[i * 4 + 3] = (byte)(0);
        }
        return dataOut;
    }
}
