using Newtonsoft.Json.Linq;
using PrizmDocStub;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PrizmDocConvertHTMLtoPDF.Tests
{
    /// <summary>
    /// The checks the conversion job rests on, called through Program's own private methods
    /// in a temp working folder with a config.json of its own
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temp folder and
        /// config.json.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("prizmdoctests").FullName;
        private readonly string _startFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _startOut = Console.Out;

        /// <summary>
        /// Work in the temp folder
        /// </summary>
        public ProgramTests()
        {
            // The tests use relative names, such as config.json and page.html, so their files land
            // in the temp folder and Dispose removes them all.
            Directory.SetCurrentDirectory(_folder);
        }

        /// <summary>
        /// Put back the working folder and Console.Out, and remove the temp folder
        /// </summary>
        public void Dispose()
        {
            Directory.SetCurrentDirectory(_startFolder);
            Console.SetOut(_startOut);
            Directory.Delete(_folder, true);
        }

        private static object Call(string method, params object[] arguments)
        {
            // Invoke wraps anything the method throws in a TargetInvocationException, which is why
            // the empty-key test unwraps it.
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is released at once, so the server can
            // claim it.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            return port;
        }

        private static void WriteConfig(string apiKey, string apiUrl)
        {
            File.WriteAllText("config.json", new JObject(new JProperty("apiKey", apiKey), new JProperty("apiUrl", apiUrl)).ToString());
        }

        /// <summary>
        /// Main with one argument prints the usage line and writes nothing
        /// </summary>
        [Fact]
        public void MainWithOneArgumentPrintsUsage()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The cast passes the array as Main's one argument rather than spreading it as the
            // params list.
            Call("Main", (object)new[] { "page.html" });
            Assert.Contains("Please enter two arguments", output.ToString());
            Assert.Empty(Directory.GetFiles(_folder));
        }

        /// <summary>
        /// A missing input file is refused before anything is read or written
        /// </summary>
        [Fact]
        public void ConvertFileToPDFWithMissingInputReturnsFalse()
        {
            Assert.False((bool)Call("ConvertFileToPDF", "missing.html", "out.pdf", false));
            Assert.False(File.Exists("out.pdf"));
        }

        /// <summary>
        /// An empty apiKey in config.json stops the job at the wrapper's constructor
        /// </summary>
        [Fact]
        public void ConvertFileToPDFWithEmptyApiKeyFails()
        {
            WriteConfig("", "http://localhost:1");
            File.WriteAllText("page.html", "<p>Hello</p>");
            TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(() => Call("ConvertFileToPDF", "page.html", "page.pdf", false));
            // The ArgumentException is wrapped twice: once by Invoke and once in an
            // AggregateException.
            ArgumentException missingKey = Assert.IsType<ArgumentException>(Assert.IsType<AggregateException>(thrown.InnerException).InnerException);
            Assert.StartsWith("Missing parameter apiKey", missingKey.Message);
            Assert.False(File.Exists("page.pdf"));
        }

        /// <summary>
        /// The whole job against the PrizmDoc stand-in: upload, convert, poll, download a PDF
        /// </summary>
        [Fact]
        public void ConvertFileToPDFThroughTheStandInWritesAPdf()
        {
            int port = FreePort();
            PrizmDocServer server = new PrizmDocServer();
            server.Start(port);
            try
            {
                WriteConfig("any key", "http://localhost:" + port);
                File.WriteAllText("page.html", "<html><body><h1>Hello</h1></body></html>");
                Assert.True((bool)Call("ConvertFileToPDF", "page.html", "page.pdf", false));
                // A PDF file begins with "%PDF".
                Assert.StartsWith("%PDF", File.ReadAllText("page.pdf"));
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// A conversion that the service reports in the error state, or with no state,
        /// ends the job with false at once and writes nothing
        /// </summary>
        [Theory]
        [InlineData("error")]
        [InlineData(null)]
        public async Task ConvertFileToPDFWithConversionErrorReturnsFalse(string state)
        {
            int port = FreePort();
            HttpListener service = new HttpListener();
            service.Prefixes.Add("http://localhost:" + port + "/");
            service.Start();
            _ = Task.Run(() =>
            {
                while (service.IsListening)
                {
                    HttpListenerContext context = service.GetContext();
                    // Every request gets the same answer, so the upload, the conversion start and
                    // each poll all see fileId "file", processId "process" and the given state. A
                    // null state is sent as JSON null.
                    byte[] answer = Encoding.UTF8.GetBytes(new JObject(
                        new JProperty("fileId", "file"), new JProperty("processId", "process"), new JProperty("state", state)).ToString());
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            try
            {
                WriteConfig("any key", "http://localhost:" + port);
                File.WriteAllText("page.html", "<p>Hello</p>");
                Task<object> job = Task.Run(() => Call("ConvertFileToPDF", "page.html", "page.pdf", false));
                // The 20-second bound makes a job that keeps polling fail the test instead of
                // hanging it.
                Assert.Same(job, await Task.WhenAny(job, Task.Delay(TimeSpan.FromSeconds(20))));
                Assert.False((bool)await job);
                Assert.False(File.Exists("page.pdf"));
            }
            finally
            {
                service.Close();
            }
        }
    }
}
