namespace Sony.RaldaVo.MediaMgrNgen {
	/////////////////////////////////////////////////////////////////////////
	//
	// This object is a helper object for parsing command-line arguments. It
	// is used to build the object model of command-line arguments for the
	// command-line argument parser in the Tools library.
	//
	/////////////////////////////////////////////////////////////////////////
	public class Args {
		/// <summary>
		/// All three options start false, so each stays off unless its setter is called; the
		/// setters are the only place these fields change.
		/// </summary>
		private bool m_exitOnSuccess = false;
		private bool m_silent = false;
		private bool m_deleteOnly = false;

		[ Sony.RaldaVo.Tools.CommandLineArg("exitonsuccess", "Automatically exit after processing the assemblies if successful.", false) ]
		public bool ExitOnSuccess {
			get {
				return m_exitOnSuccess;
			}
			set {
				m_exitOnSuccess = value;
			}
		}

		[ Sony.RaldaVo.Tools.CommandLineArg("silent", "Do not display any user interface.", false) ]
		public bool Silent {
			get {
				return m_silent;
			}
			set {
				m_silent = value;
			}
		}

		/// <summary>
		/// Nothing in this class ties DeleteOnly to the other flags, so any combination of the
		/// three can be set.
		/// </summary>
		[ Sony.RaldaVo.Tools.CommandLineArg("deleteonly", "Delete all ngen images - do not create any new ones.", false) ]
		public bool DeleteOnly {
			get {
				return m_deleteOnly;
			}
			set {
				m_deleteOnly = value;
			}
		}
	}
}
