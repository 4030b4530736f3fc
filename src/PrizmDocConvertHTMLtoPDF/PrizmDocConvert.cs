using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace PrizmDocConvertHTMLtoPDF
{
    /// <summary>
    /// Thin wrapper over the conversion service's REST calls; every call opens its own WebClient
    /// and returns the parsed JSON response.
    /// </summary>
    class PrizmDocConvert
    {
        /// <summary>
        /// Never null or empty once the constructor returns.
        /// </summary>
        private string _apiKey;

        /// <summary>
        /// The address of the conversion service, set from the apiUrl in config.json
        /// </summary>
        public static string ApiUrl = "https://api.accusoft.com";

        /// <summary>
        /// Create an instance of the wrapper
        /// </summary>
        /// <param name="apiKey">The API Key for the conversion service</param>
        public PrizmDocConvert(string apiKey)
        {
            if (String.IsNullOrEmpty(apiKey))
            {
                throw new ArgumentException("Missing parameter apiKey", "apiKey");
            }
            _apiKey = apiKey;
        }

        /// <summary>
        /// Get the status of the PDF conversion proces
        /// </summary>
        /// <param name="processId">ProcessId found in return of initiating the conversation.</param>
        /// <param name="affinityToken"></param>
        /// <returns>The status the code</returns>
        public async Task<JObject> ConvertStatus(string processId, string affinityToken)
        {
            // processId is appended as is, so it must already be a single URL path segment.
            string endpoint = ApiUrl + "/v2/contentConverters/" + processId;

            using (WebClient client = new WebClient())
            {
                client.BaseAddress = endpoint;
                client.Headers.Add("acs-api-key", _apiKey);
                // Send the token from the Convert response, not the one from Upload.
                client.Headers.Add("Accusoft-Affinity-Token", affinityToken);

                string results = await client.DownloadStringTaskAsync(endpoint);
                return JObject.Parse(results);
            }
        }

        /// <summary>
        /// Converts a file in the fileID to pdf
        /// </summary>
        /// <param name="affinityToken">The affinity token from the converted file.</param>
        /// <param name="fileID">The file ID of the uploaded file</param>
        /// <param name="format">The final format, default is PDF</param>
        /// <returns>The full set of data from the api</returns>
        public async Task<JObject> Convert(string affinityToken, string fileID, string format = "pdf")
        {
            Uri endpoint = new Uri(ApiUrl + "/v2/contentConverters");

            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("acs-api-key", _apiKey);
                client.Headers.Add("Accusoft-Affinity-Token", affinityToken);

                // For fileID "abc" and the default format this serialises to
                // {"input":{"sources":[{"fileId":"abc"}],"dest":{"format":"pdf"}}}.
                JObject jsonToUpload =
                        new JObject(
                            new JProperty("input",
                                    new JObject(
                                            new JProperty("sources",
                                                new JArray(
                                                    new JObject(
                                                        new JProperty("fileId", fileID)
                                                    )
                                                )
                                            ),
                                            new JProperty("dest",
                                                new JObject(
                                                    new JProperty("format", format)
                                                )
                                            )
                                        )
                             )
                         );
                // Upload the data
                string results = await client.UploadStringTaskAsync(endpoint, "POST", jsonToUpload.ToString());
                // return the data as a JObject
                return JObject.Parse(results);
            }
        }

        // Download a workfile from the conversion service
        // Parameters: 
        // affinityToken: Mandatory affinity token
        // workFile: workfile id
        // outfile: file name for written data (ex: document.pdf)

        public async Task DownloadWorkfile(string affinityToken, string workFile, string outfile)
        {

            // workFile is the fileId taken from a finished conversion's output.results entry.
            Uri endpoint = new Uri(ApiUrl + "/PCCIS/V1/WorkFile/" + workFile);

            using (WebClient client = new WebClient())
            {
                client.Headers.Add("acs-api-key", _apiKey);
                client.Headers.Add("Accusoft-Affinity-Token", affinityToken);

                // Create new file
                FileInfo output = new FileInfo(outfile);
                // Create truncates any existing file at outfile before the download starts.
                using (FileStream writeStream = output.Create())
                {
                    // Write file data
                    byte[] results = await client.DownloadDataTaskAsync(endpoint);

                    // Save file using stream
                    await writeStream.WriteAsync(results, 0, results.Length);
                }

            }
        }

        /// <summary>
        /// Uploads a file as a byte stream using a post method.
        /// </summary>
        /// <param name="fileToUpload">File to transfer</param>
        /// <returns>The data as a JSON object.</returns>
        public async Task<JObject> Upload(string fileToUpload)
        {
            FileInfo input = new FileInfo(fileToUpload);
            if (input == null)
            {
                throw new ArgumentException("Missing parameter input", "input");
            }
            string fileName = input.Name;

            // Upload sends no affinity token; the service returns one in the response, and Convert
            // needs it.
            Uri endpoint = new Uri(ApiUrl + "/PCCIS/V1/WorkFile");

            using (WebClient client = new WebClient())
            {
                client.Headers.Add("acs-api-key", _apiKey);
                client.Headers.Add("Content-Type", "application/octet-stream");

                // The whole file is read into memory and sent as one request body.
                using (BinaryReader reader = new BinaryReader(input.OpenRead()))
                {
                    // Convert the file into an array of bytes
                    byte[] dataToSend = reader.ReadBytes((int)reader.BaseStream.Length);
       
                    // Upload the data
                    byte[] results = await client.UploadDataTaskAsync(endpoint, "POST", dataToSend);

                    // Convert the results to a string
                    string resultString = System.Text.Encoding.ASCII.GetString(results);

                    // Return the object as a JSON object.
                    return JObject.Parse(resultString);
                }
            }
        }
    }
}
