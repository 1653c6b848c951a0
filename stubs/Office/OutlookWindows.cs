// Stand-in for what Windows gives an add-in inside Outlook, which Mono lacks: COM reference counts
// on Marshal.ReleaseComObject for the stand-in objects, the OUTLOOK process in
// Process.GetProcessesByName, that process's main window (the Outlook window most recently shown
// or activated and still open) in Process.MainWindowHandle and MainWindowTitle, enough pool
// threads for the work that an add-in blocks, and windows that several threads may draw (without a
// text caret).
// Installed once with Lib.Harmony when a stand-in Outlook application is created.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HarmonyLib;

namespace OfficeStandIn
{
    public static class OutlookWindows
    {
        private static readonly object sync = new object();
        private static readonly List<Form> windows = new List<Form>();
        private static readonly Dictionary<Form, KeyValuePair<IntPtr, string>> seen = new Dictionary<Form, KeyValuePair<IntPtr, string>>();
        private static int processId;
        private static bool installed;

        internal static void Install()
        {
            lock (sync)
            {
                if (installed)
                    return;
                installed = true;
                processId = Process.GetCurrentProcess().Id;
                // The add-in blocks pool threads (modal dialogs on timer threads, jobs waiting on web
                // requests); Mono's pool starts with one thread per core and grows too slowly for that.
                System.Threading.ThreadPool.SetMinThreads(32, 32);
                // Mono's HttpWebRequest posts its completions to the caller's synchronization
                // context, which deadlocks a web request made on a WinForms thread.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                // Windows draws windows of several threads safely; Xlib only after XInitThreads.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    XInitThreads();
                var harmony = new Harmony("OfficeStandIn.OutlookWindows");
                harmony.Patch(typeof(Marshal).GetMethod("ReleaseComObject"), prefix: Patch("ReleasePrefix"));
                harmony.Patch(typeof(Process).GetMethod("GetProcessesByName", new[] { typeof(string) }), postfix: Patch("ProcessesPostfix"));
                harmony.Patch(typeof(Process).GetProperty("MainWindowHandle").GetGetMethod(), prefix: Patch("HandlePrefix"));
                harmony.Patch(typeof(Process).GetProperty("MainWindowTitle").GetGetMethod(), prefix: Patch("TitlePrefix"));
                // Mono's X11 driver keeps one text caret for all threads and may draw it after
                // another thread freed it; the caret is not drawn.
                Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
                if (x11 != null)
                    foreach (string name in new[] { "ShowCaret", "HideCaret" })
                        harmony.Patch(x11.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance), prefix: Patch("Skip"));
            }
        }

        /// <summary>Makes an Outlook window (main or message window) a candidate main window.</summary>
        public static void Track(Form form)
        {
            EventHandler toFront = (s, e) =>
            {
                lock (sync)
                {
                    windows.Remove(form);
                    windows.Add(form);
                    seen[form] = new KeyValuePair<IntPtr, string>(form.Handle, form.Text);
                }
            };
            form.Shown += toFront;
            form.Activated += toFront;
            form.TextChanged += (s, e) => { lock (sync) if (seen.ContainsKey(form)) seen[form] = new KeyValuePair<IntPtr, string>(form.Handle, form.Text); };
            form.FormClosed += (s, e) => { lock (sync) { windows.Remove(form); seen.Remove(form); } };
        }

        [DllImport("libX11.so.6")]
        private static extern int XInitThreads();

        private static HarmonyMethod Patch(string name)
        {
            return new HarmonyMethod(typeof(OutlookWindows).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        private static bool Skip()
        {
            return false;
        }

        private static bool ReleasePrefix(object o, ref int __result)
        {
            var com = o as ComObject;
            if (com == null)
                return true;
            lock (sync)
                __result = com.RefCount = Math.Max(0, com.RefCount - 1);
            return false;
        }

        private static void ProcessesPostfix(string processName, ref Process[] __result)
        {
            if (string.Equals(processName, "OUTLOOK", StringComparison.OrdinalIgnoreCase) && __result.All(p => p.Id != processId))
                __result = __result.Concat(new[] { Process.GetCurrentProcess() }).ToArray();
        }

        private static bool MainWindow(Process process, out KeyValuePair<IntPtr, string> window)
        {
            window = default(KeyValuePair<IntPtr, string>);
            lock (sync)
            {
                Form form = windows.LastOrDefault(f => seen.ContainsKey(f));
                if (process.Id != processId || form == null)
                    return false;
                window = seen[form];
                return true;
            }
        }

        private static bool HandlePrefix(Process __instance, ref IntPtr __result)
        {
            KeyValuePair<IntPtr, string> window;
            if (!MainWindow(__instance, out window))
                return true;
            __result = window.Key;
            return false;
        }

        private static bool TitlePrefix(Process __instance, ref string __result)
        {
            KeyValuePair<IntPtr, string> window;
            if (!MainWindow(__instance, out window))
                return true;
            __result = window.Value;
            return false;
        }
    }
}
