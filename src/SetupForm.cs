/*
 * Drives the installer from a small window. When the form loads, Fetch runs
 * installer.FetchManifest on a background thread through Start. When that succeeds, the window
 * shows the version and download size, and the action button becomes Install. Install runs
 * installer.Run the same way and ends on Close. While a step runs, a 200 ms UI timer polls the
 * installer's shared status and byte counters. Finished comes back on the window's thread and
 * either shows the result, offers Retry, or closes the window after a cancel.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BraroNix.WebSetup
{
	/// The setup window: fetches the feed, takes the install folder and drives Installer.Run.
	sealed class SetupForm : Form
	{
		readonly Installer installer;
		readonly Label version = new Label(), status = new Label(), bytes = new Label();
		readonly TextBox folder = new TextBox();
		readonly Button browse = new Button { Text = "..." }, action = new Button(), cancel = new Button();
		/// <summary>
		/// ShowProgress scales to thousandths, so the bar moves smoothly even on large downloads.
		/// </summary>
		readonly ProgressBar progress = new ProgressBar { Maximum = 1000 };
		/// <summary>
		/// The Windows Forms timer ticks on the window's thread, so ShowProgress may touch controls
		/// directly.
		/// </summary>
		readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
		/// <summary>
		/// Non-null only while a step's thread runs: Start sets it, Finished clears it, and
		/// OnFormClosing defers closing while it is set.
		/// </summary>
		Thread work;
		// What the action button does: Install, then Retry of the step that failed, then Close.
		Action next;
		/// <summary>
		/// Set only after Run succeeds; it stops OnFormClosing from deleting the stage of a
		/// finished install.
		/// </summary>
		bool installed;

		public SetupForm(Installer installer)
		{
			this.installer = installer;
			Text = "BraroNix";
			ClientSize = new Size(480, 200);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			version.SetBounds(12, 12, 456, 20);
			var label = new Label { Text = Localizer.Choose("Папка встановлення:", "Install folder:") };
			label.SetBounds(12, 40, 456, 20);
			folder.SetBounds(12, 62, 420, 22);
			browse.SetBounds(438, 61, 30, 24);
			status.SetBounds(12, 96, 456, 20);
			progress.SetBounds(12, 118, 456, 20);
			bytes.SetBounds(12, 140, 456, 20);
			action.SetBounds(282, 166, 90, 26);
			cancel.SetBounds(378, 166, 90, 26);
			cancel.Text = Localizer.Choose("Скасувати", "Cancel");
			Controls.AddRange(new Control[] { version, label, folder, browse, status, progress, bytes, action, cancel });
			AcceptButton = action;

			folder.Text = Installer.DefaultDir();
			browse.Click += (s, e) => Browse();
			// The handler reads next at click time, so the button always does whatever step was
			// assigned last.
			action.Click += (s, e) => next();
			cancel.Click += (s, e) => Close();
			timer.Tick += (s, e) => ShowProgress();
			Load += (s, e) => Fetch();
		}

		void Fetch()
		{
			// Pointing next at this step first means a failure leaves the button retrying the
			// fetch; success replaces it with Install.
			next = Fetch;
			Start(installer.FetchManifest, () =>
			{
				version.Text = string.Format(Localizer.Choose("Версія {0}, завантаження {1}", "Version {0}, download {1}"),
					installer.Manifest.Version, Localizer.Size(installer.Manifest.TotalSize));
				status.Text = "";
				action.Text = Localizer.Choose("Встановити", "Install");
				next = Install;
			});
		}

		void Install()
		{
			next = Install;
			// The folder is taken at click time, and Start then disables the box so it cannot
			// change mid-run.
			installer.InstallDir = folder.Text;
			Start(installer.Run, () =>
			{
				ShowProgress();
				status.Text = Localizer.Choose("BraroNix встановлено.", "BraroNix is installed.");
				action.Text = Localizer.Choose("Закрити", "Close");
				next = Close;
				installed = true;
				cancel.Enabled = false;
			});
		}

		void Browse()
		{
			using (var d = new FolderBrowserDialog { SelectedPath = folder.Text })
				if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
		}

		/// Runs one step of the installer off the window's thread; a failure offers Retry of that step.
		void Start(Action job, Action succeeded)
		{
			// Cancel stays enabled so the user can stop the step; the other inputs are locked so
			// no second step can start.
			action.Enabled = folder.Enabled = browse.Enabled = false;
			timer.Start();
			work = new Thread(() =>
			{
				Exception error = null;
				try { job(); }
				catch (Exception e) { error = e; }
				// BeginInvoke posts Finished to the window's thread, because controls must not be
				// touched from the worker, and lets the worker end without waiting.
				BeginInvoke((Action)(() => Finished(error, succeeded)));
			}) { IsBackground = true, Name = "setup" };
			work.Start();
		}

		void Finished(Exception error, Action succeeded)
		{
			// Clearing work first lets the Close below pass through OnFormClosing to the stage
			// cleanup instead of being deferred again.
			work = null;
			timer.Stop();
			// Cancel or closing the window asked for the stop: the stage goes with the window.
			if (installer.Cancel)
			{
				Close();
				return;
			}
			action.Enabled = folder.Enabled = browse.Enabled = true;
			if (error == null)
			{
				succeeded();
				return;
			}
			Log.Write("setup failed: " + error);
			status.Text = error.Message;
			// next is left at the step that failed, so Retry reruns that step.
			action.Text = Localizer.Choose("Повторити", "Retry");
		}

		void ShowProgress()
		{
			status.Text = installer.Status + (installer.Retrying ? " " + Localizer.Choose("(повторна спроба…)", "(retrying…)") : "");
			// Interlocked.Read keeps the 64-bit counters from tearing while the worker updates
			// them.
			long done = Interlocked.Read(ref installer.BytesDone), total = Interlocked.Read(ref installer.BytesTotal);
			if (total <= 0) return;
			// For example, 2,500,000 of 5,000,000 bytes gives 500; Math.Min caps the value at 1000
			// if done ever passes total.
			progress.Value = (int)Math.Min(1000, done * 1000 / total);
			bytes.Text = Localizer.Size(done) + " / " + Localizer.Size(total);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (work != null)
			{
				// The window closes once the work has stopped (see Finished).
				installer.Cancel = true;
				// The window stays open until the worker sees Cancel and Finished closes it.
				e.Cancel = true;
				action.Enabled = cancel.Enabled = false;
				return;
			}
			// Closing before a successful install drops the staged files through DeleteStage.
			if (!installed) installer.DeleteStage();
			base.OnFormClosing(e);
		}
	}
}
