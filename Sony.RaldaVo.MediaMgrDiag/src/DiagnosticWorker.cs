/*
 * Runs up to five installation checks in a fixed order on the worker thread and reports each step
 * as a progress event. DoWork calls every check in turn, and after each one it stops if an error
 * was logged or a cancel was requested. The checks share state. ValidateRegistry fills the
 * assembly and class name fields. VerifyAssemblies loads the assembly from those names into
 * m_mainAssembly. InitializeMediaMgr then creates an instance from it. An exception thrown by any
 * check leaves DoWork and ends the run.
 */
namespace Sony.RaldaVo.MediaMgrDiag {
	using System;
	using System.Reflection;
	using Microsoft.Win32;
	using System.IO;
	using System.ServiceProcess;

	/// <summary>
	/// Runs a series of diagnostic checks on the Media Manager installation.
	/// </summary>
	public class DiagnosticWorker : WorkerBase {
		// Currently the same across OSs
		private const string SERVICE_NAME = "MSSQL$SONY_MEDIAMGR";

		/// <summary>
		/// Set by ValidateRegistry and read later by VerifyAssemblies and InitializeMediaMgr, so
		/// the registry check must run before them. The 2 variants act as fallbacks when the first
		/// value is missing.
		/// </summary>
		private string m_assemblyName;
		private string m_assemblyName2;
		private string m_className;
		private string m_className2;
		/// <summary>
		/// Set only by VerifyAssemblies. InitializeMediaMgr reaches it only when at least one
		/// assembly name was found, because otherwise ValidateRegistry has already stopped testing.
		/// </summary>
		private Assembly m_mainAssembly;
		/// <summary>
		/// The zero-based index of the running check, passed as the progress Value. DoWork
		/// increments it even when a check is skipped. The last check reports 4 of MAX_TESTS 5,
		/// which is 80 percent.
		/// </summary>
		private int m_currentTest;
		/// <summary>
		/// Cleared by LogError. DoWork reads it before each later check, so one error skips all
		/// remaining checks. The current check still runs to its end.
		/// </summary>
		private bool m_continueTesting = true;
		private int MAX_TESTS = 5;

		/// <summary>
		/// Besides reporting the message, this stops all later checks. Use LogInfo for anything
		/// that should not end the run.
		/// </summary>
		private void LogError(string msg) {
			m_continueTesting = false;
			DispatchProgressEvent(
				new WorkerProgressEventArgs(0, MAX_TESTS,
				m_currentTest, null, msg));
		}

		private void LogInfo(string msg) {
			DispatchProgressEvent(
				new WorkerProgressEventArgs(0, MAX_TESTS,
				m_currentTest, null, msg));
		}

