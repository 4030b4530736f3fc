/*
 * Sends a local file to the remote conversion service and writes the PDF it returns to disk. Main
 * checks for two arguments and passes them to ConvertFileToPDF. That method loads config.json into
 * the static ApiKey and the wrapper's static ApiUrl, then runs four steps in order: upload,
 * convert, status polling and download. Each response supplies the IDs and affinity token that the
 * next request needs. The Run helpers each build a fresh wrapper from ApiKey, and the caller
 * blocks on them with Result or Wait, so the whole flow runs synchronously.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json; //install via NUGET or information is at: https://www.newtonsoft.com/json
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;


namespace PrizmDocConvertHTMLtoPDF
{
    class Program
    {
        /// <summary>
        /// Shared by every Run helper; it stays null until LoadConfig runs, and a null or empty key
        /// makes the wrapper constructor throw ArgumentException.
        /// </summary>
        static string ApiKey;

        private static void LoadConfig()
        {
            // Read config file
            using (StreamReader r = new StreamReader("config.json"))
            {
                // Parsing into dynamic lets apiKey and apiUrl be read as members; a missing key
                // yields null rather than an exception.
                dynamic configFile = JObject.Parse(r.ReadToEnd());
                ApiKey = configFile.apiKey;
                PrizmDocConvert.ApiUrl = configFile.apiUrl;

            }
        }

        /// <summary>
        /// Converts a file to PDF.  This method is synchronized. 
        /// Call this method then wait for the HTML to be completed.
        /// </summary>
        /// <param name="input">The input file from the local drive.</param>
        /// <param name="output">The fine name for the output.</param>
        /// <param name="verbose">Prints the data and activities to the console.</param>
        /// <returns></returns>
        private static bool ConvertFileToPDF(string input, string output, bool verbose = false)
        {
            if (verbose) Console.WriteLine("Getting the API Key from config.json.");

            // A missing input file returns false before any config or network access.
            if (!File.Exists(input))
            {
                return false;
            }
            else
            {
                // This must run before any Run helper, since those read ApiKey and ApiUrl.
                LoadConfig();

                // Upload file definition
                JObject uploadresult = RunUpload(input).Result;

                //Get the information to convert
                string UploadedWorkfile = (string)uploadresult.SelectToken("fileId");
                string fileExtension = (string)uploadresult.SelectToken("fileExtension");
                // The upload response supplies the token that the convert request must carry.
                string uploadaffinityToken = (string)uploadresult.SelectToken("affinityToken");

                //Start the conversion
                if (verbose) Console.WriteLine("Starting conversion");
                JObject convertresult = RunConvert(uploadaffinityToken, UploadedWorkfile, "pdf").Result;
                if (verbose) Console.WriteLine("Conversion return");
                if (verbose) Console.WriteLine(convertresult.ToString());

                string processId = (string)convertresult.SelectToken("processId");
                // The convert response carries its own token, and the status and download calls
                // below use that one rather than the upload token.
                string converteraffinityToken = (string)convertresult.SelectToken("affinityToken");

                if (verbose) Console.WriteLine("Affinity Token: " + converteraffinityToken);
                if (verbose) Console.WriteLine("URL:  " + PrizmDocConvert.ApiUrl + "/v2/contentConverters/" + processId);

                //Watch the progress
                JObject convertStatus = RunConvertStatus(processId, converteraffinityToken).Result;

                //Get the status of the initial results
                if (verbose) Console.WriteLine("Getting status");
                // The loop starts from the state in the convert response, so a first state of
                // "complete" skips polling and keeps the status fetched just above.
                string status = (string)convertresult.SelectToken("state");
                if (verbose) Console.WriteLine("Status: " + status);
                while ("processing".Equals(status))
                {
                    // Waits 30 seconds between polls; there is no attempt limit, so polling
                    // continues while the service reports "processing".
                    System.Threading.Thread.Sleep(30000);
                    convertStatus = RunConvertStatus(processId, converteraffinityToken).Result;
                    status = (string)convertStatus.SelectToken("state");
                    if (verbose) Console.WriteLine("Conversion process: " + status);
                    if (verbose) Console.WriteLine((string)convertStatus.SelectToken("percentComplete"));

                }
                // Any final state other than "complete" ends the run with false and writes
                // nothing.
                if (!"complete".Equals(status))
                {
                    return false;
                }

                //create a new workfile and save it
                string downloadWorkfile = (string)convertStatus.SelectToken("output.results[0].fileId");
                if (verbose) Console.WriteLine("Outputting " + output);
                // Wait blocks until the file is written; a failed request surfaces as an
                // AggregateException.
                RunDownloadWorkfile(converteraffinityToken, downloadWorkfile, output).Wait();
                return true;
            }
        }

        private static async Task<JObject> RunUpload(string input)
        {
            PrizmDocConvert newUpload = new PrizmDocConvert(ApiKey);
            JObject results = await newUpload.Upload(input);
            return results;
        }

        private static async Task<JObject> RunConvert(string affinityToken, string fileID, string format)
        {
            PrizmDocConvert newConvert = new PrizmDocConvert(ApiKey);
            JObject convertedResults = await newConvert.Convert(affinityToken, fileID, format);
            return convertedResults;
        }

        private static async Task<JObject> RunConvertStatus(string processId, string affinityToken)
        {
            PrizmDocConvert newConvert = new PrizmDocConvert(ApiKey);
            JObject convertedResults = await newConvert.ConvertStatus(processId, affinityToken);
            return convertedResults;
        }
        private static async Task RunDownloadWorkfile(string affinityToken, string workFile, string outfile)
        {

            PrizmDocConvert newConvert = new PrizmDocConvert(ApiKey);
            // Printed whatever the verbose setting is.
            Console.WriteLine("Starting HTMLConvert Check");
            await newConvert.DownloadWorkfile(affinityToken, workFile, outfile);
        }

        //Converts and outputs the file
        static void Main(string[] args)
        {
            Console.WriteLine("Starting the conversion program.");

            // Exactly two arguments are needed: the input path, then the output path.
            if (args.Length != 2)
            {
                Console.WriteLine("Please enter two arguments - the name of the file to be read and the name of the file to write to.  Format is PDF by default.");
                return;
            }
            //Store the argument list to test for input and output, return error if input is invalid.
            string filepath = args[0];
            string outfile = args[1];

            // Verbose output is always on here.
            ConvertFileToPDF(filepath, outfile, true);
            Console.WriteLine("Program complete.  Please press any key to exit.");
            // Keeps the console window open until a key is pressed.
            Console.ReadKey();



        }
    }
}
