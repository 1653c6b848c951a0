/*
 * Sends an Outlook draft and its attachments to a remote service as one multipart POST, then files
 * a copy in a sent folder of the add-in's own PST store and deletes the draft. SendUsingSolterex
 * keeps its SendParams and status text in static fields, and on success raises a volatile flag. A
 * Windows Forms timer polls that flag every 300 ms and does the COM work from its Tick:
 * saveMessageToSentFolder first, then deleting the draft and closing the inspector. The Inspector
 * property must hold the draft's inspector before the flag is raised. The remaining methods are
 * form-encoded POSTs to service endpoints, most judged by a leading OK or TRUE, plus helpers for
 * temporary attachment files, Outlook window handles and the store's folders.
 */
using System;
using System.Threading;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Collections.Generic;
using Interop.Redemption;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace WelneVik.Impl
{
    public class SolterexUtility
    {
        /// <summary>
        /// Name of the subfolder under the user's temp path that GetAppTempFolder creates and
        /// returns; every per-send folder made by CreateTempFolder lives inside it.
        /// </summary>
        private const string _TempSubFolder = "MessageLock Temporary Data";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SolterexUtility));
        /// <summary>
        /// Handoff between SendUsingSolterex, which sets it after a successful upload, and
        /// timer_Elapsed, which clears it before its pass; volatile so the tick sees a write that
        /// may come from another thread.
        /// </summary>
        private static volatile bool fireCleanup = false;
        /// <summary>
        /// Created once in the static constructor and left enabled for the life of the process;
        /// each tick is a no-op while fireCleanup is false.
        /// </summary>
        private static System.Windows.Forms.Timer timer;
        /// <summary>
        /// Inspector whose draft the cleanup copies, deletes and closes. timer_Elapsed releases it
        /// and sets it to null after every pass, so it must be assigned again before the next send
        /// reaches cleanup.
        /// </summary>
        private static Outlook.Inspector _inspector;
        /// <summary>
        /// Progress window captured by SendUsingSolterex on success, so the tick can switch it to
        /// finished after saveMessageToSentFolder has already cleared _sendParams.
        /// </summary>
        private static GUI.SolterexProgress _progressListener;
        /// <summary>
        /// Parameters of the send in progress, written by SendUsingSolterex and read by
        /// saveMessageToSentFolder for the progress window and the list of temp files to delete.
        /// </summary>
        private static SendParams _sendParams = null;
        /// <summary>
        /// Status text from the send; saveMessageToSentFolder prefixes each of its progress
        /// messages with it.
        /// </summary>
        private static string _statusString = null;

        /// <summary>
        /// Client version number posted to the upgrade endpoint by CheckForUpdates.
        /// </summary>
        public static readonly int Version = 360; 
        
        /// <summary>
        /// Role names. Logon falls back to Anonymous when an OK reply carries no role line.
        /// </summary>
        public static readonly string ProUser = "ProUser";
        public static readonly string ProOfficeUser = "ProOfficeUser";
        public static readonly string FreeUser = "FreeUser";
        public static readonly string Anonymous = "Anonymous";

        /// <summary>
        /// Windows Forms timer ticks are delivered through the message loop of the thread that runs
        /// this constructor, so the COM cleanup runs there rather than on whatever thread did the
        /// upload.
        /// </summary>
        static SolterexUtility()
        {
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Enabled = true;
            timer.Tick += new EventHandler(timer_Elapsed);
        }

        /// <summary>
        /// Set by the caller to the inspector of the draft being sent; only the cleanup reads it.
        /// </summary>
        public static Outlook.Inspector Inspector
        {
            get { return _inspector; }
            set { _inspector = value; }
        }

        /// <summary>
        /// Does at most one cleanup pass per raised flag: the flag is cleared before any work, so
        /// later ticks return at once until the next successful send sets it again.
        /// </summary>
        private static void timer_Elapsed(object sender, EventArgs e)
        {
            if (!fireCleanup) return;
            fireCleanup = false;
            bool canExit = false;
            // The catch block ends the loop on every Outlook version: the finally block releases
            // the inspector after each pass, so a retry could only fail again.
            while (!canExit)
            {
                Outlook._Application outlook = null;
                Outlook.MailItem mailItem = null;
                try
                {
                    // The Outlook application comes from the running add-in module instance.
                    outlook = (AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule).OutlookApp;

                    // If _inspector is null this throws, and if its item is not a MailItem the
                    // value is null and saveMessageToSentFolder fails on EntryID; both cases land
                    // in the outer catch and nothing is deleted.
                    mailItem = _inspector.CurrentItem as Outlook.MailItem;

                    // Runs before the draft is touched, so a failed copy leaves the draft and
                    // inspector open and goes straight to the catch.
                    saveMessageToSentFolder(mailItem);


                    // Only when Outlook's version string begins with 15 is the item first
                    // displayed, window messages pumped and the item saved; for other versions the
                    // flow goes straight to close and delete.
                    if (outlook.Version.StartsWith("15"))
                    {
                        try
                        {
                            try
                            {
                                mailItem.Display(false);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(@" (inspector.CurrentItem as MailItem).Display(false); failed", ex);
                            }
                            // DoEvents lets the messages queued by Display run before Save is
                            // called.
                            Application.DoEvents();
                            mailItem.Save();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(@" (inspector.CurrentItem as MailItem).Close(OlInspectorClose.olDiscard); failed", ex);
                        }
                    }

                    try
                    {
                        if (mailItem != null)
                        {
                            // Discarding on close and then deleting removes the draft; canExit is
                            // also set after the inspector closes, so either path ends the loop.
                            mailItem.Close(Outlook.OlInspectorClose.olDiscard);
                            mailItem.Delete();
                            canExit = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(@"(inspector.CurrentItem as MailItem).Delete(); failed", ex);
                    }

                    // Reached even when the close-and-delete block failed, since that block
                    // catches and logs its own errors.
                    _inspector.Close(Outlook.OlInspectorClose.olDiscard);
                    canExit = true;
                }
                catch (Exception ex)
                {
                    canExit = true;

                    Log.Error("Cleanup failed", ex);
                }
                finally
                {
                    // Runs once, after the single pass of the loop.
                    if (_inspector != null)
                    {
                        // Released before the field is nulled so the cleanup holds no COM
                        // reference to the inspector; the count returned is only logged.
                        int refCount = Marshal.ReleaseComObject(_inspector);
                        Log.Debug(refCount);
                    }
                    _inspector = null;

                    if (mailItem != null)
                    {
                        int refCount = Marshal.ReleaseComObject(mailItem);
                        Log.Debug(refCount);
                    }

                    mailItem = null;

                    // A forced collection after the explicit releases, so any remaining runtime
                    // wrappers are finalised now.
                    GC.Collect();
                    // The progress window is switched to its finished state whether the pass
                    // succeeded or failed.
                    _progressListener.SwitcToFinish();
                }
            }
        }
        
        /// <summary>
        /// Copies the sent draft into the "Sent Items" folder of the add-in's own store and marks
        /// the copy as sent and read. It then deletes the temporary attachment files and clears the
        /// shared send state. Any failure is wrapped in an ApplicationException and rethrown to the
        /// caller, which logs it and ends the cleanup.
        /// </summary>
        private static void saveMessageToSentFolder(Outlook.MailItem item)
        {
            Outlook._Application outlook = null;
            outlook = (AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule).OutlookApp;
            // Create the session object
            Interop.Redemption.RDOFolder destFolder = null;
            Interop.Redemption.RDOAttachments rdoAtt = null;
            Interop.Redemption.RDOSession RdoSession = null;
            Interop.Redemption.RDOMail originalEmail = null;
            Interop.Redemption.RDOMail emailItem = null;

            try
            {
            // A new RDO session is logged on and then given the MAPIOBJECT read late-bound from
            // Outlook's session, so the draft's Outlook entry ID can be looked up through it.
            RdoSession = Redemption.RedemptionLoader.new_RDOSession();
            RdoSession.Logon(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            RdoSession.MAPIOBJECT = OLLateBoundPropertyGetHelper(outlook.Session, "MAPIOBJECT");
            // CreateSolterexFolder adds the store and folder when missing and returns only an
            // entry ID, which is resolved back into a folder here.
            string destfldrid = CreateSolterexFolder(RdoSession, "Sent Items");
            destFolder = RdoSession.GetFolderFromID(destfldrid, Type.Missing, Type.Missing);

            string oldEntryId = item.EntryID;
            // The draft is located by the entry ID of the Outlook item, so the copy is taken from
            // the stored version of the message.
            originalEmail = RdoSession.GetMessageFromID(oldEntryId, null, null);

            // A new empty mail item is created in the destination folder, and CopyTo fills it from
            // the original.
            emailItem = (RDOMail)destFolder.Items.Add(Outlook.OlItemType.olMailItem);

            originalEmail.CopyTo(emailItem);


            rdoAtt = emailItem.Attachments;
            // The attachment count is read only for the debug log; nothing depends on it.
            int iAttCnt = rdoAtt.Count;
            Log.DebugFormat("Attachments count in sent messages copy item: {0}", iAttCnt);
            


            // SentOn gets the local time at the moment of copying, not the time the upload
            // finished.
            emailItem.SentOn = DateTime.Now;
            emailItem.Sent = true;
            emailItem.MarkRead(true);
            // Points the copy's sent-message folder at the same folder it lives in before the
            // save.
            emailItem.SaveSentMessageFolder = destFolder;
            emailItem.Save();

            // Released early and set to null so the finally block skips it instead of releasing it
            // a second time.
            Marshal.ReleaseComObject(originalEmail);
            originalEmail = null;

            // Each message is _statusString plus a new line, so the send's success text stays on
            // top of every step shown in the progress window.
            _sendParams.ProgressListener.SetStatusString(_statusString + "\r\nCopy saved in sent folder.");
            _sendParams.ProgressListener.SetStatusString(_statusString + "\r\nDeleting temp files.");
        // Deletes every path in the list; DeleteTempAttachments logs per-file failures and does
        // not throw for them.
        DeleteTempAttachments(_sendParams.files);
        _sendParams.ProgressListener.SetStatusString(_statusString + "\r\nTemp files deleted successfully.");

        // Clearing this shared state ends one send cycle. SendUsingSolterex sets it again for the
        // next send.
        _sendParams = null;
        _statusString = null;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the status or delete steps, is wrapped so
                // timer_Elapsed sees a single exception type with the cause inside.
                throw new System.ApplicationException("Error saving sent item to sent messages folder.", ex);
            }
            finally
            {
                // Each reference is null-checked because any step above can throw before it was
                // assigned; the copy, folder and session are released in the same finally.
                if (rdoAtt != null)
                {
                    int refCount = Marshal.ReleaseComObject(rdoAtt);
                    rdoAtt = null;
                    Log.Debug(refCount);
                }
                if (originalEmail != null)
                {
                    int refCount = Marshal.ReleaseComObject(originalEmail);
                    originalEmail = null;
                    Log.Debug(refCount);
                }
                if (emailItem != null)
                {
                    int refCount = Marshal.ReleaseComObject(emailItem);
                    emailItem = null;
                    Log.Debug(refCount);
                }
                if (destFolder != null)
                {
                    int refCount = Marshal.ReleaseComObject(destFolder);
                    Log.Debug(refCount);
                    destFolder = null;
                }
                if (RdoSession != null)
                {
                    int refCount = Marshal.ReleaseComObject(RdoSession);
                    RdoSession = null;
                    Log.Debug(refCount);
                }


                GC.Collect();
            }
        }
        
        /// <summary>
        /// Posts Version to the upgrade endpoint. Returns true only when the reply starts with TRUE
        /// and, split on CRLF with empty lines dropped, has exactly three lines: the marker, a
        /// number parsed into lastVersion and a download address put in downloadURL. For example a
        /// reply of TRUE, 361 and an address gives lastVersion 361. Any other shape, a non-numeric
        /// second line or a network error returns false with both ref values unchanged.
        /// </summary>
        public static bool CheckForUpdates(ref int lastVersion,ref string downloadURL)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(SendParams.HOST + "Service/SolterexOLAddInUpgrade");

                webRequest.Method = "POST";
                // The body is one form field, Version set to the constant above.
                string reqString = string.Format("Version={0}", Version);
                byte[] requestBytes = UTF8Encoding.UTF8.GetBytes(reqString);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = requestBytes.Length;
                Stream requestStream = webRequest.GetRequestStream();

                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();



                System.Net.WebResponse webResponse = webRequest.GetResponse();
                requestStream = webResponse.GetResponseStream();
                StreamReader responseReader = new StreamReader(requestStream);
                string responseString = responseReader.ReadToEnd();
                responseReader.Close();
                requestStream.Close();
                webResponse.Close();
                if (responseString.StartsWith("TRUE"))
                {
                    // RemoveEmptyEntries means blank lines and a trailing CRLF do not change the
                    // line count.
                    string[] lines =  responseString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length == 3)
                    {
                        // int.Parse throws on a non-numeric line; the catch then logs and returns
                        // false before downloadURL is assigned.
                        lastVersion = int.Parse(lines[1]);
                        downloadURL = lines[2];
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error, returning false.", ex);
                return false;
            }
        }

        /// <summary>
        /// Posts URL-encoded credentials to ValidateUserEx; status receives the HTTP status
        /// description. An OK reply is split on CRLF: line two is the role, line three a bool for
        /// messaging and line four the profile version. For example OK, ProUser, True, 2 gives role
        /// ProUser, messagingEnabled true and profileVersion 2. Any reply not starting with OK
        /// returns false with the whole reply text in message.
        /// </summary>
        public static bool Logon(string username, string password, ref string status, ref string message, ref string role,ref bool messagingEnabled, ref int profileVersion)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(SendParams.HOST + "Service/ValidateUserEx");

                webRequest.Method = "POST";
                string reqString = string.Format("Username={0}&Password={1}", WebUtility.UrlEncode(username), WebUtility.UrlEncode(password));
                byte[] requestBytes = UTF8Encoding.UTF8.GetBytes(reqString);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = requestBytes.Length;
                Stream requestStream = webRequest.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                System.Net.WebResponse webResponse = webRequest.GetResponse();
                // The status description is taken before the body is read, so it is set even when
                // the reply is a refusal.
                status = ((HttpWebResponse)webResponse).StatusDescription;
                requestStream = webResponse.GetResponseStream();
                StreamReader responseReader = new StreamReader(requestStream);
                string responseString = responseReader.ReadToEnd();
                responseReader.Close();
                requestStream.Close();
                webResponse.Close();
                if (responseString.StartsWith("OK"))
                {
                    message = "Account test succeeded.";
                    string[] resultArr = responseString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    // With only the OK line, role becomes Anonymous, messagingEnabled false and
                    // profileVersion is left as passed in.
                    role = resultArr.Length > 1 ? resultArr[1] : Anonymous;
                    // bool.Parse accepts true or false in any letter case and throws otherwise;
                    // the catch then returns false with the exception text, though role is already
                    // assigned.
                    messagingEnabled = resultArr.Length > 2 && bool.Parse(resultArr[2]);
                    if (resultArr.Length>3)
                        int.TryParse(resultArr[3], out profileVersion);
                    return true;
                }
                else
                {
                    message = responseString;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // On any exception the caller gets the exception's message instead of a reply
                // text.
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same request shape as Logon with the inbox passphrase added, sent to
        /// ValidateInboxPassphrase. An OK prefix is success; the lines after it are split but not
        /// used.
        /// </summary>
        public static bool ValidateInboxPassphrase(string username, string password,string inboxPassphrase, ref string status, ref string message)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(SendParams.HOST + "Service/ValidateInboxPassphrase");

                webRequest.Method = "POST";
                string reqString = string.Format("Username={0}&Password={1}&InboxPassphrase={2}", WebUtility.UrlEncode(username), WebUtility.UrlEncode(password), WebUtility.UrlEncode(inboxPassphrase));
                byte[] requestBytes = UTF8Encoding.UTF8.GetBytes(reqString);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = requestBytes.Length;
                Stream requestStream = webRequest.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                System.Net.WebResponse webResponse = webRequest.GetResponse();
                status = ((HttpWebResponse)webResponse).StatusDescription;
                requestStream = webResponse.GetResponseStream();
                StreamReader responseReader = new StreamReader(requestStream);
                string responseString = responseReader.ReadToEnd();
                responseReader.Close();
                requestStream.Close();
                webResponse.Close();
                if (responseString.StartsWith("OK"))
                {
                    message = "Inbox credentials test success.";
                    string[] resultArr = responseString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    return true;
                }
                else
                {
                    message = responseString;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks whether messaging is enabled for the given recipients. Unlike the other service
        /// calls it has no catch, so network errors and a reply that bool.Parse rejects reach the
        /// caller as exceptions.
        /// </summary>
        public static bool CheckMessagingEnabled(List<AddressEntryEx> recps, string acctUsername, string acctPassword)
        {
            WebRequest webRequest = WebRequest.Create(SendParams.HOST + "Service/CheckMessagingEnabled");

            webRequest.Method = "POST";
            StringBuilder sb = new StringBuilder();
            // Each address becomes its own recipientEmail field, so the key repeats: two
            // recipients give recipientEmail=a&recipientEmail=b& before the account fields. An
            // empty list sends only the account fields.
            for (int i = 0; i < recps.Count; i++)
            {
                sb.Append(string.Format("recipientEmail={0}&", WebUtility.UrlEncode(recps[i].Address)));
            }
            string reqString = string.Format(sb.ToString()+"acctUsername={0}&acctPassword={1}", WebUtility.UrlEncode(acctUsername), WebUtility.UrlEncode(acctPassword));
            byte[] requestBytes = UTF8Encoding.UTF8.GetBytes(reqString);
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = requestBytes.Length;
            Stream requestStream = webRequest.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            System.Net.WebResponse webResponse = webRequest.GetResponse();
            string status = ((HttpWebResponse)webResponse).StatusDescription;
            requestStream = webResponse.GetResponseStream();
            StreamReader responseReader = new StreamReader(requestStream);
            string responseString = responseReader.ReadToEnd();
            responseReader.Close();
            requestStream.Close();
            webResponse.Close();
            // The whole reply body is parsed as a bool, so a reply such as OK or an error page
            // throws a FormatException.
            return bool.Parse(responseString);
        }

        /// <summary>
        /// Uploads one message as multipart/form-data: the text fields first, then each temp file
        /// as file0, file1 and so on. ContentLength is fixed up front from CalculateLength and
        /// write buffering is off, so the bytes written must match that prediction. On success it
        /// raises fireCleanup for the timer; on error it switches the progress window to finished
        /// with the error text; on cancel it does neither. Once the outcome is handled it sets
        /// sendParams.Signal.
        /// </summary>
        public static void SendUsingSolterex(object param)
        {
            Log.Debug("Send using solterex executing.");
            // Kept in the shared field as well, because saveMessageToSentFolder reads it later
            // from the timer tick.
            SendParams sendParams = _sendParams = param as SendParams;
            bool wasError = false;

            try
            {

                sendParams.ProgressListener.SetStatusString("Establishing secure connection ...");

                int totalWriteCount = 0;

                // CalculateLength walks this same collection with the same template, so the
                // predicted and written lengths of the field block agree.
                NameValueCollection nvc = new NameValueCollection();
                
                nvc.Add("SenderName", sendParams.SenderName);
                nvc.Add("RecipientEmailAddress", sendParams.RecipientEmailAddress);
                nvc.Add("Passphrase", sendParams.Passphrase);
                nvc.Add("Message", sendParams.Message);
                nvc.Add("Key", sendParams.Key);
                nvc.Add("Subject", sendParams.Subject);
                nvc.Add("Username", sendParams.AccountUsername);
                nvc.Add("Password", sendParams.AccountPassword);
                nvc.Add("returnRecpt", sendParams.ReturnRecpt.ToString());
                nvc.Add("Invite", sendParams.Invite.ToString());
                

                // The boundary is the current time in ticks written in hex after a run of dashes,
                // giving a different value on each send.
                string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
                string url = SendParams.HOST + "Service";
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.ContentType = "multipart/form-data; boundary="+boundary;
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = false;
                httpWebRequest.AllowWriteStreamBuffering = false;
                httpWebRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

                // Written once after the field block and once after each file; both cases are
                // counted in CalculateLength.
                byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                // The header's filename is the full local path, and the space before Content-Type
                // is part of the header bytes that CalculateLength counts.
                string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n Content-Type: application/octet-stream\r\n\r\n";
                // Each field brings its own CRLF and boundary line, so the fields need no separate
                // boundary writes between them.
                string formitemTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";

                // CalculateLength's first parameter, named formdataTemplate, receives the field
                // template, and its last, headerTemplate, receives the file header template,
                // matching how each is used here.
                httpWebRequest.ContentLength = CalculateLength(formitemTemplate, sendParams.files, nvc, boundarybytes.Length, formdataTemplate);
                // One second per whole KiB of body, with a floor of 30 seconds. For 100,000 bytes:
                // 100000 / 1024 = 97.66, truncated to 97, giving 97,000 ms; for 20,000 bytes the
                // value is 19,000 ms and the floor raises it to 30,000 ms.
                httpWebRequest.ReadWriteTimeout = (((int)(httpWebRequest.ContentLength / 1024f)) * 1000);
                if (httpWebRequest.ReadWriteTimeout < 30 * 1000) httpWebRequest.ReadWriteTimeout = 30 * 1000;
                // The connect timeout and both stream timeouts use the same value.
                httpWebRequest.Timeout = httpWebRequest.ReadWriteTimeout;
                Stream requestStream = httpWebRequest.GetRequestStream();
                requestStream.ReadTimeout = httpWebRequest.ReadWriteTimeout;
                requestStream.WriteTimeout = httpWebRequest.ReadWriteTimeout;


                sendParams.ProgressListener.SetStatusString("Secure connection established. Uploading message ...");

                foreach (string key in nvc.Keys)
                {
                    string formitem = string.Format(formitemTemplate, key, nvc[key]);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    requestStream.Write(formitembytes, 0, formitembytes.Length);
                    totalWriteCount += formitembytes.Length;
                    // Progress is reported as bytes written so far against the predicted total.
                    sendParams.ProgressListener.UpdateProgress(totalWriteCount, httpWebRequest.ContentLength);
                }
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                totalWriteCount += boundarybytes.Length;
                sendParams.ProgressListener.UpdateProgress(totalWriteCount, httpWebRequest.ContentLength);

                for (int i = 0; i < sendParams.files.Length; i++)
                {
                    // Cancel is checked before each file; a cancel stops further files and the
                    // response is never read.
                    if (sendParams.Canceled)
                    {
                        break;
                    }
                    
                    string header = string.Format(formdataTemplate, "file" + i, sendParams.files[i]);
                    byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                    requestStream.Write(headerbytes, 0, headerbytes.Length);
                    totalWriteCount += headerbytes.Length;
                    sendParams.ProgressListener.UpdateProgress(totalWriteCount, httpWebRequest.ContentLength);

                    // Each file is copied in 1 KiB chunks, and the loop also stops mid-file when
                    // Canceled becomes true.
                    FileStream fileStream = new FileStream(sendParams.files[i], FileMode.Open, FileAccess.Read);
                    byte[] buffer = new byte[1024];
                    int bytesRead = 0;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0 && !sendParams.Canceled)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                        totalWriteCount += bytesRead;
                        sendParams.ProgressListener.UpdateProgress(totalWriteCount, httpWebRequest.ContentLength);
                    }
                    // This boundary is counted in totalWriteCount but only reaches the progress
                    // window with the next update.
                    requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                    totalWriteCount += boundarybytes.Length;
                    fileStream.Close();
                }

                requestStream.Close();

                // After a cancel the request stream is closed without reading any response.
                if (!sendParams.Canceled)
                {
                    WebResponse webResponse = httpWebRequest.GetResponse();
                    Stream stream = webResponse.GetResponseStream();
                    StreamReader reader = new StreamReader(stream);
                    string respMessage = reader.ReadToEnd();

                    // An ERROR reply carries its text on the second line. With a single line the
                    // index throws, and the outer catch replaces the status with the exception
                    // message.
                    if (respMessage.StartsWith("ERROR"))
                    {
                        wasError = true;
                        _statusString = "Error: " + respMessage.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }

                    webResponse.Close();
                    httpWebRequest = null;
                    webResponse = null;
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message,ex);
                wasError = true;
                _statusString = "Error: " + ex.Message;
            }
            finally
            {
                try
                {

                    // Success means no error and no cancel; only then is the status replaced by
                    // the success text.
                    if (!wasError && !sendParams.Canceled)
                    {
                        _statusString = "Your message has been sent successfully through Solterex.";
                    }
                    else if (sendParams.Canceled)
                    {
                        // Appended to any existing status; when that is still null the result is
                        // just this sentence.
                        _statusString += "Sending of this message through solterex is canceled.";
                    }
                    if (!wasError && !sendParams.Canceled)
                    {
                        Log.Debug("Message sent success. Starting cleanup task.");

                        // The listener is stored before the flag is raised, so a tick that sees
                        // the flag also sees the listener.
                        _progressListener = sendParams.ProgressListener;
                        fireCleanup = true;
                    }
                    else if (wasError)
                    {
                        // On error there is no cleanup pass to switch the window, so it is
                        // switched here and given the error text.
                        sendParams.ProgressListener.SwitcToFinish();
                        sendParams.ProgressListener.SetStatusString(_statusString);
                    }
                    // Set on every outcome that gets this far, so a thread waiting on Signal is
                    // released after success, error or cancel.
                    sendParams.Signal.Set();
                }
                catch (Exception ex)
                {
                    // Errors here are only logged.
                    Log.Error("Error in finally block:",ex);
                }
                finally
                {

                }
            }
        }

        /// <summary>
        /// Removes the add-in's two user properties from the item: first by index in a loop, then
        /// by looking each name up with Find and deleting any still present, and finally saves the
        /// item. Errors are logged, not rethrown, and the COM references are released in finally.
        /// </summary>
        public static void PurgeProps(Outlook.MailItem mi)
        {
            Outlook.UserProperties props = null;
            Outlook.UserProperty prop = null;
            try
            {
                props = mi.UserProperties;
                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= props.Count; i++)
                {
                    if (props[i].Name == AddinModule.USE_SOLTEREX_PROP_NAME)
                    {
                        props.Remove(i);
                    }
                    else if (props[i].Name == AddinModule.NOT_SMAPI_PROP_NAME)
                    {
                        props.Remove(i);
                    }
                }
                prop = props.Find(AddinModule.USE_SOLTEREX_PROP_NAME);
                if (prop != null)
                {
                    prop.Delete();
                }
                prop = props.Find(AddinModule.NOT_SMAPI_PROP_NAME);
                if (prop != null)
                {
                    prop.Delete();
                }
                mi.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
            finally
            {
                if (prop != null)
                {
                    int ctx = Marshal.ReleaseComObject(prop);
                    Log.Debug(ctx);
                }
                if (props != null)
                {
                    int ctx = Marshal.ReleaseComObject(props);
                    Log.Debug(ctx);
                }
            }
        }

        /// <summary>
        /// Reads a public instance property by name at run time through reflection, using the
        /// current culture; saveMessageToSentFolder uses it to read MAPIOBJECT from Outlook's
        /// session.
        /// </summary>
        public static object OLLateBoundPropertyGetHelper(object targetObject, string propertyName)
        {
            return targetObject.GetType().InvokeMember(
            propertyName,
            System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            null,
            targetObject,
            null,
            System.Globalization.CultureInfo.CurrentCulture);
        }

        
        /// <summary>
        /// Predicts the exact body length for the upload, and must mirror the writes in
        /// SendUsingSolterex. Sum of the UTF-8 length of each form item, plus one boundary, plus for
        /// each file its size, its UTF-8 header and a boundary. A file that changes size between
        /// this call and the upload breaks the match.
        /// </summary>
        private static long CalculateLength(
            string formdataTemplate,
            string[] files,
            NameValueCollection postParams,
            int boundryLength,
            string headerTemplate)
        {
            long result = 0;
            string item;
            byte[] itemBytes;
            foreach (string key in postParams.Keys)
            {
                // Formats each field exactly as SendUsingSolterex writes it and counts UTF-8
                // bytes, so non-ASCII values are counted at their encoded length.
                item = string.Format(formdataTemplate, key, postParams[key]);
                itemBytes = System.Text.Encoding.UTF8.GetBytes(item);
                result += itemBytes.Length;
            }
            // The single boundary written after the field block.
            result += boundryLength;
            FileInfo fileInfo;
            string header;
            byte[] headerBytes;
            for (int i = 0; i < files.Length; i++)
            {
                fileInfo = new FileInfo(files[i]);
                // Size is read from disk now; a missing file makes FileInfo.Length throw, which
                // ends the send in its catch.
                result += fileInfo.Length;

                // For example two files of 1,000 and 500 bytes add 1,500 plus both header lengths
                // plus two boundary lengths.
                header = string.Format(headerTemplate, "file" + i, files[i]);
                headerBytes = System.Text.Encoding.UTF8.GetBytes(header);

                result += headerBytes.Length;
                result += boundryLength;
            }
            return result;
        }
        
        /// <summary>
        /// Saves each attachment of the item into a fresh temp folder and returns the written paths
        /// in attachment order. A failed save is logged and its path dropped, so the result can be
        /// shorter than the attachment count. A failure outside the per-attachment step is wrapped
        /// in an ApplicationException.
        /// </summary>
        public static string[] SaveAttachmentsTemp(Outlook.MailItem item)
        {

            Outlook.Attachments atts = null;
            Outlook.Attachment att = null;
            try
            {
            // One new folder per call; later attachments follow whichever folder is current.
            string solterexTempFolder = CreateTempFolder();

            List<string> files = new List<string>();
            atts = item.Attachments;
            for (int i = 1; i <= atts.Count; i++)
            {
                att = atts[i];
                // GetFileName keeps only the last part of the path. An attachment whose name is
                // already saved in the folder goes into a new folder, so it overwrites nothing.
                string fileName = Path.GetFileName(att.FileName);
                if (File.Exists(Path.Combine(solterexTempFolder, fileName)))
                    solterexTempFolder = CreateTempFolder();
                string tempFile = Path.Combine(solterexTempFolder, fileName);
                files.Add(tempFile);
                try
                {
                    // The folder path ends with exactly one separator, so a name whose full path
                    // falls outside the folder is rejected. A name of .. resolves to the parent
                    // and fails; an empty name resolves to the folder itself, which lacks the
                    // trailing separator, and also fails.
                    string folderFull = Path.GetFullPath(solterexTempFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!Path.GetFullPath(tempFile).StartsWith(folderFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Attachment file name is not valid: " + att.FileName);
                    }
                    att.SaveAsFile(tempFile);
                }
                catch (Exception ex)
                {
                    // The path was added before the save, so it is removed again when the check or
                    // the save fails.
                    files.Remove(tempFile);
                    Log.Error("Error: ", ex);
                }
                finally
                {
                    // Each attachment is released as soon as it is handled, whether or not the
                    // save succeeded.
                    if(att!=null)
                    {
                        int refCount = Marshal.ReleaseComObject(att);
                        Log.Debug(refCount);
                        att = null;
                        GC.Collect();
                    }
                }
            }
            return files.ToArray();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error while saving attachments to teporary location",ex);
            }
            finally
            {
                // Catches an attachment left assigned when an exception came before the inner try,
                // for example from reading its file name.
                if (att != null)
                {
                    int refCount = Marshal.ReleaseComObject(att);
                    Log.Debug(refCount);
                    att = null;
                }
                if (atts != null)
                {
                    int refCount = Marshal.ReleaseComObject(atts);
                    Log.Debug(refCount);
                    atts = null;
                }
                GC.Collect();
            }
        }

        /// <summary>
        /// Deletes each listed file that exists; missing files are skipped and each failure is
        /// logged separately, so one bad path does not stop the rest.
        /// </summary>
        public static void DeleteTempAttachments(string[] fileNames)
        {
            foreach (string fileName in fileNames)
            {
                try
                {
                    FileInfo fi = new FileInfo(fileName);
                    if (fi.Exists)
                        fi.Delete();
                }
                catch (Exception ex)
                {
                    Log.Error("Error",ex);
                }
            }
        }

        /// <summary>
        /// Looks through processes named OUTLOOK for one whose main window title equals the
        /// inspector's caption and wraps that main window handle. The first match wins; with no
        /// match the wrapper gets IntPtr.Zero.
        /// </summary>
        public static WelneVik.Impl.Windows.WindowWrapper GetOutlookWindowHandle(Outlook.Inspector inspector)
        {
            Process[] localByName = Process.GetProcessesByName("OUTLOOK");
            IntPtr hWnd = IntPtr.Zero;
            foreach (Process iRdoProcess in localByName)
            {
                if (iRdoProcess.MainWindowTitle == inspector.Caption)
                {
                    hWnd = iRdoProcess.MainWindowHandle;
                    break;
                }
            } 
                return new WelneVik.Impl.Windows.WindowWrapper(hWnd);
        }

        /// <summary>
        /// Same search as the inspector overload, matched against a caption string given directly.
        /// </summary>
        public static WelneVik.Impl.Windows.WindowWrapper GetOutlookWindowHandle(string caption)
        {
            Process[] localByName = Process.GetProcessesByName("OUTLOOK");
            IntPtr hWnd = IntPtr.Zero;
            foreach (Process iRdoProcess in localByName)
            {
                if (iRdoProcess.MainWindowTitle == caption)
                {
                    hWnd = iRdoProcess.MainWindowHandle;
                    break;
                }
            }
            return new WelneVik.Impl.Windows.WindowWrapper(hWnd);
        }

        /// <summary>
        /// Wraps the main window handle of the current process, which is IntPtr.Zero when the
        /// process has no main window.
        /// </summary>
        public static WelneVik.Impl.Windows.WindowWrapper GetOutlookMainWindowHandle()
        {
            Process myProc = Process.GetCurrentProcess();
            IntPtr hWnd = myProc.MainWindowHandle;
            return new WelneVik.Impl.Windows.WindowWrapper(hWnd);            
        }
        
        /// <summary>
        /// Sets PWGenerator's shared options to lowercase only on every call, then draws names from
        /// Generate(12) under the app temp folder until one is not an existing directory, creates
        /// that directory and returns its path.
        /// </summary>
        public static string CreateTempFolder()
        {
            string path = "";
            PWGenerator.IncludeLowerCase = true;
            PWGenerator.IncludeUpperCase = false;
            PWGenerator.IncludeSpecialChars = false;
            PWGenerator.IncludeNumbers = false;
            string tempFolder = GetAppTempFolder();
            do
            {
                path = Path.Combine(tempFolder, PWGenerator.Generate(12));
            } while (Directory.Exists(path));
            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// Returns the app temp folder under Path.GetTempPath, creating the temp path and the
        /// subfolder when either is missing, so callers can write into it at once.
        /// </summary>
        public static string GetAppTempFolder()
        {
            string tempFolder = Path.GetTempPath();
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);
            tempFolder = Path.Combine(tempFolder, _TempSubFolder);
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);
            return tempFolder;
        }

        /// <summary>
        /// Posts the credentials and inbox passphrase to RemoveInboxPassphrase. An OK prefix
        /// returns true with a fixed message; any other reply returns false with the reply text,
        /// and an exception returns false with its message.
        /// </summary>
        public static bool RemoveInboxPassphrase(string username, string password, string inboxPassphrase, ref string message)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(SendParams.HOST + "Service/RemoveInboxPassphrase");
                webRequest.Method = "POST";
                string reqString = string.Format("Username={0}&Password={1}&InboxPassphrase={2}", WebUtility.UrlEncode(username), WebUtility.UrlEncode(password), WebUtility.UrlEncode(inboxPassphrase));
                byte[] requestBytes = UTF8Encoding.UTF8.GetBytes(reqString);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = requestBytes.Length;
                Stream requestStream = webRequest.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                System.Net.WebResponse webResponse = webRequest.GetResponse();
                string status = ((HttpWebResponse)webResponse).StatusDescription;
                requestStream = webResponse.GetResponseStream();
                StreamReader responseReader = new StreamReader(requestStream);
                string responseString = responseReader.ReadToEnd();
                responseReader.Close();
                requestStream.Close();
                webResponse.Close();
                if (responseString.StartsWith("OK"))
                {
                    message = "Messaging passphrase removed from profile.";
                    return true;
                }
                else
                {
                    message = responseString;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Posts the credentials to EnableMessagingProfile1, using the same OK-prefix rule as
        /// RemoveInboxPassphrase; the HTTP status description is read but not returned.
        /// </summary>
        public static bool EnableMessagingProfile1(string username, string password, ref string message)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(SendParams.HOST + "Service/EnableMessagingProfile1");
                webRequest.Method = "POST";
                string reqString = string.Format("Username={0}&Password={1}", WebUtility.UrlEncode(username), WebUtility.UrlEncode(password));
                byte[] requestBytes = UTF8Encoding.UTF8.GetBytes(reqString);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = requestBytes.Length;
                Stream requestStream = webRequest.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                System.Net.WebResponse webResponse = webRequest.GetResponse();
                string status = ((HttpWebResponse)webResponse).StatusDescription;
                requestStream = webResponse.GetResponseStream();
                StreamReader responseReader = new StreamReader(requestStream);
                string responseString = responseReader.ReadToEnd();
                responseReader.Close();
                requestStream.Close();
                webResponse.Close();
                if (responseString.StartsWith("OK"))
                {
                    message = "Messaging enabled (Profile version 1).";
                    return true;
                }
                else
                {
                    message = responseString;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                message = ex.Message;
                return false;
            }
        }
        
        /// <summary>
        /// Returns the entry ID of the named top-level folder in the add-in's store. The store file
        /// is added to the profile if missing and renamed "Solterex" if needed, and the folder is
        /// created if missing. The name "Inbox" creates an inbox folder, and any other name creates
        /// a sent-mail folder.
        /// </summary>
        public static string CreateSolterexFolder(RDOSession RdoSession, string folderName)
        {
            // The store file lives under the user's local application data in the Outlook folder;
            // getSolterexPstStoreId compares against the same path.
            string solterexPstFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\Outlook\\solterexStore.pst";
            Outlook._NameSpace session = null;
            string destFldrID = null;
            RDOFolder rdoSourceFolder = null;
            RDOFolders rdoChildFolders = null;
            RDOFolder2 childFolder2 = null;
            RDOFolder destFolder = null;
            RDOStore rdoStore = null;

            try
            {
                session = (AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule).OutlookApp.Session;

                string pstStoreID = getSolterexPstStoreId(session);
                // When no store in the profile uses that file it is added and the lookup repeated,
                // so the store ID comes from the profile either way.
                if (pstStoreID == null)
                {
                    session.AddStoreEx(solterexPstFile, Outlook.OlStoreType.olStoreDefault);
                    pstStoreID = getSolterexPstStoreId(session);
                }
                rdoStore = RdoSession.GetStoreFromID(pstStoreID, Type.Missing);

                // The display name is set and saved only when it differs.
                if (rdoStore.Name != "Solterex")
                {
                    rdoStore.Name = "Solterex";
                    rdoStore.Save();
                }
                rdoSourceFolder = rdoStore.IPMRootFolder;
                rdoChildFolders = rdoSourceFolder.Folders;
                if (rdoChildFolders.Count > 0)
                {
                    bool found = false;
                    for (int i = 1; i <= rdoChildFolders.Count; i++)
                    {
                        childFolder2 = (RDOFolder2)rdoChildFolders[i];

                        // The loop does not stop on a match, so with two folders of the same name
                        // the later one's entry ID is returned.
                        if (childFolder2.Name == folderName)
                        {
                            Log.Debug("Folder found");
                            found = true;
                            destFldrID = childFolder2.EntryID;
                        }
                        // Each child is released inside the loop, leaving only the one at hand to
                        // the finally block.
                        Marshal.ReleaseComObject(childFolder2);
                        childFolder2 = null;
                    }
                    if (!found)
                    {
                        Log.Debug("Folder not found creating folder");
                        // The folder type depends on the name: exactly Inbox makes an inbox
                        // folder, any other name a sent-mail folder.
                        destFolder = rdoChildFolders.Add(folderName, (folderName == "Inbox" ? rdoDefaultFolders.olFolderInbox : rdoDefaultFolders.olFolderSentMail));
                        destFldrID = destFolder.EntryID;
                    }
                }
                else
                {
                    destFolder = rdoChildFolders.Add(folderName, (folderName == "Inbox" ? rdoDefaultFolders.olFolderInbox : rdoDefaultFolders.olFolderSentMail));
                    destFldrID = destFolder.EntryID;
                }
                return destFldrID;
            }
            catch (Exception ex)
            {
                // Rethrown for the caller; the finally block still releases every reference first.
                throw ex;
            }
            finally
            {
                // The Outlook session taken at the start is released here along with the RDO
                // objects.
                if (session != null)
                {
                    Marshal.ReleaseComObject(session);
                    session = null;
                }
                if (rdoSourceFolder != null)
                {
                    Marshal.ReleaseComObject(rdoSourceFolder);
                    rdoSourceFolder = null;
                }
                if (rdoChildFolders != null)
                {
                    Marshal.ReleaseComObject(rdoChildFolders);
                    rdoChildFolders = null;
                }
                if (childFolder2 != null)
                {
                    Marshal.ReleaseComObject(childFolder2);
                    childFolder2 = null;
                }
                if (destFolder != null)
                {
                    Marshal.ReleaseComObject(destFolder);
                    destFolder = null;
                }
                if (rdoStore != null)
                {
                    Marshal.ReleaseComObject(rdoStore);
                    rdoStore = null;
                }
            }
        }

        /// <summary>
        /// Scans every store in the session for one whose FilePath equals the expected PST path as
        /// an exact string and returns its StoreID, or null when none matches. If several match,
        /// the last one wins.
        /// </summary>
        private static string getSolterexPstStoreId(Outlook._NameSpace session)
        {
            Outlook.Stores stores = null;
            Outlook.Store store = null;
            string solterexDataFileDisplayName = null;
            string solterexPstFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\Outlook\\solterexStore.pst";
            try
            {
                stores = session.Stores;
                for (int i = 1; i <= stores.Count; i++)
                {
                    store = stores[i];
                    if (store.FilePath == solterexPstFile)
                    {
                        // Despite the variable's name, it holds the store's StoreID.
                        solterexDataFileDisplayName = store.StoreID;
                    }
                    // Each store is released inside the loop; the finally only handles one left
                    // assigned by an exception.
                    Marshal.ReleaseComObject(store);
                    store = null;
                }
                return solterexDataFileDisplayName;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (stores != null)
                {
                    Marshal.ReleaseComObject(stores);
                    stores = null;
                }
                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                    store = null;
                }
            }
        }
    }
}
