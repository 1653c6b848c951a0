/*
 * Provides the single environment shared by every test in the "Outlook" collection. Once, before
 * the UI starts, it launches the service under mono with its host and data file and writes the
 * default settings. It then runs the host main window, with the add-in module, in a WinForms
 * message loop on a dedicated STA thread. Helpers move work onto that thread, using Invoke when
 * the caller must wait and BeginInvoke when a modal dialog would block. They also find, click and
 * wait for forms by polling Application.OpenForms. A background reader collects the service's
 * output lines under a lock, so tests can wait for requests it logs, and Dispose closes the window
 * and kills the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OfficeStandIn;
using OutlookHost;
using WelneVik;
using Xunit;

namespace WelneVik.Tests
{
    /// <summary>
    /// Binds the name "Outlook" to one OutlookFixture instance, which xUnit hands to the
    /// constructor of every test class in that collection.
    /// </summary>
    [CollectionDefinition("Outlook")]
    public class OutlookCollection : ICollectionFixture<OutlookFixture>
    {
    }

    /// <summary>
    /// The service stand-in at the test configuration's SolterexHost, and the host example's main
    /// window with the real AddinModule loaded, on one UI thread with a message loop.
    /// </summary>
    public sealed class OutlookFixture : IDisposable
    {
        public const string Alice = "alice@solterex.test";
        public const string Bob = "bob@solterex.test";
        public MainWindow Window;
        public _Application App;
        public AddinModule Module;
        /// <summary>
        /// The running service process; StartService replaces it.
        /// </summary>
        private Process service;
        /// <summary>
        /// Output lines of the current service process; every access takes a lock on the list,
        /// because the reader thread adds to it.
        /// </summary>
        private readonly List<string> serviceLines = new List<string>();

        public OutlookFixture()
        {
            // The service and the settings file are ready before the UI thread creates the module.
            StartService("accounts.txt");
            WriteSettings(s => { });
            // Set when the window is shown, which means the message loop is running and Invoke on
            // Window can work.
            var started = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                App = new _Application("Alice", Alice);
                Module = new AddinModule();
                Window = new MainWindow(App, Module);
                Window.Shown += (s, e) => started.Set();
                Application.Run(Window);
            });
            // WinForms and COM-style objects need a single-threaded apartment. A background thread
            // does not keep the test process alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(started.WaitOne(30000), "the host did not start");
        }

        public Settings Settings
        {
            // The module's live settings object; changes made here stay in memory until Save.
            get { return Module.Settings; }
        }

        public MapiSession Mapi
        {
            get { return (MapiSession)App.Session.MAPIOBJECT; }
        }

        /// <summary>Alice signed in, no stored passwords, no asking at send time.</summary>
        public void SignInAlice()
        {
            // Changes only the in-memory settings, on the UI thread where the module uses them.
            OnUi(() =>
            {
                Settings.Entries.Clear();
                Settings.UseAlwaysAsk = false;
                Settings.ConfigureLater = false;
                Settings.SolterexUsername = Alice;
                Settings.SolterexPassword = "alicepass";
            });
        }

        /// <summary>Settings as the tests start from: Alice signed in, no start-up work.</summary>
        public static void WriteSettings(Action<Settings> change)
        {
            // Starts from fresh defaults each time, so a call replaces the stored settings rather
            // than merging with earlier ones.
            var settings = new Settings { SolterexUsername = Alice, SolterexPassword = "alicepass", ConfigureLater = false, AutoUpdate = false, CheckForNewMsgsOnStart = false };
            change(settings);
            settings.Save();
        }

        public void StartService(string dataFile)
        {
            // Ends the previous process and clears its lines, so ServiceSaid sees only output from
            // the new one.
            if (service != null)
            {
                service.Kill();
                service.WaitForExit();
                lock (serviceLines)
                    serviceLines.Clear();
            }
            string dir = Path.GetDirectoryName(typeof(OutlookFixture).Assembly.Location);
            // Runs the service executable next to the test assembly, passing the host and the data
            // file path in quotes.
            service = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(dir, "SolterexService.exe"), WelneVik.Impl.SendParams.HOST, Path.Combine(dir, dataFile)))
            {
                // Output redirection requires UseShellExecute to be false.
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // A thread of its own: a blocked read on a pool thread would starve the web requests.
            StreamReader output = service.StandardOutput;
            // ReadLine returns null once the process exits, which ends the thread.
            new Thread(() =>
            {
                string line;
                while ((line = output.ReadLine()) != null)
                    lock (serviceLines)
                        serviceLines.Add(line);
            }) { IsBackground = true }.Start();
            // The service prints "listening" once it is ready; tests would otherwise race its
            // start.
            Assert.True(SpinWait.SpinUntil(() => ServiceSaid("listening"), 20000), "the service did not start");
        }

        public bool ServiceSaid(string text)
        {
            lock (serviceLines)
                return serviceLines.Any(l => l != null && l.Contains(text));
        }

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread and passes its exceptions back
        /// to the caller.
        /// </summary>
        public void OnUi(Action action)
        {
            Window.Invoke(action);
        }

        /// <summary>Starts an action on the UI thread that may show a modal dialog.</summary>
        public void StartOnUi(Action action)
        {
            // Returns at once, so the caller can then wait for and answer the dialog.
            Window.BeginInvoke(action);
        }

        /// <summary>Opens a new message in its window, as the user does with New mail.</summary>
        public MailItem NewMessage(string to, string subject, params string[] attachments)
        {
            MailItem item = null;
            // The item is created and shown on the UI thread; the local variable carries it out of
            // the callback.
            OnUi(() =>
            {
                item = (MailItem)App.CreateItem(OlItemType.olMailItem);
                item.To = to;
                item.Subject = subject;
                item.Body = "Body of " + subject;
                foreach (string path in attachments)
                    item.Attachments.Add(path);
                item.Display();
            });
            return item;
        }

        public void Toggle(MailItem item, bool pressed)
        {
            // Presses the toggle in the given message's own inspector.
            OnUi(() => Module.RibbonButtons.First(b => b.Caption == "Use Solterex").DoClick(item.GetInspector, pressed));
        }

        public MapiFolder Folder(string storeName, string folderName)
        {
            // Null when either the store or the folder is missing; Count turns that into 0.
            MapiStore store = Mapi.Stores.FirstOrDefault(s => s.Name == storeName);
            return store == null ? null : store.Root.Folders.FirstOrDefault(f => f.Name == folderName);
        }

        public int Count(string storeName, string folderName)
        {
            MapiFolder folder = Folder(storeName, folderName);
            return folder == null ? 0 : folder.Items.Count;
        }

        public static Form WaitForForm(Func<Form, bool> match, int seconds = 30)
        {
            Form found = null;
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    // OpenForms can change while another thread enumerates it, which throws
                    // InvalidOperationException; the poll simply tries again. Only visible forms
                    // match.
                    found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                }
                catch (InvalidOperationException)
                {
                }
                return found != null;
            }, seconds * 1000);
            // Fails the test if nothing matched within the time limit, 30 s by default.
            Assert.True(found != null, "no such window appeared");
            return found;
        }

        public static bool AnyForm(Func<Form, bool> match)
        {
            return Application.OpenForms.Cast<Form>().ToList().Any(f => f.Visible && match(f));
        }

        /// <summary>The next message box; its text is returned once it is answered.</summary>
        public static string AnswerMessageBox(DialogResult answer = DialogResult.OK)
        {
            Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            // The box's text is read from a private field of the message box form through
            // reflection.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            Click(box, answer);
            WaitClosed(box);
            return text;
        }

        public static void WaitClosed(Form form)
        {
            Assert.True(SpinWait.SpinUntil(() => !form.Visible, 10000), form.Text + " stays open");
        }

        /// <summary>Clicks without waiting, since the click may open a modal dialog.</summary>
        public static void Click(Form form, DialogResult result)
        {
            // Matches on DialogResult or on caption with mnemonics removed, so "&OK" matches
            // DialogResult.OK. BeginInvoke runs PerformClick on the form's thread.
            form.BeginInvoke(new Action(() => All(form).OfType<Button>().First(b => b.DialogResult == result || b.Text.Replace("&", "") == result.ToString()).PerformClick()));
        }

        /// <summary>Clicks the button once it shows this text.</summary>
        public static void Click(Form form, string buttonText)
        {
            // Waits up to 30 s for the button, since some buttons, such as Close, appear only when
            // work is finished.
            Assert.True(SpinWait.SpinUntil(() => All(form).OfType<Button>().Any(b => b.Text == buttonText), 30000), "no button " + buttonText);
            form.BeginInvoke(new Action(() => All(form).OfType<Button>().First(b => b.Text == buttonText).PerformClick()));
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return All(form).OfType<T>().First(c => c.Name == name);
        }

        /// <summary>
        /// Walks the control tree depth-first, each parent before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in All(child))
                    yield return grandChild;
            }
        }

        public void Dispose()
        {
            try
            {
                // Closing the window ends Application.Run on the UI thread; the finally kills the
                // service even if Close throws.
                OnUi(() => Window.Close());
            }
            finally
            {
                service.Kill();
            }
        }
    }
}
