/*
 * Updates the main program from an update.zip next to the updater. If the archive is missing, it
 * first reads the latest version number and downloads the archive. It then waits until no process
 * of the main program is running, renames the updater's own exe, and extracts the archive over the
 * install folder on a separate thread. Extractor events send progress and completion back to the
 * UI dispatcher. Both the success and the failure path delete the archive, start the main program
 * at most once and close the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SevenZip;

namespace OneCommanderUpdater
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Set in WaitAndUpdate and read later by the completion and error handlers, which delete
		/// the archive.
		/// </summary>
		string _archiveFullPath;
		/// <summary>
		/// Lets StartOC run only once, even if both the failure and completion paths reach it.
		/// </summary>
		bool ocStarted;
		
		public MainWindow()
		{
			InitializeComponent();
			WaitAndUpdate();
		}

		async void WaitAndUpdate()
		{
			var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			_archiveFullPath = Path.Combine(dir, "update.zip");

			// if archive is missing (e.g. auto-update started before OC updater could be downloaded), start downloading
			if (!File.Exists(_archiveFullPath))
			{
				WaitingMessage.Text = "Downloading update...";
				WaitingMessage.Visibility = Visibility.Visible;
				// Returns false when the version can't be read or the download throws, so the
				// updater gives up.
				if (!await DownloadUpdate())
				{
					MessageBox.Show("This program cannot be started directly. The One Commander needs to download the official update before this program can update it.");
					Close();
					return;
				}
			}
			
			WaitingMessage.Text = "Waiting for One Commander to close...";
			// Polling runs on the thread pool, so the UI keeps repainting while it waits.
			await Task.Run(WaitForOCToClose);
			WaitingMessage.Visibility = Visibility.Collapsed;
            pb.Visibility = Visibility.Visible;

            // Moves the running updater exe to the -temp name before extraction writes files into
            // the same folder; failures are swallowed, so extraction still proceeds.
            SwapExes(dir);

			Unpack(dir, _archiveFullPath);
		}

		void SwapExes(string dir)
		{
			try
			{
				var nameOfNewUpdater = Path.Combine(dir, "OneCommanderUpdater-temp.exe");
				var nameOfOldUpdater = Path.Combine(dir, "OneCommanderUpdater.exe");

				// File.Move throws if the target already exists, so any earlier temp copy is
				// removed first.
				if (File.Exists(nameOfNewUpdater))
				{
					File.Delete(nameOfNewUpdater);
				}

				File.Move(nameOfOldUpdater, nameOfNewUpdater);
			}
			catch
			{
			}
		}

		async Task WaitForOCToClose()
		{
			Process[] proc = null;
			// A null array forces the first check; the loop rechecks every 800 ms until no process
			// has that name.
			while (proc == null || proc.Length > 0)
			{
				proc = Process.GetProcessesByName("OneCommander");

				if (proc.Length > 0)
					await Task.Delay(800);
			}
		}

		void Unpack(string dir, string archiveFullPath)
		{
			var path7zLib = Path.Combine(dir, "7z.dll");
			try
			{
				// Must succeed before any SevenZipExtractor is created.
				SevenZipBase.SetLibraryPath(path7zLib);
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to set 7z library path. Is 7z.dll missing?");
				Close();
				return;
			}

			// A foreground thread keeps the process alive until extraction ends; the handlers run
			// on it, hence the dispatcher calls.
			var t = new Thread(() =>
			{
				try
				{
					using (var sze = new SevenZipExtractor(archiveFullPath))
					{
						sze.PreserveDirectoryStructure = true;
						sze.Extracting += sze_Extracting;
						sze.FileExists += Sze_FileExists;
						sze.ExtractionFinished += sze_ExtractionFinished;
						sze.ExtractArchive(dir);
					}
				}
				catch (Exception ex)
				{
					// If something goes wrong, tell the user and delete archive before starting OC so updater is not starting again 
					Dispatcher?.BeginInvoke(new Action(() =>
					{
						MessageBox.Show("Unable to unpack the update." + Environment.NewLine + ex.Message);
						try
						{
							File.Delete(_archiveFullPath);
						}
						catch { }
						StartOC();
						Close();
					}));
				}
			})
			{ IsBackground = false };
			t.Start();
		}

		void Sze_FileExists(object sender, FileOverwriteEventArgs e)
		{
			// Leaving Cancel false lets existing files be overwritten.
			e.Cancel = false;
		}

		void sze_ExtractionFinished(object sender, EventArgs e)
		{
			// Invoke blocks the extractor thread until cleanup and launch finish.
			Dispatcher.Invoke(() =>
			{
				// If unpack succeeded, delete archive before starting OC so updater is not starting again
				try
				{
					File.Delete(_archiveFullPath);
				}
				catch { }
				StartOC();
				Close();
			});
		}

		void sze_Extracting(object sender, ProgressEventArgs e)
		{
			Dispatcher?.BeginInvoke(new Action(() =>
			{
				// PercentDone runs from 0 to 100, matching the bar; Background priority keeps
				// these updates behind other UI work.
				pb.Value = e.PercentDone;
			}), DispatcherPriority.Background);
		}

		void StartOC()
		{
			if (ocStarted)
				return;

			ocStarted = true;
			try
			{
				var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
				Process.Start(Path.Combine(dir, "onecommander.exe"));
			}
			catch (Exception ex)
			{
				MessageBox.Show("Couldn't automatically start One Commander." + Environment.NewLine + ex.Message + Environment.NewLine + "Run it manually.");
			}
		}

		async Task<bool> DownloadUpdate()
		{
			// An empty string marks failure.
			var version = await GetLatestVersionNumber();

			if (string.IsNullOrEmpty(version))
				return false;

			var url = "https://updates.example/app" + version + ".zip";

			try
			{
				using (var client = new WebClient())
				{
					// Same location that WaitAndUpdate stored in _archiveFullPath.
					var fileFullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "update.zip");
					await client.DownloadFileTaskAsync(url, fileFullPath);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}

			return true;
		}

		internal static async Task<string> GetLatestVersionNumber(bool getVersionAhead = false)
		{
			var url = new Uri("https://updates.example/" + (getVersionAhead ? "versionahead.txt" : "version.txt"));
			try
			{
				// Checking Version
				using (var webClient = new WebClient())
				{
					var newVersionString = await webClient.DownloadStringTaskAsync(url);

					// The text is normalized, e.g. "01.2" is returned as "1.2"; text that is not a
					// version yields an empty string.
					if (!Version.TryParse(newVersionString, out Version newVersion))
						return string.Empty;

					return newVersion.ToString();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

			return string.Empty;
		}
	}
}
