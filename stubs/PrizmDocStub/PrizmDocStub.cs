// Stand-in for Accusoft's PrizmDoc cloud API, for this machine only: it serves just the calls that
// PrizmDocConvert makes (upload a workfile, start a conversion to PDF, read its state, download a
// workfile), keeps everything in memory, and hands the rendering to Debian's chromium.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrizmDocStub
{
    /// <summary>
    /// An HTTP server on localhost that answers the PrizmDoc calls of PrizmDocConvert
    /// </summary>
    public class PrizmDocServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _workfiles = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, JObject> _processes = new Dictionary<string, JObject>();

        /// <summary>
        /// Start serving http://localhost:port/ in the background
        /// </summary>
        /// <param name="port">The port to listen on</param>
        public void Start(int port)
        {
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Stop serving
        /// </summary>
        public void Stop()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Send(context.Response, 500, Encoding.UTF8.GetBytes(e.Message), "text/plain");
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string id = path.Substring(path.LastIndexOf('/') + 1);

            // Any API key is accepted because the key header is never read here, whereas PrizmDoc
            // rejects a request that lacks a valid key.
            if (request.HttpMethod == "POST" && path == "/PCCIS/V1/WorkFile")
            {
                byte[] data = ReadBody(request);
                SendJson(response, new JObject(
                    new JProperty("fileId", AddWorkfile(data)),
                    new JProperty("fileExtension", Extension(data)),
                    new JProperty("affinityToken", Guid.NewGuid().ToString("N"))));
            }
            else if (request.HttpMethod == "POST" && path == "/v2/contentConverters")
            {
                JObject body = JObject.Parse(Encoding.UTF8.GetString(ReadBody(request)));
                string fileId = (string)body.SelectToken("input.sources[0].fileId");
                if (fileId == null || !_workfiles.ContainsKey(fileId))
                {
                    Send(response, 404, new byte[0], "text/plain");
                }
                else if ((string)body.SelectToken("input.dest.format") != "pdf")
                {
                    Send(response, 400, Encoding.UTF8.GetBytes("Only pdf is served"), "text/plain");
                }
                else
                {
                    // Chromium finishes the whole conversion inside this POST, and the process is
                    // stored as already complete at 100 percent. Later GETs therefore never see
                    // the processing state that PrizmDoc reports while a conversion is still
                    // running.
                    string processId = Guid.NewGuid().ToString("N");
                    _processes[processId] = new JObject(
                        new JProperty("processId", processId),
                        new JProperty("affinityToken", request.Headers["Accusoft-Affinity-Token"]),
                        new JProperty("state", "complete"),
                        new JProperty("percentComplete", 100),
                        new JProperty("output",
                            new JObject(
                                new JProperty("results",
                                    new JArray(
                                        new JObject(
                                            new JProperty("fileId", AddWorkfile(PrintToPdf(_workfiles[fileId])))
                                        )
                                    )
                                )
                            )
                        )
                    );
                    SendJson(response, _processes[processId]);
                }
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/v2/contentConverters/") && _processes.ContainsKey(id))
            {
                SendJson(response, _processes[id]);
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/PCCIS/V1/WorkFile/") && _workfiles.ContainsKey(id))
            {
                Send(response, 200, _workfiles[id], "application/octet-stream");
            }
            else
            {
                Send(response, 404, new byte[0], "text/plain");
            }
        }

        private string AddWorkfile(byte[] data)
        {
            string fileId = Guid.NewGuid().ToString("N");
            _workfiles[fileId] = data;
            return fileId;
        }

        // A workfile is html where it starts, past white space, with '<', else text
        private static string Extension(byte[] data)
        {
            return Encoding.UTF8.GetString(data).TrimStart().StartsWith("<") ? "html" : "txt";
        }

        // Prints an uploaded page to PDF with headless chromium, in a temp folder of its own
        private static byte[] PrintToPdf(byte[] page)
        {
            string folder = Directory.CreateTempSubdirectory("prizmdocstub").FullName;
            try
            {
                string input = Path.Combine(folder, "input." + Extension(page));
                string output = Path.Combine(folder, "output.pdf");
                File.WriteAllBytes(input, page);

                ProcessStartInfo start = new ProcessStartInfo("chromium");
                foreach (string argument in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run",
                    "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-pdf-header-footer",
                    "--user-data-dir=" + Path.Combine(folder, "profile"), "--print-to-pdf=" + output, new Uri(input).AbsoluteUri })
                {
                    start.ArgumentList.Add(argument);
                }
                using (Process chromium = Process.Start(start))
                {
                    chromium.WaitForExit();
                }
                return File.ReadAllBytes(output);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        private static void SendJson(HttpListenerResponse response, JObject json)
        {
            Send(response, 200, Encoding.UTF8.GetBytes(json.ToString()), "application/json");
        }

        private static void Send(HttpListenerResponse response, int status, byte[] data, string contentType)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }

    class Program
    {
        // Serves http://localhost:<port>/ (18080 by default) until it is stopped
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
            new PrizmDocServer().Start(port);
            Console.WriteLine("PrizmDoc stand-in serving http://localhost:" + port + "/ - press Ctrl+C to stop.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
