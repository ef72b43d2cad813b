namespace Sony.RaldaVo.MediaMgrDiag {
	using System;

	/// <summary>
	/// Handler type for the WorkerBase.Progress event.
	/// </summary>
	public delegate void WorkerProgressEventHandler(object sender,
													WorkerProgressEventArgs e);

	/// <summary>
	/// Event arguments passed into a WorkerBase.Progress event handler.
	/// </summary>
	public class WorkerProgressEventArgs : EventArgs {
		private int m_maxValue;
		private int m_minValue;
		private int m_currentValue;
		private int m_percentageDone;
		private object m_genericStatus;
		private string m_description;

		/// <summary>
		/// The default range is 0 to 100, starting at 0.
		/// </summary>
		public WorkerProgressEventArgs() : this(0, 100, 0, null) {
		}

		public WorkerProgressEventArgs(int min, int max,
									   int currentValue) :
			this(min, max, currentValue, null) {
		}

		public WorkerProgressEventArgs(int min, int max, int currentValue,
									   object genericStatus) :
			this(min, max, currentValue, genericStatus, null) {
		}

		public WorkerProgressEventArgs(WorkerProgressEventArgs copy) :
			this(copy.Min, copy.Max, copy.Value, copy.GenericStatus, copy.Description) {
		}

		public WorkerProgressEventArgs(int min, int max, int currentValue,
									   object genericStatus,
									   string description) {

			m_minValue = min;
			m_maxValue = max;
			m_currentValue = currentValue;
			m_genericStatus = genericStatus;
			m_description = description;
			BoundValue();
			CalculateProgressPercentage();
		}

		/// <summary>
		/// Textual description of the progress being made.
		/// </summary>
		public string Description {
			get {
				return m_description;
			}
			set {
				m_description = value;
			}
		}

		/// <summary>
		/// Upper bound of the progress range.
		/// </summary>
		public int Max {
			get {
				return m_maxValue;
			}
			set {
				m_maxValue = value;
				// Setting Max below Min pulls Min down to it. For example, Min 10 with Max set to
				// 5 gives a range of 5 to 5 and a value of 5.
				m_minValue = Math.Min(m_minValue, m_maxValue);
				BoundValue();
				CalculateProgressPercentage();
			}
		}

		/// <summary>
		/// Lower bound of the progress range.
		/// </summary>
		public int Min {
			get {
				return m_minValue;
			}
			set {
				m_minValue = value;
				m_maxValue = Math.Max(m_maxValue, m_minValue);
				BoundValue();
				CalculateProgressPercentage();
			}
		}

		/// <summary>
		/// Current progress value, kept within the Min and Max bounds.
		/// </summary>
		public int Value {
			get {
				return m_currentValue;
			}
			set {
				m_currentValue = value;
				BoundValue();
				CalculateProgressPercentage();
			}
		}

		/// <summary>
		/// Percentage of the range between Min and Max that has been reached.
		/// </summary>
		public int PercentageDone {
			get {
				return m_percentageDone;
			}
		}

		/// <summary>
		/// Allows the caller to pass along additional progress indication
		/// parameters for picky display by the user.
		/// </summary>
		public object GenericStatus {
			get {
				return m_genericStatus;
			}
			set {
				m_genericStatus = value;
			}
		}

		/// <summary>
		/// The constructor does not reorder Min and Max. With Min 10, Max 5 and value 7, the value
		/// is clamped to 5 and then to 10.
		/// </summary>
		private void BoundValue() {
			m_currentValue = m_currentValue > m_maxValue ? m_maxValue : m_currentValue;
			m_currentValue = m_currentValue < m_minValue ? m_minValue : m_currentValue;
		}
 
		private void CalculateProgressPercentage() {
			// A zero-width range reports 0 percent instead of dividing by zero.
			if (m_maxValue == m_minValue) {
				m_percentageDone = 0;
				return;
			}
			// The long cast keeps the times-100 product from overflowing int. For example, value 4
			// in the range 0 to 5 gives 400 / 5 = 80.
			m_percentageDone = (int) ((long) (m_currentValue - m_minValue) * 100 /
				(m_maxValue - m_minValue));
		}
	}
}
