using System;
using System.Net;
using System.Net.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program's parts, started once as Program.Main starts them, and an HTTP client for its
/// port. Each test begins from the default settings.
/// </summary>
public abstract class StartedProgram
{
    internal static readonly ApiServer Server = Start();

    private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:9401/") };

    protected StartedProgram()
    {
        Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/Default"));
    }

    private static ApiServer Start()
    {
        ApiServer server = new ApiServer();
        server.StartListener(9401);
        System.Threading.Thread.Sleep(200);
        Assert.True(UsbBridge.Connect(5824, 20007));
        SignalAnalysis.ConfigureSampleRate(AppSettings.SampleRate);
        SignalAnalysis.Parameters.MaxInputLevelDbv = 26;
        return server;
    }

    protected static HttpResponseMessage Request(string method, string route, string body = "")
    {
        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), route);
        if (method != "GET")
        {
            request.Content = new StringContent(body);
        }
        return Client.Send(request);
    }

    protected static HttpStatusCode Send(string method, string route, string body = "")
    {
        return Request(method, route, body).StatusCode;
    }

    /// <summary>
    /// Sets the generators as given and runs a blocking acquisition.
    /// </summary>
    protected static void Acquire(params string[] generators)
    {
        foreach (string generator in generators)
        {
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "Settings/AudioGen/" + generator));
        }
        Assert.Equal(HttpStatusCode.OK, Send("POST", "Acquisition"));
    }
}
