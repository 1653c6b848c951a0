/*
 * Builds and sends a crash report through the given Outlook application. A new mail item gets a
 * fixed subject and recipient, the error text as its body, and, as an attachment, the file of the
 * first log4net file appender on the root logger. Failures are logged and not passed to the
 * caller. Each COM object obtained is released once, either on the success path or in the finally
 * block.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace WelneVik.Impl
{
    /// <summary>
    /// Mehtoden die den support Mailer aktiviert wenn eine Exception auftritt.
    /// </summary>
    public class SupportMailer
    {
        /// <summary>
        /// Log instanz.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SupportMailer));

        /// <summary>
        /// Erstellt ein SupprtMsg wenn ein Fehler provoziert wird.
        /// </summary>
        /// <param name="OutlookApp"></param>
        /// <param name="error"></param>
        public static void CreateSendItem(_Application OutlookApp, string error)
        {

            MailItem objOutlookMsg = null;
            Recipients objOutlookRecips = null;
            Recipient objOutlookRecip = null;
            Attachments objAttachments = null;
            Attachment objAttach = null;

            try
            {
                //Create the MailItem object
                objOutlookMsg = OutlookApp.CreateItem(OlItemType.olMailItem) as MailItem;

                objOutlookMsg.Subject = "Solterex.com add in crash report";
                objOutlookMsg.To = "crash@solterex.example";
                objOutlookMsg.Body = error;

                // Get the logfile.
                var rep = (Hierarchy)log4net.LogManager.GetRepository();
                // Only the root logger's appenders are searched; an empty path stands for no file
                // appender found.
                var fileAppender = rep.Root.Appenders.OfType<FileAppender>().FirstOrDefault();
                var filePath = fileAppender != null ? fileAppender.File : string.Empty;
                objAttachments = objOutlookMsg.Attachments;
                // Position 1 and the display name pass straight through to Outlook's
                // Attachments.Add; the file is attached by value.
                objAttach = objAttachments.Add(filePath, OlAttachmentType.olByValue, 1, "LogFile");

                objOutlookMsg.Save();
                objOutlookMsg.Send();

                // The attachment is released before its collection, and both before the message
                // that owns them.
                if (objAttach != null)
                    Marshal.ReleaseComObject(objAttach);
                objAttach = null;

                if (objAttachments != null)
                    Marshal.ReleaseComObject(objAttachments);
                objAttachments = null;

                // Cleared once released, so the finally block does not release them again.
                Marshal.ReleaseComObject(objOutlookMsg);
                objOutlookMsg = null;
            }
            catch (System.Exception ex)
            {
                // The error is logged and swallowed here, so a failed report does not surface to
                // the code that was already handling a crash.
                Log.Error("Error while trying to send error report to support.", ex);
            }
            finally
            {
                if (objOutlookRecip != null)
                    Marshal.ReleaseComObject(objOutlookRecip);

                if (objOutlookRecips != null)
                    Marshal.ReleaseComObject(objOutlookRecips);

                // These references are non-null only when the try failed before its own release
                // and nulling, so no object is released twice.
                if (objOutlookMsg != null)
                    Marshal.ReleaseComObject(objOutlookMsg);

                if (objAttach != null)
                    Marshal.ReleaseComObject(objAttach);

                if (objAttachments != null)
                    Marshal.ReleaseComObject(objAttachments);
            }
        }
    }
}
