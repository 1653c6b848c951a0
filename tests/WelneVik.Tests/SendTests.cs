/*
 * Drives the add-in's send path end to end through the shared Outlook fixture. Each test builds a
 * message, sets protection on or off (or leaves it to the always-ask prompt), starts Send through
 * the fixture's UI helpers, and then answers the password, message-box, passphrase and progress
 * dialogs from the test thread by finding each form by name. The assertions check what the
 * fixture's service recorded, the Solterex and default Sent Items folders, stored password entries
 * and the add-in's temp folder. Dialogs must be answered in the order the send shows them, because
 * each helper blocks until its own form appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OfficeStandIn;
using WelneVik.Impl;
using Xunit;

namespace WelneVik.Tests
{
    /// <summary>
    /// Every class in the "Outlook" collection shares one fixture instance, and xUnit does not run
    /// tests of one collection in parallel.
    /// </summary>
    [Collection("Outlook")]
    public class SendTests
    {
        private readonly OutlookFixture outlook;

        public SendTests(OutlookFixture outlook)
        {
            this.outlook = outlook;
            // xUnit builds a new instance for each test, so this sign-in runs before every test,
            // including those that later switch to another account.
            outlook.SignInAlice();
        }

        public static string TempFile(string name, int size)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            // Byte i is i modulo 256, so a 3000-byte file repeats 0..255 and ends partway through
            // a cycle. A later call with the same name overwrites the file.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            return path;
        }

        /// <summary>
        /// Fills in the password dialog and confirms it. The field writes go through Invoke because
        /// the controls belong to the UI thread.
        /// </summary>
        private static void AnswerPassword(string password, bool invite)
        {
            Form dialog = OutlookFixture.WaitForForm(f => f.Name == "PasswordEntryDlg");
            dialog.Invoke(new Action(() =>
            {
                OutlookFixture.Control<TextBox>(dialog, "textBoxPassword").Text = password;
                OutlookFixture.Control<CheckBox>(dialog, "checkBoxInvite").Checked = invite;
            }));
            OutlookFixture.Click(dialog, DialogResult.OK);
            // Waiting for the close keeps a later WaitForForm from finding this dialog again.
            OutlookFixture.WaitClosed(dialog);
        }

        /// <summary>Waits for the send to finish, closes the progress dialog and returns its last status.</summary>
        public static string FinishProgress()
        {
            Form progress = OutlookFixture.WaitForForm(f => f.Name == "SolterexProgress");
            Label status = OutlookFixture.Control<Label>(progress, "labelStatus");
            // Succeeds on the success text or on any "Error" status, so callers must check the
            // returned text themselves. After 30 seconds the assertion fails and shows the current
            // status.
            Assert.True(SpinWait.SpinUntil(() => status.Text.Contains("Temp files deleted successfully.") || status.Text.StartsWith("Error"), 30000), status.Text);
            OutlookFixture.Click(progress, "Close");
            OutlookFixture.WaitClosed(progress);
            return status.Text;
        }

        /// <summary>
        /// Creates a message with protection switched on and starts Send without waiting for it.
        /// The caller must then answer whatever dialogs the send opens.
        /// </summary>
        private MailItem SendProtected(string to, string subject, params string[] files)
        {
            MailItem item = outlook.NewMessage(to, subject, files);
            outlook.Toggle(item, true);
            outlook.StartOnUi(() => item.Send());
            return item;
        }

        [Fact]
        public void ProtectedSendUploadsFilesASentCopyAndRemovesTheDraft()
        {
            string file = TempFile("report.bin", 3000);
            int sentBefore = outlook.Count("Solterex", "Sent Items");
            // The two recipients are separated by a semicolon here, and the service log at the
            // ServiceSaid check shows them joined with a comma.
            MailItem item = outlook.NewMessage("bob@solterex.test; carol@elsewhere.test", "Quarterly report", file);
            outlook.Toggle(item, true);
            // The draft is looked up before sending because the protected send removes it, which
            // the Folder null check confirms.
            MapiMessage draft = outlook.Mapi.FindMessage(item.EntryID);
            outlook.StartOnUi(() => item.Send());

            // Invite is off, so the typed password is stored under the comma-joined recipient
            // string, as the last assertion checks.
            AnswerPassword("secret", false);
            string status = FinishProgress();

            Assert.StartsWith("Your message has been sent successfully through Solterex.", status);
            Assert.True(outlook.ServiceSaid("to bob@solterex.test,carol@elsewhere.test, 1 attachments (3000 bytes), with passphrase"));
            MapiMessage copy = outlook.Folder("Solterex", "Sent Items").Items.Last();
            Assert.Equal(sentBefore + 1, outlook.Count("Solterex", "Sent Items"));
            Assert.Equal("Quarterly report", copy.Subject);
            Assert.True(copy.Sent);
            Assert.Equal(File.ReadAllBytes(file), copy.Attachments.Single().Data);
            Assert.Null(draft.Folder);
            Assert.False(OutlookFixture.AnyForm(f => f.Text == "Quarterly report - Message"));
            // The temporary copy of the attachment must be gone from every subfolder of the app
            // temp folder once the send has finished.
            Assert.Empty(Directory.GetFiles(SolterexUtility.GetAppTempFolder(), "report.bin", SearchOption.AllDirectories));
            Assert.Equal("secret", outlook.Settings.FindEntryForEmail("bob@solterex.test,carol@elsewhere.test").Password);
        }

        [Fact]
        public void PlainSendPurgesTheFlagWritesTheNamedPropertyAndLetsOutlookSend()
        {
            MailItem item = outlook.NewMessage("carol@elsewhere.test", "Plain note");
            outlook.Toggle(item, false);
            MapiMessage message = outlook.Mapi.FindMessage(item.EntryID);
            // Turning protection off leaves exactly one user property, the flag that the send then
            // purges.
            Assert.Single(message.UserProperties);

            // A plain send opens no dialogs, so OnUi is used and the assertions can follow
            // straight after it.
            outlook.OnUi(() => item.Send());

            Assert.True(message.Sent);
            Assert.Same(outlook.Mapi.DefaultFolder("Sent Items"), message.Folder);
            Assert.Empty(message.UserProperties);
            // The flag is written as a named property whose value is the text "False".
            Assert.Equal("False", message.NamedProperties.Single().Value);
        }

        [Fact]
        public void FreeAccountLimitsCountRecipientsAndRealAttachmentsButNotInlineImages()
        {
            // Switches to the fred account before sending, and the message box below lists that
            // account's limits.
            outlook.OnUi(() => { outlook.Settings.SolterexUsername = "fred@solterex.test"; outlook.Settings.SolterexPassword = "fredpass"; });
            string a = TempFile("a.txt", 10), b = TempFile("b.txt", 10), logo = TempFile("logo.png", 10);

            MailItem two = SendProtected("bob@solterex.test; carol@elsewhere.test", "Two of each", a, b);
            // Two recipients and two real files exceed the limits of one file and one person, so
            // the send stops at a message box.
            string text = OutlookFixture.AnswerMessageBox();
            Assert.Contains("send 1 file attachment up to 15 MB to 1 person", text);
            Assert.Contains("send a message to 1 person", text);
            outlook.OnUi(() => two.Close(OlInspectorClose.olDiscard));

            // The logo is referenced by cid in the HTML body, so only a.txt counts as a real
            // attachment. With one recipient the limits pass and the password dialog opens.
            MailItem inline = outlook.NewMessage("carol@elsewhere.test", "Inline logo", a, logo);
            outlook.OnUi(() => inline.HTMLBody = "<html><body>Hello <img src=\"cid:logo.png\"></body></html>");
            outlook.Toggle(inline, true);
            outlook.StartOnUi(() => inline.Send());
            Form password = OutlookFixture.WaitForForm(f => f.Name == "PasswordEntryDlg");
            // Cancelling the password dialog stops the send, so the item stays unsent.
            OutlookFixture.Click(password, DialogResult.Cancel);
            OutlookFixture.WaitClosed(password);
            Assert.False(inline.Sent);
            outlook.OnUi(() => inline.Close(OlInspectorClose.olDiscard));
        }

        [Fact]
        public void MessagingRecipientsNeedNoPassword()
        {
            // Bob is a messaging recipient, so no password dialog appears and the service reports
            // "no passphrase".
            SendProtected("bob@solterex.test", "For Bob only");
            Assert.StartsWith("Your message has been sent", FinishProgress());
            Assert.True(outlook.ServiceSaid("to bob@solterex.test, 0 attachments (0 bytes), no passphrase"));

            // Both files are named notes.txt but sit in different folders. The service still
            // receives 2 attachments of 10 + 25 = 35 bytes.
            string first = TempFile("notes.txt", 10), second = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "other")).FullName, "notes.txt");
            File.WriteAllBytes(second, new byte[25]);
            SendProtected("bob@solterex.test", "Two notes", first, second);
            FinishProgress();
            Assert.True(outlook.ServiceSaid("to bob@solterex.test, 2 attachments (35 bytes), no passphrase"));
        }

        [Fact]
        public void TypedPasswordIsRememberedUnlessInvite()
        {
            // With invite checked the password is not remembered, so no entry exists afterwards.
            SendProtected("dan@elsewhere.test", "Invite Dan");
            AnswerPassword("first", true);
            FinishProgress();
            Assert.Null(outlook.Settings.FindEntryForEmail("dan@elsewhere.test"));

            SendProtected("dan@elsewhere.test", "Second to Dan");
            AnswerPassword("second", false);
            FinishProgress();
            Assert.Equal("second", outlook.Settings.FindEntryForEmail("dan@elsewhere.test").Password);

            // The password stored by the second send is reused, so the progress dialog comes up
            // without a password prompt.
            SendProtected("dan@elsewhere.test", "Third to Dan");
            Assert.StartsWith("Your message has been sent", FinishProgress());
        }

        [Fact]
        public void AlwaysAskYesProtectsAndNoSendsPlain()
        {
            // No Toggle call follows, so the always-ask prompt decides whether each message is
            // protected.
            outlook.OnUi(() => outlook.Settings.UseAlwaysAsk = true);
            MailItem yes = outlook.NewMessage("bob@solterex.test", "Asked yes");
            outlook.StartOnUi(() => yes.Send());
            Assert.Equal("Do you want to protect this message with Solterex?", OutlookFixture.AnswerMessageBox(DialogResult.Yes));
            Assert.StartsWith("Your message has been sent", FinishProgress());
            Assert.Equal("Asked yes", outlook.Folder("Solterex", "Sent Items").Items.Last().Subject);

            MailItem no = outlook.NewMessage("bob@solterex.test", "Asked no");
            outlook.StartOnUi(() => no.Send());
            OutlookFixture.AnswerMessageBox(DialogResult.No);
            // Answering No lets Outlook send the message plainly, so the test only waits up to 10
            // seconds for Sent.
            Assert.True(SpinWait.SpinUntil(() => no.Sent, 10000));
        }

        [Fact]
        public void LoginFailureStopsTheSendWithOrWithoutConfigureLater()
        {
            // A wrong account password combined with ConfigureLater produces the configure prompt
            // instead of a connection error.
            outlook.OnUi(() => { outlook.Settings.SolterexPassword = "wrong"; outlook.Settings.ConfigureLater = true; });
            MailItem item = SendProtected("bob@solterex.test", "Not signed in");
            Assert.StartsWith("Please configure your Solterex account first.", OutlookFixture.AnswerMessageBox());

            outlook.OnUi(() => outlook.Settings.ConfigureLater = false);
            // The same item is sent again, which works only because the first refusal left it
            // unsent.
            outlook.StartOnUi(() => item.Send());
            Assert.StartsWith("Unable to connect to the Solterex Server.", OutlookFixture.AnswerMessageBox());
            Assert.False(item.Sent);
            outlook.OnUi(() => item.Close(OlInspectorClose.olDiscard));
        }

        [Fact]
        public void ServiceErrorReplyIsShownInTheProgressDialog()
        {
            // An empty password stored before the password dialog refused one.
            outlook.OnUi(() => outlook.Settings.Entries.Add(new PasswordEntry { EmailAddress = "erin@elsewhere.test", Password = string.Empty }));
            // The stored empty password means no password dialog appears. The service rejects the
            // send, and FinishProgress accepts the "Error" status.
            MailItem item = SendProtected("erin@elsewhere.test", "No password");
            Assert.Equal("Error: A password is needed for recipients who are not Solterex messaging users.", FinishProgress());
            Assert.False(item.Sent);
            outlook.OnUi(() => item.Close(OlInspectorClose.olDiscard));
        }

        [Fact]
        public void ProfileVersionZeroIsOfferedThePassphraseUpgrade()
        {
            outlook.OnUi(() => { outlook.Settings.SolterexUsername = "olga@solterex.test"; outlook.Settings.SolterexPassword = "olgapass"; });
            SendProtected("bob@solterex.test", "From Olga");
            // The olga account starts at profile version 0, so this send first opens the
            // passphrase dialog offering the upgrade.
            Form dialog = OutlookFixture.WaitForForm(f => f.Name == "InboxPassphraseDialog");
            dialog.Invoke(new Action(() => OutlookFixture.Control<TextBox>(dialog, "textBoxPassphrase").Text = "olgaphrase"));
            OutlookFixture.Click(dialog, DialogResult.OK);
            Assert.Equal("Your account is successfully upgraded.", OutlookFixture.AnswerMessageBox());
            Assert.StartsWith("Your message has been sent", FinishProgress());

            string status = null, message = null, role = null;
            bool messaging = false;
            int profileVersion = 0;
            // Logon fills its ref arguments from the server, and a fresh profile version of 1
            // shows that the upgrade was saved.
            SolterexUtility.Logon("olga@solterex.test", "olgapass", ref status, ref message, ref role, ref messaging, ref profileVersion);
            Assert.Equal(1, profileVersion);
        }
    }
}
