/*
 * Serialises value objects to JSON text. FormatObject accepts only ValueBase instances and throws
 * NotImplementedException for anything else. For a ValueBase it defers to the virtual
 * asJsonString, which each subclass overrides by filling a numbered format string from
 * StringResources with its own fields. SpectrumData also packs its sample arrays as Base64.
 */
using System;
using System.Globalization;
using System.Text;

internal static class ValueFormatter
{
    public static string FormatObject(object data)
    {
        if (!(data is ValueBase))
        {
            throw new NotImplementedException(StringResources.GetString(11529));
        }
        return ((ValueBase)data).asJsonString();
    }
}
internal class ValueBase
{
    public virtual string asJsonString()
    {
        return StringResources.GetString(10815);
    }
}
internal class UIntValue : ValueBase
{
    public uint Value;
    public override string asJsonString()
    {
        return string.Format(StringResources.GetString(11715), Value);
    }
}
internal class UIntBoolValue : ValueBase
{
    public uint Id;
    public bool Enabled;

    public override string asJsonString()
    {
        return string.Format(StringResources.GetString(11739), Id, Enabled);
    }
}
internal class UIntIntValue : ValueBase
{
    public uint Index;
    public int Offset;

    public override string asJsonString()
    {
        return string.Format(CultureInfo.InvariantCulture, StringResources.GetString(11739), Index, Offset);
    }
}
internal class UIntDoubleValue : ValueBase
{
    public uint Id;
    public double Value;

    public override string asJsonString()
    {
        // The invariant culture keeps the decimal separator a period whatever the machine's
        // locale, so 1.5 never becomes 1,5.
        return string.Format(CultureInfo.InvariantCulture, StringResources.GetString(11739), Id, Value);
    }
}
internal class UIntRangeValue : ValueBase
{
    public uint Id;
    public double Min;
    public double Max;

    public override string asJsonString()
    {
        return string.Format(CultureInfo.InvariantCulture, StringResources.GetString(11648), Id, Min, Max);
    }
}
internal class SpectrumData : ValueBase
{
    public uint Id;
    public int Length;
    public double Dx;
    public double[] LeftSamples;
    public double[] RightSamples;

    public override string asJsonString()
    {
        // Each array becomes its raw bytes in memory order, eight per sample, so 4 samples give 32
        // bytes and 44 Base64 characters. A null array throws when its length is read. Length is
        // written as given, not taken from the arrays.
        string l = Convert.ToBase64String(this.getByteArray(LeftSamples));
        string r = Convert.ToBase64String(this.getByteArray(RightSamples));
        string json =
            string.Format(CultureInfo.InvariantCulture, StringResources.GetString(11703), new object[] { Id, Length, Dx, l, r });

        return json;
    }
    private byte[] getByteArray(double[] data)
    {
        byte[] result = new byte[data.Length * sizeof(double)];

        Buffer.BlockCopy(data, 0, result, 0, result.Length);
        return result;
    }
}
internal class KeyValueItem
{
    public string Key { get; set; }
    public string Value { get; set; }
}
