using Windows.Storage;
using System;
using System.Text;

namespace ZALVILIX.Infrastructure
{
    /// <summary>
    /// Debug-only error reporting keyed off TorbeNix.Debug.
    /// </summary>
    class ErrorLog
    {
        /// <summary>
        /// Initialize the logging framework
        /// </summary>
        /// <returns></returns>
        public static bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Record an error message
        /// </summary>
        /// <param name="Error"> The type of error</param>
        /// <param name="Reason"> The underlying reason if present</param>
        /// <param name="Response">The HTTP response</param>
        /// <param name="sXML">The SXML response</param>
        /// <param name="torbeNix">The TorbeNix Structure</param>
        public static void PutError(string Error, string Reason, string Response, string sXML, TorbeNix torbeNix)
        {
            try
            {
                // Nothing is built unless debug mode is on, so logging costs nothing in normal
                // use.
                if ( torbeNix.Debug )
                {
                    // Microsecond precision helps order entries that occur in quick succession.
                    string sNow = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
                    StringBuilder lError = new StringBuilder();
                    lError.Append(" ");  // Separate out each debug line
                    lError.Append("SOMA Error " + sNow + " - " + Globals.MyFullName + "\r\n\r\n");

                    lError.Append("Pub:" + torbeNix.Pub + "\r\n");
                    lError.Append("Adspace:" + torbeNix.Adspace + "\r\n" + "\r\n");

                    lError.Append("Error: " + Error + "\r\n" + "\r\n");
                    lError.Append("Reason: " + Reason + "\r\n" + "\r\n");

                    lError.Append("Response: " + Response + "\r\n" + "\r\n");
                    // sXML may be null, for example when a caller passes a stack trace that was
                    // not captured.
                    if (sXML != null)
                    {
                        lError.Append(sXML);
                    }

                    lError.Append(" ");  // Separate out each debug line
                    System.Diagnostics.Debug.WriteLine(lError.ToString());
                }
            }
            catch
            {
                // Any failure while formatting is swallowed so that error reporting never throws
                // into the caller.
                return;  // No-op - it's a debug function
            }
        }

        /// <summary>
        /// Close API
        /// </summary>
        private static void Close()
        {
            return;  // Not needed
        }
    }
}
