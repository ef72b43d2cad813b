/*
 * Starts NGenTool.exe as its own process from the test output folder and asserts on its captured
 * standard output. The tests cover installing and uninstalling, reinstalling, XML target lists,
 * /print, /debug, /verbose, /showerrors and /log, plus help and bad options. Run sets the working
 * directory to that folder, so targets are named relative to it and the tool reports full paths
 * joined to it. Files a test writes, such as targets.xml, the copies and the log, stay in that
 * folder for later runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Sony.RaldaVo.Tests
{
    // Runs NGenTool.exe as a user does, on the ngen stand-in in the runtime folder.
    public class NGenToolTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        // Relative: on this system an absolute path starts with '/', which NGenTool reads as an option.
        private const string Target = "Sony.RaldaVo.Decklink.dll";
        /// <summary>
        /// The full path the tool puts into the ngen command lines it prints.
        /// </summary>
        private static readonly string FullTarget = Path.Combine(Bin, Target);

        private static string Run(params string[] args)
        {
            // Each argument is quoted and followed by a space, so every argument reaches the tool
            // as one token.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Bin, "NGenTool.exe"), string.Concat(args.Select(arg => "\"" + arg + "\" ")));
            // Redirecting standard output needs UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = Bin;
            using (Process proc = Process.Start(info))
            {
                // The output is read to the end before WaitForExit, so a full pipe cannot block
                // the child process.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void InstallsAndUninstallsTheAssembliesNamed()
        {
            // With no switch, naming an assembly installs it.
            Assert.Contains("Installing assembly Sony.RaldaVo.Decklink,", Run(Target));
            Assert.Contains("Installing assembly Sony.RaldaVo.Decklink,", Run("/install", Target));
            Assert.Contains("Uninstalling assembly Sony.RaldaVo.Decklink,", Run("/uninstall", Target));
        }

        [Fact]
        public void ReinstallDeletesThenInstalls()
        {
            // /verbose prints both ngen command lines, delete then install.
            string output = Run("/reinstall", "/verbose", Target);
            int delete = output.IndexOf("-nologo -delete \"" + FullTarget + "\"");
            int install = output.IndexOf("-nologo \"" + FullTarget + "\"");
            // The delete line holds "-delete" between -nologo and the path, so it never matches
            // the install search. A missing line gives -1 and fails.
            Assert.True(delete >= 0 && delete < install, output);
            // The install result must follow the install command.
            Assert.Contains("Installing assembly Sony.RaldaVo.Decklink,", output.Substring(install));
        }

        [Fact]
        public void ReadsXmlListsAndNgenXmlBesideTheExe()
        {
            // The second entry asks for useFullName, so ngen gets the assembly's display name
            // instead of its path.
            File.WriteAllText(Path.Combine(Bin, "targets.xml"), "<NGenTool><Assembly>Sony.RaldaVo.Decklink.dll</Assembly>"
                + "<Assembly useFullName=\"true\">MediaMgrDiag.exe</Assembly></NGenTool>");
            string output = Run("/verbose", "targets.xml");
            Assert.Contains("Installing assembly Sony.RaldaVo.Decklink,", output);
            Assert.Contains("-nologo \"MediaMgrDiag, Version=", output);
            Assert.Contains("Installing assembly MediaMgrDiag,", output);

            // A run with no arguments reports installing NGenTool itself.
            Assert.Contains("Installing assembly NGenTool,", Run());
            // A missing list is reported with its path joined to the output folder.
            Assert.Contains("Configuration file not found: " + Path.Combine(Bin, "missing.xml"), Run("missing.xml"));
        }

        [Fact]
        public void PrintShowsTheCommandLinesAndRunsNothing()
        {
            // The braces check that the name is printed as is and not taken as a format
            // placeholder.
            File.Copy(FullTarget, Path.Combine(Bin, "Copy{1}.dll"), true);
            Assert.Contains("\"" + Path.Combine(Bin, "Copy{1}.dll") + "\"", Run("/print", "Copy{1}.dll"));
            string output = Run("/print", "/debug", Target);
            // /print outputs only the one command: the quoted ngen.exe from the runtime folder,
            // -nologo, -debug and the quoted target.
            Assert.Equal("\"" + Path.Combine(Path.GetDirectoryName(typeof(int).Assembly.Location), "ngen.exe") + "\" -nologo -debug \"" + FullTarget + "\"", output.Trim());

            output = Run("/verbose", "/debug", Target);
            Assert.Contains("-nologo -debug \"" + FullTarget + "\"", output);
            // A debug install is marked by "(debug)" after the display name.
            Assert.Contains("Installing assembly Sony.RaldaVo.Decklink, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null (debug)", output);
        }

        [Fact]
        public void ShowsNgenErrorsOnlyWhenAskedAndAppendsToTheLog()
        {
            // The first uninstall makes sure the assembly is not installed, so the next two runs
            // hit the error.
            Run("/uninstall", Target);
            // Without /showerrors the ngen error is not shown.
            Assert.DoesNotContain("Error:", Run("/uninstall", Target));
            Assert.StartsWith("Error: the assembly is not installed", Run("/uninstall", "/showerrors", Target));
            // An empty file named .dll is not an assembly; the braces again must come out
            // literally.
            File.WriteAllText(Path.Combine(Bin, "notes{0}.dll"), "");
            Assert.Equal("Error: not a .NET assembly: " + Path.Combine(Bin, "notes{0}.dll"), Run("/showerrors", "notes{0}.dll").Trim());

            string log = Path.Combine(Bin, "NGenTool.log");
            // The log is deleted first, so only this test's runs are counted.
            File.Delete(log);
            Run("/log", "/print", Target);
            Run("/log", Target);
            string logged = File.ReadAllText(log);
            Assert.Contains("-nologo \"" + FullTarget + "\"", logged);
            Assert.Contains("Installing assembly Sony.RaldaVo.Decklink,", logged);
            // Both /log runs add a header, the /print run included; splitting on it gives one more
            // piece than there are headers.
            Assert.Equal(2, logged.Split(new string[] { "NGenTool Log:" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void PrintsTheUsageForHelpAndInvalidOptions()
        {
            // "/help" and "-?" both print the usage.
            Assert.StartsWith("Usage: NGenTool", Run("/help"));
            Assert.StartsWith("Usage: NGenTool", Run("-?"));

            // A bad option stops the run before anything is installed.
            string output = Run("/bogus", Target);
            Assert.Contains("Invalid command line option: '/bogus'", output);
            Assert.Contains("Usage: NGenTool", output);
            Assert.DoesNotContain("Installing", output);

            // A missing assembly is named with its full path in quotes.
            Assert.Contains("Assembly does not exist: '" + Path.Combine(Bin, "missing.dll") + "'", Run("missing.dll"));
            // The bad option is echoed with its braces as typed.
            Assert.Contains("Invalid command line option: '/x{0}'", Run("/x{0}"));
        }
    }
}
