/*
 * Runs MediaMgrNgen two ways: through its Main entry with command-line switches, and through an
 * NgenWorker inside a WorkerForm. It judges which native images exist by reading the ngen.list
 * file in the runtime folder. Each test installs Media Manager first, so the registry key the
 * program reads is in place; one test deletes that key to get exit code 1. Main returns 0 on
 * success and 1 on a failure or a bad argument. The last test calls CommandLineParser on an Args
 * object directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Sony.RaldaVo.MediaMgrDiag;
using Sony.RaldaVo.MediaMgrNgen;
using Sony.RaldaVo.Tools;
using Xunit;

namespace Sony.RaldaVo.Tests
{
    // Starts the Media Manager ngen program on the Media Manager stand-in and the ngen stand-in in the runtime folder.
    public class MediaMgrNgenTests
    {
        /// <summary>
        /// typeof(int)'s assembly lies in the runtime folder, so the list is looked for there.
        /// </summary>
        private static readonly string NgenList = Path.Combine(Path.GetDirectoryName(typeof(int).Assembly.Location), "ngen.list");

        /// <summary>
        /// The first comma-separated field of each line is the assembly name. With no list file
        /// there are no images.
        /// </summary>
        private static string[] NativeImages()
        {
            return File.Exists(NgenList) ? File.ReadAllLines(NgenList).Select(line => line.Split(',')[0]).ToArray() : new string[0];
        }

        [Fact]
        public void RecreatesTheNativeImagesOfTheMediaManagerAssemblies()
        {
            Helpers.InstallMediaManager();
            // Running /deleteonly first clears old images, so the next run has to create them
            // again.
            Assert.Equal(0, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "/silent", "/deleteonly" }));
            Assert.Equal(0, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "/silent" }));
            Assert.Contains("Sony.RaldaVo.MediaManager", NativeImages());
            Assert.Contains("log4net", NativeImages());
            // Only the Media Manager assemblies get images, not framework ones.
            Assert.DoesNotContain("System", NativeImages());

            string[] messages = Helpers.RunWindow(new WorkerForm(new NgenWorker(false), "Media Manager Ngen", false));
            // Four messages: one "Processing" line for each of the two assemblies, then the finish
            // line and "Done.". Their order is not asserted, hence Contains.
            Assert.Equal(4, messages.Length);
            Assert.Contains("Processing Sony.RaldaVo.MediaManager...", messages);
            Assert.Contains("Processing log4net...", messages);
            Assert.Equal(new string[] { "Finished processing the Media Manager assemblies.", "Done." }, messages.Skip(2));
        }

        [Fact]
        public void DeleteOnlyMakesNone()
        {
            Helpers.InstallMediaManager();
            Assert.Equal(0, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "/silent" }));
            // Switches given with '-' act the same as with '/'.
            Assert.Equal(0, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "-silent", "-deleteonly" }));
            Assert.DoesNotContain("Sony.RaldaVo.MediaManager", NativeImages());
            Assert.DoesNotContain("log4net", NativeImages());
        }

        [Fact]
        public void ExitOnSuccessClosesTheWindow()
        {
            Helpers.InstallMediaManager();
            // Without /silent the window is shown; a return of 0 means the run succeeded and the
            // window closed without a click.
            Assert.Equal(0, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "/exitonsuccess" }));
        }

        [Fact]
        public void CancelWhileItRuns()
        {
            Helpers.InstallMediaManager();
            NgenWorker worker = new NgenWorker(false);
            // The third argument is true here, unlike in the other windows.
            WorkerForm window = new WorkerForm(worker, "Media Manager Ngen", true);
            Button button = window.Controls.OfType<Button>().Single();
            // The first assembly's progress comes while ngen runs for it: cancel there.
            bool clicked = false;
            // The flag lets only the first progress event click. After the cancel, the button
            // would close the window instead.
            worker.Progress += delegate { if (!clicked) button.PerformClick(); clicked = true; };
            string[] messages = Helpers.RunWindow(window);
            // Only one assembly is started. The finish line still appears, followed by "Canceled."
            // in place of "Done.".
            Assert.Equal(3, messages.Length);
            Assert.StartsWith("Processing ", messages[0]);
            Assert.Equal(new string[] { "Finished processing the Media Manager assemblies.", "Canceled." }, messages.Skip(1));
            Assert.True(worker.CompleteEventArgs.WasCanceled);
        }

        [Fact]
        public void MissingKeyFailsAndUnknownOptionShowsTheUsage()
        {
            Helpers.InstallMediaManager();
            Registry.LocalMachine.DeleteSubKeyTree(Helpers.MediaMgrKey);
            // Without the key, Main reports failure with 1.
            Assert.Equal(1, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "/silent" }));
            string[] messages = Helpers.RunWindow(new WorkerForm(new NgenWorker(false), "Media Manager Ngen", false));
            // The window shows a single message, a null-reference error, and nothing else.
            Assert.StartsWith("ERROR: Object reference not set to an instance of an object", Assert.Single(messages));

            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured to read the usage text. The finally block restores it
            // even if the assert fails.
            Console.SetOut(output);
            try
            {
                Assert.Equal(1, MediaMgrNgen.MediaMgrNgen.Main(new string[] { "/silent", "/bogus" }));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Unknown argument: /bogus", output.ToString());
            // The usage printed after the error lists the options.
            Assert.Contains("/deleteonly", output.ToString());
        }

        [Fact]
        public void ParserTakesBothPrefixesAndRefusesOtherArguments()
        {
            Args args = new Args();
            // "-Silent" matches despite its case, and Args starts with ExitOnSuccess unset.
            CommandLineParser.Parse(new string[] { "-Silent", "/deleteonly" }, args);
            Assert.True(args.Silent && args.DeleteOnly && !args.ExitOnSuccess);

            // An argument with no '/' or '-' prefix is refused with an ArgumentException.
            ArgumentException error = Assert.Throws<ArgumentException>(() => CommandLineParser.Parse(new string[] { "silent" }, args));
            Assert.StartsWith("Unknown argument: silent", error.Message);
            // The exception's message carries each option and its description, so the caller can
            // print it as the usage.
            foreach (string line in new string[] { "/exitonsuccess", "Automatically exit after processing the assemblies if successful.",
                "/silent", "Do not display any user interface.", "/deleteonly", "Delete all ngen images - do not create any new ones." })
            {
                Assert.Contains(line, error.Message);
            }
        }
    }
}
