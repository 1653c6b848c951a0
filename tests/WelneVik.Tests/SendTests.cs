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
    [Collection("Outlook")]
    public class SendTests
    {
        private readonly OutlookFixture outlook;

        public SendTests(OutlookFixture outlook)
        {
            this.outlook = outlook;
            outlook.OnUi(() => { outlook.Settings.Entries.Clear(); outlook.Settings.UseAlwaysAsk = false; outlook.Settings.ConfigureLater = false; outlook.Settings.SolterexUsername = OutlookFixture.Alice; outlook.Settings.SolterexPassword = "alicepass"; });
        }

        private static string TempFile(string name, int size)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            return path;
        }

        [Fact]
        public void ProtectedSendUploadsFilesASentCopyAndRemovesTheDraft()
        {
            string file = TempFile("report.bin", 3000);
            int sentBefore = outlook.Count("Solterex", "Sent Items");
            MailItem item = outlook.NewMessage("bob@solterex.test; carol@elsewhere.test", "Quarterly report", file);
            outlook.Toggle(item, true);
            MapiMessage draft = outlook.Mapi.FindMessage(item.EntryID);
            outlook.StartOnUi(() => item.Send());

            Form password = OutlookFixture.WaitForForm(f => f.Name == "PasswordEntryDlg");
            password.Invoke(new System.Action(() => OutlookFixture.Control<TextBox>(password, "textBoxPassword").Text = "secret"));
            OutlookFixture.Click(password, DialogResult.OK);

            Form progress = OutlookFixture.WaitForForm(f => f.Name == "SolterexProgress");
            Label status = OutlookFixture.Control<Label>(progress, "labelStatus");
            Assert.True(SpinWait.SpinUntil(() => status.Text.Contains("Temp files deleted successfully."), 30000), status.Text);
            Assert.StartsWith("Your message has been sent successfully through Solterex.", status.Text);
            OutlookFixture.Click(progress, "Close");

            Assert.True(outlook.ServiceSaid("to bob@solterex.test,carol@elsewhere.test, 1 attachments (3000 bytes), with passphrase"));
            MapiMessage copy = outlook.Folder("Solterex", "Sent Items").Items.Last();
            Assert.Equal(sentBefore + 1, outlook.Count("Solterex", "Sent Items"));
            Assert.Equal("Quarterly report", copy.Subject);
            Assert.True(copy.Sent);
            Assert.Equal(File.ReadAllBytes(file), copy.Attachments.Single().Data);
            Assert.Null(draft.Folder);
            Assert.False(OutlookFixture.AnyForm(f => f.Text == "Quarterly report - Message"), string.Join(";", Application.OpenForms.Cast<Form>().Select(f => f.Text + f.Visible + f.IsDisposed)));
            Assert.Empty(Directory.GetFiles(SolterexUtility.GetAppTempFolder(), "report.bin", SearchOption.AllDirectories));
            Assert.Equal("secret", outlook.Settings.FindEntryForEmail("bob@solterex.test,carol@elsewhere.test").Password);
        }
    }
}
