/*
 * Tests the add-in's reactions to item events. Replies to a flagged message keep the flag, and
 * replying to one unattended sender address brings up a warning. Closing a message window strips
 * the add-in's user properties, and an unhandled exception on the UI thread produces a crash
 * report mail. Received messages are built directly in the MAPI Inbox and then reached through the
 * object model by EntryID, so the tests act on items as they would be opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OfficeStandIn;
using Xunit;

namespace WelneVik.Tests
{
    [Collection("Outlook")]
    public class ItemEventTests
    {
        private readonly OutlookFixture outlook;

        public ItemEventTests(OutlookFixture outlook)
        {
            this.outlook = outlook;
        }

        /// <summary>A protected message from sender, as the inbox check files it.</summary>
        private MailItem Received(string sender, params string[] others)
        {
            // Saves a flagged message straight into the default Inbox and returns it, opened, as
            // an object-model item. The To list holds the default account plus any extra
            // addresses.
            MapiMessage message = outlook.Mapi.NewMessage();
            message.Subject = "Hello";
            message.SenderName = sender;
            message.SenderEmail = sender;
            message.To = string.Join(";", new[] { OutlookFixture.Alice }.Concat(others));
            message.SaveIn(outlook.Mapi.DefaultFolder("Inbox"));
            var item = (MailItem)outlook.App.Session.GetItemFromID(message.EntryID);
            AddinModule.SetUserProperty(item, AddinModule.USE_SOLTEREX_PROP_NAME, "Yes");
            outlook.OnUi(() => item.Display());
            return item;
        }

        /// <summary>
        /// Returns null when the item lacks the add-in property.
        /// </summary>
        private static string Flag(MailItem item)
        {
            UserProperty property = item.UserProperties.Find(AddinModule.USE_SOLTEREX_PROP_NAME);
            return property == null ? null : (string)property.Value;
        }

        [Fact]
        public void ReplyAndReplyAllCarryTheFlagAndWarnAboutTheInfoAddress()
        {
            MailItem fromBob = Received("bob@solterex.test");
            MailItem reply = null;
            // A reply to an ordinary sender runs synchronously and must show no message box.
            outlook.OnUi(() => reply = fromBob.Reply());
            Assert.Equal("Yes", Flag(reply));
            Assert.False(OutlookFixture.AnyForm(f => f.GetType().Name == "MessageBoxForm"));

            MailItem fromInfo = Received("info@securemail.example", "bob@solterex.test");
            MailItem replyAll = null;
            // ReplyAll goes through StartOnUi because the warning box is modal. replyAll is
            // assigned only after the box is answered, hence the wait.
            outlook.StartOnUi(() => replyAll = fromInfo.ReplyAll());
            Assert.Contains("is not an attended email address", OutlookFixture.AnswerMessageBox());
            Assert.True(SpinWait.SpinUntil(() => replyAll != null, 10000));
            Assert.Equal("Yes", Flag(replyAll));
            // The reply-all must keep the flag and end with exactly two recipients.
            Assert.Equal(2, replyAll.Recipients.Count);

            // A plain reply to the same address warns as well.
            outlook.StartOnUi(() => fromInfo.Reply());
            Assert.Contains("is not an attended email address", OutlookFixture.AnswerMessageBox());
        }

        [Fact]
        public void ClosingTheMessageWindowPurgesTheAddinProperties()
        {
            MailItem item = outlook.NewMessage("bob@solterex.test", "Closed unsent");
            outlook.Toggle(item, true);
            // Together with the flag set by the toggle, this gives the item two add-in properties.
            AddinModule.SetUserProperty(item, AddinModule.NOT_SMAPI_PROP_NAME, "Yes");
            Assert.Equal(2, item.UserProperties.Count);

            // Closing the window with save must remove both properties and close the window.
            outlook.OnUi(() => item.GetInspector.Close(OlInspectorClose.olSave));

            Assert.Equal(0, item.UserProperties.Count);
            Assert.False(OutlookFixture.AnyForm(f => f.Text == "Closed unsent - Message"));
        }

        [Fact]
        public void CrashReportMailCarriesTheLogFile()
        {
            // OnThreadException raises Application.ThreadException as an unhandled UI exception
            // would, and the add-in answers with a crash report.
            outlook.OnUi(() => Application.OnThreadException(new InvalidOperationException("add-in failure")));

            // The report is found as the newest item in Sent Items.
            MapiMessage report = outlook.Mapi.DefaultFolder("Sent Items").Items.Last();
            Assert.Equal("Solterex.com add in crash report", report.Subject);
            Assert.Equal("crash@solterex.example", report.Recipients.Single().Address);
            Assert.Contains("add-in failure", report.Body);
            Assert.Equal("LogFile", report.Attachments.Single().DisplayName);
            // The log attachment's bytes are decoded as UTF-8 and must contain the logged
            // exception line.
            Assert.Contains("Unhandled exception in the add-in.", System.Text.Encoding.UTF8.GetString(report.Attachments.Single().Data));
        }
    }
}
