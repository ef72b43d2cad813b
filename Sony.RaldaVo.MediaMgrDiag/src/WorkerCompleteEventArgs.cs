namespace Sony.RaldaVo.MediaMgrDiag {
	using System;

	/// <summary>
	/// Handler type for the WorkerBase.Complete event.
	/// </summary>
	public delegate void WorkerCompleteEventHandler(object sender, WorkerCompleteEventArgs e);

	/// <summary>
	/// Event arguments passed into a WorkerBase.Complete event handler.
	/// </summary>
	public class WorkerCompleteEventArgs : EventArgs {
		private Exception m_workerException;
		/// <summary>
		/// No constructor sets this, so it stays false until WasCanceled is assigned.
		/// </summary>
		private bool m_wasCanceled;
		private object m_genericResult;

		public WorkerCompleteEventArgs(object genericResult) :
			this(genericResult, null) {
		}

		/// <summary>
		/// Overloads bind on static type: an Exception held in an object variable ends up in
		/// GenericResult, and a bare null literal binds here.
		/// </summary>
		public WorkerCompleteEventArgs(Exception workerException) :
			this(null, workerException) {
		}

		/// <summary>
		/// Both values may be set at once; neither is checked for null.
		/// </summary>
		public WorkerCompleteEventArgs(object genericResult,
									   Exception workerException) {
			m_workerException = workerException;
			m_genericResult = genericResult;
		}

		/// <summary>
		/// If an exception was encountered during the execution of the
		/// worker function, it is returned here.  It gets automatically
		/// returned here, the worker doesn't have to worry about doing this
		/// explicitly.
		/// </summary>
		public Exception WorkerException {
			get {
				return m_workerException;
			}
			set {
				m_workerException = value;
			}
		}

		/// <summary>
		/// Optional function result generally to be returned by the DoWork
		/// implementation.
		/// </summary>
		public object GenericResult {
			get {
				return m_genericResult;
			}
			set {
				m_genericResult = value;
			}
		}

		/// <summary>
		/// True if the worker was canceled before its work ran.
		/// </summary>
		public bool WasCanceled {
			get {
				return m_wasCanceled;
			}
			set {
				m_wasCanceled = value;
			}
		}
	}
}
