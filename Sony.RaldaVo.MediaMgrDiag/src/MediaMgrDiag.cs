namespace Sony.RaldaVo.MediaMgrDiag {
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Starts the Media Manager diagnostic program.
	/// </summary>
	public class MediaMgrDiag {
		[STAThread]
		public static void Main() {
			// Passing false keeps the window open after success, so the messages can still be
			// read.
			Application.Run(new WorkerForm(new DiagnosticWorker(), "Media Manager Diagnostics", false));
		}
	}
}
