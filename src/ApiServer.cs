/*
 * Serves an HTTP REST interface for an audio analyzer. Each request's verb and path are matched to
 * a public method of this class that carries a RouteAttribute, and that method is invoked by
 * reflection. StartListener runs an accept loop on a background thread and hands each request to
 * the thread pool. There the path is matched, the trailing path segments are converted into method
 * arguments, and the request body is stored in a per-thread field for the methods that read it.
 * Setting methods validate their arguments and write into the shared SignalAnalysis.Parameters,
 * measurement methods read SignalAnalysis.LastResult, and most replies carry LastResult.SessionId.
 * Return values are sent as JSON text, Bitmaps are sent as PNG, and any failure is answered with
 * status 400.
 */
using System;
using System.Threading;
using System.Text.Json;
using System.Net;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Drawing.Imaging;

// This code does the REST server

class ApiServer
{
    // These are needed to make the server HTTP server code work, and not cause lock conditions
    private SemaphoreSlim Lock1 = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Lock2 is a monitor taken around the writes to SignalAnalysis.Parameters in ResetSettings,
    /// SetSampleRate and SetInputMaxLevel. RunAcquisitionAsync tries it without waiting, so an
    /// asynchronous start cannot begin while one of those writes is under way. Lock1 above has a
    /// single slot and is only ever taken with Wait(0), so no request blocks on it. Whoever gets
    /// the slot owns the acquisition until it is released.
    /// </summary>
    private object Lock2 = new object();

    /// <summary>
    /// Each thread-pool thread has its own copy of this field. The body read just before Invoke is
    /// therefore the one RunAcquisition sees on that same thread, even while other requests are
    /// being served at once. The value stays on the thread after the request ends and is
    /// overwritten by the next routed request handled there.
    /// </summary>
    [ThreadStatic] private static string HttpRequestBodyString;

    /// <summary>
    /// Marks a public method as an endpoint. Method must equal the request's HTTP verb exactly.
    /// Route must equal the request path with its leading slash and any trailing slash removed,
    /// with the same case and spelling. Parameters and Description are used only to build the help
    /// page; the arguments actually bound come from the method's own parameter list, in its order.
    /// </summary>
    private class RouteAttribute : Attribute
    {
        public string Method;
        public string Route;
        public string Parameters;
        public string Description;
        public RouteAttribute(string method, string route, string parameters, string description)
        {
            Method = method; Route = route; Parameters = parameters; Description = description;
        }
    }

