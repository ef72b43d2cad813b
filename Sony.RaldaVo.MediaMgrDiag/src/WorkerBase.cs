namespace Sony.RaldaVo.MediaMgrDiag {
	using System;
	using System.Threading;
	using System.Collections;
	using System.ComponentModel;

	/// <summary>
	/// WorkerBase provides a thread pool and progress notification mechanism for
	/// long running worker operations.  Classes that derive from WorkerBase
	/// simply implement DoWork and then call Start.  WorkerBase will run DoWork
	/// on a background thread from the system thread pool.
	/// </summary>
	/// <remarks>
	/// This class must be thread-safe, as any child class might need to call
	/// DispatchProgressEvent, which will need access into the async results
	/// and might need to call DoEndInvokesIfPossible.  ie.  DoWork implementation
	/// classes might be on a different thread than DispatchProgressEvent.
	/// </remarks>
	public abstract class WorkerBase {
		/// <summary>
		/// Event that gets fired whenever the worker object generates a progress
		/// event.
		/// </summary>
		public event WorkerProgressEventHandler Progress;
		/// <summary>
		/// Event that gets fired when the worker object generates a complete
		/// event.
		/// </summary>
		public event WorkerCompleteEventHandler Complete;

		/// <summary>
		/// Pending BeginInvoke results, kept in dispatch order. They are guarded by locking the
		/// list itself, not this.
		/// </summary>
		private IList m_asyncResults = new ArrayList();
		private WorkerState m_currentState;
		private bool m_cancelRequested;
		private bool m_wasCanceled;
		/// <summary>
		/// Manual reset: once set, every waiter returns at once, including later ones.
		/// </summary>
		private ManualResetEvent m_workerCompleteEvent;
		private WorkerCompleteEventArgs m_completeEventArgs;
		private ISynchronizeInvoke m_delegateContext;

		/// <summary>
		/// Initializes the worker object.
		/// </summary>
		public WorkerBase() {
			m_currentState = WorkerState.Constructed;
			m_workerCompleteEvent = new ManualResetEvent(false);
		}

		/// <summary>
		/// Initiates the DoWork function and returns immediately.
		/// </summary>
		/// <param name="delegateInvokeContext">
		/// ISynchronizeInvoke interface that worker object itself can use
		/// to perform events back into the user interface.
		/// </param>
		/// <param name="genericArg">
		/// This object will be passed as the first argument to the overridden
		/// DoWork call.
		/// </param>
		public void Start(ISynchronizeInvoke delegateInvokeContext,
						  object genericArg) {
			// The lock makes the state check and change atomic, so two Start calls cannot both
			// queue the work. The second one throws.
			lock(this) {
				if (delegateInvokeContext == null)
					throw new ArgumentNullException(
										   "WorkerBase requires a delegate incocation context.");
				m_delegateContext = delegateInvokeContext;
				if (m_currentState != WorkerState.Constructed)
					throw new Exception("The worker " + this.GetType().FullName +
										" was already started!");
				m_currentState = WorkerState.Started;
				// The unsafe variant does not carry the caller's security context over to the pool
				// thread.
				ThreadPool.UnsafeQueueUserWorkItem(new WaitCallback(DoWorkWrapper),
												   genericArg);
			}
		}

		/// <summary>
		/// Requests that the worker operation be canceled (assuming the
		/// derived class properly checks the IsCancelRequested() function).
		/// </summary>
		/// <remarks>
		/// Since this function gets called from other threads than the
		/// worker thread, there is a danger that while this code is executing
		/// the worker thread may complete.  We acquire a lock on "this"
		/// and check the state.  If the state is Complete, we still want
		/// to set the member variable as the worker object may be subclassed.
		/// Of course, the derived class could access this member after
		/// DoWork() has completed, but that would be bad programming.
		/// </remarks>
		public void RequestCancel() {
			lock(this) {
				m_cancelRequested = true;
			}
		}

		/// <summary>
		/// Waits until the worker thread is done, blocking the current thread.
		/// </summary>
		/// <returns>
		/// Always returns true.
		/// </returns>
		public bool WaitUntilDone() {
			return m_workerCompleteEvent.WaitOne();
		}

		/// <summary>
		/// Waits until the worker thread is done, blocking the current
		/// thread.  This function will wait until the specified amount
		/// of time ellapses in which case it returns false.
		/// </summary>
		/// <param name="waitLimit">
		/// The TimeSpan to wait for the worker thread to complete.  If
		/// the thread is not complete by the time this period ellapses,
		/// the function returns false.
		/// </param>
		public bool WaitUntilDone(TimeSpan waitLimit) {
			// Passing true leaves the synchronization context before waiting.
			return m_workerCompleteEvent.WaitOne(waitLimit, true);
		}
	 
		/// <summary>
		/// Returns a WaitHandle that can be used to block on the worker
		/// factory's "worker done" event.  When a thread needs to block upon
		/// multiple WaitHandles in a thread safe manner, it needs this object.
		/// </summary>
		public WaitHandle WorkerDoneWaitHandle {
			get {
				return m_workerCompleteEvent;
			}
		}

		/// <summary>
		/// State becomes Complete before the complete event is queued, so a handler reading State
		/// sees Complete. The wait handle is set only after that event is queued.
		/// </summary>
		private void DoWorkWrapper(object genericArg) {
			WorkerCompleteEventArgs completeArgs = null;
			lock (this) {
				m_currentState = WorkerState.Working;
			}
			// A cancel requested before the thread starts skips DoWork entirely. This is the only
			// path that sets WasCanceled.
			if (IsCancelRequested()) {
				m_wasCanceled = true;
				completeArgs = new WorkerCompleteEventArgs(null);
				completeArgs.WasCanceled = m_wasCanceled;
			}
			else {
				try {
					// The named slot lets code on this thread find its worker. It is cleared in
					// finally because pool threads are reused.
					Thread.SetData(Thread.GetNamedDataSlot("CurrentWorker"), this);
					completeArgs = DoWork(genericArg);
				}
				catch (Exception e) {
					completeArgs = new WorkerCompleteEventArgs(e);
				}
				finally {
					Thread.SetData(Thread.GetNamedDataSlot("CurrentWorker"), null);
				}
			}

			lock(this) {
				m_currentState = WorkerState.Complete;
			}
			DispatchCompleteEvent(completeArgs);
			m_workerCompleteEvent.Set();
			// EndInvoke waits for each queued handler. This pool thread is held until the UI
			// thread has run them all.
			DoEndInvokes();
		}

		/// <summary>
		/// Returns true if the cancel flag has been set for this worker.
		/// </summary>
		/// <returns>
		/// True if the operation has been canceled.
		/// </returns>
		public bool IsCancelRequested() {
			bool requested;
			lock(this) {
				requested = m_cancelRequested;
			}
			return requested;
		}

		/// <summary>
		/// DoWork must be overriden by classes that inherit from
		/// WorkerBase.  This is the function code that runs on a
		/// background thread.
		/// </summary>
		/// <param name="genericArg">
		/// Generic argument passed in from the call to Start().
		/// </param>
		/// <returns>
		/// A WorkerCompleteEventArgs object that gets passed into the
		/// complete event handler upon completion.
		/// </returns>
		protected abstract WorkerCompleteEventArgs DoWork(object genericArg);

		/// <summary>
		/// If any Progress event handlers exist, this method will
		/// schedule their invocation on the main application thread.
		/// </summary>
		/// <param name="progressArgs">
		/// A class derived from WorkerProgressEventArgs.
		/// </param>
		protected void DispatchProgressEvent(WorkerProgressEventArgs progressArgs) {
			// With no subscribers nothing is queued. The handler runs later on the context thread
			// and gets this same args object, so changing it after dispatch changes what the
			// handler sees.
			if (Progress != null) {
				// Take the opportunity to cleanup old async results.
				DoEndInvokesIfPossible();
				IAsyncResult asyncResult =
					m_delegateContext.BeginInvoke(Progress,
												  new object[] { this, progressArgs  });
				lock (m_asyncResults) {
					m_asyncResults.Add(asyncResult);
				}
			}
		}

		private void DispatchCompleteEvent(WorkerCompleteEventArgs completeArgs) {
			m_completeEventArgs = completeArgs;
			if (Complete != null) {
				// Take the opportunity to cleanup old async results.
				DoEndInvokesIfPossible();
				IAsyncResult asyncResult =
					m_delegateContext.BeginInvoke(Complete,
												  new object[] { this, completeArgs });
				lock (m_asyncResults) {
					m_asyncResults.Add(asyncResult);
				}
			}
		}

		/// <summary>
		/// Worker object implementations can use this function
		/// to cause the overloaded MessageDelegate function to
		/// get executed from the main application context in
		/// a way that can be passed to other functions.
		/// </summary>
		public object DoUIInvoke(Delegate uiDelegate, object[] args) {
			return m_delegateContext.Invoke(uiDelegate, args);
		}

		/// <summary>
		/// Removes completed results only from the front, in order, and stops at the first one
		/// still pending. Exceptions thrown by handlers are discarded.
		/// </summary>
		private void DoEndInvokesIfPossible() {
			lock (m_asyncResults) {
				while (m_asyncResults.Count > 0) {
					IAsyncResult asyncResult = (IAsyncResult)m_asyncResults[0];
					if (asyncResult.IsCompleted == false)
						break;
					try {
						m_delegateContext.EndInvoke(asyncResult);
					}
					catch {
					}
					// Want to continue processing other end invokes.
					m_asyncResults.RemoveAt(0);
				}
			}
		}

		private void DoEndInvokes() {
			lock (m_asyncResults) {
				foreach (IAsyncResult asyncResult in m_asyncResults) {
					try {
						m_delegateContext.EndInvoke(asyncResult);
					}
					catch (Exception) {
					}
				}
			}
		}

		/// <summary>
		/// Returns the current state of the worker object.
		/// </summary>
		public WorkerState State {
			get {
				WorkerState stateCopy;
				lock(this) {
					stateCopy = m_currentState;
				}
				return stateCopy;
			}
		}
		/// <summary>
		/// Null until DoWorkWrapper dispatches the completion.
		/// </summary>
		public WorkerCompleteEventArgs CompleteEventArgs {
			get {
				WorkerCompleteEventArgs completeArgsCopy;
				lock(this) {
					completeArgsCopy = m_completeEventArgs;
				}
				return completeArgsCopy;
			}
		}
	}
}