		/// <summary>
		/// Verifies that all of the required registry values are present and
		/// point to valid locations on disk.
		/// </summary>
		private void ValidateRegistry() {
			// Reads the four name values, logs each one, and treats a missing value as information
			// only. Whether that is fatal is decided at the end of the method.
			using (RegistryKey mediaMgrKey =
				Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sony RaldaVo\Shared Information\Media Manager", false)) {
				if (mediaMgrKey == null) {
					LogError("ERROR: HKLM\\SOFTWARE\\Sony RaldaVo\\Shared Information\\Media Manager does not exist.");
				}
				else {
					m_assemblyName = (string) mediaMgrKey.GetValue("AssemblyName");
					m_assemblyName2 = (string) mediaMgrKey.GetValue("AssemblyName2");
					m_className = (string) mediaMgrKey.GetValue("ClassName");
					m_className2 = (string) mediaMgrKey.GetValue("ClassName2");
					if (m_assemblyName == null) {
						LogInfo("AssemblyName key does not exist.");
					}
					else {
						LogInfo("AssemblyName = " + m_assemblyName);
					}
					if (m_assemblyName2 == null) {
						LogInfo("AssemblyName2 key does not exist.");
					}
					else {
						LogInfo("AssemblyName2 = " + m_assemblyName2);
					}
					if (m_className == null) {
						LogInfo("ClassName key does not exist.");
					}
					else {
						LogInfo("ClassName = " + m_className);
					}
					if (m_className2 == null) {
						LogInfo("ClassName2 key does not exist.");
					}
					else {
						LogInfo("ClassName2 = " + m_className2);
					}
				}
			}
			// Reopens the same key to check the template and reference directories.
			using (RegistryKey mediaMgrKey =
				Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sony RaldaVo\Shared Information\Media Manager", false)) {
				if (mediaMgrKey == null) {
					LogError("ERROR: HKLM\\SOFTWARE\\Sony RaldaVo\\Shared Information\\Media Manager does not exist.");
				}
				else {
					string templateDir = (string) mediaMgrKey.GetValue("TemplateDir");
					string templateDir2 = (string) mediaMgrKey.GetValue("TemplateDir2");
					// Becomes true only when TemplateDir2 points to a non-empty directory holding
					// nothing but .medialib-bak files, compared without regard to case. In that
					// case a missing TemplateDir is logged as information rather than as an error.
					// Each unknown file logs its own error and clears the flag.
					bool obsoleteLibExists = false;
					if (templateDir2 != null) {
						bool templateDirExists = Directory.Exists(templateDir2);
						if (templateDirExists == true) {
							string[] fileNames = Directory.GetFiles(templateDir2);
							if (fileNames.Length == 0) {
								LogError("ERROR: TemplateDir2 key exists, but directory is empty.");
							}
							else {
								obsoleteLibExists = true;
								foreach (string fileName in fileNames) {
									if (fileName.ToLower().EndsWith(
										".medialib-bak") == false) {
										LogError("ERROR: Unknown file in TemplateDir2 directory: " + fileName);
										obsoleteLibExists = false;
									}
								}
							}
						}
						else {
							LogError("ERROR: TemplateDir2 key exists, but directory does not: " + templateDir2);
						}
					}
					else {
						LogInfo("TemplateDir2 key does not exist.");
					}
					if (templateDir != null) {
						bool templateDirExists = Directory.Exists(templateDir);
						if (templateDirExists == true) {
							string[] fileNames = Directory.GetFiles(templateDir);
							if (fileNames.Length == 0) {
								LogError("ERROR: TemplateDir key exists, but directory is empty.");
							}
							else {
								foreach (string fileName in fileNames) {
									if (fileName.ToLower().EndsWith(
										".medialib-bak") == false) {
										LogError("ERROR: Unknown file in TemplateDir directory: " + fileName);
									}
								}
							}
						}
						else {
							if (obsoleteLibExists) {
								LogInfo("TemplateDir key exists, but directory does not: " + templateDir);
							}
							else {
								LogError("ERROR: TemplateDir key exists, but directory does not: " + templateDir);
							}
						}
					}
					else {
						if (obsoleteLibExists) {
							LogInfo("TemplateDir key does not exist.");
						}
						else {
							LogError("ERROR: TemplateDir key does not exist.");
						}
					}
					// A missing ReferenceLibDir directory is only informational, but a missing
					// registry value is an error.
					string referenceLibDir = (string) mediaMgrKey.GetValue("ReferenceLibDir");
					if (referenceLibDir != null) {
						bool refLibDirExists = Directory.Exists(referenceLibDir);
						if (refLibDirExists == false) {
							LogInfo("ReferenceLibDir key exists, but directory does not: " + referenceLibDir);
						}
					}
					else {
						LogError("ERROR: RefLibDir key does not exist.");
					}
				}
			}
			// These run even when the key itself was missing. In that case all four fields are
			// still null, so both errors are also reported.
			if (m_assemblyName == null && m_assemblyName2 == null) {
				LogError("ERROR: Neither assembly name registry key is present.");
			}
			if (m_className == null && m_className2 == null) {
				LogError("ERROR: Neither class name registry key is present.");
			}
		}

