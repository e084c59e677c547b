using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

public class StartTests : StartedProgram
{
    private static readonly string[] Routes =
    {
        "GET /Status/Version", "GET /Status/Connection", "PUT /Settings/Default",
        "PUT /Settings/SampleRate/{SampleRate}", "PUT /Settings/RoundFrequencies/{Enable}",
        "PUT /Settings/AudioGen/{Generator}/{OnOff}/{Frequency}/{Amplitude}", "PUT /Settings/BufferSize/{Size}",
        "PUT /Settings/Input/Max/{MaxInputLevelDbv}", "PUT /Settings/Window/{WindowType}",
        "GET /SnrDb/{FundFreq}/{MinFreq}/{MaxFreq}", "GET /ThdDb/{FundFreq}/{MaxFreq}", "GET /ThdPct/{FundFreq}/{MaxFreq}",
        "GET /ThdnDb/{FundFreq}/{MinFreq}/{MaxFreq}", "GET /ThdnPct/{FundFreq}/{MinFreq}/{MaxFreq}",
        "GET /RmsDbv/{StartFreq}/{EndFreq}", "GET /RmsDbv/AWeighting/{StartFreq}/{EndFreq}", "GET /PeakDbv/{StartFreq}/{EndFreq}",
        "GET /Phase/Degrees<", "GET /Phase/Seconds<", "GET /Data/Freq<", "GET /Data/Time<",
        "GET /Graph/Frequency/In/{Channel}", "GET /Graph/Frequency/AWeighting/In/{Channel}",
        "POST /Acquisition<", "POST /AcquisitionAsync<", "GET /AcquisitionBusy<",
    };

    [Fact]
    public async Task StartServesTheHelpPageAndConnects()
    {
        string help = await Request("GET", "").Content.ReadAsStringAsync();
        foreach (string route in Routes)
        {
            Assert.Contains("<H3>URL " + route, help);
        }
        Assert.True(Server.GetConnectionStatus().Enabled);
    }

    [Fact]
    public void StatusAnswersAndConnectionFollowsDisconnect()
    {
        Assert.Equal(HttpStatusCode.OK, Send("GET", "Status/Version"));
        Assert.True(UsbBridge.Disconnect());
        Assert.False(Server.GetConnectionStatus().Enabled);
        Assert.True(UsbBridge.Connect(5824, 20007));
        Assert.True(Server.GetConnectionStatus().Enabled);
    }

    /// <summary>
    /// The whole program with its log flag (the hidden string 10887). Its input is redirected, so
    /// the key check ends the keep-alive loop at once and the program disconnects and closes. The
    /// log's name is the date with hidden-string replacements, which the stand-in leaves as they
    /// are, so the date is asked for in a culture without '/'. Its folders go under ~/Documents.
    /// </summary>
    [Fact]
    public void LogFlagWritesTheRunToALogFile()
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(ApiServer).Assembly.Location);
        start.ArgumentList.Add("10887");
        start.Environment["HOME"] = home;
        start.Environment["LANG"] = "de_DE.UTF-8";
        using (Process program = Process.Start(start))
        {
            program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(30000));
        }
        string[] logs = Directory.GetFiles(Path.Combine(home, "Documents", "10408", "10420", "10426"));
        string log = File.ReadAllText(Assert.Single(logs));
        Assert.StartsWith("11089", log);
        Assert.Contains("Pass...", log);
        Assert.Contains("10969", log);
        Assert.Contains("10993", log);
    }
}
