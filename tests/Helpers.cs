using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sony.RaldaVo.Tests
{
    public static class Helpers
    {
        public const string MediaMgrKey = @"SOFTWARE\Sony RaldaVo\Shared Information\Media Manager";
        public const string MsdeKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\SONY_MEDIAMGR\Setup";

        // Mono keeps HKEY_LOCAL_MACHINE in files: the tests keep theirs in a folder of their own.
        static Helpers()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        // A fresh Media Manager installation, made by the stand-in's install step; returns its folder.
        public static string InstallMediaManager()
        {
            // Clearing the whole SOFTWARE tree first means no key left by an earlier test survives
            // into this one. Passing false means no throw when the tree is absent.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            string folder = NewFolder();
            Sony.RaldaVo.MediaManager.MediaManager.Main(new string[] { folder });
            return folder;
        }

        public static void WaitFor(Func<bool> done)
        {
            // Gives up after 60 seconds. Each 10 ms pass pumps the message queue, so updates
            // queued to this thread get to run.
            DateTime limit = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < limit, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Shows the window, lets the worker run to its end and returns the messages the window lists.
        public static string[] RunWindow(Form window)
        {
            window.Show();
            // Single() throws unless there is exactly one button, so a change to the window's
            // layout fails here.
            Button button = window.Controls.OfType<Button>().Single();
            // The button's text turning to "Close" is what marks the worker as finished.
            WaitFor(() => button.Text == "Close");
            // The list is read before Close, while the window and its controls still exist.
            string[] messages = window.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray();
            window.Close();
            return messages;
        }
    }
}
