/*
 * Runs one worker in a window. OnLoad subscribes to Progress and Complete, then starts the worker
 * with the form itself as the first argument. Each progress event adds a line and moves the bar;
 * completion adds a closing line and relabels the button. The button's action follows the worker's
 * State, not its label.
 */
namespace Sony.RaldaVo.MediaMgrDiag {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Window that starts a worker when it loads, lists each of its progress
	/// messages and shows how it ended.  Its button cancels the worker while
	/// it runs and closes the window after it completes.
	/// </summary>
	public class WorkerForm : Form {
		private WorkerBase m_worker;
		private bool m_exitOnSuccess;
		private ListBox m_messages = new ListBox();
		private ProgressBar m_progressBar = new ProgressBar();
		private Button m_button = new Button();

		public WorkerForm(WorkerBase worker, string title, bool exitOnSuccess) {
			m_worker = worker;
			m_exitOnSuccess = exitOnSuccess;
			Text = title;
			ClientSize = new Size(520, 320);
			m_messages.Dock = DockStyle.Fill;
			m_progressBar.Dock = DockStyle.Bottom;
			m_button.Dock = DockStyle.Bottom;
			m_button.Text = "Cancel";
			m_button.Click += new EventHandler(HandleButtonClick);
			Controls.Add(m_messages);
			Controls.Add(m_progressBar);
			Controls.Add(m_button);
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			m_worker.Progress += new WorkerProgressEventHandler(HandleProgress);
			m_worker.Complete += new WorkerCompleteEventHandler(HandleComplete);
			m_worker.Start(this, null);
		}

		private void HandleProgress(object sender, WorkerProgressEventArgs e) {
			m_messages.Items.Add(e.Description);
			// Minimum and Maximum are set before Value, because a Value outside the current range
			// makes ProgressBar throw ArgumentOutOfRangeException.
			m_progressBar.Minimum = e.Min;
			m_progressBar.Maximum = e.Max;
			m_progressBar.Value = e.Value;
		}

		private void HandleComplete(object sender, WorkerCompleteEventArgs e) {
			// A cancel requested through the button counts as canceled even when the completion
			// args do not report one.
			bool canceled = e.WasCanceled || m_worker.IsCancelRequested();
			if (e.WorkerException != null) {
				m_messages.Items.Add("ERROR: " + e.WorkerException.Message);
			}
			else if (canceled) {
				m_messages.Items.Add("Canceled.");
			}
			else {
				m_messages.Items.Add("Done.");
			}
			m_button.Text = "Close";
			// The window closes by itself only when that was asked for and the run had no error
			// and no cancel; otherwise it stays open with the Close button.
			if (m_exitOnSuccess && e.WorkerException == null && !canceled) {
				Close();
			}
		}

		private void HandleButtonClick(object sender, EventArgs e) {
			if (m_worker.State == WorkerState.Complete) {
				Close();
			}
			else {
				m_worker.RequestCancel();
			}
		}
	}
}
