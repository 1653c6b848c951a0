/*
 * Exercises the add-in module's start-up, its update check, its scheduler and its settings dialog
 * against a service process started locally and the shared host window. Each test drives the UI
 * through the fixture: synchronous OnUi to read or set state, StartOnUi when a modal dialog may
 * appear, then helpers that find, answer and wait for forms. Every test in the "Outlook"
 * collection shares one fixture, one UI thread and one service process. For that reason, tests
 * that swap the service data file or rewrite settings put the defaults back in finally blocks.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Quartz;
using Quartz.Impl;
using WelneVik.Impl;
using Xunit;

namespace WelneVik.Tests
{
    /// <summary>
    /// Places the class in the collection whose single fixture is shared, and xUnit runs the tests
    /// of one collection one after another rather than in parallel.
    /// </summary>
    [Collection("Outlook")]
    public class AddinTests
    {
        private readonly OutlookFixture outlook;

        public AddinTests(OutlookFixture outlook)
        {
            this.outlook = outlook;
        }

        /// <summary>
        /// Asks the Quartz factory for the default scheduler, which the factory returns from its
        /// repository when one of that name already exists. The method is true only while that
        /// scheduler is running and holds a job keyed CheckInboxJob. The .Result calls block on the
        /// asynchronous Quartz API.
        /// </summary>
        private static bool CheckInboxJobScheduled()
        {
            IScheduler scheduler = new StdSchedulerFactory().GetScheduler().Result;
            return !scheduler.IsShutdown && scheduler.CheckExists(new JobKey("CheckInboxJob")).Result;
        }

        /// <summary>
        /// Writes a temporary data file for the service, with a version line (361 plus a download
        /// URL) and an account line for the default account. The returned path goes to StartService
        /// so that the update check finds a newer version.
        /// </summary>
        private static string NewerServiceData()
        {
            string path = Path.Combine(Path.GetTempPath(), "accounts-newer.txt");
            File.WriteAllLines(path, new[]
            {
                "version 361 http://127.0.0.1:8766/download/setup.exe",
                "account alice@solterex.test alicepass ProUser true 1 -"
            });
            return path;
        }

        /// <summary>Unloads the module and loads it again with the settings that change writes.</summary>
        private void Restart(Action<Settings> change)
        {
            // Unload runs synchronously, so the module is down before the settings file is
            // rewritten. Load goes through StartOnUi because it may show a modal message box,
            // which would keep a synchronous Invoke from returning.
            outlook.OnUi(() => outlook.Module.Unload());
            OutlookFixture.WriteSettings(change);
            outlook.StartOnUi(() => outlook.Module.Load(outlook.App));
        }

        [Fact]
        public void StartTellsOfUpdatesStartsTheSchedulerAndChecksTheInboxAndShutdownStopsIt()
        {
            // The newer data file makes the start-up update check find version 361.
            outlook.StartService(NewerServiceData());
            try
            {
                // Turns on auto-update and both inbox-check options, so Load performs all of its
                // start-up work.
                Restart(s => { s.AutoUpdate = true; s.CheckForNewMsgsEvery = true; s.CheckForNewMsgsOnStart = true; s.SolterexUsername = "alice@solterex.test"; });

                // The update notice is modal, so Load cannot go on until the box is answered; its
                // text must carry the version in parentheses and the URL.
                string notice = OutlookFixture.AnswerMessageBox();
                Assert.Contains("(361)", notice);
                Assert.Contains("http://127.0.0.1:8766/download/setup.exe", notice);
                // Waits up to 20 s for the service output to log the inbox-index request for the
                // account, which shows the check on start reached the service.
                Assert.True(SpinWait.SpinUntil(() => outlook.ServiceSaid("ServiceEx/GetInboxIndex alice@solterex.test"), 20000));
                // An empty Invoke queues behind the earlier BeginInvoke, so it returns only after
                // Load has finished on the UI thread.
                outlook.OnUi(() => { });
                Assert.True(outlook.Settings.CheckForNewMsgsEvery);
                Assert.True(CheckInboxJobScheduled());

                // Unloading is expected to shut the scheduler down; the poll allows up to 10 s.
                outlook.OnUi(() => outlook.Module.Unload());
                Assert.True(SpinWait.SpinUntil(() => !CheckInboxJobScheduled(), 10000));
            }
            finally
            {
                // Restores the default data file and reloads the module with default settings, so
                // later tests in the shared fixture start clean.
                outlook.StartService("accounts.txt");
                Restart(s => { });
                outlook.OnUi(() => { });
            }
        }

        [Fact]
        public void CheckForUpdatesReadsTrueAndFalse()
        {
            int version = 0;
            string url = null;
            // With the default data file the call reports no update and leaves the ref version at
            // 0.
            Assert.False(SolterexUtility.CheckForUpdates(ref version, ref url));
            Assert.Equal(0, version);

            outlook.StartService(NewerServiceData());
            try
            {
                // After the service is switched to the newer data, the ref arguments receive the
                // version and URL from its version line.
                Assert.True(SolterexUtility.CheckForUpdates(ref version, ref url));
                Assert.Equal(361, version);
                Assert.Equal("http://127.0.0.1:8766/download/setup.exe", url);
            }
            finally
            {
                outlook.StartService("accounts.txt");
            }
        }

        [Fact]
        public void ASecondSchedulerInitializationThrows()
        {
            // Uninitialize comes first, so the test starts without a scheduler whatever an earlier
            // test left behind.
            Scheduler.Instance.Uninitialize();
            Scheduler.Instance.InitializeScheduler();
            try
            {
                // Scheduler is a singleton, so initializing it while it is already initialized
                // must throw.
                Assert.Throws<SchedulerInitializationException>(() => Scheduler.Instance.InitializeScheduler());
            }
            finally
            {
                Scheduler.Instance.Uninitialize();
            }
        }

        private Form OpenSettings()
        {
            // The click goes through StartOnUi because the settings dialog is modal; the dialog is
            // then found by its form name.
            outlook.StartOnUi(() => outlook.Module.RibbonButtons.First(b => b.Caption == "Settings").DoClick(outlook.Window, false));
            return OutlookFixture.WaitForForm(f => f.Name == "SolterexSettingsDialog");
        }

        private static T Find<T>(Form dialog, string name) where T : Control
        {
            return OutlookFixture.Control<T>(dialog, name);
        }

        [Fact]
        public void SettingsDialogOkSignsInSavesAndRestartsTheScheduler()
        {
            // Empties the stored password entries, so the entry checked later can only come from
            // this dialog's save.
            outlook.OnUi(() => outlook.Settings.Entries.Clear());
            Form dialog = OpenSettings();
            // The flags start at the opposite of their expected values, so the asserts fail unless
            // the lambda really recorded them.
            bool hostEnabledForIE = true, hostEnabledForManual = false, hostEnabledWithoutProxy = true;
            // Controls may only be touched on the dialog's own thread, hence Invoke.
            dialog.Invoke(new Action(() =>
            {
                // The dialog opens pre-filled with the signed-in account's username.
                Assert.Equal(OutlookFixture.Alice, Find<TextBox>(dialog, "textBoxUsername").Text);
                Find<TextBox>(dialog, "textBoxUsername").Text = "bob@solterex.test";
                Find<TextBox>(dialog, "textBoxPassword").Text = "bobpass";
                Find<CheckBox>(dialog, "checkBoxCheckForNewMsgsEvery").Checked = true;
                Find<NumericUpDown>(dialog, "numericUpDownCheckForNewMsgsMinutes").Value = 10;
                Find<CheckBox>(dialog, "checkBoxAlwaysAsk").Checked = true;
                Find<CheckBox>(dialog, "checkBoxDisplayInMainInspector").Checked = false;
                ((DataTable)Find<DataGridView>(dialog, "dataGridView1").DataSource).Rows.Add("carol@elsewhere.test", "pw");

                // Each Enabled value is read right after the change, within the same Invoke, which
                // tests the dependencies between the proxy controls as the CheckedChanged handling
                // leaves them. The hostname box is disabled for IE settings and enabled for manual
                // setup. Clearing the proxy check box disables the manual radio button.
                Find<CheckBox>(dialog, "checkBoxUseProxy").Checked = true;
                Find<RadioButton>(dialog, "radioButtonUseIESettings").Checked = true;
                hostEnabledForIE = Find<TextBox>(dialog, "textBoxHostname").Enabled;
                Find<RadioButton>(dialog, "radioButtonManualyConfigure").Checked = true;
                hostEnabledForManual = Find<TextBox>(dialog, "textBoxHostname").Enabled;
                Find<CheckBox>(dialog, "checkBoxUseProxy").Checked = false;
                hostEnabledWithoutProxy = Find<RadioButton>(dialog, "radioButtonManualyConfigure").Enabled;
            }));
            // OK signs in with the new credentials and saves; the empty Invoke below waits for the
            // work it queued.
            OutlookFixture.Click(dialog, "OK");
            OutlookFixture.WaitClosed(dialog);
            outlook.OnUi(() => { });

            try
            {
                Assert.False(hostEnabledForIE);
                Assert.True(hostEnabledForManual);
                Assert.False(hostEnabledWithoutProxy);
                // Settings.Load reads back what OK stored rather than the in-memory object.
                Settings saved = Settings.Load();
                Assert.Equal("bob@solterex.test", saved.SolterexUsername);
                // A saved role and ConfigureLater false show that the sign-in with the new account
                // succeeded.
                Assert.Equal("ProOfficeUser", saved.Role);
                Assert.False(saved.ConfigureLater);
                Assert.True(saved.UseAlwaysAsk);
                Assert.Equal(10, saved.CheckForNewMsgsEveryMinutes);
                Assert.Equal("pw", saved.FindEntryForEmail("carol@elsewhere.test").Password);
                Assert.True(CheckInboxJobScheduled());
                Assert.False(outlook.Module.RibbonButtons.First(b => b.Caption == "Settings").Visible);
            }
            finally
            {
                // Stops the scheduler that OK started, then restores and saves the default account
                // and options for later tests.
                Scheduler.Instance.Uninitialize();
                outlook.OnUi(() =>
                {
                    outlook.Settings.SolterexUsername = OutlookFixture.Alice;
                    outlook.Settings.SolterexPassword = "alicepass";
                    outlook.Settings.CheckForNewMsgsEvery = false;
                    outlook.Settings.UseAlwaysAsk = false;
                    outlook.Settings.DisplayInMainInspector = true;
                    outlook.Settings.Save();
                });
            }
        }

        [Fact]
        public void SettingsGridRefusesEmptyMalformedAndDuplicateAddresses()
        {
            Form dialog = OpenSettings();
            DataGridView grid = Find<DataGridView>(dialog, "dataGridView1");
            int first = 0;
            dialog.Invoke(new Action(() =>
            {
                var rows = ((DataTable)grid.DataSource).Rows;
                // Remembers how many rows were already present, so only the four rows added here
                // are inspected.
                first = rows.Count;
                // One empty address, one malformed address and a pair of duplicates; both
                // duplicate rows are expected to be marked.
                rows.Add("", "pw");
                rows.Add("not an address", "pw");
                rows.Add("dup@elsewhere.test", "pw");
                rows.Add("dup@elsewhere.test", "pw");
            }));
            OutlookFixture.Click(dialog, "OK");

            // OK refuses invalid rows with this message and keeps the dialog open.
            Assert.Equal("Passwords tab contains invlid values.", OutlookFixture.AnswerMessageBox());
            string[] errors = null;
            // Row error texts are read on the UI thread, skipping the rows that existed before.
            dialog.Invoke(new Action(() => errors = grid.Rows.Cast<DataGridViewRow>().Skip(first).Take(4).Select(r => r.ErrorText).ToArray()));
            Assert.Equal(new[] { "Email address must not be empty", "Email address is not in the correct format.", "Duplicate email in list.", "Duplicate email in list." }, errors);
            Assert.True(dialog.Visible);
            // Cancel discards the grid, so none of the refused addresses reaches the settings.
            OutlookFixture.Click(dialog, "Cancel");
            OutlookFixture.WaitClosed(dialog);
            Assert.Null(outlook.Settings.FindEntryForEmail("dup@elsewhere.test"));
        }
    }
}