    /// <summary>
    /// Starts the server on a new thread and returns at once. The caller is not told whether
    /// listener.Start succeeded, because a failure there is only logged from inside that thread.
    /// </summary>
    public void StartListener(int port)
    {
        // start listening as a new thread
        var thListener = new Thread(() => {
            try
            {
                // Background, so this thread does not keep the process alive once the foreground
                // threads have ended.
                Thread.CurrentThread.IsBackground = true;
                var listener = new HttpListener();
                // allow headerless listening, i.e. no port reservation required
                var prefix = listener.Prefixes;
                var p = $"http://*:{port}/";
                prefix.Add(p);
                // Anonymous, so clients need to send no credentials.
                listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;

                Logger.WriteLineColored(LogLevel.Info, "Starting Server on port " + port.ToString(), ConsoleColor.White);

                listener.Start();
                // Each pass blocks in listener.GetContext, which is evaluated as the second
                // argument of QueueUserWorkItem, until a request arrives. It then queues that
                // request and loops straight back, so requests are handled concurrently on pool
                // threads. Any exception escaping the loop, for example from GetContext, leaves it
                // and ends the accept thread for good.
                while (true)
                {
                    // The lambda's context parameter is the HttpListenerContext passed as the work
                    // item's state object. The try, catch and finally blocks each cast it back
                    // separately.
                    ThreadPool.QueueUserWorkItem((context) =>
                    {
                        // Taken before any work is done, so the final log line reports the whole
                        // handling time, including closing the response.
                        DateTime t0 = DateTime.Now;
                        try
                        {
                            // We will log some stats on the time it takes the overall server to process and
                            // return the desired result. It is useful to know how long things are taking to
                            // perhaps identify system performance problems and evaluate things like CPU or 
                            // disk performance.
                            
                            Logger.WriteLineColored(LogLevel.Info, "--------------------------------------------", ConsoleColor.White);
                            // The parts are printed without zero padding, so 9:05:03.007 appears
                            // as 9:5:3.7.
                            Logger.WriteLineColored(LogLevel.Info, $"Time: {t0.Hour}:{t0.Minute}:{t0.Second}.{t0.Millisecond}", ConsoleColor.White);

                            var listenerContext = ((HttpListenerContext)context);
                            // Compared later with RouteAttribute.Method by exact string equality,
                            // so the verb's case matters.
                            string HttpVerb = listenerContext.Request.HttpMethod;

                            // Just a bit of debug logging the make observing what is going on easier
                            Logger.WriteLineColored(LogLevel.Info, $"Received http request (VERB={HttpVerb}; URI={listenerContext.Request.Url.ToString()})", ConsoleColor.White);

                            // Answer preflight requests without invoking a method
                            if (listenerContext.Request.HttpMethod == StringResources.GetString(3801))
                            {
                                // These three header pairs come from the string table. Together
                                // with the wildcard origin they form the preflight reply, which is
                                // sent with status 204 and nothing else.
                                listenerContext.Response.AddHeader(StringResources.GetString(3809), StringResources.GetString(3836));
                                listenerContext.Response.AddHeader(StringResources.GetString(3749), StringResources.GetString(3648));
                                listenerContext.Response.AddHeader(StringResources.GetString(3665), StringResources.GetString(3686));
                                listenerContext.Response.AddHeader("Access-Control-Allow-Origin", "*");
                                // A zero length with chunking switched off makes the response end
                                // with no body at all.
                                listenerContext.Response.ContentLength64 = 0;
                                listenerContext.Response.StatusCode = 204;
                                listenerContext.Response.SendChunked = false;
                                listenerContext.Response.StatusDescription = StringResources.GetString(3594);
                            }
                            else if (listenerContext.Request.Url.Segments.Length < 2)
                            {
                                // No path given, so return the help page
                                string helpText = GetHelpText();
                                // ContentLength64 is set from the UTF-8 byte count rather than the
                                // string length, so non-ASCII characters in descriptions are
                                // framed correctly.
                                var helpBuffer = Encoding.UTF8.GetBytes(helpText);
                                // The content type for the help page is taken from the string
                                // table.
                                listenerContext.Response.ContentType = StringResources.GetString(3607);
                                listenerContext.Response.ContentLength64 = helpBuffer.Length;
                                listenerContext.Response.OutputStream.Write(helpBuffer, 0, helpBuffer.Length);
                            }
                            else
                            {
                                // First thing we do is look for an exactly matching verb and path. The difficulty here is that the 
                                // arguments are stuck at the end of the path string. So a HTTP of:
                                //     HTTP Get /Settings/SampleRate/192000

                                // needs to be matched to a path of:
                                //     /Settings/SampleRate

                                // and the value of '192000' needs to be passed as a parameter to the called method.
                                MethodInfo method = null;
                                var pathString = "";
                                // Stays 0 when no route matches on any pass.
                                int matchedSegmentIndex = 0;
                                // Tries the longest path first and drops one trailing segment per
                                // pass, so the most specific route wins. For
                                // /Settings/SampleRate/192000, Segments is ["/", "Settings/",
                                // "SampleRate/", "192000"]. With i = 3 the loop tries
                                // "Settings/SampleRate/192000" and misses. With i = 2 it tries
                                // "Settings/SampleRate" and matches, which leaves
                                // matchedSegmentIndex at 3.
                                for (int i = listenerContext.Request.Url.Segments.Length - 1; i >= 1; i--)
                                {
                                    // Each segment keeps its trailing "/", so joining them with ""
                                    // from index 1 rebuilds the path without its leading slash.
                                    pathString = String.Join("", listenerContext.Request.Url.Segments, 1, i);

                                    // need to strip off any trailing "/" as my definitions don't use the same notation for
                                    // defining things as one might assume
                                    if (pathString.Last() == '/') pathString = pathString.Substring(0, pathString.Length - 1);

                                    // First throws when no method matches both the route and the
                                    // verb. The catch treats that as a miss, and the loop then
                                    // tries a shorter path.
                                    try
                                    {
                                        // The route and the verb are tested in separate Where
                                        // clauses, each over all of a method's attributes.
                                        // GetMethods with no flags returns public methods only, so
                                        // only public methods can ever be reached as routes.
                                        method = this.GetType().GetMethods()
                                                    .Where(m => m.GetCustomAttributes(true).Any(a => a is RouteAttribute attr
                                                                && attr.Route == pathString))
                                                    .Where(m => m.GetCustomAttributes(true).Any(a => a is RouteAttribute attr
                                                                && attr.Method == HttpVerb))
                                                    .First();
                                        // Arguments begin at the segment just after the matched
                                        // path.
                                        matchedSegmentIndex = (i + 1); // add 1, so we have index of next segment

                                        break;
                                    }
                                    catch { method = null; }
                                }
                                
                                // And now we have a list of our parameters that came from our query string (non-unicode, '/' separated) 
                                //     Query string: localhost/Settings/SampleRate/192000        
                                //     Params array: ["192000"]
                                //
                                // Or no parameters at all if this is what was sent
                                //     Query string:  localhost/Status/Connected        
                                //     Params array:  []

                                // Get out query string parameters
                                var parameters = listenerContext.Request.Url.Segments.Skip(2 + matchedSegmentIndex - 2)
                                                        .Select(a => a.Replace("/", ""))
                                                        .ToArray();

                                // The Skip count above works out to matchedSegmentIndex. The
                                // arguments are therefore every segment after the matched route,
                                // each with its "/" removed; in the example above that gives
                                // ["192000"]. If no route matched, method is still null here, its
                                // first use throws, and the catch block answers with 400.
                                System.Object[] methodParams = null;
                                if (parameters.Length >= 1)
                                {
                                    // Converts arguments by position: the i-th segment is changed
                                    // to the type of the i-th method parameter by
                                    // Convert.ChangeType, which parses numbers with the current
                                    // culture. For example, AudioGen/Gen2/On/1000/-10 gives
                                    // "Gen2", "On", 1000.0 and -10.0. A segment that cannot be
                                    // converted, or fewer segments than parameters, throws and
                                    // gives 400. Extra segments are ignored, because the
                                    // projection runs over the method's parameters.
                                    methodParams = method.GetParameters()
                                                .Select((a, i) => Convert.ChangeType(parameters[i], a.ParameterType))
                                                .ToArray();
                                }

                                // Get http request body
                                HttpRequestBodyString = new StreamReader(listenerContext.Request.InputStream).ReadToEnd();


                                // And fire the method
                                var valueResult = method.Invoke(this, methodParams);

                                // The server needs to append some headers to the request. For example, we have an AJAX based
                                // HTML interface, and we need to make the CORS headers approved.
                                listenerContext.Response.AddHeader("Access-Control-Allow-Origin", "*");

                                // Depending on the return value, we will either return it as a string
                                // or for a bitmap we need to write out the stream to get the bytes out.
                                // This could have been done with some fancy generics, but this is clear enough
                                // and the repetitiveness of the code is not really a problem in this case.
                                if (valueResult is Bitmap)
                                {
                                    // GetBuffer can return an array longer than the data, so only
                                    // ms.Length bytes are written. The bitmap is disposed once the
                                    // PNG is written, so an endpoint has to return a fresh bitmap
                                    // on every call.
                                    var ms = new MemoryStream();
                                    (valueResult as Bitmap).Save(ms, ImageFormat.Png);

                                    // Bitmap replies carry no log line of their value; only the
                                    // JSON branch logs what it sends.
                                    listenerContext.Response.ContentType = "image/png";
                                    listenerContext.Response.ContentLength64 = ms.Length;
                                    listenerContext.Response.OutputStream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                                    (valueResult as Bitmap).Dispose();
                                }
                                else
                                {
                                    // Every return value that is not a Bitmap is serialised by
                                    // ValueFormatter.FormatObject and labelled application/json.
                                    listenerContext.Response.ContentType = "application/json";

                                    string s = ValueFormatter.FormatObject(valueResult);
                                    // Only the logged copy is shortened; the client receives the
                                    // full text.
                                    Logger.WriteLineColored(LogLevel.Info, $"ReturnValue:  {TrimStringIfTooLong(s)}", ConsoleColor.White);

                                    var buffer = Encoding.UTF8.GetBytes(s);
                                    listenerContext.Response.ContentLength64 = buffer.Length;
                                    listenerContext.Response.OutputStream.Write(buffer, 0, buffer.Length);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception thrown inside an invoked endpoint arrives wrapped by
                            // reflection, so the useful text is InnerException.Message. That text
                            // is appended to the status reason phrase, which is how SizeError
                            // messages reach the client. Failures in the server code itself, such
                            // as a route miss, have no inner exception and get only the status
                            // code.
                            var context1 = ((HttpListenerContext)context);

                            // Every failure is reported as 400, whether it comes from bad input,
                            // an unmatched route, a conversion error or a busy acquisition.
                            context1.Response.StatusCode = 400;
                            if (ex.InnerException != null)
                            {
                                context1.Response.StatusDescription += " - " + (ex.InnerException.Message ?? "") + " - ";
                            }

                            // The reason phrase is logged as the record of the failure; the stack
                            // trace is not logged.
                            Logger.WriteLineColored(LogLevel.Info, $"{context1.Response.StatusDescription}", ConsoleColor.Red);
                        }
                        finally
                        {
                            // Runs after success and after failure alike, so the client always
                            // gets a reply and the connection is released.
                            var context1 = ((HttpListenerContext)context);
                            context1.Response.OutputStream.Close();
                            context1.Response.Close();
                        }

                        // StatusCode still holds the value set earlier after Close: 200 by
                        // default, 204 for a preflight, or 400 after a failure.
                        int statusCode = ((HttpListenerContext)context).Response.StatusCode;
                        string logString = string.Format("Response code: {0}, time: {1} ms",
                                    statusCode,
                                    (DateTime.Now.Subtract(t0).TotalMilliseconds));
                        // Only 200 and 204 are logged in white; any other code is shown in red.
                        Logger.WriteLineColored(LogLevel.Info, logString, (statusCode == 200 || statusCode == 204) ? ConsoleColor.White : ConsoleColor.Red);

                    }, listener.GetContext());
                }
            }
            catch (Exception e)
            {
                // Reached when the listener cannot start or GetContext fails. After this the
                // server accepts no further requests.
                Logger.WriteLineColored(LogLevel.Error, "Exception in RunServerAsync: " + e.Message + Environment.NewLine + "Application should probably terminate now", ConsoleColor.Red);
            }
        });
        thListener.Start();
    }

    /// <summary>
    /// Keeps log lines short. A 250-character reply is logged as its first 200 characters plus
    /// "...", 203 characters in all; strings of 200 characters or fewer pass through unchanged.
    /// </summary>
    private string TrimStringIfTooLong(string str)
    {
        if (str.Length > 200)
        {
            return str.Substring(0, 200) + "...";
        }
        return str;
    }

    // This will return a big chunk of text indicating what API momets are available and how to 
    // use them.
    private string GetHelpText()
    { 
        // Builds an HTML page with a fixed heading and one section per endpoint.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<H2>QA40x HTTP REST Interface</H2>");

        // Get all our methods that are decorated with the Route attribute
        var methods = this.GetType()
                        .GetMethods()
                        .Where(a => a.GetCustomAttributes(true)
                                    .Any(x => x is RouteAttribute))
                         .ToList();

        // Lists one entry for each method that carries a RouteAttribute, in the order reflection
        // returns them. That order is not guaranteed to follow the source order.
        for(int i = 0; i < methods.Count(); i++)
        {
            // Uses the first RouteAttribute on the method. For SetSampleRate the heading reads
            // "URL PUT /Settings/SampleRate/{SampleRate}", followed by the description HTML.
            var attr = (RouteAttribute)methods[i].GetCustomAttributes(typeof(RouteAttribute), true)[0];
            sb.AppendLine(string.Format("<H3>URL {0} /{1}{2}</H3>{3}<br><br>",
                                attr.Method, attr.Route, attr.Parameters,
                                attr.Description));
        }

        return sb.ToString();
    }

    // Invalid size
    private void SizeError(string errorString)
    {
        // SizeError never returns: it logs the message and then throws. The break after each call
        // in the switch statements is therefore never reached, and no setting is written for an
        // invalid value. Inside an endpoint the message reaches the client as the 400 reason text.
        Logger.WriteLineColored(LogLevel.Error, errorString, ConsoleColor.Red);
        throw new ArgumentOutOfRangeException(errorString);
    }

    [Route("GET", "Status/Version", "",
        "Returns the version of the software.<H3>Arguments</H3>" +
        "None. " +
        "<H3>Example</H3>"+
        "<code>HTTP GET /Status/Version</code>")]
    public UIntDoubleValue GetVersion()
    { 
        var result = new UIntDoubleValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Value = Convert.ToDouble(StringResources.GetString(2960));
        return result;
    }

    [Route("GET", "Status/Connection", "",
        "Indicates the status of the USB connection with the hardware. 'True' means connected." + 
        "<H3>Arguments</H3>" +
        "None. " +
        "<H3>Example</H3>" +
        "<code>HTTP GET /Status/Connection</code>")]
    public UIntBoolValue GetConnectionStatus()
    {
        var result = new UIntBoolValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        // Reads the live connection state at request time, not a value stored with the last
        // acquisition.
        result.Enabled = UsbBridge.IsConnected;
        return result;
    }

    [Route("PUT", "Settings/Default", "",
        "Initializes the settings used for future acquisitions to the default state. This function is very" +
        " lightweight and can be called at the beginning of each measurement to ensure you are starting from a known point." +
        "<H3>Arguments</H3>" +
        "None. " +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/Default</code>")]
    public UIntValue ResetSettings()
    {
        // The settings object is replaced under Lock2, so RunAcquisitionAsync cannot start part
        // way through the replacement.
        lock (Lock2)
        {
            SignalAnalysis.Parameters = new AnalyzerSettings();
            // The fresh settings object is given a 26 dBV maximum input level, whatever
            // AnalyzerSettings itself sets by default.
            SignalAnalysis.Parameters.MaxInputLevelDbv = 26;
        }
        Logger.WriteLineColored(LogLevel.Debug, "Settings->Default", ConsoleColor.Green);
        // The reset does not touch LastResult, so this returns the session ID of the previous
        // acquisition.
        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }

    [Route("PUT", "Settings/SampleRate", "/{SampleRate}",
        "Sets the sample rate for the next acquisition." + 
        "<br><br>" +
        "<H3>Arguments</H3>" +
        "<B>SampleRate:</B> The sample rate in Hz. This must be either 48000 or 192000. When " +
        "the sample rate is changed, the QA401 hardware will immediately go through a reset which " +
        "may generate click or pop on the outputs. The DC levels may also take a second or two to re-settle. " +
        "There is no need to set the sample rate before every acquisition. Set it once when " +
        "needed, and then only change it when needed, with the understanding that some " +
        "settling time will be required." +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/SampleRate/192000" +
        "<br><br>")]
    public UIntValue SetSampleRate(int Value)
    {
        lock (Lock2)
        {
            // Only 48000 and 192000 are accepted. The stored setting and the call to
            // ConfigureSampleRate both happen inside Lock2, in that order.
            switch (Value)
            {
                case 48000:
                case 192000:
                    break;
                default:
                    SizeError("48000, or 192000 are the only valid values");
                    break;
            }

            SignalAnalysis.Parameters.SampleRateHz = Value;
            // Unlike the setters that only store a value, this also calls ConfigureSampleRate
            // immediately.
            SignalAnalysis.ConfigureSampleRate(Value);
        }

        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }
    [Route("PUT", "Settings/RoundFrequencies", "/{Enable}",
        "Automatically rounds generator frequencies to the nearest mid-bin value. This helps ensure spectral"+
        " leakage is minimized. By default, this is enabled. With rounding enabled, you can often use rectangular"+
        " windowing if you are measuring a tone from the QA401 that is passing through a DUT." +
        "<H3>Arguments</H3>" +
        "<B>Enable</B> 'On' enables rounding, while 'Off' disables rounding." +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/RoundFrequencies/Off" +
        "<br><br>" + 
        "The above code will disable the round frequencies behavior.")]
    public UIntValue SetRoundFrequencies(string OnOff)
    {
        // The match is exact and case-sensitive, so "on" is rejected.
        switch (OnOff)
        {
            case "On":
            case "Off":
                break;
            default:
                SizeError("'On' or 'Off' are the only valid values");
                break;
        }

        SignalAnalysis.Parameters.RoundFrequencies = OnOff == "On";

        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }


    [Route("PUT", "Settings/AudioGen", "/{Generator}/{OnOff}/{Frequency}/{Amplitude}",
        "Set the specified generator ('Gen1' or 'Gen2') to 'On' or 'Off' and to the specified frequency and amplitude. " +
        "For example to set Gen1 on and at a level of 0 dBV and 1 KHz, you would issue" +
        "<br><br>"+
        "<code>HTTP PUT localhost:9401/Settings/AudioGen/Gen1/On/1000/0</code>" +
        "<br><br>" +
        "<H3>Arguments</H3>" +
        "<B>Generator</B> Specifies which audio generator is being assigned. Valid values are 'Gen1' or 'Gen2'"+
        "<br>"+
        "<B>On</B> Specifies if the generator should be on or off. Valid values are 'On' or 'Off'" +
        "<br>"+
        "<B>Frequency</b> Specifies the generator frequency, in Hz. Valid values are >= 1 Hz and <= 96000 Hz."+
        "<br>"+
        " <B>Amplitude</b> Specifies the generator amplitude in dBV. Valid values are >= -120 dBV and <= 5.8 dBV" +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/AudioGen/Gen2/On/1000/-10" +
        "<br><br>" +
        "Enables Gen2 @ 1 kHz and -10 dBV")]
    public UIntValue SetAudioGen(string Generator, string OnOff, double Frequency, double Amplitude)
    {
        // Validation runs in this order: OnOff, then Frequency, then Amplitude against the
        // AppSettings bounds, then the Generator name. Each failed check throws, so nothing is
        // stored unless all four pass. A valid generator has its enable flag, frequency and
        // amplitude updated together.
        switch (OnOff)
        {
            case "On":
            case "Off":
                break;
            default:
                SizeError("'On' or 'Off' are the only valid settings for OnOff");
                break;
        }

        // Both bounds are inclusive: 1 and 96000 are accepted, while 0.5 and 96001 are rejected.
        if (Frequency < 1 || Frequency > 96000)
            SizeError("Frequency is allow to be between 1 and 96000");

        if (Amplitude < AppSettings.MinAmplitudeDbv || Amplitude > AppSettings.MaxAmplitudeDbv)
            SizeError(String.Format("Amplitude is allow to be between {0} and {1}", AppSettings.MinAmplitudeDbv, AppSettings.MaxAmplitudeDbv));

        switch (Generator)
        {
            case "Gen1":
                SignalAnalysis.Parameters.Gen1Enabled = OnOff == "On";
                SignalAnalysis.Parameters.Gen1Frequency = Frequency;
                SignalAnalysis.Parameters.Gen1AmplitudeDbv = Amplitude;
                break;
            case "Gen2":
                SignalAnalysis.Parameters.Gen2Enabled = OnOff == "On";
                SignalAnalysis.Parameters.Gen2Frequency = Frequency;
                SignalAnalysis.Parameters.Gen2AmplitudeDbv = Amplitude;
                break;
            default:
                SizeError("'Gen1' or 'Gen2' are the only valid settings for Generator");
                break;
        }

        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }

    [Route("PUT", "Settings/BufferSize", "/{Size}",
        "Sets the size of the buffer for the next acquisition." +
        "<br><br>" +
        "<H3>Arguments</H3>" +
        "<B>Size:</B> The size of the acquisition buffer. This must be between 2048 and 262144 (inclusive) and must be a power of 2" +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/BufferSize/32768" +
        "<br><br>")]
    public UIntValue SetBufferSize(int Size)
    {
        // A power of two has exactly one bit set, so Size & (Size - 1) is 0. For example, 32768 &
        // 32767 = 0 passes, while 3000 & 2999 = 2992 fails. The range bounds come from
        // AppSettings, and the message quotes 2048 and 262144.
        if (Size < AppSettings.MinBufferSize || Size > AppSettings.MaxBufferSize || (Size & (Size - 1)) != 0)
            SizeError("Size must be between 2048 and 262144 (inclusive) and must be a power of 2");

        // Only stored; nothing is reconfigured here.
        SignalAnalysis.Parameters.FftSize = Size;

        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }

    [Route("PUT", "Settings/Input/Max", "/{MaxInputLevelDbv}",
        "Sets the attenuator state so that the maximum input level is the specified value." +
        "On the QA401, the allowed values are '6' and '26'. When '6' is specified, the maximum input " +
        "value before clipping occurs" +
        "will be +6 dBV. When '26' is specified, the maximum input value before clipping occurs is +26 dBV" +
        "<H3>Arguments</H3>" +
        "<B>MaxInputLevelDbv:</B> The maximum allowed value before clipping will occur. Valid values are 6 dBV and 26 dBV" +
        "<br>" +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/Input/Max/26" +
        "<br><br>" +
        "<br>")]
    public UIntValue SetInputMaxLevel(int MaxInputLevelDbv)
    {
        // Refused while Lock1 is held, that is, while an acquisition started by either acquisition
        // endpoint is still running. The check only probes Lock1 and does not keep it.
        if (IsAcquireBusy())
            throw new Exception("Will not change Input attenuation state while an Acquire is active");

        switch (MaxInputLevelDbv)
        {
            case 6:
            case 26:
                break;
            default:
                // Invalid value
                SizeError("Invalid value for setting InputLevel- only 6dBV, or 26dBV max are allowed");
                break;
        }

        // Returns from inside the lock; the lock is released as control leaves the block.
        lock (Lock2)
        {
            SignalAnalysis.Parameters.MaxInputLevelDbv = MaxInputLevelDbv;
            return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
        }
    }

    [Route("PUT", "Settings/Window", "/{WindowType}",
        "Sets the window type to be applied to the time series prior to FFT calculation" +
        "<H3>Arguments</H3>" +
        "<B>WindowType:</B> Valid values (case senstitive) and are Rectangle, Bartlett, Hamming, Hann and FlatTop" +
        "<br>" +
        "<H3>Example</H3>" +
        "<code>HTTP PUT /Settings/Window/Rectangle" +
        "<br><br>" +
        "<br>")]
    public UIntValue SetWindowType(string WindowType)
    {
        // The window names must match exactly, including case.
        switch (WindowType)
        {
            case "Rectangle": SignalAnalysis.Parameters.WindowType = QA401H.WindowTypes.Rectangle; break;
            case "Bartlett": SignalAnalysis.Parameters.WindowType = QA401H.WindowTypes.Bartlett; break;
            case "Hamming": SignalAnalysis.Parameters.WindowType = QA401H.WindowTypes.Hamming; break;
            case "Hann": SignalAnalysis.Parameters.WindowType = QA401H.WindowTypes.Hann; break;
            case "FlatTop": SignalAnalysis.Parameters.WindowType = QA401H.WindowTypes.FlatTop; break;
            default:
                // Invalid value
                SizeError("Invalid value for window");
                break;
        }

        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }

    [Route("GET", "SnrDb", "/{FundFreq}/{MinFreq}/{MaxFreq}",
    "Gets the SNR of the prior acquisition, expressed in decibels." +
    "<br><br>" +
    "<H3>Arguments:</H3>" +
    "<B>FundFreq:</B> The frequency of the fundamental" +
    "<br>" +
    "<B>MinFreq:</B> The starting frequency for the noise measurement" +
    "<br>" +
    "<B>MaxFreq:</B> The maximum frequency at which harmonics and noise will be considered. This"+
    " must be below the nyquist frequency (0.5 sample rate)" +
    "<br><br>" +
    "<H3>Example</H3>" +
    "<code>GET SnrDb/1000/100/20000</code>" +
    "<br><br>" +
    "<H3>Sample returned by server</H3>"+
    "{\"SessionId\":\"286930\", \"Left\":\"-101.929476869617\", \"Right\":\"-98.8973249362777\"}")]
public UIntRangeValue GetSnrDb(double FundFreq, double MinFreq, double MaxFreq)
    {
        // Three checks apply: MinFreq must be at least 1, MinFreq must be below MaxFreq, and
        // MaxFreq must not exceed half the current sample rate. At 48000 Hz, for example, a
        // MaxFreq of 24000 passes and 24001 fails. The sample rate and the bin width come from the
        // current Parameters, not from the format recorded with the last result.
        if (MinFreq >= MaxFreq)
            SizeError("MinFreq must be 1 or greater and less than MaxFreq");
        if (MinFreq < 1)
            SizeError("MinFreq must be 1 or greater and less than MaxFreq");
        if(MaxFreq > 0.5 * SignalAnalysis.Parameters.SampleRateHz)
            SizeError("MaxFreq must be below the Nyquist frequency (0.5 sample rate)");

        // Each channel's spectrum from LastResult is measured separately with the same frequency
        // bounds.
        double snrLeft = SignalMath.ComputeSnrDb
            (
                SignalAnalysis.LastResult.LeftSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                FundFreq, MinFreq, MaxFreq, 0.0
            );
        double snrRight = SignalMath.ComputeSnrDb
            (
                SignalAnalysis.LastResult.RightSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                FundFreq, MinFreq, MaxFreq, 0.0
            );
        // Min carries the left channel and Max the right.
        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = snrLeft;
        result.Max = snrRight;
        return result;
    }

    [Route("GET", "ThdDb", "/{FundFreq}/{MaxFreq}",
    "Gets the THD of the prior acquisition, expressed in decibels." +
    "<br><br>" +
    "<H3>Arguments:</H3>" +
    "<B>FundFreq:</B> The frequency of the fundamental" +
    "<br>" +
    "<B>MaxFreq:</B> The maximum frequency at which harmonics will be considered. This"+
    " must be below the nyquist frequency (0.5 sample rate)" +
    "<br><br>" +
    "<H3>Example</H3>" +
    "<code>GET ThdDb/1000/20000</code>" +
    "<br><br>" +
    "<H3>Sample returned by server</H3>" +
    "{\"SessionId\":\"286930\", \"Left\":\"-101.929476869617\", \"Right\":\"-98.8973249362777\"}")]
    public UIntRangeValue GetThdDb(double FundFreq, double MaxFreq)
    {
        // Reuses GetThdPct and converts each channel with dB = 20·log10(pct/100). For example, 0.1
        // % gives 20·log10(0.001) = -60 dB, and 1 % gives -40 dB. No frequency-range checks run
        // here or in GetThdPct.
        var result = GetThdPct(FundFreq, MaxFreq);

        result.Id = SignalAnalysis.LastResult.SessionId;
        // A result of exactly 0 % becomes negative infinity, because Math.Log10(0) is -Infinity.
        result.Min = 20 * Math.Log10(result.Min / 100.0);
        result.Max = 20 * Math.Log10(result.Max / 100.0);

        return result;
    }

    [Route("GET", "ThdPct", "/{FundFreq}/{MaxFreq}",
"Gets the THD of the prior acquisition, expressed in percent (0 to 100)." +
"<H3>Arguments:</H3>" +
"<B>FundFreq:</B> The frequency of the fundamental" +
"<br>" +
"<B>MaxFreq:</B> The maximum frequency at which harmonics will be considered. This"+
    " should be below the nyquist frequency (0.5 sample rate)" +
    "<br><br>" +
    "<H3>Example:</H3>" +
    "<code>GET ThdPct/1000/20000</code>" +
    "<br><br>" +
    "<H3>Sample returned by server</H3>" +
    "{\"SessionId\":\"286930\", \"Left\":\"0.001698239\", \"Right\":\"0.00153382\"}")]
    public UIntRangeValue GetThdPct(double FundFreq, double MaxFreq)
    {
        // The argument order differs from the SNR and THD+N calls: the frequencies come first and
        // the bin width last.
        double thdLeft = SignalMath.CalculateThdPercent(SignalAnalysis.LastResult.LeftSpectrum, FundFreq, MaxFreq, SignalAnalysis.Parameters.BinWidthHz);
        double thdRight = SignalMath.CalculateThdPercent(SignalAnalysis.LastResult.RightSpectrum, FundFreq, MaxFreq, SignalAnalysis.Parameters.BinWidthHz);


        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = thdLeft;
        result.Max = thdRight;
        return result;
    }

    [Route("GET", "ThdnDb", "/{FundFreq}/{MinFreq}/{MaxFreq}",
"Gets the THD+N of the prior acquisition, expressed in decibels." +
"<br><br>" +
"<H3>Arguments:</H3>" +
"<B>FundFreq:</B> The frequency of the fundamental" +
"<br>" +
"<B>MinFreq:</B> The minimum used for the start of the noise calculation" +
"<br>" +
"<B>MaxFreq:</B> The maximum frequency for the noise calculation. This"+
    " should be below the nyquist frequency (0.5 sample rate)" +
    "<br><br>" +
    "<H3>Example</H3>" +
    "<code>GET ThdDb/1000/20000</code>" +
    "<br><br>" +
    "<H3>Sample returned by server</H3>" +
    "{\"SessionId\":\"286930\", \"Left\":\"-101.929476869617\", \"Right\":\"-98.8973249362777\"}")]
    public UIntRangeValue GetThdnDb(double FundFreq, double MinFreq, double MaxFreq)
    {
        // Applies the same three frequency bounds as GetSnrDb before anything is computed.
        if (MinFreq >= MaxFreq)
            SizeError("MinFreq must be 1 or greater and less than MaxFreq");
        if (MinFreq < 1)
            SizeError("MinFreq must be 1 or greater and less than MaxFreq");
        if(MaxFreq > 0.5 * SignalAnalysis.Parameters.SampleRateHz)
            SizeError("MaxFreq must be below the Nyquist frequency (0.5 sample rate)");

        double thdnLeft = SignalMath.ComputeThdnDb
            (
                SignalAnalysis.LastResult.LeftSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                FundFreq, MinFreq, MaxFreq
            );
        double thdnRight = SignalMath.ComputeThdnDb
            (
                SignalAnalysis.LastResult.RightSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                FundFreq, MinFreq, MaxFreq
            );
        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = thdnLeft;
        result.Max = thdnRight;
        return result;
    }

    [Route("GET", "ThdnPct", "/{FundFreq}/{MinFreq}/{MaxFreq}",
"Gets the THD of the prior acquisition, expressed in percent (0 to 100)." +
"<H3>Arguments:</H3>" +
"<B>FundFreq:</B> The frequency of the fundamental" +
"<br>" +
"<B>MinFreq:</B> The minimum used for the start of the noise calculation" +
"<br>" +
"<B>MaxFreq:</B> The maximum frequency for the noise calculation. This"+
    " should be below the nyquist frequency (0.5 sample rate)" +
    "<br><br>" +
    "<H3>Example:</H3>" +
    "<code>GET ThdPct/1000/20000</code>" +
    "<br><br>" +
    "<H3>Sample returned by server</H3>" +
    "{\"SessionId\":\"286930\", \"Left\":\"0.001698239\", \"Right\":\"0.00153382\"}")]
    public UIntRangeValue GetThdnPct(double FundFreq, double MinFreq, double MaxFreq)
    {
        // Applies the same bounds as GetThdnDb; only the unit of the result differs.
        if (MinFreq >= MaxFreq)
            SizeError("MinFreq must be 1 or greater and less than MaxFreq");
        if (MinFreq < 1)
            SizeError("MinFreq must be 1 or greater and less than MaxFreq");
        if (MaxFreq > 0.5 * SignalAnalysis.Parameters.SampleRateHz)
            SizeError("MaxFreq must be below the Nyquist frequency (0.5 sample rate)");

        double thdnLeft = SignalMath.ComputeThdnPercent
            (
                SignalAnalysis.LastResult.LeftSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                FundFreq, MinFreq, MaxFreq
            );
        double thdnRight = SignalMath.ComputeThdnPercent
            (
                SignalAnalysis.LastResult.RightSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                FundFreq, MinFreq, MaxFreq
            );
        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = thdnLeft;
        result.Max = thdnRight;
        return result;
    }

    [Route("GET", "RmsDbv", "/{StartFreq}/{EndFreq}",
        "Computes the RMS of the prior acquisition, measured across the frequency bounds, and expressed in dBV" +
        "<H3>Arguments:</H3>" +
        "<B>StartFreq:</B> The starting frequency for the computation." +
        "<br>" +
        "<B>EndFreq:</B> The ending frequency for the computation." +
        "<br><br>" +
        "<H3>Example:</H3>" +
        "<p style=\"background:silver\"><code>GET RmsDbv/20/20000</code></p>" +
        "The code above will compute the RMS value in dBV of the acquired data from 20 to 20 KHz. " +
        "<H3>Sample returned by server</H3>" +
        "{\"SessionId\":\"286930\", \"Left\":\"-10.00\", \"Right\":\"-10.00\"}")]
    public UIntRangeValue GetRmsDbv(double StartFreq, double EndFreq)
    {
        // StartFreq and EndFreq follow the same three bounds as the SNR and THD+N endpoints.
        if (StartFreq >= EndFreq)
            SizeError("StartFreq must be 1 or greater and less than EndFreq");
        if (StartFreq < 1)
            SizeError("StartFreq must be 1 or greater and less than EndFreq");
        if (EndFreq > 0.5 * SignalAnalysis.Parameters.SampleRateHz)
            SizeError("EndFreq must be below the Nyquist frequency (0.5 sample rate)");

        // ComputeRmsInFrequencyRange returns a linear value, which 20·log10 turns into dB. The
        // window correction is then subtracted, and 20 dB is added when the last acquisition used
        // the 26 dBV range. For example, a linear 0.1 gives -20 dB; with a 0 dB correction and the
        // 26 dBV range, the reply is 0 dBV.
        double rmsLeft = 20.0 * Math.Log10(SignalMath.ComputeRmsInFrequencyRange
            (
                SignalAnalysis.LastResult.LeftSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                StartFreq, EndFreq
            ));

        double rmsRight = 20.0 * Math.Log10(SignalMath.ComputeRmsInFrequencyRange
        (
            SignalAnalysis.LastResult.RightSpectrum,
            SignalAnalysis.Parameters.BinWidthHz,
            StartFreq, EndFreq
        ));

        // Uses the window correction stored with the last result, which matches the window its
        // spectra were computed with.
        rmsLeft -= SignalAnalysis.LastResult.WindowCorrectionDb;
        rmsRight -= SignalAnalysis.LastResult.WindowCorrectionDb;

        // Uses the range recorded with the last acquisition (LastResult.Format) rather than the
        // current setting, so changing Settings/Input/Max after acquiring does not shift the
        // reading.
        if (SignalAnalysis.LastResult.Format.MaxInputLevelDbv == 26)
        {
            rmsLeft += 20;
            rmsRight += 20;
        }

        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = rmsLeft;
        result.Max = rmsRight;
        return result;
    }

    [Route("GET", "RmsDbv/AWeighting", "/{StartFreq}/{EndFreq}",
        "Computes the RMS of the prior acquisition, measured across the frequency bounds, and expressed in dBV" +
        "with AWeighting applied." +
        "<H3>Arguments:</H3>" +
        "<B>StartFreq:</B> The starting frequency for the computation." +
        "<br>" +
        "<B>EndFreq:</B> The ending frequency for the computation." +
        "<br><br>" +
        "<H3>Example:</H3>" +
        "<code>GET RmsDbv/AWeighting/20/20000</code>" +
        "<br><br>" +
        "<H3>Sample returned by server</H3>" +
        "{\"SessionId\":\"286930\", \"Left\":\"-10.00\", \"Right\":\"-10.00\"}")]
    public UIntRangeValue GetRmsDbvAWeighting(double StartFreq, double EndFreq)
    {
        if (StartFreq >= EndFreq)
            SizeError("StartFreq must be 1 or greater and less than EndFreq");
        if (StartFreq < 1)
            SizeError("StartFreq must be 1 or greater and less than EndFreq");
        if (EndFreq > 0.5 * SignalAnalysis.Parameters.SampleRateHz)
            SizeError("MaxFreq must be below the Nyquist frequency (0.5 sample rate)");

        // Get weighted FFTs
        double[] leftFreq, rightFreq;
        // The weighting is applied to new arrays; the spectra in LastResult are left unchanged.
        PerformAudioWeightings(SignalAnalysis.LastResult.LeftSpectrum, SignalAnalysis.LastResult.RightSpectrum, out leftFreq, out rightFreq);

        // Compute power of each FFT
        double rmsLeft = 20.0 * Math.Log10(SignalMath.ComputeRmsInFrequencyRange
            (
                leftFreq,
                SignalAnalysis.Parameters.BinWidthHz,
                StartFreq, EndFreq
            ));

        double rmsRight = 20.0 * Math.Log10(SignalMath.ComputeRmsInFrequencyRange
        (
            rightFreq,
            SignalAnalysis.Parameters.BinWidthHz,
            StartFreq, EndFreq
        ));

        // Correct for window
        rmsLeft -= SignalAnalysis.LastResult.WindowCorrectionDb;
        // After weighting, the same window correction and 26 dBV offset are applied as in
        // GetRmsDbv.
        rmsRight -= SignalAnalysis.LastResult.WindowCorrectionDb;

        if (SignalAnalysis.LastResult.Format.MaxInputLevelDbv == 26)
        {
            rmsLeft += 20;
            rmsRight += 20;
        }

        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = rmsLeft;
        result.Max = rmsRight;
        return result;
    }


    [Route("GET", "PeakDbv", "/{StartFreq}/{EndFreq}",
        "Returns highest peak in dBV between the specified frequencies." +
        "<H3>Arguments:</H3>" +
        "<B>StartFreq:</B> The starting frequency for the computation." +
        "<br>" +
        "<B>EndFreq:</B> The ending frequency for the computation." +
        "<br><br>" +
        "<H3>Example:</H3>" +
        "<p style=\"background:silver\"><code>GET PeakDbv/20/20000</code></p>" +
        "The code above will compute the highest peak value in dBV of the acquired data from 20 to 20 KHz. " +
        "<H3>Sample returned by server</H3>" +
        "{\"SessionId\":\"286930\", \"Left\":\"-10.00\", \"Right\":\"-10.00\"}")]
    public UIntRangeValue GetPeakDbv(double StartFreq, double EndFreq)
    {
        if (StartFreq >= EndFreq)
            SizeError("StartFreq must be 1 or greater and less than EndFreq");
        if (StartFreq < 1)
            SizeError("StartFreq must be 1 or greater and less than EndFreq");
        if (EndFreq > 0.5 * SignalAnalysis.Parameters.SampleRateHz)
            SizeError("EndFreq must be below the Nyquist frequency (0.5 sample rate)");

        // No window correction is subtracted here, unlike the RMS endpoints; only the 20 dB range
        // offset is applied.
        double rmsLeft = 20.0 * Math.Log10(SignalMath.GetPeakInRange
            (
                SignalAnalysis.LastResult.LeftSpectrum,
                SignalAnalysis.Parameters.BinWidthHz,
                StartFreq, EndFreq
            ));

        double rmsRight = 20.0 * Math.Log10(SignalMath.GetPeakInRange
        (
            SignalAnalysis.LastResult.RightSpectrum,
            SignalAnalysis.Parameters.BinWidthHz,
            StartFreq, EndFreq
        ));

        if (SignalAnalysis.LastResult.Format.MaxInputLevelDbv == 26)
        {
            rmsLeft += 20;
            rmsRight += 20;
        }

        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = rmsLeft;
        result.Max = rmsRight;
        return result;
    }

    [Route("GET", "Phase/Degrees", "",
        "Computes the phase difference in degrees between the output (reference) and input at the frequency specified by " +
        "Generator 1. In computing the phase, the QA401H first computes the absolute delay, in seconds, between the output " +
        "and input by observing interpolated zero crossings averaged over several cycles. That delay is then converted to phase at " +
        "the specified frequency of Generator 1." +
        "<H3>Arguments:</H3>" +
        "The request accepts no arguments." +
        "<H3>Example:</H3>" +
        "<p style=\"background:silver\"><code>GET Phase/Degrees</code></p>" +
        "<H3>Sample returned by server</H3>" +
        "<p style=\"background:silver\"><code>{\"SessionId\":\"286930\", \"Left\":\"-0.30\", \"Right\":\"-0.45\"}</code></p>")]
    public UIntRangeValue GetPhaseDegrees()
    {
        // ComputePhaseStatistics gives three outputs, and only the degrees are used.
        double lLeftDeg, lLeftOffset, lLeftSec;
        double lRightDeg, lRightOffset, lRightSec;

        // LeftSamples is passed as the reference and LeftInputSamples as the measured input, at
        // Gen1Frequency and the sample rate taken from the current settings.
        SignalMath.ComputePhaseStatistics(
            SignalAnalysis.LastResult.LeftSamples,
            SignalAnalysis.LastResult.LeftInputSamples,
            SignalAnalysis.Parameters.Gen1Frequency,
            SignalAnalysis.Parameters.SampleRateHz,
            out lLeftDeg, out lLeftOffset, out lLeftSec);

        SignalMath.ComputePhaseStatistics(
            SignalAnalysis.LastResult.RightSamples,
            SignalAnalysis.LastResult.RightInputSamples,
            SignalAnalysis.Parameters.Gen1Frequency,
            SignalAnalysis.Parameters.SampleRateHz,
            out lRightDeg, out lRightOffset, out lRightSec);

        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = lLeftDeg;
        result.Max = lRightDeg;
        return result;
    }


    [Route("GET", "Phase/Seconds", "",
        "Computes the time difference in seconds between the output (reference) and input. In computing the phase, the QA401H computes the " +
        "absolute delay, in seconds, between the output and input by observing interpolated zero crossings averaged over several cycles. " +
        "<H3>Arguments:</H3>" +
        "The request accepts no arguments." +
        "<H3>Example:</H3>" +
        "<code>GET Phase/Seconds</code>" +
        "<br><br>" +
        "<H3>Sample returned by server</H3>" +
        "<p style=\"background:silver\"><code>{\"SessionId\":\"286930\", \"Left\":\"-13.4e-6\", \"Right\":\"-13.4e-6\"}</code></p>" +
        "The -13.4e-6 indicates the input lags the output by 13.4 uS")]
    public UIntRangeValue GetPhaseSeconds()
    {
        // Runs the same computation as GetPhaseDegrees but returns the seconds output for each
        // channel.
        double lLeftDeg, lLeftOffset, lLeftSec;
        double lRightDeg, lRightOffset, lRightSec;

        SignalMath.ComputePhaseStatistics(
            SignalAnalysis.LastResult.LeftSamples,
            SignalAnalysis.LastResult.LeftInputSamples,
            SignalAnalysis.Parameters.Gen1Frequency,
            SignalAnalysis.Parameters.SampleRateHz,
            out lLeftDeg, out lLeftOffset, out lLeftSec);

        SignalMath.ComputePhaseStatistics(
            SignalAnalysis.LastResult.RightSamples,
            SignalAnalysis.LastResult.RightInputSamples,
            SignalAnalysis.Parameters.Gen1Frequency,
            SignalAnalysis.Parameters.SampleRateHz,
            out lRightDeg, out lRightOffset, out lRightSec);

        UIntRangeValue result = new UIntRangeValue();
        result.Id = SignalAnalysis.LastResult.SessionId;
        result.Min = lLeftSec;
        result.Max = lRightSec;
        return result;
    }

    [Route("GET", "Data/Freq", "",
        "Returns the frequency data of the prior acquisition, with the data in volts" +
        " (multiply by 20*log10() to convert to dBV). The data will be returned in a DoubleArrayResult JSON element." +
        " The Dx element will represent the spacing of each FFT bin." +
        "<H3>Arguments:</H3>" + "None")]
    public SpectrumData GetFrequencyData()
    {
        var result = new SpectrumData();

        result.Id = SignalAnalysis.LastResult.SessionId;
        // Dx comes from the format stored with the last result, so the bin spacing matches the
        // data even if the settings have changed since.
        result.Dx = SignalAnalysis.LastResult.Format.BinWidthHz;
        // The spectrum arrays are assigned directly; no copy is made here.
        result.LeftSamples = SignalAnalysis.LastResult.LeftSpectrum;
        result.RightSamples = SignalAnalysis.LastResult.RightSpectrum;
        result.Length = SignalAnalysis.LastResult.Format.FftSize;

            return result;
    }

    [Route("GET", "Data/Time", "",
        "Returns the time data of the prior acquisition, with the data representing volts." +
        " The data will be returned in a DoubleArrayResult JSON element." +
        " The Dx element will represent the sample interval (1/sample rate)." +
        "<H3>Arguments:</H3>" + "None")]
    public SpectrumData GetTimeData()
    {
        // Both buffers hold FftSize samples. The copies below skip the first LeadInLength samples
        // of each input, so each source must hold at least LeadInLength + FftSize samples or
        // Array.Copy throws.
        double[] lInput1 = new double[SignalAnalysis.LastResult.Format.FftSize];
        double[] lInput2 = new double[SignalAnalysis.LastResult.Format.FftSize];

        Array.Copy(SignalAnalysis.LastResult.LeftInputSamples, SignalAnalysis.LastResult.Format.LeadInLength, lInput1, 0, lInput1.Length);
        Array.Copy(SignalAnalysis.LastResult.RightInputSamples, SignalAnalysis.LastResult.Format.LeadInLength, lInput2, 0, lInput2.Length);

        // This fixed factor is applied to every sample. With the 26 dBV range it is multiplied by
        // 10, the same +20 dB step (20·log10(10) = 20) that the dBV endpoints add.
        double lScale = 3.59469924;
        if (SignalAnalysis.LastResult.Format.MaxInputLevelDbv == 26)
        {
            lScale *= 10; // Convert to 25.2 dBV FS range from 5.2 dBV
        }
        else
        {
            // Multiplying by 1 leaves the factor unchanged for the other range.
            lScale *= 1; // No conversion
        }

        // Scales the copies in place; the arrays in LastResult keep their original values.
        for (int i = 0; i < lInput1.Length; i++)
        {
            lInput1[i] *= lScale;
            lInput2[i] *= lScale;
        }

        var retVal = new SpectrumData();

        retVal.Id = SignalAnalysis.LastResult.SessionId;
        // Dx is the sample interval; at 48000 Hz it is 1/48000, about 20.8 µs.
        retVal.Dx = 1.0 / SignalAnalysis.LastResult.Format.SampleRateHz;
        retVal.LeftSamples = lInput1;
        retVal.RightSamples = lInput2;
        retVal.Length = SignalAnalysis.LastResult.Format.FftSize;

        return retVal;
    }


    [Route("GET", "Graph/Frequency/In", "/{Channel}",
            "Returns a PNG of the specified input channel data. The graph Y axis is log, with 10 dB/division spacing. " +
            "The graph X axis is linear, ranging from 0 to 20 KHz. " +
            "This is primarily to be used for developers doing sanity checks on measurements. " +
            "<H3>Arguments:</H3><b>Channel:</b> Indicates left (= 0) or right (= 1) channel" +
            "<H3>Example:</H3>HTTP GET /Graph/Frequency/In/0" +
            "<H3>Sample returned by server</H3>A PNG of the acquired data will be returned.")]
    public System.Drawing.Bitmap GetFrequencyGraph(int Channel)
    {
        // Only 0 (left) and 1 (right) are accepted; anything else throws before any drawing.
        switch (Channel)
        {
            case 0:
            case 1:
                break;
            default:
                SizeError("Invalid single digit Channel specified.  Channels are 0 = Left, 1 = Right");
                break;
        }

        // Draws a 640×480 chart of the chosen spectrum. The last argument is 20 for the 26 dBV
        // range and 0 otherwise, the same offset the dBV endpoints add. The server disposes the
        // bitmap after sending it.
        ChartRenderer graph = new ChartRenderer(640, 480,
            Channel == 0 ? SignalAnalysis.LastResult.LeftSpectrum : SignalAnalysis.LastResult.RightSpectrum,
            SignalAnalysis.LastResult.Format.MaxInputLevelDbv == 26 ? 20 : 0);

        return graph.GetBitmap();
    }

    [Route("GET", "Graph/Frequency/AWeighting/In", "/{Channel}",
        "Returns a PNG of the specified input channel data with A weighting applied. " +
        "The graph Y axis is log, with 10 dB/division spacing. " +
        "The graph X axis is linear, ranging from 0 to 20 KHz. " +
        "This is primarily to be used for developers doing sanity checks on measurements. " +
        "<H3>Arguments:</H3><b>Channel:</b> Indicates left (= 0) or right (= 1) channel" +
        "<H3>Example:</H3>HTTP GET /Graph/Frequency/In/AWeighting/0" +
        "<H3>Sample returned by server</H3>A PNG of the aquired data (A weighted) will be returned.")]
    public System.Drawing.Bitmap GetAWeightedFrequencyGraph(int Channel)
    {
        switch (Channel)
        {
            case 0:
            case 1:
                break;
            default:
                SizeError("Invalid single digit Channel specified.  Channels are 0 = Left, 1 = Right");
                break;
        }

        // Get weighted FFTs
        double[] leftFreq, rightFreq;
        // Both channels are weighted, although only the one chosen by Channel is drawn.
        PerformAudioWeightings(SignalAnalysis.LastResult.LeftSpectrum, SignalAnalysis.LastResult.RightSpectrum, out leftFreq, out rightFreq);

        ChartRenderer graph = new ChartRenderer(640, 480, Channel == 0 ? leftFreq : rightFreq, SignalAnalysis.LastResult.Format.MaxInputLevelDbv == 26 ? 20 : 0);
        return graph.GetBitmap();
    }

    [Route("POST", "Acquisition", "",
        "Starts a new acquisition and blocks until the acquisition is complete. " +
        "If you attached json body to the post body, then that will be decoded from mime64 data " +
        "into double arrays, and that will be used as the output data. " +
        "This double array is represented as volts on the QA401 output. See exmaples in QA401H_TestApp")]
    public UIntValue RunAcquisition()
    {        
        bool gotLock = false;
        double[] outputLeft = null;
        double[] outputRight = null;

        // Wait(0) returns at once; false means another acquisition already holds Lock1.
        gotLock = Lock1.Wait(0);
        try
        {
            // The body is decoded before the lock result is checked. A malformed body therefore
            // fails the request with 400 either way, and if the lock was taken, the finally block
            // still releases it. An empty body leaves both output arrays null, and they are passed
            // to Analyze as null.
            if (HttpRequestBodyString != "")
            {
                // The body is JSON for a KeyValueItem: Key holds the left output channel and Value
                // the right, each as Base64 of raw doubles.
                KeyValueItem outputData = System.Text.Json.JsonSerializer.Deserialize<KeyValueItem>(HttpRequestBodyString);
                outputLeft = Base64ToDoubleArray(outputData.Key);
                outputRight = Base64ToDoubleArray(outputData.Value);
            } 

            if (gotLock)
            {
                // Analyze runs on this request thread and blocks until it finishes. Lock1 is held
                // the whole time, so GET AcquisitionBusy reports true and both acquisition starts
                // are refused meanwhile.
                SignalAnalysis.Analyze(null, outputLeft, outputRight);
            }
        }
        finally
        {
            // Released only when this call took the slot, so a refused request never frees a slot
            // held by another acquisition.
            if (gotLock)
                Lock1.Release();
        }
        
        // Thrown after the finally block has run, so a refused request still reaches the client as
        // a 400 with this message in the reason phrase.
        if (!gotLock)
            throw new Exception("Unable to start acquisition since previous is not finished or another thread is waiting to start");

        // SessionId is read after Analyze has returned, so it identifies the new result.
        return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
    }

    [Route("POST", "AcquisitionAsync", "",
        "Starts a new acquisition and returns immediately. You must use GET Acquisition/Busy to determine if " +
        "the acquisition has finished or not. A body, if present, is always ignored.")]
    public UIntValue RunAcquisitionAsync()
    {
        // Lock2 is tried first, without waiting, so the start fails instead of waiting while a
        // settings change held under Lock2 is in progress.
        if (Monitor.TryEnter(Lock2))
        {
            // On success Lock1 is not released here. Ownership passes to the background run, which
            // calls ReleaseAcquisitionLock when it finishes.
            if (Lock1.Wait(0))
            {
                SignalAnalysis.RunInBackground(ReleaseAcquisitionLock);
                Monitor.Exit(Lock2);

                return new UIntValue { Value = SignalAnalysis.LastResult.SessionId };
            }
            else
            {
                // Lock2 is exited on every path, before returning and before throwing.
                Monitor.Exit(Lock2);
            }
        }

        // Reached when either lock was unavailable.
        throw new Exception("Unable to start acquisition since previous is not finished or another thread is waiting to start");
    }

    private bool IsAcquireBusy()
    {
        // Probes by taking the slot and handing it straight back. The answer reflects only the
        // moment of the probe.
        if (Lock1.Wait(0))
        {
            Lock1.Release();
            return false;
        }
        return true;
    }

    [Route("GET", "AcquisitionBusy", "",
            "Returns 'true' while an acquisition is underway.")]
    public UIntBoolValue GetAcquisitionBusy()
    {
        if (IsAcquireBusy())
        {
            // Enabled carries the busy state, and Id carries the session of the last finished
            // result.
            return new UIntBoolValue { Id = SignalAnalysis.LastResult.SessionId, Enabled = true };
        }
        return new UIntBoolValue { Id = SignalAnalysis.LastResult.SessionId, Enabled = false };
    }

    public void ReleaseAcquisitionLock()
    {
        // Must run exactly once for each successful Wait on Lock1. Because the semaphore's maximum
        // count is 1, releasing a free slot throws SemaphoreFullException.
        Lock1.Release();
    }

    // Applies the A weighting curve to both spectra
    private void PerformAudioWeightings(double[] leftAudio, double[] rightAudio, out double[] leftFreqOut, out double[] rightFreqOut)
    {
        // The A-weighting curve is rebuilt on every call.
        Calibration weighting = SignalMath.BuildWeightingCurve(SignalMath.WeightingType.AWeighting);

        // Both spectra must have the same length, because one loop indexes both; if they differ,
        // InvalidDataException is thrown with a message from the string table.
        if (leftAudio.Length != rightAudio.Length)
            throw new InvalidDataException(StringResources.GetString(3270));

        int size = leftAudio.Length;
        leftFreqOut = new double[size];
        rightFreqOut = new double[size];

        for (int i = 0; i < size; i++)
        {
            // Bin i lies at i × BinWidthHz, taken from the current settings. With a 2 Hz bin
            // width, for example, bin 500 gets the curve's gain at 1000 Hz, and the same gain
            // multiplies both channels.
            double gain = weighting.InterpolateOutput(i * SignalAnalysis.Parameters.BinWidthHz);
            leftFreqOut[i] = leftAudio[i] * gain;
            rightFreqOut[i] = rightAudio[i] * gain;
        }
    }

    /// <summary>
    /// Each double takes 8 bytes in the machine's native byte order, so 64 decoded bytes give 8
    /// values. The byte count must be a multiple of 8; otherwise copying bytes.Length bytes into
    /// the shorter array throws ArgumentException. Invalid Base64 throws FormatException. Both
    /// failures reach the client as 400.
    /// </summary>
    private double[] Base64ToDoubleArray(string base64String)
    {
        byte[] bytes = Convert.FromBase64String(base64String);
        double[] values = new double[bytes.Length / 8];
        Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
        return values;
    }
}
