/*
 * Tests the inbox check: a protected message sent to one's own address goes through the service.
 * The "Check for new messages" ribbon command then fetches it into the Inbox folder of the
 * add-in's store. The stored inbox index keeps any message from being fetched twice. xUnit builds
 * a new instance of the class for each test while the fixture is shared, so the constructor signs
 * the default account in again each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OfficeStandIn;
using WelneVik.Impl;
using Xunit;

namespace WelneVik.Tests
{
    [Collection("Outlook")]
    public class InboxTests
    {
        private readonly OutlookFixture outlook;

        public InboxTests(OutlookFixture outlook)
        {
            this.outlook = outlook;
            // Resets the in-memory settings to the signed-in default account, undoing changes such
            // as ConfigureLater made by an earlier test.
            outlook.SignInAlice();
        }

        /// <summary>Alice sends herself a protected message, which the service puts in her inbox.</summary>
        private void SendToSelf(string subject, params string[] files)
        {
            var item = outlook.NewMessage(OutlookFixture.Alice, subject, files);
            // Pressing the toggle marks the message as protected before it is sent.
            outlook.Toggle(item, true);
            // Send goes through StartOnUi because sending may open a modal window.
            outlook.StartOnUi(() => item.Send());
            SendTests.FinishProgress();
        }

        /// <summary>Clicks "Check for new messages" and returns the last status once it is finished.</summary>
        private string CheckForNewMessages()
        {
            // StartOnUi keeps the call from blocking on the modal progress window. Click waits up
            // to 30 s for the Close button to appear before clicking it.
            outlook.StartOnUi(() => outlook.Module.RibbonButtons.First(b => b.Caption == "Check for new messages").DoClick(outlook.Window, false));
            Form progress = OutlookFixture.WaitForForm(f => f.Name == "SolterexInboxProgress");
            Label status = OutlookFixture.Control<Label>(progress, "labelStatus");
            OutlookFixture.Click(progress, "Close");
            OutlookFixture.WaitClosed(progress);
            // The label object keeps its last text after the window closes.
            return status.Text;
        }

        [Fact]
        public void CheckForNewMessagesDownloadsThemOnceIntoTheSolterexInbox()
        {
            string file = SendTests.TempFile("minutes.txt", 1234);
            SendToSelf("Minutes", file);
            // Counting first makes the assertion independent of what earlier tests left in the
            // folder.
            int before = outlook.Count("Solterex", "Inbox");

            CheckForNewMessages();

            // The newest fetched item is the last in the folder.
            MapiMessage received = outlook.Folder("Solterex", "Inbox").Items.Last();
            Assert.Equal(before + 1, outlook.Count("Solterex", "Inbox"));
            Assert.Equal("Minutes", received.Subject);
            Assert.Equal(OutlookFixture.Alice, received.SenderEmail);
            Assert.True(received.UnRead);
            Assert.Equal(File.ReadAllBytes(file), received.Attachments.Single().Data);
            // A fetched message carries the add-in's property set to "Yes", the same flag that
            // marks protected messages.
            Assert.Equal("Yes", received.UserProperties.Single(p => p.Name == AddinModule.USE_SOLTEREX_PROP_NAME).Value);
            Assert.NotEmpty(Settings.Load().InboxIndex.IDs);

            // A second check finds nothing new and leaves the folder count unchanged.
            Assert.Equal("There are 0 messages in your inbox.", CheckForNewMessages());
            Assert.Equal(before + 1, outlook.Count("Solterex", "Inbox"));

            // Even with the index cleared, the check fetches nothing again and saves a fresh
            // index.
            outlook.OnUi(() => outlook.Settings.InboxIndex = null);
            Assert.Equal("There are 0 messages in your inbox.", CheckForNewMessages());
            Assert.NotNull(Settings.Load().InboxIndex);

            long done = 0, total = 0;
            // Asking for an attachment with ids 0 and 1 is expected to fail with
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => InboxLogic.Instance.GetAttachment(0, 1, OutlookFixture.Alice, "alicepass", null, ref done, ref total));
        }

        [Fact]
        public void IdsGoneFromTheServiceLeaveTheIndex()
        {
            SendToSelf("Before restart");
            CheckForNewMessages();
            // Restarting the service reloads its data file, so the first message is gone from the
            // service.
            outlook.StartService("accounts.txt");
            SendToSelf("After restart");

            CheckForNewMessages();

            // After the next check only the new message's ID remains in the index, because the IDs
            // the service no longer lists are dropped.
            Assert.Single(outlook.Settings.InboxIndex.IDs);
            Assert.Equal("After restart", outlook.Folder("Solterex", "Inbox").Items.Last().Subject);
        }

        [Fact]
        public void PasswordsWithFormCharactersSignInAndCheckTheInbox()
        {
            // The passwords contain &, +, % and =, characters that carry meaning in URL-encoded
            // form data, so they show that the values reach the service intact.
            const string user = "amy@solterex.test", password = "a&b+c%d=e", passphrase = "x&y+z=1";
            string data = Path.Combine(Path.GetTempPath(), "accounts-amy.txt");
            File.WriteAllLines(data, new[] { string.Format("account {0} {1} ProUser true 1 {2}", user, password, passphrase) });
            outlook.StartService(data);
            try
            {
                string status = null, message = null, role = null;
                bool messaging = false;
                int profileVersion = 0;
                // Sign-in and passphrase validation report their results through the ref
                // arguments.
                Assert.True(SolterexUtility.Logon(user, password, ref status, ref message, ref role, ref messaging, ref profileVersion));
                Assert.True(SolterexUtility.ValidateInboxPassphrase(user, password, passphrase, ref status, ref message));
                outlook.OnUi(() => { outlook.Settings.SolterexUsername = user; outlook.Settings.SolterexPassword = password; });
                Assert.Equal("No new messages.", CheckForNewMessages());
            }
            finally
            {
                // Restores the default data file and the default account's in-memory settings.
                outlook.StartService("accounts.txt");
                outlook.SignInAlice();
            }
        }

        [Fact]
        public void AnUnconfiguredAccountIsToldToConfigureFirst()
        {
            // No restore is needed, because the next test's constructor calls SignInAlice, which
            // sets ConfigureLater back to false.
            outlook.OnUi(() => outlook.Settings.ConfigureLater = true);
            Assert.StartsWith("Your solterex account is not configured", CheckForNewMessages());
        }
    }
}
