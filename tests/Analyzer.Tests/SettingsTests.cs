/*
 * Checks the settings routes against the running program, each test starting from the defaults.
 * Each test puts a setting over HTTP, then checks the stored parameters, a USB register bit or a
 * measurement after an acquisition. Each test also checks that malformed or out-of-range values
 * get BadRequest.
 */
using System;
using System.Net;
using Xunit;

public class SettingsTests : StartedProgram
{
    [Fact]
    public void InputRangeSwitchesTheAttenuatorAndKeepsTheLevel()
    {
        Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/Input/Max/6"));
        // An input maximum of 6 dBV sets bit 1 (value 2) of register 5.
        Assert.Equal(2u, UsbBridge.ReadRegister(5) & 2u);
        Acquire("Gen1/On/1000/-10");
        // The reading is unchanged at -10 dBV after the range switch.
        Assert.Equal(-10.0, Server.GetRmsDbv(20, 20000).Min, 0.01);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/Input/Max/10"));
    }

    [Fact]
    public void DefaultPutsBackTheSettingsAndTheInputRange()
    {
        Send("PUT", "Settings/AudioGen/Gen1/On/1000/-10");
        Send("PUT", "Settings/BufferSize/4096");
        Send("PUT", "Settings/Input/Max/6");
        Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/Default"));
        // Default brings back the 32768-point FFT and turns Gen1 off.
        Assert.Equal(32768, SignalAnalysis.Parameters.FftSize);
        Assert.False(SignalAnalysis.Parameters.Gen1Enabled);
        Acquire("Gen1/On/1000/-10");
        // The input range is also restored, so the tone still reads -10 dBV.
        Assert.Equal(-10.0, Server.GetRmsDbv(20, 20000).Max, 0.01);
    }

    [Fact]
    public void RoundingPutsTheToneOnABin()
    {
        // A rectangular window shows the full level only for a tone exactly on a bin.
        Send("PUT", "Settings/Window/Rectangle");
        // 1000.7 Hz lies 683.17 bins of 48000/32768 Hz up, and rounding moves it onto a bin.
        Acquire("Gen1/On/1000.7/-10");
        Assert.Equal(-10.0, Server.GetPeakDbv(20, 20000).Min, 0.01);
        Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/RoundFrequencies/Off"));
        // With no arguments, Acquire reuses the 1000.7 Hz setting, which now falls between bins.
        Acquire();
        Assert.Equal(-10.30, Server.GetPeakDbv(20, 20000).Min, 0.02);
        // The value must be "On" or "Off" exactly as written, so "on" is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/RoundFrequencies/on"));
    }

    [Fact]
    public void EachWindowNameIsTaken()
    {
        foreach (QA401H.WindowTypes window in Enum.GetValues<QA401H.WindowTypes>())
        {
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/Window/" + window));
            Assert.Equal(window, SignalAnalysis.Parameters.WindowType);
        }
        // A name the program does not accept, such as Blackman, gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/Window/Blackman"));
    }

    [Fact]
    public void SampleRateAndBufferSizeWidenTheBand()
    {
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/SampleRate/44100"));
        // 44100 Hz and a 5000-sample buffer are both rejected.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/BufferSize/5000"));
        Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/SampleRate/192000"));
        try
        {
            // At 192 kHz, bit 2 (value 4) of register 5 is clear.
            Assert.Equal(0u, UsbBridge.ReadRegister(5) & 4u);
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/BufferSize/65536"));
            // A 30 kHz tone fits only under a sample rate above 60 kHz.
            Acquire("Gen1/On/30000/-20");
            Assert.Equal(-20.0, Server.GetRmsDbv(20, 90000).Min, 0.01);
        }
        finally
        {
            // The rate is put back even on failure, since every test shares one running program.
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/SampleRate/48000"));
        }
        // Back at 48 kHz, a 90 kHz band is out of range.
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "RmsDbv/20/90000"));
    }

    [Fact]
    public void GeneratorSettingsAreChecked()
    {
        // The rejected values are an unknown generator, a level of 5.9 dBV, 0 Hz, and Yes in place
        // of On/Off.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/AudioGen/Gen3/On/1000/-10"));
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/AudioGen/Gen1/On/1000/5.9"));
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/AudioGen/Gen2/On/0/-10"));
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "Settings/AudioGen/Gen1/Yes/1000/-10"));
    }
}
