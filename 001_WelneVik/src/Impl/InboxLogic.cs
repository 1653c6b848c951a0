/*
 * Downloads messages for the configured account from a remote service through form-encoded HTTP
 * POSTs and saves them as unread mail in an Outlook folder through Redemption. SynchronizeInbox
 * drives each run: it fetches the server's id index and subtracts the ids already stored in the
 * client index. It sends the remaining ids back to the service, which returns recipient ids and a
 * total size, and then downloads each message with its attachments into a new Outlook item. The
 * client index in Settings is the shared state; it is saved after each stored message and trimmed
 * against the server index at the end. One instance is shared through Instance, and _lock lets one
 * sync run at a time.
 */
using log4net;
using Solterex.Net.Shared.Data;
using Solterex.Net.Shared.Logic;
using WelneVik.GUI;
using Microsoft.Office.Interop.Outlook;
using Interop.Redemption;
using Redemption;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WelneVik.Impl
{
    public class InboxLogic
    {
        /// <summary>
        /// Read outside the lock in Instance, so it is volatile; syncRoot guards only the creation
        /// step.
        /// </summary>
        private static volatile InboxLogic instance;
        private static object syncRoot = new Object();

        private static readonly ILog Log = LogManager.GetLogger(typeof(InboxLogic));
        /// <summary>
        /// True while a sync that has passed the configuration check runs; callers read it through
        /// SynchInProgress.
        /// </summary>
        private bool _synchInProgress;
        /// <summary>
        /// Held for the whole of SynchronizeInbox, so a second call waits until the running sync
        /// finishes.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Private, so Instance is the only way to get an object and all callers share one _lock.
        /// </summary>
        private InboxLogic()
        {
        }

        public static InboxLogic Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock, so two threads that both passed the first
                        // test still create one instance.
                        if (instance == null)
                            instance = new InboxLogic();
                    }
                }

                return instance;
            }
        }

        public bool SynchInProgress
        {
            get { return _synchInProgress; }
        }

        /// <summary>
        /// Posts the account credentials and deserializes the XML reply into the server's list of
        /// message ids; SynchronizeInbox compares that list with the stored client index.
        /// </summary>
        private ClientRequestResult<InboxIndex> GetInboxIndex(string acctUsername, string acctPassword)
        {
            try
            {
                WebRequest req = WebRequest.Create(SendParams.HOST + "ServiceEx/GetInboxIndex");
                req.Method = "POST";
                // Both values are URL-encoded because they go into a form body, where a raw '&' or
                // '=' in a password would split the fields.
                string requestString = String.Format("acctUsername={0}&acctPassword={1}", WebUtility.UrlEncode(acctUsername), WebUtility.UrlEncode(acctPassword));
                byte[] postBytes = Encoding.UTF8.GetBytes(requestString);

                req.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must equal the bytes written below, and the stream is closed
                // before GetResponse so the body is complete.
                req.ContentLength = postBytes.Length;

                Stream postStream = req.GetRequestStream();
                postStream.Write(postBytes, 0, postBytes.Length);
                postStream.Close();

                ClientRequestResult<InboxIndex> res = null;
                using (var response = req.GetResponse())
                {
                    string status = ((HttpWebResponse) response).StatusDescription;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // The result comes straight from XML deserialization of the response body.
                        res = SerializationHelper.XmlStreamToObject<ClientRequestResult<InboxIndex>>(responseStream);
                        responseStream.Flush();
                        responseStream.Close();
                    }
                }

                return res;
            }
            catch (System.Exception ex)
            {
                // Any failure, network or XML, becomes a failed result that carries the exception
                // text, so the caller checks Success instead of catching.
                Log.Error(ex.Message, ex);
                var res = new ClientRequestResult<InboxIndex>(null, false, ex.Message);
                return res;
            }
        }

        /// <summary>
        /// Sends the candidate ids as a CSV string and returns the recipient ids to download plus
        /// their total size, which SynchronizeInbox uses for progress.
        /// </summary>
        private ClientRequestResult<MessagesList> GetReptIds(string recptIdsCSV, string acctUsername,
            string acctPassword)
        {
            try
            {
                WebRequest req = WebRequest.Create(SendParams.HOST + "Service/GetUnreadRecipientIds");
                req.Method = "POST";
                // idsCSV goes in without encoding; from SynchronizeInbox it holds only numbers and
                // commas built by ToCsv.
                string requestString = String.Format("idsCSV={0}&acctUsername={1}&acctPassword={2}", recptIdsCSV,
                    WebUtility.UrlEncode(acctUsername), WebUtility.UrlEncode(acctPassword));
                byte[] postBytes = Encoding.UTF8.GetBytes(requestString);

                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = postBytes.Length;

                Stream postStream = req.GetRequestStream();
                postStream.Write(postBytes, 0, postBytes.Length);
                postStream.Close();


                MemoryStream ms = null;
                using (var response = req.GetResponse())
                {
                    string status = ((HttpWebResponse) response).StatusDescription;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // The body is buffered in memory because it is read twice: once as text to
                        // check its shape, then again for deserialization.
                        ms = new MemoryStream();
                        responseStream.CopyTo(ms);
                        responseStream.Close();
                    }
                }
                ms.Position = 0;
                StreamReader sr2 = new StreamReader(ms);
                string debug = sr2.ReadToEnd();
                // Rewound after the text read, since ReadToEnd leaves the position at the end and
                // the deserializer would see nothing.
                ms.Position = 0;

                ClientRequestResult<MessagesList> res = null;
                // A body with this marker text is read as an object-typed result; only Success and
                // Message are kept and Data is left null.
                if (debug.Contains("ClientRequestResultOfObject"))
                {
                    ClientRequestResult<Object> obj = SerializationHelper
                                .XmlStreamToObject<ClientRequestResult<object>>(ms);
                    res = new ClientRequestResult<MessagesList>(null, obj.Success, obj.Message);
                }
                else
                {
                    res = SerializationHelper
                                .XmlStreamToObject<ClientRequestResult<MessagesList>>(ms);
                }

                return res;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                return new ClientRequestResult<MessagesList>(null, false, ex.Message);
            }
        }

        /// <summary>
        /// Fetches one message by recipient id and deserializes subject, body, sender, recipients,
        /// date and attachment ids into a MessageClientWrapper.
        /// </summary>
        public ClientRequestResult<MessageClientWrapper> GetClientMessage(long recipientID, string acctUsername,
            string acctPassword)
        {
            MemoryStream ms = null;
            try
            {
                WebRequest req = WebRequest.Create(SendParams.HOST + "Service/GetClientMessage");
                req.Method = "POST";
                string requestString = String.Format("recipientID={0}&acctUsername={1}&acctPassword={2}", recipientID,
                    WebUtility.UrlEncode(acctUsername), WebUtility.UrlEncode(acctPassword));
                byte[] postBytes = Encoding.UTF8.GetBytes(requestString);

                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = postBytes.Length;

                Stream postStream = req.GetRequestStream();
                postStream.Write(postBytes, 0, postBytes.Length);
                postStream.Close();

                using (var response = req.GetResponse())
                {
                    string status = ((HttpWebResponse) response).StatusDescription;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        ms = new MemoryStream();
                        responseStream.CopyTo(ms);
                        responseStream.Flush();
                        responseStream.Close();
                    }
                }

                // CopyTo leaves the memory stream at its end, so it is rewound before
                // deserialization.
                ms.Position = 0;

                ClientRequestResult<MessageClientWrapper> res =
                    SerializationHelper.XmlStreamToObject<ClientRequestResult<MessageClientWrapper>>(ms);

                return res;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Every failure, including network errors, is reported with the same fixed text;
                // the details go only to the log.
                return new ClientRequestResult<MessageClientWrapper>(null, false, "Error parsing message data.");
            }
        }

        /// <summary>
        /// Streams one attachment to a file in a temp folder and returns its path. It advances the
        /// caller's transferedCount through ref, so one byte counter runs across the messages and
        /// attachments of a whole sync.
        /// </summary>
        public string GetAttachment(long messageID, uint attachmentID, string acctUsername, string acctPassword,
            SolterexInboxProgress progressListener, ref long transferedCount, ref long bytesTotal)
        {
            try
            {
                WebRequest req = WebRequest.Create(SendParams.HOST + "ServiceEx/GetAttachmentEx");
                req.Method = "POST";
                string requestString = String.Format(
                    "messageID={0}&attachmentID={1}&acctUsername={2}&acctPassword={3}", messageID, attachmentID,
                    WebUtility.UrlEncode(acctUsername), WebUtility.UrlEncode(acctPassword));
                byte[] postBytes = Encoding.UTF8.GetBytes(requestString);

                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = postBytes.Length;

                using (Stream postStream = req.GetRequestStream())
                {
                    postStream.Write(postBytes, 0, postBytes.Length);
                    postStream.Close();
                }

                String fileName = null;

                using (var response = req.GetResponse())
                {
                    string status = ((HttpWebResponse) response).StatusDescription;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // Non-OK statuses are turned into an ApplicationException carrying the
                        // server text, which reaches the caller's ApplicationException handler.
                        if (((HttpWebResponse) response).StatusCode != HttpStatusCode.OK)
                        {
                            StreamReader sr = new StreamReader(responseStream);
                            string mm = sr.ReadToEnd();
                            sr.Close();
                            throw new ApplicationException("Error downloading attachment. Message from server is: " +
                                                           mm);
                        }

                        // The file name is whatever follows the literal prefix, so "attachment;
                        // filename=report.pdf" gives "report.pdf"; any other text in the header
                        // stays in the name.
                        if (response.Headers["Content-Disposition"] != null)
                        {
                            fileName = response.Headers["Content-Disposition"].Replace("attachment; filename=", "");
                        }

                        string tempdir = SolterexUtility.CreateTempFolder();
                        // GetFileName drops any directory part, so the file is written inside
                        // tempdir; "." and ".." are rejected because they name directories. With
                        // no header, fileName stays null, GetFileName returns null, and
                        // Path.Combine throws, which the catch wraps.
                        string leafName = Path.GetFileName(fileName);
                        if (leafName == "." || leafName == "..")
                        {
                            throw new ApplicationException("Invalid attachment file name received from server.");
                        }
                        string filePath = Path.Combine(tempdir, leafName);
                        {
                            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                // The response is copied in chunks of at most 10240 bytes; a
                                // 25000-byte file adds 25000 to transferedCount over three or more
                                // reads.
                                byte[] buffer = new byte[10240];
                                {
                                    int read = 0;
                                    while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        transferedCount = transferedCount + (uint) read;

                                        if (progressListener != null)
                                        {
                                            // bytesTotal is passed by ref but only read here; it
                                            // is the estimate made in SynchronizeInbox.
                                            progressListener.UpdateProgress(transferedCount, bytesTotal);
                                        }

                                        fileStream.Write(buffer, 0, read);
                                    }
                                }
                                fileStream.Close();
                            }
                        }

                        // The caller owns the returned file; SynchronizeInbox deletes it once it
                        // has been attached.
                        return filePath;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                // ApplicationException is rethrown as is and anything else is wrapped in one, so
                // the caller's single ApplicationException catch receives every failure.
                throw ex as ApplicationException ?? new ApplicationException("Error downloading attachment. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true when the server reply begins with "OK" and sets message to the server's
        /// text in both cases; any exception yields false with the exception text.
        /// </summary>
        public bool EnableMessaging(string acctUsername, string acctPassword, string inboxPassphrase, ref string message)
        {
            try
            {
                WebRequest req = WebRequest.Create(SendParams.HOST + "Service/EnableMessaging");
                req.Method = "POST";
                string requestString = String.Format("acctUsername={0}&acctPassword={1}&inboxPassphrase={2}",
                    WebUtility.UrlEncode(acctUsername), WebUtility.UrlEncode(acctPassword), WebUtility.UrlEncode(inboxPassphrase));
                byte[] postBytes = Encoding.UTF8.GetBytes(requestString);

                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = postBytes.Length;

                Stream postStream = req.GetRequestStream();
                postStream.Write(postBytes, 0, postBytes.Length);
                postStream.Close();


                string res;
                using (WebResponse response = req.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string status = ((HttpWebResponse) response).StatusDescription;
                    res = sr.ReadToEnd();
                }

                // The reply is plain text: the first line carries the status and the second
                // non-empty line the message, so "OK\r\nEnabled" gives true and "Enabled".
                if (res.StartsWith("OK"))
                {
                    string[] splitted = res.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                    // A reply with fewer than two non-empty lines throws IndexOutOfRangeException
                    // here, and the catch turns it into false with that exception's text.
                    message = splitted[1];
                    return true;
                }
                else
                {
                    string[] splitted = res.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                    message = splitted[1];
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the server ids that are absent from the client index, keeping server order:
        /// server [5, 7, 9] with client [7] gives [5, 9].
        /// </summary>
        private List<Int64> GetMessageIdsToDownload(InboxIndex clientIndex, InboxIndex serverIndex)
        {
            //Download only missing message ids from server (setid - setcid)
            var res = new List<Int64>(serverIndex.IDs);
            // With no client ids at all, every server id is returned as a copy of the server list.
            if (clientIndex == null || clientIndex.IDs == null || clientIndex.IDs.Count <= 0)
                return res;

            List<Int64> clientIndexList = new List<long>(clientIndex.IDs);
            List<Int64> result = new List<long>();
            foreach (Int64 serverIndexId in res)
            {
                Int64 item = -1;
                try
                {
                    // SingleOrDefault returns 0 for an absent id and throws
                    // InvalidOperationException when the client list holds that id more than once.
                    item = clientIndexList.SingleOrDefault(x => x == serverIndexId);
                }
                catch (InvalidOperationException)
                {
                    //the client index holds duplicate ids, clean up the mess and try again
                    //this will happen only once.
                    clientIndex.IDs = new List<long>(clientIndex.IDs.Distinct());
                    // The deduplicated list is also written back into clientIndex, so the caller's
                    // index object loses its duplicates too.
                    clientIndexList = new List<long>(clientIndex.IDs);
                    item = clientIndexList.SingleOrDefault(x => x == serverIndexId);
                }

                // A 0 result means the id was not found in the client list, so it is downloaded.
                if (item == 0)
                    result.Add(serverIndexId);
            }

            return result;
        }

        /// <summary>
        /// Joins the items' string forms with commas and no spaces: [5, 9] gives "5,9" and an empty
        /// sequence gives "".
        /// </summary>
        private string ToCsv(IEnumerable enumer)
        {
            var sb = new StringBuilder();
            bool isFirst = true;
            foreach (var obj in enumer)
            {
                if (!isFirst)
                    sb.Append(",");

                sb.Append(obj);
                isFirst = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs one full inbox sync. The parameter is typed object and cast to
        /// SolterexInboxProgress; any other value leaves listener null, and the sync then runs
        /// without progress or status updates.
        /// </summary>
        public void SynchronizeInbox(object progressListenerObj)
        {
            lock (_lock)
            {
                SolterexInboxProgress listener = progressListenerObj as SolterexInboxProgress;
                var addin = (AddinModule) AddinExpress.MSO.ADXAddinModule.CurrentInstance;
                Settings settings = addin.Settings;
                // Returns before _synchInProgress is set and before any server call when the
                // account has not been configured.
                if (settings.ConfigureLater)
                {
                    if (listener != null)
                    {
                        listener.SetStatusString(
                            "Your solterex account is not configured " +
                            "please configure your solterex account by clicking on Options button, " +
                            "Encryption item and Solterex Settings tab.");
                        listener.SwitcToFinish();
                    }
                    return;
                }
                // Set inside the lock and cleared in finally.
                _synchInProgress = true;
                RDOSession outlookSession = null;
                RDOFolder inboxFolder = null;
                RDOMail redemptionExMail = null;
                try
                {
                    if (listener != null)
                    {
                        listener.SetStatusString("Retrieving list of messages from server.");
                        Console.WriteLine("Retrieving list of messages from server.");
                    }
                    // The credentials come from the add-in's Settings on every call; nothing is
                    // cached in this class.
                    var inoxIndexRes = GetInboxIndex(settings.SolterexUsername, settings.SolterexPassword);
                    // By operator precedence this reads (success with no ids) or (no result), and
                    // both cases end the sync with "No new messages."
                    if (inoxIndexRes != null && inoxIndexRes.Success &&
                        (inoxIndexRes.Data == null || inoxIndexRes.Data.IDs == null || inoxIndexRes.Data.IDs.Count() <= 0) ||
                    inoxIndexRes == null)
                    {
                        if (listener != null && listener.Visible)
                        {
                            listener.SetStatusString("No new messages.");
                            listener.SwitcToFinish();
                        }
                        return;
                    }

                    // A failed index request shows the server or exception message and ends the
                    // sync.
                    if (inoxIndexRes != null && !inoxIndexRes.Success)
                    {
                        if (listener != null && listener.Visible)
                        {
                            listener.SetStatusString(inoxIndexRes.Message);
                            listener.SwitcToFinish();
                        }
                        return;
                    }
                    InboxIndex clientIndex = settings.InboxIndex ?? new InboxIndex(new List<long>()); //index that represents what we already downloaded 
                    // With no stored index a new one is made here, since the failure branches below
                    // and resyncIndex use clientIndex directly.
                    List<Int64> rdpIds = GetMessageIdsToDownload(clientIndex, inoxIndexRes.Data);
                    // The ids are sent as one CSV string, so 5 and 9 go out as "5,9".
                    string idsCSV = ToCsv(rdpIds);

                    ClientRequestResult<MessagesList> ridRes = GetReptIds(idsCSV,
                        settings.SolterexUsername, settings.SolterexPassword);
                    // A null result is treated like an empty inbox.
                    if (ridRes == null)
                    {
                        if (listener != null && listener.Visible)
                        {
                            listener.SetStatusString("No new messages.");
                            listener.SwitcToFinish();
                        }
                        return;
                    }
                    if (!ridRes.Success)
                    {
                        if (listener != null && listener.Visible)
                        {
                            listener.SetStatusString(ridRes.Message);
                            listener.SwitcToFinish();
                        }
                        return;
                    }
                    // Progress total is the reported byte size plus 2048 per message: TotalSize
                    // 50000 with 3 recipients gives 56144.
                    long bytesTotal = ridRes.Data.TotalSize + ridRes.Data.RecipientIds.Count*2048;
                    
                    if (ridRes != null && ridRes.Success)
                    {
                        if (listener != null)
                            listener.SetStatusString(string.Format("There are {0} messages in your inbox.",
                                ridRes.Data.RecipientIds.Count));

                        // idx is 1-based for the status text, and count is the running byte total
                        // shared with GetAttachment through ref.
                        int idx = 1;
                        long count = 0;
                        if (ridRes.Data.RecipientIds.Count > 0)
                        {
                            // A Redemption session is opened only when there is something to
                            // download, and it shares Outlook's own MAPI session through
                            // MAPIOBJECT.
                            outlookSession = Redemption.RedemptionLoader.new_RDOSession();
                            outlookSession.MAPIOBJECT =
                                ((AddinModule) AddinExpress.MSO.ADXAddinModule.CurrentInstance).OutlookApp.Session
                                    .MAPIOBJECT;
                        }

                        foreach (var rid in ridRes.Data.RecipientIds)
                        {
                            // Cancel stops before the next message; messages already saved stay
                            // recorded, and resyncIndex still runs.
                            if (listener != null && listener.Canceled)
                            {
                                break;
                            }

                            if (listener != null)
                            {
                                listener.SetStatusString(string.Format("Downloading message {0}/{1}.", idx,
                                    ridRes.Data.RecipientIds.Count));
                                // Progress is reported before each download, so the bar shows work
                                // done up to the previous message.
                                listener.UpdateProgress(count, bytesTotal);
                            }
                            var res =
                                GetClientMessage(rid, settings.SolterexUsername, settings.SolterexPassword);

                            // A failed message is still added to clientIndex so it is not
                            // requested again. That addition is saved on the next successful
                            // message or by resyncIndex.
                            if (res != null && !res.Success)
                            {
                                addin.ShowErrorMessage(res.Message);
                                clientIndex.IDs.Add(rid);
                                idx++;
                            }
                            else if (res == null)
                            {
                                // A null result gets its own message naming the recipient id, and
                                // it is recorded in clientIndex just like a failure.
                                addin.ShowErrorMessage(string.Format(
                                    "Message with recipient id {0} could not be retrieved. Please try to view your message using web application. ",rid));
                                clientIndex.IDs.Add(rid);
                                idx++;
                            }
                            else
                            {
                                // Each message counts 2048 bytes, matching the per-message part of
                                // bytesTotal; attachment bytes are added inside GetAttachment.
                                count += 2048; // just for getting the message, there is more updates on attachments
                                if (listener != null)
                                {
                                    listener.UpdateProgress(count, bytesTotal); 
                                }

                                // The folder is looked up or created for every message, and its
                                // RDOFolder is released again at the end of the iteration.
                                var folderId = SolterexUtility.CreateSolterexFolder(outlookSession, "Inbox");
                                inboxFolder = (RDOFolder) outlookSession.GetFolderFromID(folderId);

                                //create mail item and populate it..
                                redemptionExMail = (RDOMail) inboxFolder.Items.Add();
                                // Set right after the item is created and before any Save.
                                redemptionExMail.Sent = true;
                                redemptionExMail.Subject = res.Data.Subject;
                                redemptionExMail.HTMLBody = res.Data.Body;
                                var filesToDelete = new List<string>();
                                // Each attachment is downloaded to a temp file, added by value,
                                // and its path is kept for deletion.
                                foreach (uint aid in res.Data.AttachmentIDs)
                                {
                                    string attchPath = null;
                                    try
                                    {
                                        attchPath = GetAttachment(res.Data.MessageID, aid, settings.SolterexUsername,
                                            settings.SolterexPassword, listener, ref count, ref bytesTotal);

                                    }
                                    catch (ApplicationException ex)
                                    {
                                        Log.Error(ex.Message, ex);
                                        // A failed download becomes a text attachment holding the
                                        // error message, so the message still shows which
                                        // attachment is missing.
                                        string tempdir = SolterexUtility.CreateTempFolder();
                                        string filePath = Path.Combine(tempdir, "error_downloading_attachment.txt");
                                        using (
                                            FileStream fileStream = new FileStream(filePath, FileMode.Create,
                                                FileAccess.Write,
                                                FileShare.Read))
                                        {
                                            byte[] buff = Encoding.ASCII.GetBytes(ex.Message);
                                            fileStream.Write(buff, 0, buff.Length);
                                            fileStream.Flush();
                                            fileStream.Close();
                                        }
                                        ;
                                        attchPath = filePath;
                                    }

                                    if (string.IsNullOrEmpty(attchPath))
                                        continue;


                                    // Attachments go after the end of the body text: a
                                    // 120-character Body gives position 121; with no Body the
                                    // HTMLBody length is used, and with neither the position is 1.
                                    int deafultPosition = redemptionExMail.Body != null
                                        ? redemptionExMail.Body.Length + 1
                                        : redemptionExMail.HTMLBody != null
                                            ? redemptionExMail.HTMLBody.Length + 1
                                            : 1;
                                    redemptionExMail.Attachments.Add(attchPath, OlAttachmentType.olByValue, deafultPosition,
                                        Path.GetFileName(attchPath));

                                    filesToDelete.Add(attchPath);
                                }

                                // The temp files are deleted only after every attachment has been
                                // added, since olByValue copies their content into the item.
                                foreach (string filePathToDelete in filesToDelete)
                                {
                                    FileInfo fi = new FileInfo(filePathToDelete);
                                    
                                    if (fi.Exists)
                                        fi.Delete();
                                }

                                redemptionExMail.SentOn = res.Data.DateSent;
                                // The sender is a one-off SMTP address entry built from the
                                // message's name and address, with "Empty" standing in for a blank
                                // name.
                                string entryId = outlookSession.AddressBook.CreateOneOffEntryID(
                                    string.IsNullOrEmpty(res.Data.FromName) ? "Empty" : res.Data.FromName,
                                    "SMTP", res.Data.FromEmail,
                                    false, true);
                                RDOAddressEntry sender = outlookSession.AddressBook.GetAddressEntryFromID(entryId);

                                redemptionExMail.To = res.Data.To;
                                // ReceivedTime is the local time of the download, while SentOn
                                // keeps the server's sent date.
                                redemptionExMail.ReceivedTime = DateTime.Now;
                                redemptionExMail.UnRead = true;
                                redemptionExMail.Sender = sender;
                                redemptionExMail.SentOnBehalfOf = sender;
                                // The item must be saved before its EntryID can be used to open it
                                // through the Outlook object model below.
                                redemptionExMail.Save();

                                //since we are creating regular outlook obj set Use Solterex property.
                                var outNameSpace = addin.OutlookApp.GetNamespace("MAPI");
                                // The saved item is reopened as an Outlook MailItem so the
                                // add-in's user property can be set on it and saved again.
                                var moutMsg = outNameSpace.GetItemFromID(redemptionExMail.EntryID) as MailItem;
                                AddinModule.SetUserProperty(moutMsg, AddinModule.USE_SOLTEREX_PROP_NAME, "Yes");
                                moutMsg.Save();

                                // The item and folder COM objects are released each iteration; the
                                // finally block releases only what is still held if an exception
                                // occurs mid-message.
                                if (redemptionExMail != null)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(redemptionExMail);
                                    redemptionExMail = null;
                                }
                                if (inboxFolder != null)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inboxFolder);
                                    inboxFolder = null;
                                }

                                // An index stored without an id list gets one here.
                                if (clientIndex.IDs == null)
                                    clientIndex.IDs = new List<long>();

                                // The id is added only after the Outlook item has been saved.
                                clientIndex.IDs.Add(rid);
                                // Saved after each message, so a later failure does not download it again.
                                settings.InboxIndex = clientIndex;
                                settings.Save();

                                idx++;
                            }                            
                        }

                        // The following is there to deduplicate - in the case that the user deletes messages they have already gotten from server.
                        // Remove MessageIDs from Client's Index if they are no longer on the server
                        resyncIndex(clientIndex, inoxIndexRes.Data);
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception ends the whole sync with an error box; messages saved so far
                    // stay in the stored index.
                    Log.Error(ex.Message, ex);
                    addin.ShowErrorMessage(ex.Message);
                }
                finally
                {
                    // The session is released in finally so Outlook's MAPI reference is dropped on
                    // every path, including early returns.
                    if (outlookSession != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookSession);
                        outlookSession = null;
                    }

                    if (redemptionExMail != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(redemptionExMail);
                        redemptionExMail = null;
                    }

                    if (inboxFolder != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(inboxFolder);
                        inboxFolder = null;
                    }

                    // The listener is finished again here for runs that ended without an earlier
                    // SwitcToFinish, such as after cancel or an exception.
                    if (listener != null && listener.Visible)
                        listener.SwitcToFinish();

                    // Cleared in finally, so the flag resets even after an exception. The early
                    // ConfigureLater return never sets it.
                    _synchInProgress = false;
                }
            }
        }

        /// <summary>
        /// Keeps only client ids that the server still lists and then saves the settings. The sync
        /// also saves the index after each message it adds to Outlook.
        /// </summary>
        private void resyncIndex(InboxIndex clientIndex, InboxIndex serverIndex)
        {
            //Remove MessageIDs from Client's Index if they are no longer on the server
            var removeMsgIds = new List<Int64>();
            // Quadratic scan: client [3, 5, 8] against server [5, 8, 9] removes 3 and leaves [5,
            // 8].
            foreach (var clientMsgId in clientIndex.IDs)
            {
                // Despite its name, the flag becomes true when the client id is found on the
                // server.
                bool serverMsgRemoved = false;
                foreach (var serverMsgId in serverIndex.IDs)
                {
                    
                    if (clientMsgId == serverMsgId)
                    {
                        serverMsgRemoved = true;
                        break;
                    }
                }

                if (!serverMsgRemoved)
                {
                    removeMsgIds.Add(clientMsgId);
                }
            }

            // Removal runs after the scan because a List cannot change while foreach walks it; a
            // duplicated id is listed twice, so every copy goes.
            foreach (var msgIdToRemove in removeMsgIds)
            {
                clientIndex.IDs.Remove(msgIdToRemove);
            }

            // The settings come from the current add-in instance, which holds the same Settings
            // object the sync used.
            var addin = (AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
            addin.Settings.InboxIndex = clientIndex;
            addin.Settings.Save();
        }
    }
}