		/// <summary>
		/// Checks the database engine's setup registry values, then tries to bring its Windows
		/// service to Running.
		/// </summary>
		private void VerifyMSDE() {
			using (RegistryKey msdeKey =
				Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SONY_MEDIAMGR\Setup", false)) {
				if (msdeKey == null) {
					LogError("ERROR: MSDE is not installed.");
				}
				else {
					string sqlDataRoot = (string) msdeKey.GetValue("SQLDataRoot");
					if (sqlDataRoot == null) {
						LogError("ERROR: MSDE is not installed.");
					}
					else {
						if (Directory.Exists(sqlDataRoot) == false) {
							LogError("ERROR: MSDE SQLDataRoot key exists, but directory does not: " + sqlDataRoot);
						}
					}
					string patchLevel = (string) msdeKey.GetValue("PatchLevel");
					if (patchLevel != null && patchLevel.Length > 0) {
						LogInfo("MSDE patch level is " + patchLevel);
					}
				}
			}
			// The InvalidOperationException caught below comes from reading Status when no service
			// has this name.
			try {
				using (ServiceController msdeService = new ServiceController(
					SERVICE_NAME)) {
					// Always Running here, so the loop only moves the service toward Running. A
					// stopped service is started and a paused one is continued.
					ServiceControllerStatus desiredStatus =
						ServiceControllerStatus.Running;
					// Each wait lasts at most one second. When a wait times out, the
					// TimeoutException is swallowed and the loop checks again, so cancellation and
					// the two-minute limit are checked about once a second.
					TimeSpan timeout = new TimeSpan(0, 0, 1);
					SimpleTimer elapsedTime = new SimpleTimer();
					while (msdeService.Status != desiredStatus &&
						IsCancelRequested() == false) {
						// 120000 ms is two minutes measured from before the first poll. On timeout
						// the check logs an error and leaves the loop.
						if (elapsedTime.GetElapsedMilliseconds() > 120000) {
							LogError("ERROR: MSDE service did not start even after 2 minutes.");
							break;
						}
						try {
							switch(msdeService.Status) {
							case ServiceControllerStatus.StartPending:
							case ServiceControllerStatus.ContinuePending:
								msdeService.WaitForStatus(
									ServiceControllerStatus.Running,
									timeout);
								break;
							case ServiceControllerStatus.StopPending:
								msdeService.WaitForStatus(
									ServiceControllerStatus.Stopped,
									timeout);
								break;
							case ServiceControllerStatus.PausePending:
								msdeService.WaitForStatus(
									ServiceControllerStatus.Paused,
									timeout);
								break;
							case ServiceControllerStatus.Running:
								if (desiredStatus ==
									ServiceControllerStatus.Stopped) {
									msdeService.Stop();
								}
								else {
									msdeService.Pause();
								}
								break;
							case ServiceControllerStatus.Stopped:
								msdeService.Start();
								break;
							case ServiceControllerStatus.Paused:
								if (desiredStatus ==
									ServiceControllerStatus.Stopped) {
									msdeService.Stop();
								}
								else {
									msdeService.Continue();
								}
								break;
							default:
								// An unknown status throws out of VerifyMSDE and DoWork.
								// WorkerBase catches it and returns it as the completion
								// exception.
								throw new Exception("Microsoft changed the ServiceControllerStatus enumeration and we need to handle it!");
							}
						}
						catch (System.ServiceProcess.TimeoutException) {
						}
						// ServiceController caches Status, so without Refresh the loop condition
						// would never see the new state.
						msdeService.Refresh();
					}
					// No message is logged when the loop ended because of a cancel request.
					if (msdeService.Status == desiredStatus) {
						LogInfo("MSDE service started ok.");
					}
				}
			}
			catch (System.InvalidOperationException) { // thrown if service was not installed
				LogError("ERROR: MSDE service does not appear to be present.");
			}
		}

		private void VerifyAssemblies() {
			if (m_assemblyName != null && m_assemblyName2 != null) {
				// A case-sensitive comparison. A mismatch is only reported, and the first name is
				// still the one loaded.
				if (String.Compare(m_assemblyName, m_assemblyName2, false) != 0) {
					LogInfo("AssemblyName and AssemblyName2 do not contain the same value.");
				}
			}
			if (m_assemblyName != null) {
				LogInfo("Attempting to load " + m_assemblyName);
				// A load failure throws out of DoWork and skips InitializeMediaMgr. It is not
				// routed through LogError.
				m_mainAssembly = Assembly.Load(m_assemblyName);
				LogInfo("Load of main assembly successful.");
			}
			else if (m_assemblyName2 != null) {
				LogInfo("Attempting to load " + m_assemblyName2);
				m_mainAssembly = Assembly.Load(m_assemblyName2);
				LogInfo("Load of main assembly successful.");
			}
		}

