using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BulkSignature;
using Microsoft.Win32;
using Xunit;

namespace BulkSignature.Tests
{
    // Run through stubs/run, which puts the stand-in Outlook on PATH and opens the display it draws on.
    public class OutlookProcessTests : IDisposable
    {
        private const string OutlookExeKey = @"CLSID\{00020D09-0000-0000-C000-000000000046}\LocalServer32";
        private readonly OutlookHelper helper = new OutlookHelper();
        private readonly List<Process> started = new List<Process>();

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string className, string windowName);

        private Process StartStandIn(string title)
        {
            var outlook = Process.Start(new ProcessStartInfo("outlook", "\"" + title + "\"") { UseShellExecute = false });
            started.Add(outlook);
            // Returns only once the window exists, so helper calls can see it; SpinUntil gives
            // false after 10000 ms and the assert fails.
            Assert.True(SpinWait.SpinUntil(() => FindWindow("rctrl_renwnd32", title) != IntPtr.Zero, 10000));
            return outlook;
        }

        public void Dispose()
        {
            // Skips processes that have already exited, such as those StopOutlook123 closed.
            foreach (var outlook in started.Where(process => !process.HasExited))
            {
                outlook.Kill();
                outlook.WaitForExit();
            }
        }

        [Fact]
        public void IsOutlookRunning123_TellsWhetherAnOutlookProcessRuns()
        {
            Assert.False(helper.IsOutlookRunning123());
            StartStandIn("Inbox - Outlook");
            Assert.True(helper.IsOutlookRunning123());
        }

        [Fact]
        public void StartOutlook123_StartsTheRegisteredExecutable()
        {
            var standIn = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .Select(folder => Path.Combine(folder, "outlook")).First(File.Exists);
            var registered = Registry.ClassesRoot.OpenSubKey(OutlookExeKey)?.GetValue(string.Empty);
            // Ids of Outlook processes that already run, so that only the process the helper
            // starts is added to started for cleanup.
            var running = Process.GetProcessesByName("outlook").Select(process => process.Id).ToList();
            try
            {
                Registry.ClassesRoot.CreateSubKey(OutlookExeKey).SetValue(string.Empty, standIn);
                Assert.True(helper.StartOutlook123());
                Assert.True(SpinWait.SpinUntil(() => helper.IsOutlookRunning123(), 10000));
                started.AddRange(Process.GetProcessesByName("outlook").Where(process => !running.Contains(process.Id)));

                Registry.ClassesRoot.DeleteSubKeyTree(OutlookExeKey);
                Assert.False(helper.StartOutlook123());
            }
            finally
            {
                // Leaves the key as it was found: deleted if it did not exist before (false means
                // no error if it is already gone), otherwise its old value is written back.
                if (registered == null) Registry.ClassesRoot.DeleteSubKeyTree(OutlookExeKey, false);
                else Registry.ClassesRoot.CreateSubKey(OutlookExeKey).SetValue(string.Empty, registered);
            }
        }

        [Fact]
        public void StopOutlook123_ClosesTheAccountsOutlookWindow()
        {
            var outlook = StartStandIn("Inbox - Outlook");
            Assert.True(helper.StopOutlook123());
            // Checked right after the call, so StopOutlook123 is expected to return only once the
            // process has exited.
            Assert.True(outlook.HasExited);

            var noMainWindow = StartStandIn("Inbox");
            Assert.True(helper.StopOutlook123());
            // With the title Inbox alone, StopOutlook123 still returns true but is expected to
            // leave that process running.
            Assert.False(noMainWindow.HasExited);
        }
    }
}
