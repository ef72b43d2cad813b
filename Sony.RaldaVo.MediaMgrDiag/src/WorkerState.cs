namespace Sony.RaldaVo.MediaMgrDiag {
	/// <summary>
	/// Lifecycle states of a worker object.
	/// </summary>
	public enum WorkerState {
		/// <summary>
		/// Numbering starts at 1, so default(WorkerState) is no named state.
		/// </summary>
		Constructed = 1,
		Started = 2,
		Working = 3,
		Complete = 4,
	}
}
