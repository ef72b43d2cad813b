namespace Sony.RaldaVo.MediaMgrNgen {
	using System;
	using System.ComponentModel;
	using System.Threading.Tasks;
	using System.Windows.Forms;
	using Sony.RaldaVo.MediaMgrDiag;
	using Sony.RaldaVo.Tools;

	/// <summary>
	/// Starts the Media Manager ngen program: deletes and re-creates the native
	/// images of the Media Manager assemblies, in a window or, with /silent, without one.
	/// </summary>
	public class MediaMgrNgen {
		public const string REGKEYBASE = @"SOFTWARE\Sony RaldaVo\Shared Information\Media Manager";

		/// <summary>
		/// Runs the worker's events on the worker's own thread: the silent run has no window to run them on.
		/// </summary>
		private class DirectInvoke : ISynchronizeInvoke {
			public bool InvokeRequired {
				get {
					return false;
				}
			}

			public IAsyncResult BeginInvoke(Delegate method, object[] args) {
				// Runs the delegate at once on the calling thread and wraps its result in an
				// already completed task, which EndInvoke unwraps.
				return Task.FromResult(method.DynamicInvoke(args));
			}

			public object EndInvoke(IAsyncResult result) {
				return ((Task<object>) result).Result;
			}

			public object Invoke(Delegate method, object[] args) {
				return method.DynamicInvoke(args);
			}
		}

		[STAThread]
		public static int Main(string[] argv) {
			log4net.Config.BasicConfigurator.Configure();
			Args args = new Args();
			try {
				CommandLineParser.Parse(argv, args);
			}
			catch (ArgumentException e) {
				Console.WriteLine(e.Message);
				return 1;
			}

			NgenWorker worker = new NgenWorker(args.DeleteOnly);
			if (args.Silent) {
				// There is no form in silent mode, so events run on the worker's thread, and
				// WaitUntilDone keeps Main from returning before the work ends.
				worker.Start(new DirectInvoke(), null);
				worker.WaitUntilDone();
			}
			else {
				Application.Run(new WorkerForm(worker, "Media Manager Ngen", args.ExitOnSuccess));
			}
			WorkerCompleteEventArgs result = worker.CompleteEventArgs;
			// A missing completion result counts as failure, just as a worker exception does; both
			// give exit code 1.
			return (result != null && result.WorkerException == null) ? 0 : 1;
		}
	}
}
