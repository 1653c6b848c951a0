using System;
using System.Text;
using System.Net;
using System.IO;
using log4net;

namespace WelneVik.Impl
{
    /// <summary>
    /// Sendet eine Info Message an einen Benutzer der keinen Addin hat.
    /// Diese Mail fordert auf das Addin zu installieren um diese zu empfangen.
    /// </summary>
    internal class SendRequestLogic
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SendRequestLogic));

        /// <summary>
        /// Sends a info request which means we sends a message which requests the user to install the solterex addin.
        /// </summary>
        /// <param name="recptEmail">Recipient email.</param>
        /// <param name="info">Info message text.</param>
        /// <param name="sendEmail">Bool or send email.</param>
        /// <param name="username">Username.</param>
        /// <param name="password">Password.</param>
        /// <param name="data">Error message.</param>
        /// <returns></returns>
        public static bool SendRequest(string recptEmail, string info, bool sendEmail,
            string username, string password, ref string data)
        {
            try
            {
                WebRequest request = WebRequest.Create(SendParams.HOST + "Service/SendInfoRequest");
                request.Method = "POST";

                // Every value is URL-encoded; sendEmail is formatted by bool.ToString as "True" or
                // "False".
                string httpStringData
                    = string.Format("RecipientEmail={0}&SendEmail={1}&Info={2}&username={3}&password={4}",
                                    WebUtility.UrlEncode(recptEmail), sendEmail, WebUtility.UrlEncode(info),
                                    WebUtility.UrlEncode(username), WebUtility.UrlEncode(password));

                byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpStringData);
                request.ContentType = "application/x-www-form-urlencoded";

                // Set the content length and write the data to the request stream.
                request.ContentLength = dataStream.Length;
                using (Stream newStream = request.GetRequestStream())
                    newStream.Write(dataStream, 0, dataStream.Length);

                string str;
                // Get the response; the streams are closed even when a read fails.
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // Get the status.
                    string statusCode = ((HttpWebResponse)response).StatusDescription;
                    str = reader.ReadToEnd();
                }


                // The response is expected to be a status line followed by a message line;
                // splitting on CRLF and dropping empty entries makes resultsArray[1] the message.
                var resultsArray = str.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                // Any response starting with "OK" counts as success. A response with only one line
                // throws IndexOutOfRange, and the catch block turns that into false with the
                // exception text.
                if (str.StartsWith("OK"))
                {
                    data = resultsArray[1];
                    return true;
                }
                else
                {
                    data = resultsArray[1];
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Network errors, HTTP error statuses thrown by GetResponse, and parse failures
                // all end up here; data then carries the exception message.
                Log.Error(ex.Message, ex);
                data = ex.Message;
                return false;
            }
        }

    }
}
