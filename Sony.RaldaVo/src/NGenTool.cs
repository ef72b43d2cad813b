/*
 * Parses command-line switches into public flags and a list of targets, then Run finds ngen.exe in
 * the folder of the assembly that defines System.Int32 and handles each target as either an XML
 * configuration listing assemblies or a single assembly path. Every assembly reaches Perform,
 * which builds an ngen command line from the current flags and prints it, runs it, or both.
 * Messages go to the console and, once LogMode is turned on, also to NGenTool.log beside the
 * executable, which Dispose closes. The reinstall switch makes ProcessAssembly run a delete pass
 * and then an install pass, leaving DeleteMode false afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Text;
using System.Resources;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;



namespace Sony.RaldaVo
{
	/// <summary>
	/// NGenTool deploys NGen'd versions of assemblies to the local computer.
	/// </summary>
	public class NGenTool : IDisposable
	{
		/// <summary>
		/// Read by Perform to add -delete; ProcessAssembly overwrites it whenever ForceMode is set.
		/// </summary>
		public bool DeleteMode = false; // install by default
		public bool ForceMode = false;
		public bool DebugMode = false;
		public bool DebugOptMode = false;
		public bool ProfilerMode = false;
		public bool PrintMode = false;
		public bool VerboseMode = false;
		/// <summary>
		/// When true, ngen output that begins with "Error:" is not echoed; the showerrors switch
		/// clears it.
		/// </summary>
		public bool SupressErrorMode = true;
		public bool HelpMode = false;
		/// <summary>
		/// Holds non-switch arguments in order; Run treats a path ending in .xml as a configuration
		/// file and anything else as an assembly.
		/// </summary>
		public StringCollection Targets = new StringCollection();



        [STAThread]
        private static void Main( string [] args )
        {
            using( NGenTool tool = new NGenTool() )
            {
                try
                {
                    foreach( string arg in args )
                    {
                        // Both '-' and '/' prefixes are accepted, and the rest is lowercased, so
                        // "/Install" and "-install" pick the same case.
                        if( arg.StartsWith("-") || arg.StartsWith("/") )
                        {
                            switch( arg.Substring(1).ToLower() )
                            {
                                case "install"      : tool.DeleteMode =  false; break;
                                case "uninstall"    : tool.DeleteMode =    true; break;
                                case "reinstall"    : tool.ForceMode  =    true; break;
                                case "debug"        : tool.DebugMode  =    true; break;
                                case "verbose"      : tool.VerboseMode=    true; break;
                                case "print"        : tool.PrintMode  =    true; break;
                                case "showerrors"   : tool.SupressErrorMode =false; break;
                                // Setting LogMode opens the log file at once, so everything Run
                                // reports afterwards is also written there.
                                case "log"          : tool.LogMode =       true; break;
                                case "help":
                                case "?"            : tool.HelpMode   =    true; break;
                                // BugOut throws, so an unknown option stops parsing and Run never
                                // executes; the catch below reports it.
                                default             : tool.BugOut( "Invalid command line option: '{0}'", arg ); break;
                            }
                        }
                        else
                        {
                            tool.Targets.Add(arg);
                        }
                    }

                    // Runs only after every argument is read, so the position of switches relative
                    // to targets does not matter.
                    tool.Run();
                }
                catch( Exception ex )
                {
                    // Parsing errors and failures thrown from Run, such as ngen.exe not being
                    // found, both end here, printing the full exception text and then the usage
                    // text.
                    tool.Inform( "{0}", ex.ToString() );
                    tool.Inform( "" );
                    tool.PrintUsage();
                }
            }
        }


        public void BugOut( string fmt, params object[] objz )
        {
            throw new ApplicationException( string.Format( fmt, objz ) );
        }

        

        /// <summary>
        /// fmt is always treated as a composite format string, which is why callers pass arbitrary
        /// text through "{0}" rather than as fmt.
        /// </summary>
        public void Inform( string fmt, params object[] objz )
        {
            Console.WriteLine( fmt, objz );
            if( null != myLogWriter )
            {
                myLogWriter.WriteLine( fmt, objz );
            }
        }


        /// <summary>
        /// Same as Inform without a trailing newline; Perform uses it for ngen output, which
        /// carries its own line endings.
        /// </summary>
        public void InformNL( string fmt, params object[] objz )
        {
            Console.Write( fmt, objz );
            if( null != myLogWriter )
            {
                myLogWriter.Write( fmt, objz );
            }
        }


        /// <summary>
        /// LRZ looks strings up in this resource set for the current thread culture; PrintUsage
        /// needs a "usage" entry.
        /// </summary>
        protected static ResourceManager theResourceManager = new ResourceManager("NGenTool", Assembly.GetExecutingAssembly());

        protected static string LRZ( string rezName )
        {
            return theResourceManager.GetString( rezName, Thread.CurrentThread.CurrentCulture );
        }
		
		
		public void PrintUsage()
		{
			Inform( LRZ( "usage" ) );
		}


        public bool LogMode
        {
            get
            {
                // Only a true assignment has an effect; assigning false leaves an open log
                // running.
                return ( null != myLogWriter );
            }
            set
            {
                if( value && null == myLogWriter )
                {
                    CreateLogFile();
                }
            }
        }
		


        public void Run()
        {
            if( true == HelpMode )
            {
                PrintUsage();
            }
            else
            {
                string workingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Locate NGEN.EXE
                string frameworkDir = Path.GetDirectoryName(Type.GetType("System.Int32").Assembly.Location);
                myNgenPath = Path.Combine( frameworkDir, "ngen.exe" );
                if( !File.Exists(myNgenPath) )
                {
                    BugOut("Failed to locate ngen.exe");
                }

                if( 0 == Targets.Count )
                {
                    // With no targets given, ngen.xml beside the tool is processed.
                    string defaultConfig = Path.Combine( workingDir, "ngen.xml" );
                    Targets.Add( defaultConfig );
                }

                foreach( string target in Targets )
                {
                    // The extension is lowercased first, so "Setup.XML" is also treated as a
                    // configuration.
                    if( ".xml" == Path.GetExtension(target).ToLower() )
                    {
                        ProcessConfiguration( target );
                    }
                    else
                    {
                        // ngen is started with the tool's own folder as working directory, while
                        // the assembly path is resolved against the current directory.
                        ProcessAssembly( workingDir, target );
                    }
                }
            }
		}


        public void Dispose()
        {
            if( null != myLogWriter )
            {
                myLogWriter.Close();
                myLogWriter = null;
            }
        }


        private string myNgenPath = null;
        private StreamWriter myLogWriter = null;


        public void CreateLogFile()
        {
            string workingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string logPath = Path.Combine( workingDir, "NGenTool.log" );

            // Opened in append mode, so each run adds a blank line and a timestamped header after
            // earlier entries.
            myLogWriter = new StreamWriter(logPath,true);

            myLogWriter.WriteLine("");
            myLogWriter.WriteLine("NGenTool Log: {0}",DateTime.Now);
            myLogWriter.WriteLine("");
        }



        public void ProcessConfiguration( string configFile )
        {
            configFile = Path.GetFullPath(configFile);
            // A missing file is only reported; Load then fails too, leaving an empty document
            // whose query matches nothing.
            if( !File.Exists(configFile) )
            {
                Inform( "Configuration file not found: {0}", configFile );
            }

            // Relative assembly paths in the configuration resolve against its folder, which also
            // becomes ngen's working directory.
            string workingDir = Path.GetDirectoryName(configFile);
                        
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(configFile);
            }
            catch( Exception ex )
            {
                Inform( "Error loading configuration file:\n{0}", ex.Message );
            }

            // Only Assembly elements directly under a root NGenTool element are read, and each
            // element's inner text is the path.
            foreach( XmlElement assemblyElem in doc.SelectNodes("/NGenTool/Assembly") )
            {
                bool useFullName = false;
                try
                {
                    // An absent or non-boolean attribute makes Parse throw, leaving useFullName
                    // false.
                    useFullName = bool.Parse( assemblyElem.GetAttribute("useFullName") );
                }
                catch {}
                
                string path = assemblyElem.InnerText;
                if( !Path.IsPathRooted(path) )
                {
                    // For example, a configuration at C:\cfg\ngen.xml listing "bin\A.dll" yields
                    // C:\cfg\bin\A.dll.
                    path = Path.Combine( workingDir, path );
                }

                ProcessAssembly( workingDir, path, useFullName );
            }
        }


        public void ProcessAssembly( string workingDir, string asm )
        {
            ProcessAssembly( workingDir, asm, false );
        }


        public void ProcessAssembly( string workingDir, string asm, bool useFullName )
        {
            string asmName = Path.GetFullPath(asm);

            // Existence is checked on the file path before any switch to a display name.
            if( !File.Exists(asmName) )
            {
                Inform( "Assembly does not exist: '{0}'",asmName );
                return;
            }

            if( useFullName )
            {
                try
                {
                    // With useFullName, ngen receives the assembly's display name (name, version,
                    // culture, public key token) instead of its path.
                    asmName = AssemblyName.GetAssemblyName(asmName).FullName;
                }
                catch
                {
                    Inform( "Failed to get the full name of assembly: '{0}'",asmName );
                    return;
                }
            }

            // Reinstall removes the native image and then installs it again; DeleteMode is left
            // false afterwards.
            if( ForceMode )
            {
                DeleteMode = true;
                Perform( workingDir, asmName );
                DeleteMode = false;
                Perform( workingDir, asmName );
            }
            else
            {
                Perform( workingDir, asmName );
            }
        }


		private void Perform( string workingDir, string asmName )
		{
			StringBuilder cmdLine = new StringBuilder();
			// The command line holds -nologo, optional -delete and -debug, then the quoted path or
			// display name.
			cmdLine.Append("-nologo");
			if( DeleteMode   ) cmdLine.Append(" -delete");
			if( DebugMode    ) cmdLine.Append(" -debug");
			
            cmdLine.Append(' ');
			cmdLine.Append('\"');
			cmdLine.Append(asmName);
			cmdLine.Append('\"');

			// Print shows the command without running it, whereas verbose both shows and runs it.
			if( PrintMode || VerboseMode )
			{
                StringBuilder tmp = new StringBuilder();
                tmp.Append('\"');
                tmp.Append(myNgenPath);
                tmp.Append('\"');
                tmp.Append(' ');
                tmp.Append(cmdLine);
				Inform( "{0}", tmp.ToString() );
			}

			if( !PrintMode )
			{
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = myNgenPath;
                info.Arguments = cmdLine.ToString();
                info.UseShellExecute = false;
                info.WorkingDirectory = workingDir;
                info.RedirectStandardOutput = true;

                // Standard output is read to the end before WaitForExit so a full pipe cannot
                // stall ngen; standard error is not redirected and goes straight to the console.
                Process proc = Process.Start( info );
                string output = proc.StandardOutput.ReadToEnd();

				// Output is hidden only when suppression is on and it starts with "Error:"; all
				// other output is echoed.
				if( !SupressErrorMode
                ||  !(output.StartsWith("Error:")) )
				{
					InformNL( "{0}", output );
				}

                proc.WaitForExit();
			}

			if( VerboseMode )
			{
				// A blank line separates the verbose entries for successive assemblies.
				Inform( "" );
			}
		}
	}//end class NGenTool
}//end namespace Sony.RaldaVo
