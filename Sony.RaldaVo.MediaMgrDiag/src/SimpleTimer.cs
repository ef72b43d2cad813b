namespace Sony.RaldaVo.MediaMgrDiag {
	using System.Diagnostics;

	/// <summary>
	/// Measures the time since the timer was created.
	/// </summary>
	public class SimpleTimer {
		/// <summary>
		/// Starts timing when constructed, so create it right where measuring should begin.
		/// </summary>
		private Stopwatch m_stopwatch = Stopwatch.StartNew();

		public long GetElapsedMilliseconds() {
			return m_stopwatch.ElapsedMilliseconds;
		}
	}
}
