using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;

namespace ZALVILIX.Infrastructure
{
    /// <summary>
    /// Reports download results only through the TorbeNix passed in; holds no per-call state of its
    /// own.
    /// </summary>
    class DataAccess
    {
        public delegate void OnFileAvailable();
        public event OnFileAvailable NewFileAvailable;

        /// <summary>
        /// Download a file - use modern HttpClient Library
        /// </summary>
        /// <param name="fileUrl">URL to down load</param>
        /// <param name="torbeNix">TorbeNix structure</param>
        public async Task GetFileAsync(string fileUrl, TorbeNix torbeNix)
        {
            // Clearing all three messages first means an empty errorMessage1 after the call
            // signals no failure was recorded.
            torbeNix.errorMessage1 = "";  // Initialize for Get File call
            torbeNix.errorMessage2 = "";
            torbeNix.errorMessage3 = "";
            HttpClient httpClient = new HttpClient();
            HttpResponseMessage httpResponse = null;

            // Verify we got a URL
            if (fileUrl == null || fileUrl == "")
            {
                // Returns before the finally block exists, so NewFileAvailable is not raised for a
                // missing URL.
                torbeNix.errorMessage1 = "No fileUrl specified";
                return;
            }

            try
            {
                // Try to get the stream, catch issues
                httpClient.DefaultRequestHeaders.Add("user-agent", Globals.userAgent);
                // GetAsync completes once the response arrives; a non-success status code does not
                // throw here and is handled below.
                httpResponse = await httpClient.GetAsync(fileUrl);

                if (httpResponse == null)
                {
                    torbeNix.errorMessage2 = "httpResponse Failed";
                    torbeNix.errorMessage1 = "httpResponse null";
                }

                // Did we get a good status code?
                if (!httpResponse.IsSuccessStatusCode)
                {
                    // A failed status only records the error; the body is still read as a stream
                    // so any error page reaches returnStream.
                    torbeNix.errorMessage2 = "httpResponse Failed";
                    torbeNix.errorMessage1 = httpResponse.StatusCode.ToString();
                }
                
                // We're done once we have a stream
                torbeNix.returnStream = await httpResponse.Content.ReadAsStreamAsync();
                
                // Get the content type
                if (httpResponse.Content.Headers.ContentType != null)
                {
                   torbeNix.returnContentType = httpResponse.Content.Headers.ContentType.ToString();
                }
                else
                {
                    // When the server sends no content type, callers receive the generic binary
                    // type so returnContentType is never left unset by a successful read.
                    torbeNix.returnContentType = "application/octet-stream";
                }
            }
            catch (WebException webEx)
            {
                torbeNix.errorMessage2 = "Get File Failed";

                // A timeout or a missing response carries no HTTP status, so the exception message
                // and status are recorded instead.
                if ((webEx.Status.ToString() == "Timeout") || (webEx.Response == null))
                {
                    torbeNix.errorMessage1 = webEx.Message;
                    torbeNix.errorMessage3 = webEx.Status.ToString();
                }
                else
                {
                    // Only reached when a response exists, so the status code and description come
                    // from the server reply.
                    HttpWebResponse resp = (HttpWebResponse)webEx.Response;
                    torbeNix.errorMessage3 = resp.StatusDescription;
                    torbeNix.errorMessage1 = resp.StatusCode.ToString();
                }
            }
            catch (IOException ioEx)
            {
                torbeNix.errorMessage1 = "IO Exception during communications";
                torbeNix.errorMessage3 = ioEx.Message;
            }
            catch (Exception e)
            {
                torbeNix.errorMessage1 = "Exception during communications";
                torbeNix.errorMessage3 = e.Message;
            }
            finally
            {
                // The event is raised whether or not the download succeeded; handlers must check
                // errorMessage1 before using returnStream.
                if (this.NewFileAvailable != null)
                {
                    this.NewFileAvailable();
                }
            }
        }

            /// <summary>
            /// Download a beacon - use modern HttpClient Library
            /// </summary>
            /// <param name="beaconUrl">URL to down load</param>
            /// <param name="torbeNix">TorbeNix structure</param>
        public async Task GetBeaconAsync(string beaconUrl, TorbeNix torbeNix)
        {
            // Cleared first so stale messages from an earlier call on the same TorbeNix are not
            // mistaken for a beacon failure.
            torbeNix.errorMessage1 = "";  // Initialize for Get File call
            torbeNix.errorMessage2 = "";
            torbeNix.errorMessage3 = "";
            HttpClient httpClient = new HttpClient();
            HttpResponseMessage httpResponse = null;

            // Verify we got a URL
            if (beaconUrl == null || beaconUrl == "")
            {
                torbeNix.errorMessage1 = "No fileUrl specified";
                return;
            }

            try
            {
                // Try to get the stream, catch issues
                httpClient.DefaultRequestHeaders.Add("user-agent", Globals.userAgent);
                httpResponse = await httpClient.GetAsync(beaconUrl);
                // Reading the body completes the request; the content itself is not used, only
                // whether the ping succeeded.
                await httpResponse.Content.ReadAsStringAsync();
            }
            catch (WebException webEx)
            {
                torbeNix.errorMessage2 = "Get File Failed";

                if ((webEx.Status.ToString() == "Timeout") || (webEx.Response == null))
                {
                    torbeNix.errorMessage1 = webEx.Message;
                    torbeNix.errorMessage3 = webEx.Status.ToString();
                }
                else
                {
                    HttpWebResponse resp = (HttpWebResponse)webEx.Response;
                    torbeNix.errorMessage3 = resp.StatusDescription;
                    torbeNix.errorMessage1 = resp.StatusCode.ToString();
                }
            }

            catch (Exception e)
            {
                // Unlike GetFileAsync, only errorMessage1 is set here and errorMessage2 stays
                // empty for non-web failures.
                torbeNix.errorMessage1 = e.Message;
            }
            finally
            {
                // Disposed here because httpResponse stays null when GetAsync throws or the URL
                // check returns early.
                if (httpResponse != null)
                {
                    httpResponse.Dispose();
                }
            }
        }
    }
}
