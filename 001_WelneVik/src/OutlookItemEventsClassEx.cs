/*
 * Routes Outlook mail sends through an external secure-messaging service when the item carries the
 * USE_SOLTEREX_PROP_NAME user property set to "Yes", or when the user agrees at an always-ask
 * prompt. ProcessSend reads that flag and, for a secure send, cancels Outlook's send, stores the
 * item in _mitem and starts a one-shot timer. The timer's Elapsed handler calls processSendEx,
 * which logs on, enforces free-account limits, collects recipient SMTP addresses, obtains a
 * password and starts a worker thread with a SendParams while a progress dialog is shown modally.
 * Reply handlers copy the flag onto the response and warn about one fixed recipient address. COM
 * objects fetched along the way are released with Marshal.ReleaseComObject in finally blocks.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using System.Reflection;
using WelneVik.Impl;
using WelneVik.Impl.Windows;
using WelneVik.GUI;
using System.Text;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Interop.Redemption;
using AddinExpress.MSO;

namespace WelneVik
{
    /// <summary>
    /// ItemObj, inherited from the Add-in Express base class, is the Outlook item whose events
    /// arrive here. The fields carry state from the constructor and ProcessSend into the timer
    /// callback.
    /// </summary>
    public class OutlookItemEventsClassEx : AddinExpress.MSO.ADXOutlookItemEvents
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(OutlookItemEventsClassEx));
        /// <summary>
        /// Created once and reused for every secure send. processSendEx calls Clear before each
        /// showing, so a previous password or invite choice is not carried over.
        /// </summary>
        private PasswordEntryDlg dlg;
        /// <summary>
        /// One-shot delay that lets ProcessSend return with Cancel set before processSendEx begins
        /// the secure send.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Item handed from ProcessSend to processSendEx. It is null whenever no secure send is
        /// pending.
        /// </summary>
        private MailItem _mitem;

        public OutlookItemEventsClassEx(AddinExpress.MSO.ADXAddinModule module)
            : base(module)
        {
            dlg = new PasswordEntryDlg();

            // A 200 ms interval. The timer stays disabled until ProcessSend calls Start, and with
            // AutoReset off each Start yields exactly one Elapsed.
            _timer = new System.Timers.Timer(200);
            _timer.AutoReset = false;
            _timer.Enabled = false;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        }

        /// <summary>
        /// The timer's handler and the only caller of processSendEx. Each Start in ProcessSend
        /// leads to one call here.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //timer elapsed; cancel outlook event and continue
            processSendEx();
        }

        /// <summary>
        /// Like the other empty overrides in this class, this does nothing and leaves e.Cancel
        /// untouched, so Outlook's default handling of the event goes ahead.
        /// </summary>
        public override void ProcessAttachmentAdd(object attachment)
        {
        }

        public override void ProcessAttachmentRead(object attachment)
        {
        }

        public override void ProcessBeforeAttachmentSave(object attachment, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessBeforeCheckNames(AddinExpress.MSO.ADXCancelEventArgs e)
        {

        }

        /// <summary>
        /// Removes the add-in's properties from the item when it closes. e.Cancel is never set, so
        /// closing is never blocked.
        /// </summary>
        public override void ProcessClose(AddinExpress.MSO.ADXCancelEventArgs e)
        {
            Log.Debug("ProcessClose in");

            try
            {
                // If ItemObj is not a MailItem, the as-cast passes null to PurgeProps.
                SolterexUtility.PurgeProps(ItemObj as MailItem);
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException icoe)
            {
                Log.Error("Error in process close. Proabably solterex not configured and inspector closed.", icoe);
            }
            
            Log.Debug("ProcessClose out");
        }

        public override void ProcessCustomAction(object action, object response, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessCustomPropertyChange(string name)
        {
        }

        public override void ProcessForward(object forward, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessOpen(AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessPropertyChange(string name)
        {
        }

        public override void ProcessRead()
        {
        }

        /// <summary>
        /// Copies the secure-send flag onto the reply and warns if a recipient matches the fixed
        /// unattended address. The reply itself is never cancelled.
        /// </summary>
        public override void ProcessReply(object response, AddinExpress.MSO.ADXCancelEventArgs e)
        {
            // Declared outside the try so the finally block can release whatever the loop still
            // holds if it throws.
            Recipients resRecips = null;
            Recipient resRecip = null;
            MailItem resRespItem = null;

            try
            {
                if (ItemObj is MailItem)
                {
                    // GetUserProperty returns null when the property is missing, and null never
                    // equals "Yes". The comparison is exact and case-sensitive.
                    string useSolterex = this.GetUserProperty(ItemObj as MailItem, AddinModule.USE_SOLTEREX_PROP_NAME);

                    if (useSolterex == "Yes")
                    {
                        // The direct cast throws if response is not a MailItem. The catch below
                        // then logs it and shows the message to the user.
                        AddinModule.SetUserProperty((MailItem)response, AddinModule.USE_SOLTEREX_PROP_NAME, "Yes");
                    }

                    Log.Debug("ProcessReply; Events connected;");

                    resRespItem = response as MailItem;

                    resRecips = resRespItem.Recipients;
                    int intResRecipsCount = resRecips.Count;

                    bool infoAsResponder = false;
                    // Outlook collections are 1-based, so i runs from 1 through Count inclusive.
                    for (int i = 1; i <= intResRecipsCount; i++)
                    {
                        resRecip = resRecips[i];

                        // Both Address and Name are lowercased and checked with a substring match,
                        // so a display name containing the address also counts as a match.
                        if (resRecip.Address != null && resRecip.Address.ToLower().Contains("info@securemail.example"))
                        {
                            infoAsResponder = true;
                        }
                        if (resRecip.Name != null && resRecip.Name.ToLower().Contains("info@securemail.example"))
                        {
                            infoAsResponder = true;
                        }

                        // Each Recipient is released and nulled in the loop, so the finally block
                        // only sees one that was left behind by an exception.
                        int intRef = Marshal.ReleaseComObject(resRecip);
                        Log.Debug(intRef);
                        resRecip = null;
                    }
                    // The warning is shown at most once per reply, however many recipients match,
                    // and after the loop has finished.
                    if(infoAsResponder)
                    {
                        WindowWrapper owner = SolterexUtility.GetOutlookMainWindowHandle();
                        MessageBox.Show(owner, "Info@securemail.example is not an attended email address. If you meant to contact Solterex support, please address your message to support@securemail.example .", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Error in reply", ex);
                ((AddinModule)AddinModule.CurrentInstance).ShowErrorMessage(ex.Message);    
            }
            finally
            {
                // resRecip is non-null here only when an exception interrupted the loop between
                // fetch and release.
                if (resRecip != null)
                {
                    int intRef = Marshal.ReleaseComObject(resRecip);
                    Log.Debug(intRef);
                }
                if (resRecips != null)
                {
                    int intRef = Marshal.ReleaseComObject(resRecips);
                    Log.Debug(intRef);
                }
            }
        }
        /// <summary>
        /// Returns the named user property's value as a string, or null when the property is
        /// missing or any error occurs. Errors are logged, not thrown, so callers only need to
        /// compare the result.
        /// </summary>
        private string GetUserProperty(MailItem mailItem, string propName)
        {
            UserProperties userPropts = null;
            UserProperty userProp = null;
            try
            {
                userPropts = mailItem.UserProperties;
                // Type.Missing fills Find's optional second argument. Find returns null when no
                // property of that name exists.
                userProp = userPropts.Find(propName, Type.Missing);
                if (userProp != null)
                {
                    // A property whose Value is null throws on ToString. The catch turns that into
                    // a null result.
                    return userProp.Value.ToString();
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                return null;
            }
            finally
            {
                // Both COM wrappers are released here whether the lookup succeeded or not. The
                // MailItem passed in belongs to the caller and is not released.
                if (userProp != null)
                {
                    int intRef = Marshal.ReleaseComObject(userProp);
                    Log.Debug(intRef);
                }
                if (userPropts != null)
                {
                    int intRef = Marshal.ReleaseComObject(userPropts);
                    Log.Debug(intRef);
                }
            }
        }

        /// <summary>
        /// Applies the same flag copy and fixed-address warning as ProcessReply, but reads the
        /// recipients through repeated casts of response instead of held references.
        /// </summary>
        public override void ProcessReplyAll(object response, AddinExpress.MSO.ADXCancelEventArgs e)
        {
            try
            {
                if (ItemObj is MailItem)
                {
                    string useSolterex = this.GetUserProperty(ItemObj as MailItem, AddinModule.USE_SOLTEREX_PROP_NAME);

                    if (useSolterex == "Yes")
                    {
                        AddinModule.SetUserProperty((MailItem)response, AddinModule.USE_SOLTEREX_PROP_NAME, "Yes");
                    }

                    Log.Debug("ProcessReplyAll; Events connected;");

                    // Count is read once before the loop, so the loop's bounds are fixed.
                    int intResRecipsCount = (response as MailItem).Recipients.Count;

                    bool infoAsResponder = false;
                    for (int i = 1; i <= intResRecipsCount; i++)
                    {
                        if ((response as MailItem).Recipients[i].Address != null && (response as MailItem).Recipients[i].Address.ToLower().Contains("info@securemail.example"))
                        {
                            infoAsResponder = true;
                        }
                        if ((response as MailItem).Recipients[i].Name != null && (response as MailItem).Recipients[i].Name.ToLower().Contains("info@securemail.example"))
                        {
                            infoAsResponder = true;
                        }
                    }
                    if(infoAsResponder)
                    {
                        WindowWrapper owner = SolterexUtility.GetOutlookMainWindowHandle();
                        MessageBox.Show(owner, "Info@securemail.example is not an attended email address. If you meant to contact Solterex support, please address your message to support@securemail.example .", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Error in reply", ex);
                ((AddinModule)ADXAddinModule.CurrentInstance).ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Runs in two phases. First it reads the flag from the item's user properties. Then it
        /// either cancels Outlook's send and defers to processSendEx, or clears a named property
        /// and lets Outlook send normally.
        /// </summary>
        public override void ProcessSend(AddinExpress.MSO.ADXCancelEventArgs e)
        {
            Log.Debug("Process send executing ...");

            // Stays false unless the property exists and its value's string is exactly "Yes".
            bool solterex = false;

            MailItem mi = null;
            UserProperties mailItemProps = null;
            UserProperty solterexProp = null;
            
            try
            {
                // If ItemObj is not a MailItem, mi is null and the next line throws. The catch
                // below then leaves solterex false, so the message goes through the plain-send
                // branch.
                mi = (ItemObj as MailItem);
                mailItemProps = mi.UserProperties;
                solterexProp = mailItemProps.Find(AddinModule.USE_SOLTEREX_PROP_NAME, Type.Missing);

                if (solterexProp != null)
                {
                    if (solterexProp.Value.ToString() == "Yes")
                    {
                        solterex = true;
                    }
                    else
                    {
                        solterex = false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
            finally
            {
                // Only the property objects are released. mi is the framework's ItemObj and is
                // left alone.
                if (solterexProp != null)
                {
                    int intRef = Marshal.ReleaseComObject(solterexProp);
                    Log.Debug(intRef);
                }
                if (mailItemProps != null)
                {
                    int intRef = Marshal.ReleaseComObject(mailItemProps);
                    Log.Debug(intRef);
                }
            }

            try
            {
                Log.DebugFormat("ProcessSend; toggled: {0}", solterex);

                // Settings comes from the running AddinModule, so options changed in settings take
                // effect on the next send.
                Settings settings = (((AddinModule)ADXAddinModule.CurrentInstance)).Settings;
                if (!solterex)
                {
                    // With UseAlwaysAsk, an unflagged message gets a Yes/No prompt. Yes writes the
                    // flag onto the item and switches to the secure path, and No leaves a plain
                    // send.
                    if (settings.UseAlwaysAsk)
                    {
                        // The prompt is owned by the item's inspector window rather than the main
                        // Outlook window.
                        WindowWrapper owner = SolterexUtility.GetOutlookWindowHandle((ItemObj as MailItem).GetInspector);
                        if (MessageBox.Show(owner, "Do you want to protect this message with Solterex?", "Use Solterex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            AddinModule.SetUserProperty(ItemObj as MailItem, AddinModule.USE_SOLTEREX_PROP_NAME, "Yes");
                            solterex = true;
                        }
                    }
                }

                if (solterex)
                {
                    Log.Debug("Using solterex = Yes");
                    // Setting Cancel stops Outlook's own send. From here the message goes out only
                    // if processSendEx completes the secure send.
                    e.Cancel = true;
                    _mitem = ItemObj as MailItem;
                    // The timer fires once after about 200 ms on a thread-pool thread, because
                    // AutoReset is false. _mitem must be set before Start, since processSendEx
                    // reads it and clears it in its finally block.
                    _timer.Start();

                    Log.DebugFormat("Outlook event canceled: {0}", e.Cancel);
                }
                else
                {
                    // Plain-send path: the add-in's properties are purged before Outlook continues
                    // with the send.
                    SolterexUtility.PurgeProps(ItemObj as MailItem);

                    SafeMailItem item = Redemption.RedemptionLoader.new_SafeMailItem();
                    item.Item = ItemObj;
                    // GetIDsFromNames maps the named property, given as a property-set GUID and an
                    // ID, to a property tag. Writing false through the SafeMailItem indexer then
                    // sets it on the item.
                    int intPropIndex = item.GetIDsFromNames("{00062008-0000-0000-C000-000000000046}", 34178);

                    item[intPropIndex] = false;

                    (item.Item as MailItem).Save();

                    if (item != null)
                    {
                        // item.Item is the framework's own ItemObj: cleared, not released.
                        item.Item = null;
                        int intRef = Marshal.ReleaseComObject(item);
                        item = null;
                        Log.Debug(intRef);
                    }

                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Performs the deferred secure send on the timer's thread. The order is: log on, offer an
        /// account upgrade, check free-account limits, resolve recipient addresses, obtain a
        /// password, then start the send thread and show the progress dialog. Each early return
        /// still runs the finally block, which clears _mitem and releases COM objects.
        /// </summary>
        private void processSendEx()
        {
            Inspector inspector = null;
            Attachments mailItemAttachs = null;
            Attachment attach = null;
            Recipients mailItemRecips = null;
            Recipient mailItemRecip = null;
            NameSpace nameSpace = null;
            Recipient recipient = null;
            AddressEntry addrEntry = null;
            RDOAddressEntry recRDOEntry = null;
            RDOMail rdoMail = null;
            RDOSession session = null;

            try
            {
                // The inspector is fetched first because it owns most dialogs below and is handed
                // to SolterexUtility.Inspector for the worker.
                inspector = _mitem.GetInspector;
                
                Log.Debug("processSendEx executing ...");
                Settings settings = (((AddinModule)ADXAddinModule.CurrentInstance)).Settings;
                
                string accountType = string.Empty;
                string originalEmailAddress = string.Empty;
                
                string rem = string.Empty;
                bool isInboxPassphrase = false;
                bool loginSuccess = false;
                int lastFiveReceivedCount = 0;
                
                try
                {
                    // Logon fills the ref arguments, including accountType and
                    // lastFiveReceivedCount, which the checks below depend on. Only WebException
                    // is caught here. Other exceptions reach the outer catch.
                    loginSuccess  = SolterexUtility.Logon(settings.SolterexUsername, settings.SolterexPassword, ref rem, ref originalEmailAddress, ref accountType, ref isInboxPassphrase, ref lastFiveReceivedCount);
                }
                catch(System.Net.WebException we)
                {
                    Log.Error(we.Message, we);
                    MessageBox.Show(SolterexUtility.GetOutlookMainWindowHandle(), "Solterex add in was unable to connect to solterex server. ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                // When login fails and ConfigureLater is set, the user gets configuration
                // instructions instead of the connection error below.
                if (!loginSuccess && (((AddinModule)ADXAddinModule.CurrentInstance).Settings.ConfigureLater))
                {
                    MessageBox.Show(SolterexUtility.GetOutlookMainWindowHandle(), "Please configure your Solterex account first. Click on Settings button in Solterex group on the toolbar. Navigate to Account Settings tab and enter your solterex credentials.");
                    return;
                }

                if(!loginSuccess)
                {
                    MessageBox.Show(SolterexUtility.GetOutlookWindowHandle(inspector), "Unable to connect to the Solterex Server. Please make sure that you are connected to the internet.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // A zero count triggers the inbox-passphrase dialog. The send continues whatever
                // the outcome, and loginSuccess is not read again after this.
                if (lastFiveReceivedCount == 0)
                {
                    InboxPassphraseDialog d = new InboxPassphraseDialog();

                    if (d.ShowDialog(SolterexUtility.GetOutlookMainWindowHandle()) == DialogResult.OK)
                    {
                        String msg = null;
                        loginSuccess = SolterexUtility.RemoveInboxPassphrase(settings.SolterexUsername , settings.SolterexPassword , d.InboxPassphrase , ref msg );
                        MessageBox.Show(SolterexUtility.GetOutlookMainWindowHandle(), loginSuccess ? "Your account is successfully upgraded." : msg, loginSuccess ? "Success" : "Error", MessageBoxButtons.OK, loginSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                    }
                }

                // Collects every free-account limit that is breached, so one error box can list
                // them together.
                StringBuilder sb = new StringBuilder();
                bool addToMsgBox = false;

                mailItemAttachs = _mitem.Attachments;
                // Limits apply only when accountType is neither ProOfficeUser nor ProUser. With
                // one attachment or none, the count is never examined.
                if (mailItemAttachs.Count > 1 && (accountType != SolterexUtility.ProOfficeUser && accountType != SolterexUtility.ProUser) )
                {
                    int numOfAttach = mailItemAttachs.Count;

                    // Example: three attachments, two referenced in the lowercased body as
                    // cid:logo.png and cid:sig.png, leave numOfAttach at 1, so no limit message is
                    // added.
                    string strHtmlBody = string.IsNullOrEmpty(_mitem.HTMLBody) ? string.Empty : _mitem.HTMLBody.ToLower();
                    //look for inline graphics and ignore them
                    for (int i = 1; i <= mailItemAttachs.Count; ++i)
                    {
                        attach = mailItemAttachs[i];
                        if (strHtmlBody.IndexOf(string.Format("cid:{0}", attach.FileName)) >= 0)
                        {
                            --numOfAttach;
                        }
                        // Each Attachment is released inside the loop. The finally block covers
                        // one left behind by an exception.
                        int rc = Marshal.ReleaseComObject(attach);
                        attach = null;
                        Log.Debug(rc);
                    }

                    if (numOfAttach > 1)
                    {
                        sb.Append("Your Free Solterex account lets you securely send 1 file attachment up to 15 MB to 1 person. ");
                        addToMsgBox = true;
                    }
                }

                nameSpace = inspector.Session;
                // CurrentUser's Name becomes the sender name passed in SendParams.
                recipient = nameSpace.CurrentUser;

                // The Redemption session reuses Outlook's MAPI session through MAPIOBJECT. It is
                // used only to look up recipients' SMTP addresses.
                session = Redemption.RedemptionLoader.new_RDOSession();
                session.MAPIOBJECT = nameSpace.MAPIOBJECT;

                mailItemRecips = _mitem.Recipients;
                if (mailItemRecips.Count > 1 && (accountType != SolterexUtility.ProOfficeUser && accountType != SolterexUtility.ProUser))
                {
                    sb.Append("Your Free Solterex account lets you to send a message to 1 person. ");
                    addToMsgBox = true;
                }
                
                // If any limit is breached, one combined error box is shown and the method
                // returns. Outlook's send was already cancelled, so nothing is sent.
                if (addToMsgBox)
                {
                    sb.Append("If you want to send multiple file attachments up to 1 GB to one or more people, please register for a Premium Solterex Account at https://securemail.example/AccountEx/SelectAccountType.");
                    MessageBox.Show(SolterexUtility.GetOutlookWindowHandle(inspector), sb.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                RecipientsList lr = new RecipientsList();
                // i is 0-based, but the Recipients collection is indexed from 1, hence i + 1.
                for (int i = 0; i < mailItemRecips.Count; ++i)
                {
                    mailItemRecip = mailItemRecips[i + 1];
                    if (!mailItemRecip.Resolved)
                    {
                        // An unresolved recipient has no address entry, so its typed name is used
                        // as both the display name and the address.
                        lr.Add(new AddressEntryEx(mailItemRecip.Name, mailItemRecip.Name));
                    }
                    else
                    {
                        addrEntry = mailItemRecip.AddressEntry;
                        // The address entry's ID is looked up in the Redemption session, whose
                        // SMTPAddress gives the SMTP form sent to the service.
                        recRDOEntry = session.GetAddressEntryFromID(addrEntry.ID, Type.Missing);

                        string email = null;
                        email = recRDOEntry.SMTPAddress;
                        lr.Add(new AddressEntryEx(mailItemRecip.Name, email));

                        int intRef = Marshal.ReleaseComObject(recRDOEntry);
                        recRDOEntry = null;
                        Log.Debug(intRef);
                        intRef = Marshal.ReleaseComObject(addrEntry);
                        addrEntry = null;
                        Log.Debug(intRef);
                    }

                    int intRec = Marshal.ReleaseComObject(mailItemRecip);
                    mailItemRecip = null;
                    Log.Debug(intRec);
                }

                // The combined recipient string is also the key for stored passwords. A saved
                // password is reused only for exactly the same recipient string.
                string sendToEmails = lr.ToString();

                string pammu = string.Empty;
                bool emailIsSolterexUser = false;

                // When the service reports messaging enabled for these recipients, no password is
                // requested and pammu stays empty.
                emailIsSolterexUser = SolterexUtility.CheckMessagingEnabled(lr, settings.SolterexUsername, settings.SolterexPassword);

                bool inviteSelected = false;

                try
                {
                    if (!emailIsSolterexUser)
                    {
                        PasswordEntry entry = settings.FindEntryForEmail(sendToEmails);

                        if (entry == null)
                        {
                            // TopMost keeps the password dialog above the inspector, since this
                            // code runs on the timer thread and not Outlook's UI thread.
                            dlg.TopMost = true;
                            dlg.Clear();
                            if (dlg.ShowDialog(SolterexUtility.GetOutlookWindowHandle(inspector)) == DialogResult.OK)
                            {
                                pammu = dlg.Password;
                                inviteSelected = dlg.Invite;
                                // The password is saved under sendToEmails only when invite was
                                // not chosen. Settings.Save persists it for later sends to the
                                // same recipients.
                                if (!inviteSelected)
                                {
                                    PasswordEntry pe = new PasswordEntry();
                                    pe.EmailAddress = sendToEmails;
                                    pe.Password = pammu;
                                    ((AddinModule)ADXAddinModule.CurrentInstance).Settings.Entries.Add(pe);
                                    ((AddinModule)ADXAddinModule.CurrentInstance).Settings.Save();
                                }
                            }
                            else
                            {
                                // Cancelling the password dialog abandons the send. The finally
                                // block still clears _mitem.
                                return;
                            }
                        }
                        else
                        {
                            pammu = entry.Password;
                        }
                    }                    

                    SolterexProgress progressDialog = new SolterexProgress();
                    progressDialog.SwitcToProgress();
                    // The event and the progress dialog are handed to the worker through
                    // SendParams.
                    ManualResetEvent mre = new ManualResetEvent(false);

                    //save attachments to temporary folder
                    string[] saveAttachments = new string[] { };
                    // Attachments are copied to temporary files only when there are any. Otherwise
                    // an empty path array is passed.
                    if (mailItemAttachs != null && mailItemAttachs.Count > 0)
                    {
                        saveAttachments = SolterexUtility.SaveAttachmentsTemp(_mitem);
                    }

                    // This takes only the text between the body tags, over several lines and whatever
                    // the body tag's attributes; without body tags the whole HTMLBody is sent.
                    Regex r = new Regex("(?'startTag'<body[^>]*>)(?'msg'.*)(?'endTag'</body>)", RegexOptions.Singleline);
                    Match m = r.Match(_mitem.HTMLBody);
                    string content = string.Empty;
                    // The greedy .* with Singleline reaches the last </body> in the HTML.
                    if (m.Success && m.Groups.Count > 1)
                    {
                        content = m.Groups["msg"].Value;
                    }
                    else
                    {
                        content = _mitem.HTMLBody;
                    }
                    // Arguments in order: sender name, recipient string, password, body, a fixed
                    // string, subject, attachment paths, credentials, progress dialog, event,
                    // read-receipt flag and invite choice.
                    SendParams p = new SendParams(recipient.Name, sendToEmails, pammu, content, "LB340719990|1", _mitem.Subject, saveAttachments, settings.SolterexUsername, settings.SolterexPassword, progressDialog, mre, _mitem.ReadReceiptRequested,inviteSelected);

                    // Set before the worker thread starts, so the worker can read it as soon as it
                    // runs.
                    SolterexUtility.Inspector = inspector;
                    ParameterizedThreadStart pts = new ParameterizedThreadStart(SolterexUtility.SendUsingSolterex);
                    Thread sendThread = new Thread(pts);
                    sendThread.Start(p);
                    Log.Debug("Before showing solterex progress dialog.");
                    progressDialog.TopMost = true;
                    // ShowDialog blocks this thread until the progress dialog closes. Only then
                    // does the finally block run and release the COM objects.
                    progressDialog.ShowDialog();
                    Log.Debug("After showing solterex progress dialog.");
                }
                catch (System.Exception ex)
                {
                    Log.Error(ex.Message, ex);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
            finally
            {
                // _mitem is cleared on every path, including the early returns, but not released:
                // it is the framework's own ItemObj. A later send must set it again before
                // starting the timer.
                _mitem = null;
                // rdoMail is released only when non-null.
                if (rdoMail != null)
                {
                    int intRef = Marshal.ReleaseComObject(rdoMail);
                    rdoMail = null;
                    Log.Debug(intRef);
                }
                if (session != null)
                {
                    int intRef = Marshal.ReleaseComObject(session);
                    session = null;
                    Log.Debug(intRef);
                }
                if (inspector != null)
                {
                    int intRef = Marshal.ReleaseComObject(inspector);
                    inspector = null;
                    Log.Debug(intRef);
                }
                if (mailItemAttachs != null)
                {
                    int intRef = Marshal.ReleaseComObject(mailItemAttachs);
                    mailItemAttachs = null;
                    Log.Debug(intRef);
                }
                // attach, mailItemRecip and addrEntry are still set here only when an exception
                // interrupted their loops before the in-loop release.
                if (attach != null)
                {
                    int intRef = Marshal.ReleaseComObject(attach);
                    attach = null;
                    Log.Debug(intRef);
                }
                if (mailItemRecips != null)
                {
                    int intRef = Marshal.ReleaseComObject(mailItemRecips);
                    mailItemRecips = null;
                    Log.Debug(intRef);
                }
                if (mailItemRecip != null)
                {
                    int intRef = Marshal.ReleaseComObject(mailItemRecip);
                    mailItemRecip = null;
                    Log.Debug(intRef);
                }
                if (nameSpace != null)
                {
                    int intRef = Marshal.ReleaseComObject(nameSpace);
                    nameSpace = null;
                    Log.Debug(intRef);
                }
                if (recipient != null)
                {
                    int intRef = Marshal.ReleaseComObject(recipient);
                    recipient = null;
                    Log.Debug(intRef);
                }
                if (addrEntry != null)
                {
                    int intRef = Marshal.ReleaseComObject(addrEntry);
                    addrEntry = null;
                    Log.Debug(intRef);
                }
            }
        }

        /// <summary>
        /// Empty, so item saves go ahead without interference, including the Save in ProcessSend's
        /// plain-send path.
        /// </summary>
        public override void ProcessWrite(AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }


        public override void ProcessBeforeDelete(object item, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessAttachmentRemove(object attachment)
        {
        }

        public override void ProcessBeforeAttachmentAdd(object attachment, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessBeforeAttachmentPreview(object attachment, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessBeforeAttachmentRead(object attachment, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessBeforeAttachmentWriteToTempFile(object attachment, AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        /// <summary>
        /// Nothing is done on unload. The timer and dialog created in the constructor are not
        /// touched here.
        /// </summary>
        public override void ProcessUnload()
        {
        }

        public override void ProcessBeforeAutoSave(AddinExpress.MSO.ADXCancelEventArgs e)
        {
        }

        public override void ProcessBeforeRead()
        {
        }

        public override void ProcessAfterWrite()
        {
        }

    }
}
