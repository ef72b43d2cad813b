/*
 * Runs the Media Manager diagnostics end to end. Each test calls Helpers.InstallMediaManager, then
 * changes one registry value, key or template file, and only then runs a DiagnosticWorker inside a
 * WorkerForm; it asserts on the messages the window collected, so that order matters. Registry
 * changes go under HKEY_LOCAL_MACHINE through SetValue or direct key calls. The later tests use
 * the worker and window directly to check cancelling, a repeated Start and waiting from the window
 * thread, and the clamping and percentage rules of WorkerProgressEventArgs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Sony.RaldaVo.MediaMgrDiag;
using Xunit;

namespace Sony.RaldaVo.Tests
{
    // Runs the diagnostic checks in the program's window, on a Media Manager installed by its stand-in.
    public class MediaMgrDiagTests
    {
        /// <summary>
        /// Builds a new worker and window on each call, so no state carries over from an earlier
        /// run.
        /// </summary>
        private static string[] RunChecks()
        {
            return Helpers.RunWindow(new WorkerForm(new DiagnosticWorker(), "Media Manager Diagnostics", false));
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if it is absent. A null value removes the
        /// named value instead of writing one. The single-argument DeleteValue throws if that value
        /// does not exist.
        /// </summary>
        private static void SetValue(string key, string name, object value)
        {
            // The using block closes the key handle before the checks read the registry.
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                if (null == value)
                {
                    regKey.DeleteValue(name);
                }
                else
                {
                    regKey.SetValue(name, value);
                }
            }
        }

        [Fact]
        public void ListsEachCheckUpToTheServiceCheck()
        {
            Helpers.InstallMediaManager();
            string[] messages = RunChecks();
            // The Registry Mechanic check has to come first in the run.
            Assert.Equal("Checking for PC Tools Registry Mechanic...", messages[0]);
            // The expected name comes from the loaded MediaManager assembly, so a change in its
            // version does not break the assert.
            Assert.Contains("AssemblyName2 = " + typeof(Sony.RaldaVo.MediaManager.MediaManager).Assembly.FullName, messages);
            Assert.Contains("ClassName = Sony.RaldaVo.MediaManager.MediaManager", messages);
            Assert.Contains("MSDE patch level is 8.00.2039", messages);
            // Mono has no service manager: the service check ends the run with its exception.
            Assert.Equal("ERROR: " + new NotImplementedException().Message, messages.Last());
        }

        /// <summary>
        /// Each row takes away one part of the install. The expected text is matched as a prefix,
        /// because the "missing" and "other file" messages go on with a path.
        /// </summary>
        [Theory]
        [InlineData("no key", "ERROR: HKLM\\SOFTWARE\\Sony RaldaVo\\Shared Information\\Media Manager does not exist.")]
        [InlineData("empty", "ERROR: TemplateDir key exists, but directory is empty.")]
        [InlineData("missing", "ERROR: TemplateDir key exists, but directory does not: ")]
        [InlineData("other file", "ERROR: Unknown file in TemplateDir directory: ")]
        [InlineData("no ReferenceLibDir", "ERROR: RefLibDir key does not exist.")]
        public void AnErrorStopsTheChecks(string fault, string error)
        {
            string folder = Helpers.InstallMediaManager();
            string templateDir = Path.Combine(folder, "Templates");
            // A fault name that matches no case leaves the install as Helpers set it up.
            switch (fault)
            {
                case "no key": Registry.LocalMachine.DeleteSubKeyTree(Helpers.MediaMgrKey); break;
                // The "empty" row expects an empty directory, so this backup must be the only file
                // the install puts there.
                case "empty": File.Delete(Path.Combine(templateDir, "Default.medialib-bak")); break;
                case "missing": Directory.Delete(templateDir, true); break;
                case "other file": File.WriteAllText(Path.Combine(templateDir, "notes.txt"), ""); break;
                case "no ReferenceLibDir": SetValue(Helpers.MediaMgrKey, "ReferenceLibDir", null); break;
            }
            string[] messages = RunChecks();
            // After any of these errors the MSDE check is never reached, and the run still ends
            // with "Done." rather than with an exception.
            Assert.Contains(messages, message => message.StartsWith(error));
            Assert.DoesNotContain("Verifying Microsoft SQL Server Desktop Engine (MSDE)...", messages);
            Assert.Equal("Done.", messages.Last());
        }

        [Fact]
        public void MsdeMissingIsShownBeforeTheServiceCheck()
        {
            Helpers.InstallMediaManager();
            // With the MSDE key gone, the run still continues to the service check.
            Registry.LocalMachine.DeleteSubKeyTree(Helpers.MsdeKey);
            string[] messages = RunChecks();
            // The MSDE error is second to last, because the service check's exception message
            // always ends the run here.
            Assert.Equal("ERROR: MSDE is not installed.", messages[messages.Length - 2]);
        }

        [Fact]
        public void SomeFindingsAreOnlyInformation()
        {
            string folder = Helpers.InstallMediaManager();
            // A second template folder that holds a backup makes a missing TemplateDir only a
            // finding.
            string templateDir2 = Directory.CreateDirectory(Path.Combine(folder, "Templates2")).FullName;
            File.WriteAllText(Path.Combine(templateDir2, "Old.medialib-bak"), "");
            SetValue(Helpers.MediaMgrKey, "TemplateDir2", templateDir2);
            SetValue(Helpers.MediaMgrKey, "TemplateDir", Path.Combine(folder, "gone"));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WinGuides\Registry Mechanic").Close();
            string[] messages = RunChecks();
            Assert.Contains("ERROR: PC Tools Registry Mechanic is installed and is known to cause problems.", messages);
            // Unlike the "missing" theory row, this message has no "ERROR: " prefix, since
            // TemplateDir2 is set.
            Assert.Contains("TemplateDir key exists, but directory does not: " + Path.Combine(folder, "gone"), messages);
            // Reaching the MSDE line shows that neither finding stopped the checks.
            Assert.Contains("MSDE patch level is 8.00.2039", messages);
        }

        [Fact]
        public void CancelWhileTheChecksRun()
        {
            Helpers.InstallMediaManager();
            DiagnosticWorker worker = new DiagnosticWorker();
            WorkerForm window = new WorkerForm(worker, "Media Manager Diagnostics", false);
            // Single asserts the window has exactly one button. It cancels while the run goes on
            // and reads "Close" once the run has ended.
            Button button = window.Controls.OfType<Button>().Single();
            // Holding the worker's lock keeps its thread from getting on until the cancel is in.
            lock (worker)
            {
                // Showing the window starts the worker, as the next assert checks.
                window.Show();
                Assert.Equal(WorkerState.Started, worker.State);
                button.PerformClick();
            }
            // The button's text changing to "Close" is the sign that the run has finished.
            Helpers.WaitFor(() => button.Text == "Close");
            Assert.True(worker.CompleteEventArgs.WasCanceled);
            Assert.Equal("Canceled.", window.Controls.OfType<ListBox>().Single().Items.Cast<string>().Last());
            // The same button now closes the window instead of cancelling.
            button.PerformClick();
            Assert.False(window.Visible);
        }

        [Fact]
        public void ASecondStartThrows()
        {
            DiagnosticWorker worker = new DiagnosticWorker();
            // No install is made and a cancel is requested first. Only the second Start is
            // expected to throw, and Assert.Throws matches exactly Exception, not a subclass.
            worker.RequestCancel();
            Form context = new Form();
            worker.Start(context, null);
            Assert.Throws<Exception>(() => worker.Start(context, null));
        }

        [Fact]
        public void TheWindowThreadCanWaitForTheWorker()
        {
            Helpers.InstallMediaManager();
            DiagnosticWorker worker = new DiagnosticWorker();
            // An empty handler is enough to give the worker a Progress subscriber.
            worker.Progress += delegate { };
            Form context = new Form();
            context.Show();
            worker.Start(context, null);
            // The worker's progress stays queued to this thread while it waits.
            Assert.True(worker.WaitUntilDone(TimeSpan.FromSeconds(10)));
            // DoEvents handles the progress messages still queued before the form is closed.
            Application.DoEvents();
            context.Close();
        }

        [Fact]
        public void ProgressValueStaysWithinItsBounds()
        {
            // The arguments are read as min 10, max 20, value 30. The value is clamped down to 20,
            // which gives 100 percent.
            WorkerProgressEventArgs progress = new WorkerProgressEventArgs(10, 20, 30);
            Assert.Equal(20, progress.Value);
            Assert.Equal(100, progress.PercentageDone);
            progress.Value = 5;
            // 5 is below the minimum, so the value becomes 10.
            Assert.Equal(10, progress.Value);
            progress.Value = 15;
            // (15 - 10) / (20 - 10) gives 50 percent.
            Assert.Equal(50, progress.PercentageDone);
            progress.Max = 10;
            Assert.Equal(10, progress.Value);
            // Lowering max to 10 clamps the value to 10. An empty range gives 0 percent instead of
            // a division by zero.
            Assert.Equal(0, progress.PercentageDone);
            // 25,000,000 × 100 would overflow an int, yet 50 comes out.
            Assert.Equal(50, new WorkerProgressEventArgs(0, 50000000, 25000000).PercentageDone);
        }
    }
}