		private void InitializeMediaMgr() {
			// Prefers ClassName and falls back to ClassName2. ValidateRegistry guarantees that at
			// least one of them is set before this runs.
			string className = m_className;
			if (className == null) {
				className = m_className2;
			}
			// Takes a namespace-qualified type name from the loaded assembly. It returns null when
			// no such type exists.
			object mediaMgr = m_mainAssembly.CreateInstance(className);
			if (mediaMgr != null) {
				Type mediaMgrType = mediaMgr.GetType();
				// Methods are found by name only. Initialize receives three fixed arguments, and
				// Terminate receives none. Exceptions raised inside either method end the run
				// through WorkerBase.
				MethodInfo initMethod =
					mediaMgrType.GetMethod("Initialize");
				MethodInfo termMethod =
					mediaMgrType.GetMethod("Terminate");
				if (initMethod != null && termMethod != null) {
					initMethod.Invoke(
						mediaMgr,
						new object[] { 1,
										 true,
										 1033});
					LogInfo("Initialize was successful.");
					termMethod.Invoke(
						mediaMgr,
						null);
					LogInfo("Terminate was successful.");
				}
				else {
					LogError("ERROR: Main class does not have proper init and terminate methods.");
				}
			}
			else {
				LogError("ERROR: Main class " + className + " was not found in the main assembly.");
			}
		}

		/// <summary>
		/// Looks for
		/// HKEY_LOCAL_MACHINE\SOFTWARE\WinGuides\Registry Mechanic, which is
		/// known to cause problems with MSDE.
		/// </summary>
		private void LookForRegistryMechanic() {
			// Checks both the registry key and the default install folder. Either one is enough to
			// report the product.
			bool foundStuff = false;
			using (RegistryKey mechanicKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WinGuides\Registry Mechanic", false)) {
				if (mechanicKey != null) {
					foundStuff = true;
				}
			}
			// Also just look at the filesystem too.
			if (Directory.Exists(@"C:\Program Files\Registry Mechanic")) {
				foundStuff = true;
			}
			if (foundStuff) {
				// Logged through LogInfo despite its text, so this finding never stops the later
				// checks.
				LogInfo("ERROR: PC Tools Registry Mechanic is installed and is known to cause problems.");
			}
		}

		/// <summary>
		/// The generic argument is unused. Each later check is guarded by the same stop-or-cancel
		/// test, and the result carries no value.
		/// </summary>
		protected override WorkerCompleteEventArgs DoWork(object genericArg) {
			WorkerProgressEventArgs progressArgs =
				new WorkerProgressEventArgs(0, MAX_TESTS, m_currentTest,
				null, "Checking for PC Tools Registry Mechanic...");
			// Cancellation is not checked before this first check, because WorkerBase already does
			// that before calling DoWork.
			DispatchProgressEvent(progressArgs);

			LookForRegistryMechanic();
			m_currentTest++;
			if (m_continueTesting && IsCancelRequested() == false) {
				progressArgs =
					new WorkerProgressEventArgs(0, MAX_TESTS, m_currentTest,
						null, "Verifying registry...");
				DispatchProgressEvent(progressArgs);
				ValidateRegistry();
			}
			m_currentTest++;
			if (m_continueTesting && IsCancelRequested() == false) {
				progressArgs =
					new WorkerProgressEventArgs(0, MAX_TESTS, m_currentTest,
						null, "Verifying Microsoft SQL Server Desktop Engine (MSDE)...");
				DispatchProgressEvent(progressArgs);
				VerifyMSDE();
			}
			m_currentTest++;
			if (m_continueTesting && IsCancelRequested() == false) {
				progressArgs =
					new WorkerProgressEventArgs(0, MAX_TESTS, m_currentTest,
						null, "Verifying Media Manager assemblies...");
				DispatchProgressEvent(progressArgs);
				VerifyAssemblies();
			}
			m_currentTest++;
			if (m_continueTesting && IsCancelRequested() == false) {
				progressArgs =
					new WorkerProgressEventArgs(0, MAX_TESTS, m_currentTest,
						null, "Initializing Media Manager assemblies...");
				DispatchProgressEvent(progressArgs);
				InitializeMediaMgr();
			}

			return new WorkerCompleteEventArgs(null);
		}
	}
}
