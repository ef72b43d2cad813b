/*
 * Builds native images for an application's managed dependencies on a background worker. DoWork
 * reads an assembly name from the registry, loads it, and collects every assembly it references,
 * directly or indirectly, through FindAllReferencedAssemblies. It keeps only those whose full
 * names contain an entry of NgenNames. For each one it deletes the existing native image and,
 * unless built in delete-only mode, adds a new one.
 */
namespace Sony.RaldaVo.MediaMgrNgen {
	using System;
	using log4net;
	using Sony.RaldaVo.Kernel;
	using Sony.RaldaVo.MediaMgrDiag;
	using Sony.RaldaVo.Tools;
	using Microsoft.Win32;
	using System.Collections;
	using System.Reflection;

	public class NgenWorker : WorkerBase {
		/// <summary>
		/// Matched as substrings anywhere in an assembly's full name; any single match selects the
		/// assembly.
		/// </summary>
		private static readonly string[] NgenNames = new string[] {
			"Syncfusion",
			"Sony.RaldaVo",
			"log4net",
			"NullableTypes"
		};

		private ILog						m_log;
		private bool						m_deleteAssembliesOnly;

		public NgenWorker(bool deleteAssembliesOnly) {
			m_log = LogManager.GetLogger(this.GetType());
			m_deleteAssembliesOnly = deleteAssembliesOnly;
		}

		protected override WorkerCompleteEventArgs DoWork(object genericArg) {
			WorkerCompleteEventArgs workerArgs = new WorkerCompleteEventArgs(null);
			bool wasCancelled = false;

			// Let's get all referenced assemblies.
			IDictionary allAssemblies = new Hashtable();
			// Filtered subset of allAssemblies, keyed by the same full names.
			IDictionary specificAssemblies = new Hashtable(); 

			// Open registry to get the assembly name
			string assemblyName = null;
			using ( RegistryKey key = Registry.LocalMachine.OpenSubKey(MediaMgrNgen.REGKEYBASE, false) ) {
				assemblyName = (string) key.GetValue("AssemblyName2");
			}

			try {
				Assembly ass = AppDomain.CurrentDomain.Load(assemblyName);
				allAssemblies.Add(ass.FullName, ass); 
				FindAllReferencedAssemblies(ass, allAssemblies);

				foreach ( string key in allAssemblies.Keys ) {
					for ( int i = 0; i < NgenNames.Length; i++ ) {
						if ( key.IndexOf(NgenNames[i]) != -1 ) {
							specificAssemblies.Add(key, allAssemblies[key]);
							// Stopping at the first match keeps a key from being added twice,
							// which Hashtable.Add would reject.
							break;
						}
					}
				}
			} catch ( Exception e ) {
				// The ngen loop below still runs over whatever was gathered before the failure.
				m_log.Error("Could not build referenced assembly list.", e);
				workerArgs.WorkerException = e;
			}

			try {
				// Maximum is count plus one: one step per assembly and a final step for the
				// completion message.
				WorkerProgressEventArgs progress = new WorkerProgressEventArgs(0, specificAssemblies.Count + 1, 0);

				foreach ( string key in specificAssemblies.Keys ) {
					// Checked only between assemblies, so an ngen call already running finishes
					// first.
					if ( this.IsCancelRequested() ) {
						wasCancelled = true;
						break;
					}

					Assembly ass = (Assembly) allAssemblies[key];
					// A full name such as "log4net, Version=..., Culture=neutral" yields
					// "log4net".
					string assemblyShortName = key.Substring(0, key.IndexOf(','));

					progress.Description = ResourceFactory.GetInstance().GetString("processingAssembly", assemblyShortName);
					progress.Value += 1;
					this.DispatchProgressEvent(new WorkerProgressEventArgs(progress));

					NgenHelper.NgenDelete(assemblyShortName);
						
					if ( !m_deleteAssembliesOnly ) {
						NgenHelper.NgenAdd(ass.Location);
					}
				}

				progress.Description = ResourceFactory.GetInstance().GetString("completeMessage");
				progress.Value += 1;
				this.DispatchProgressEvent(new WorkerProgressEventArgs(progress));
			} catch ( Exception e ) {
				m_log.Error("Failed during ngen.exe execution.", e);
				workerArgs.WorkerException = e;
			}

			workerArgs.WasCanceled = wasCancelled;
			return workerArgs;
		}

		private void FindAllReferencedAssemblies(Assembly ass, IDictionary referencedAssemblies) {
			AssemblyName[] names = ass.GetReferencedAssemblies();

			for ( int i = 0; i < names.Length; i++ ) {
				// Checking before loading makes reference cycles terminate and loads each assembly
				// once.
				if ( !referencedAssemblies.Contains(names[i].FullName) ) {
					Assembly a = AppDomain.CurrentDomain.Load(names[i].FullName);
					referencedAssemblies.Add(names[i].FullName, a);
					FindAllReferencedAssemblies(a, referencedAssemblies);
				}
			}
		}
	}
}
