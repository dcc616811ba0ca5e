/*
 * Installs a game from a feed and can remove it again, both for the current user only.
 * Installer.Run fetches the manifest if none is set and skips files already in the install folder
 * whose size and hash match. It groups the remaining chunks by hash, so each distinct chunk is
 * downloaded once by up to four threads and written into every staged file that needs it. Files
 * are moved into place only after every staged file matches its whole-file hash and the game is
 * not running; registry keys and shortcuts are then written and the staging folder deleted.
 * Uninstall.Run relaunches a temporary copy of the executable, which removes known and recorded
 * top-level entries, clears matching registry keys and schedules deletion of its own file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace BraroNix.WebSetup
{
	/// <summary>
	/// One instance holds the state of an install; Status, Cancel, Retrying and the byte counters
	/// are updated while Run works, partly from download threads.
	/// </summary>
	sealed class Installer
	{
		/// <summary>
		/// Holds InstallDir, Version and Items, written by Register and read by DefaultDir and
		/// Uninstall.Remove.
		/// </summary>
		public const string RegClient = "Software\\BraroNix\\Client";

		public const string RegUninstall = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BraroNix";

		public const string Launcher = "BraroNix Launcher.exe";

		public const string Uninstaller = "Uninstall BraroNix.exe";

		/// <summary>
		/// Upper bound on download threads; Download starts the smaller of this and the number of
		/// distinct chunks.
		/// </summary>
		const int Workers = 4;

		/// <summary>
		/// Base address to which "latest.json" and "chunks/..." are appended with no separator, so
		/// it has to end with one.
		/// </summary>
		public string FeedUrl = Feed.Production;

		/// <summary>
		/// Required by Run; DeleteStage does nothing while it is null.
		/// </summary>
		public string InstallDir;

		/// <summary>
		/// Run fetches it when null, so a caller that already called FetchManifest avoids a second
		/// request.
		/// </summary>
		public Manifest Manifest;

		public volatile string Status = "";

		/// <summary>
		/// Polled by CheckCancel between reads, chunks and retry pauses; setting it makes the
		/// running work throw OperationCanceledException.
		/// </summary>
		public volatile bool Cancel;

		/// <summary>
		/// True while Get pauses between failed attempts, cleared by the next success.
		/// </summary>
		public volatile bool Retrying;

		/// <summary>
		/// Starts with the bytes of chunks already verified, then grows as each chunk is written to
		/// each of its targets.
		/// </summary>
		public long BytesDone;

		/// <summary>
		/// Sum of the sizes of the files that still need work, not of the whole manifest.
		/// </summary>
		public long BytesTotal;

		/// <summary>
		/// Raw bytes read from the network, compressed and including attempts that later failed.
		/// </summary>
		public long NetBytes;

		/// <summary>
		/// Pause in seconds after each failed attempt: six entries allow seven attempts in all,
		/// with at most 60 seconds of waiting.
		/// </summary>
		static readonly int[] RetryDelays = { 1, 2, 4, 8, 15, 30 };
		/// <summary>
		/// Keys "path|offset" of chunks known to be correct in the staged file; kept across Run
		/// calls on this instance and always used under its own lock.
		/// </summary>
		readonly HashSet<string> verified = new HashSet<string>();

		/// <summary>
		/// A file that must be fetched and the staging path it is built in.
		/// </summary>
		sealed class FileJob
		{
			public FileEntry Entry;
			public string Staged;
		}

		/// <summary>
		/// One place a downloaded chunk must be written: staged file, byte offset and its verified
		/// key.
		/// </summary>
		sealed class Target
		{
			public FileJob Job;
			public long Offset;
			public string Key;
		}

		/// <summary>
		/// A distinct chunk hash with every place in every file where that chunk belongs.
		/// </summary>
		sealed class ChunkJob
		{
			public Chunk Chunk;
			public List<Target> Targets = new List<Target>();
		}

		/// <summary>
		/// Uses the recorded InstallDir only when it is a rooted path; a missing key, a bad value
		/// or a registry error all give the LocalAppData\Programs default.
		/// </summary>
		public static string DefaultDir()
		{
			try
			{
				using (var k = Registry.CurrentUser.OpenSubKey(RegClient))
				{
					var dir = k == null ? null : k.GetValue("InstallDir") as string;
					if (!string.IsNullOrEmpty(dir) && Path.IsPathRooted(dir)) return dir;
				}
			}
			catch { }
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\BraroNix Game");
		}

		/// Files are staged outside the install folder (under the local application data folder when it is
		/// on the same drive, else in a sibling .download folder); they are moved into place once everything has been checked.
		public static string StageFor(string install)
		{
			// Example: install at D:\Games\BraroNix with LocalAppData on C: gives
			// D:\Games\BraroNix.download, which keeps staging on the install drive.
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			if (string.Equals(Path.GetPathRoot(install), Path.GetPathRoot(appData), StringComparison.OrdinalIgnoreCase))
				return Path.Combine(appData, "BraroNix\\UnityClient\\setup");
			var trimmed = install.TrimEnd('\\', '/');
			var name = Path.GetFileName(trimmed);
			var parent = Path.GetDirectoryName(trimmed);
			// When trimming leaves no folder name or no parent, as for a drive root, a fixed
			// folder on that root is used.
			if (string.IsNullOrEmpty(name) || parent == null) return Path.Combine(Path.GetPathRoot(install), "BraroNix.download");
			return Path.Combine(parent, name + ".download");
		}

		public void DeleteStage()
		{
			if (InstallDir == null) return;
			try
			{
				var fullDir = Path.GetFullPath(InstallDir);
				// Recomputes the staging folder the same way Run does, so both always agree on the
				// path.
				var workDir = StageFor(fullDir);
				if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
				// If the install folder was just created for this, take the empty parent back out
				var parent = Path.GetDirectoryName(workDir);
				// The suffix check limits this to the sibling layout; the parent is removed only
				// if it is not a drive root and is empty.
				if (workDir.EndsWith(".download", StringComparison.Ordinal) && !Directory.Exists(fullDir) &&
					parent != null && Path.GetPathRoot(parent) != parent && Directory.Exists(parent) &&
					Directory.GetFileSystemEntries(parent).Length == 0) Directory.Delete(parent);
			}
			catch (Exception e)
			{
				Log.Write("stage cleanup: " + e.Message);
			}
		}

		void CheckCancel()
		{
			if (Cancel) throw new OperationCanceledException();
		}

		/// <summary>
		/// Makes one GET with 30-second timeouts and returns the whole body, polling Cancel after
		/// every 64 KB read.
		/// </summary>
		byte[] GetOnce(string url)
		{
			var http = (HttpWebRequest)WebRequest.Create(url);
			http.Timeout = 30000;
			http.ReadWriteTimeout = 30000;
			http.AllowAutoRedirect = false; // feeds must not bounce us to anywhere else
			http.UserAgent = "BraroNixSetup/0.2.25";
			using (var resp = (HttpWebResponse)http.GetResponse())
			{
				// With redirects disabled a 3xx reaches this point and is rejected like any other
				// status that is not 200.
				if (resp.StatusCode != HttpStatusCode.OK) throw new WebException("HTTP " + (int)resp.StatusCode);
				using (var s = resp.GetResponseStream())
				{
					// Capacity comes from Content-Length capped at 64 MiB, or 64 KB when the
					// length is unknown; the stream still grows past it if needed.
					var ms = new MemoryStream(resp.ContentLength > 0 ? (int)Math.Min(resp.ContentLength, 64 << 20) : 64 << 10);
					var buf = new byte[64 << 10];
					int n;
					while ((n = s.Read(buf, 0, buf.Length)) > 0)
					{
						CheckCancel();
						ms.Write(buf, 0, n);
						Interlocked.Add(ref NetBytes, n);
					}
					return ms.ToArray();
				}
			}
		}

		/// Downloads and checks; failures are retried with growing pauses (Cancel stops at once).
		byte[] Get(string url, Func<byte[], byte[]> check)
		{
			// Exceptions from the check delegate are retried like network errors, so a bad hash
			// means a fresh download; attempt 6 failing rethrows the last error.
			for (var attempt = 0;; attempt++)
			{
				CheckCancel();
				try
				{
					var data = check(GetOnce(url));
					Retrying = false;
					return data;
				}
				catch (Exception e)
				{
					if (e is OperationCanceledException || attempt >= RetryDelays.Length) throw;
					Log.Write("retry " + (attempt + 1) + " " + url + ": " + e.Message);
					Retrying = true;
					// Sleeps in 100 ms steps so Cancel takes effect quickly; after the fourth
					// failure, for instance, the pause is 8 s, 80 steps.
					for (var waited = 0; waited < RetryDelays[attempt] * 10; waited++)
					{
						CheckCancel();
						Thread.Sleep(100);
					}
				}
			}
		}

		public void FetchManifest()
		{
			Status = Localizer.Choose("Отримую відомості про версію…", "Getting the version information…");
			Manifest m = null;
			// Milliseconds since the Unix epoch, passed to Feed.Verify as the current time.
			var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
			Get(FeedUrl + "latest.json", data =>
			{
				// Verification runs inside Get, so a manifest that fails it is fetched again with
				// the same retries.
				m = Feed.Verify(Encoding.UTF8.GetString(data), now);
				return data;
			});
			// Set only after a successful Get; a final failure leaves Manifest unchanged.
			Manifest = m;
			Log.Write("manifest " + m.Version + ": " + m.Files.Count + " files, " + m.TotalSize + " bytes");
		}

		/// <summary>
		/// The size is used only as starting capacity; the caller compares the real length.
		/// </summary>
		static byte[] Gunzip(byte[] gz, int size)
		{
			using (var src = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
			using (var dst = new MemoryStream(size))
			{
				src.CopyTo(dst);
				return dst.ToArray();
			}
		}

		static string Local(string root, string path)
		{
			// Manifest paths use forward slashes and are turned into Windows separators under the
			// given root.
			return Path.Combine(root, path.Replace('/', '\\'));
		}

		public void Run()
		{
			if (Manifest == null) FetchManifest();
			var m = Manifest;
			var install = Path.GetFullPath(InstallDir);
			var staged = Path.Combine(StageFor(install), "files");

			// ---- what already looks right ------------------------------------------------
			Status = Localizer.Choose("Перевіряю наявні файли…", "Checking the files already here…");
			var missing = new List<FileJob>();
			foreach (var f in m.Files)
			{
				CheckCancel();
				var local = Local(install, f.Path);
				// The cheap length test comes first, so files of the wrong size are never hashed.
				if (File.Exists(local) && new FileInfo(local).Length == f.Size && Feed.HashFile(local) == f.Sha) continue;
				missing.Add(new FileJob { Entry = f, Staged = Local(staged, f.Path) });
			}

			// ---- carry over what an interrupted try already brought, queue the rest
			var pending = new List<ChunkJob>();
			var byHash = new Dictionary<string, ChunkJob>();
			long total = 0, done = 0;
			foreach (var job in missing)
			{
				CheckCancel();
				var f = job.Entry;
				total += f.Size;
				Directory.CreateDirectory(Path.GetDirectoryName(job.Staged));
				// A staged file is trusted for resuming only when it already has the exact final
				// size; any other file is resized and its chunks are fetched.
				var resuming = File.Exists(job.Staged) && new FileInfo(job.Staged).Length == f.Size;
				using (var fs = new FileStream(job.Staged, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
				using (var sha = SHA256.Create())
				{
					// Fixing the length up front lets workers write chunks at any offset in any
					// order.
					if (!resuming) fs.SetLength(f.Size);
					long offset = 0;
					foreach (var ch in f.Chunks)
					{
						// Example: the chunk at offset 4194304 of "a/b.dat" has key
						// "a/b.dat|4194304".
						var key = f.Path + "|" + offset;
						bool known;
						lock (verified) known = verified.Contains(key);
						if (!known && resuming)
						{
							var buf = new byte[ch.Size];
							fs.Position = offset;
							int at = 0, k;
							while (at < ch.Size && (k = fs.Read(buf, at, ch.Size - at)) > 0) at += k;
							// A chunk counts as present only if the full chunk could be read and
							// its SHA-256 matches.
							known = at == ch.Size && Feed.Hex(sha.ComputeHash(buf)) == ch.Sha;
							if (known) lock (verified) verified.Add(key);
						}
						if (known)
						{
							done += ch.Size;
						}
						else
						{
							ChunkJob cj;
							// Chunks are keyed by hash, so identical data inside one file or
							// across files is queued once and gets several targets.
							if (!byHash.TryGetValue(ch.Sha, out cj))
							{
								cj = new ChunkJob { Chunk = ch };
								byHash[ch.Sha] = cj;
								pending.Add(cj);
							}
							cj.Targets.Add(new Target { Job = job, Offset = offset, Key = key });
						}
						offset += ch.Size;
					}
				}
			}
			BytesTotal = total;
			// Interlocked because other threads may read the counter while it is reset.
			Interlocked.Exchange(ref BytesDone, done);

			// ---- enough free space, then the download from the feed, with retries
			try
			{
				var disk = new DriveInfo(Path.GetPathRoot(install));
				// Example: 3 GB to install with 1 GB already present needs 2 GB plus 200 MiB free
				// on the install drive, which also holds the staging folder.
				var need = total - done + (200L << 20); // what is still to come plus a safety margin
				if (disk.AvailableFreeSpace < need)
					throw new IOException(string.Format(
						Localizer.Choose("Недостатньо місця на диску {0}: потрібно ще {1}.", "Not enough space on {0}: {1} more is needed."),
						disk.Name, Localizer.Size(need - disk.AvailableFreeSpace)));
			}
			catch (ArgumentException) { }

			Download(pending);

			// ---- after the download: every file must match its own hash, and the game must be closed
			Status = Localizer.Choose("Перевіряю файли…", "Checking the files…");
			foreach (var job in missing)
			{
				CheckCancel();
				// Chunk hashes alone are not enough; the whole file must match the manifest hash.
				if (Feed.HashFile(job.Staged) != job.Entry.Sha)
				{
					try { File.Delete(job.Staged); } catch { }
					// Forgetting the file's chunk keys and deleting it makes a later Run fetch
					// that file from scratch.
					lock (verified)
						verified.RemoveWhere(k => k.StartsWith(job.Entry.Path + "|", StringComparison.Ordinal));
					throw new InvalidDataException("UPDATE_FILE_HASH " + job.Entry.Path);
				}
			}

			CheckCancel();
			// Checked only after everything is staged and verified, just before files in the
			// install folder are replaced.
			if (Native.GameRunning(install))
				throw new IOException(Localizer.Choose("BraroNix запущено. Закрийте гру й натисніть «Повторити».",
					"BraroNix is running. Close the game and press Retry."));

			Status = Localizer.Choose("Встановлюю…", "Installing…");
			Directory.CreateDirectory(install);
			foreach (var job in missing)
			{
				var dst = Local(install, job.Entry.Path);
				Directory.CreateDirectory(Path.GetDirectoryName(dst));
				if (File.Exists(dst))
				{
					// Clearing attributes lets read-only files be deleted.
					File.SetAttributes(dst, FileAttributes.Normal);
					File.Delete(dst);
				}
				File.Move(job.Staged, dst); // same drive; the staging folder is removed right after
			}
			// Registration happens only after every file has been moved into place.
			Register(install, m);
			DeleteStage();
			Log.Write("installed " + m.Version + " in " + install + ": " + missing.Count + " files downloaded, " + NetBytes + " bytes from the network");
		}

		/// Chunks are fetched in parallel; a chunk shared by several files is fetched once and written to each.
		void Download(List<ChunkJob> pending)
		{
			if (pending.Count == 0) return;
			Status = Localizer.Choose("Завантажую гру…", "Downloading the game…");
			var queue = new Queue<ChunkJob>(pending);
			Exception failure = null;
			var threads = new List<Thread>();
			// Never more threads than chunks; an empty list has already returned.
			var workers = Math.Min(Workers, pending.Count);
			for (var i = 0; i < workers; i++)
			{
				var t = new Thread(() =>
				{
					for (;;)
					{
						ChunkJob cj;
						lock (queue)
						{
							// Once any worker records a failure the others take no new chunks,
							// though chunks already running finish.
							if (failure != null || queue.Count == 0) break;
							cj = queue.Dequeue();
						}
						try
						{
							var ch = cj.Chunk;
							// Decompression, length and hash checks run inside Get, so a corrupt
							// chunk is downloaded again before counting as a failure.
							var data = Get(FeedUrl + "chunks/" + ch.Sha + ".gz", gz =>
							{
								var raw = Gunzip(gz, ch.Size);
								if (raw.Length != ch.Size || Feed.Hex(SHA256.Create().ComputeHash(raw)) != ch.Sha)
									throw new InvalidDataException("UPDATE_CHUNK_HASH");
								return raw;
							});
							foreach (var tg in cj.Targets)
							{
								// Locking on the job keeps writes to one staged file from
								// overlapping when two chunks of the same file arrive together.
								lock (tg.Job)
								{
									using (var fs = new FileStream(tg.Job.Staged, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
									{
										fs.Position = tg.Offset;
										fs.Write(data, 0, data.Length);
									}
								}
								// Recording the key lets a later Run on this instance skip
								// rereading this chunk when it resumes.
								lock (verified) verified.Add(tg.Key);
								Interlocked.Add(ref BytesDone, data.Length);
							}
						}
						catch (Exception e)
						{
							// Only the first error is kept; later ones are dropped.
							lock (queue) if (failure == null) failure = e;
							break;
						}
					}
				}) { IsBackground = true, Name = "download" };
				threads.Add(t);
				t.Start();
			}
			foreach (var t in threads) t.Join();
			// Cancellation keeps its own type so callers can tell it apart; any other failure
			// becomes an IOException carrying the first error as its inner exception.
			if (failure is OperationCanceledException) throw new OperationCanceledException();
			if (failure != null) throw new IOException(failure.Message, failure);
		}

		void Register(string install, Manifest m)
		{
			// The running executable is copied in as the uninstaller unless it is already that
			// file.
			var self = Application.ExecutablePath;
			var uninstaller = Path.Combine(install, Uninstaller);
			if (!string.Equals(Path.GetFullPath(self), uninstaller, StringComparison.OrdinalIgnoreCase))
				File.Copy(self, uninstaller, true);

			// Top-level entries this version owns, handed to the uninstaller on removal.
			var items = new List<string>();
			foreach (var f in m.Files)
			{
				// Only the first path segment is kept, so "Data/x/y" and "Data/z" both record
				// "Data".
				var top = f.Path.Split('/')[0];
				if (!items.Contains(top)) items.Add(top);
			}

			using (var k = Registry.CurrentUser.CreateSubKey(RegClient))
			{
				k.SetValue("InstallDir", install);
				k.SetValue("Version", m.Version);
				k.SetValue("Items", items.ToArray(), RegistryValueKind.MultiString);
			}
			using (var k = Registry.CurrentUser.CreateSubKey(RegUninstall))
			{
				k.SetValue("DisplayName", "BraroNix");
				k.SetValue("DisplayVersion", m.Version);
				k.SetValue("Publisher", "BraroNix");
				k.SetValue("DisplayIcon", Path.Combine(install, "BraroNix.exe"));
				k.SetValue("InstallLocation", install);
				k.SetValue("UninstallString", "\"" + uninstaller + "\"");
				// Size in kilobytes, capped at int.MaxValue to fit a DWORD.
				k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, m.TotalSize / 1024), RegistryValueKind.DWord);
				k.SetValue("NoModify", 1, RegistryValueKind.DWord);
				k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			}

			var exe = Path.Combine(install, Launcher);
			var icon = Path.Combine(install, "BraroNix.exe");
			var group = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BraroNix");
			Directory.CreateDirectory(group);
			Shortcut.Create(Path.Combine(group, "BraroNix.lnk"), exe, install, icon);
			Shortcut.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BraroNix.lnk"), exe, install, icon);
		}
	}

	static class Shortcut
	{
		// COM activation on Windows; under Mono it finds the stand-in class by its ProgId.
		static object Shell()
		{
			return Interaction.CreateObject("WScript.Shell");
		}

		/// <summary>
		/// The COM object is driven by late-bound InvokeMember calls; ",0" picks the first icon in
		/// the file.
		/// </summary>
		public static void Create(string lnkPath, string target, string workDir, string icon)
		{
			var shell = Shell();
			object link = null;
			try
			{
				link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
				var t = link.GetType();
				t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
				t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
				t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { icon + ",0" });
				t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
			}
			finally
			{
				// Both COM objects are released even when a call fails.
				if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
				if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
			}
		}

		/// <summary>
		/// Returns null for a missing file or any error reading the shortcut.
		/// </summary>
		public static string TargetOf(string lnkPath)
		{
			if (!File.Exists(lnkPath)) return null;
			var shell = Shell();
			object link = null;
			try
			{
				link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
				return link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string;
			}
			catch { return null; }
			finally
			{
				if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
				if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
			}
		}
	}

	static class Uninstall
	{
		/// <summary>
		/// Names always removed from the install folder, besides those recorded at install time.
		/// </summary>
		static readonly string[] Known = {
			"BraroNix_Data", "MonoBleedingEdge", "D3D12", "BraroNix.exe",
			Installer.Launcher, "UnityPlayer.dll", "GameAssembly.dll", "baselib.dll",
			"UnityCrashHandler64.exe", Installer.Uninstaller,
		};

		/// Copies itself to the temp folder and runs from there while the install folder is cleaned, so the folder can go away afterwards.
		public static int Run(Dictionary<string, string> args)
		{
			bool silent = args.ContainsKey("S");
			string dir;
			// With no "_dir" argument this is the first stage: confirm, copy to temp, start the
			// copy with the folder and this process id, and exit.
			if (!args.TryGetValue("_dir", out dir))
			{
				dir = Path.GetDirectoryName(Application.ExecutablePath);
				if (!silent && MessageBox.Show(string.Format(
					Localizer.Choose("Видалити BraroNix з папки\n{0}?\n\nЗбережений вхід і налаштування гри залишаться.",
						"Remove BraroNix from\n{0}?\n\nThe saved sign-in and the game's settings stay."), dir),
					"BraroNix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
				// The random eight-character name keeps separate runs from clashing.
				var temp = Path.Combine(Path.GetTempPath(), "BraroNix-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
				File.Copy(Application.ExecutablePath, temp, true);
				var child = new ProcessStartInfo(temp, "/uninstall \"/_dir=" + dir + "\" /_wait=" + Process.GetCurrentProcess().Id + (silent ? " /S" : ""));
				child.UseShellExecute = false;
				Process.Start(child);
				return 0;
			}
			string wait;
			if (args.TryGetValue("_wait", out wait))
			{
				// Waits up to 15 s for the first stage to exit so its executable in the install
				// folder is no longer locked.
				try { Process.GetProcessById(int.Parse(wait)).WaitForExit(15000); } catch { }
			}
			int result = 0;
			try
			{
				// Silent mode fails at once; otherwise the user retries until the game is closed
				// or cancels with result 1.
				while (Native.GameRunning(dir))
				{
					if (silent) throw new IOException("the game is running");
					if (MessageBox.Show(Localizer.Choose("BraroNix запущено. Закрийте гру й натисніть «Повторити».", "BraroNix is running. Close the game and press Retry."),
						"BraroNix", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) return 1;
				}
				Remove(dir);
				Log.Write("uninstalled " + dir);
				if (!silent) MessageBox.Show(Localizer.Choose("BraroNix видалено з комп'ютера.", "BraroNix was removed from this computer."),
					"BraroNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception e)
			{
				Log.Write("uninstall failed: " + e);
				if (!silent) MessageBox.Show(Localizer.Choose("Не вдалося видалити все: ", "Could not remove everything: ") + e.Message,
					"BraroNix", MessageBoxButtons.OK, MessageBoxIcon.Error);
				result = 1;
			}
			// The temporary copy removes its own file once it has exited.
			var die = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Application.ExecutablePath + "\"");
			die.CreateNoWindow = true;
			die.UseShellExecute = false;
			die.WindowStyle = ProcessWindowStyle.Hidden;
			Process.Start(die);
			return result;
		}

		static void Remove(string dir)
		{
			dir = Path.GetFullPath(dir);

			// Shortcuts go only when they point into this very folder.
			var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BraroNix.lnk");
			var group = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BraroNix");
			var lnk = Path.Combine(group, "BraroNix.lnk");
			foreach (var lnkPath in new[] { desktop, lnk })
				if (Native.Inside(Shortcut.TargetOf(lnkPath), dir)) File.Delete(lnkPath);
			if (Directory.Exists(group) && Directory.GetFileSystemEntries(group).Length == 0) Directory.Delete(group);

			// The known names plus the top-level entries recorded at install time for this folder;
			// anything else in the folder stays.
			var items = new List<string>(Known);
			bool mine = false;
			using (var k = Registry.CurrentUser.OpenSubKey(Installer.RegClient))
			{
				var d = k == null ? null : k.GetValue("InstallDir") as string;
				// The client key counts as this folder's only when its InstallDir resolves to the
				// same path, ignoring case and a trailing backslash.
				mine = d != null && string.Equals(Path.GetFullPath(d).TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
				var list = mine ? k.GetValue("Items") as string[] : null;
				// Recorded entries are added only when Feed.SafePath accepts them and they are
				// single names without "/", so nothing outside this folder is named.
				if (list != null) foreach (var s in list) if (Feed.SafePath(s) && !s.Contains("/") && !items.Contains(s)) items.Add(s);
			}
			foreach (var s in items)
			{
				var p = Path.Combine(dir, s);
				if (Directory.Exists(p)) Directory.Delete(p, true);
				else if (File.Exists(p))
				{
					File.SetAttributes(p, FileAttributes.Normal);
					File.Delete(p);
				}
			}
			// The folder itself goes only if nothing else is left in it.
			if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
			// Deleted before the next check, so only a matching InstallDir removes the client key.
			if (mine) Registry.CurrentUser.DeleteSubKeyTree(Installer.RegClient, false);

			using (var k = Registry.CurrentUser.OpenSubKey(Installer.RegUninstall))
			{
				var loc = k == null ? null : k.GetValue("InstallLocation") as string;
				// A matching InstallLocation alone is enough to remove the Windows uninstall
				// entry.
				if (loc != null && string.Equals(Path.GetFullPath(loc).TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) mine = true;
			}
			if (mine) Registry.CurrentUser.DeleteSubKeyTree(Installer.RegUninstall, false);
		}
	}
}
