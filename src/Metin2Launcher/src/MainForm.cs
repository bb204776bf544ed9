/*
 * Keeps a game client folder in step with a remote JSON manifest, then lets the user start the
 * game. Each check downloads the manifest and validates it, then compares each listed file with
 * the local copy by size and SHA-256. Files that differ are downloaded into a staging folder with
 * resume and retries, and each is verified by hash. Only when all of them pass are they copied
 * into the client folder, with backups and a rollback if a copy fails. A state file records the
 * last installed version so a normal start can skip hashing. A one-slot semaphore keeps the
 * automatic check, Verify and Repair from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelroRen.Patching;

namespace VelroRen.Launcher
	 {
    public sealed class MainForm : Form
		 {
        /// <summary>
        /// Absolute client folder; every manifest path and the game executable are resolved under
        /// it through GetSafeChildPath.
        /// </summary>
        private readonly string clientRoot;
		/// <summary>
		/// Hidden work folder holding the "download" staging and "backup" subfolders, which
		/// DownloadAndInstallAsync wipes when it starts.
		/// </summary>
		private readonly string workRoot;
		/// <summary>
		/// Records the last installed version; a match lets a normal check skip all file hashing.
		/// </summary>
		private readonly string statePath;
		private readonly HttpClient httpClient;
		/// <summary>
		/// Capacity one; CheckAndPatchAsync waits with a zero timeout, so a second request while
		/// one is running returns at once instead of queueing.
		/// </summary>
		private readonly SemaphoreSlim operationLock;

		private LauncherConfiguration configuration;
		private Label statusLabel;
		private Label detailLabel;
		private ProgressBar progressBar;
		private Button playButton;
		private Button checkButton;
		private Button repairButton;
		private TextBox activityBox;
		/// <summary>
		/// Set only by SetReady and cleared on failure; SetBusy combines it with the executable's
		/// existence to decide whether Play is enabled.
		/// </summary>
		private bool readyToPlay;

		public MainForm(string root)
				{
            clientRoot = Path.GetFullPath(root);
			workRoot = Path.Combine(clientRoot, ".velroren_patch");
			statePath = Path.Combine(clientRoot, ".velroren", "state.json");
			operationLock = new SemaphoreSlim(1, 1);

			// Process-wide setting, so every HTTPS request from this launcher negotiates TLS 1.2.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            httpClient = new HttpClient(new HttpClientHandler
					{
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
				});
            httpClient.Timeout = TimeSpan.FromMinutes(30);
			httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("VelroRen-Launcher/0.1");

			// Configuration must load before BuildInterface because the window title comes from
			// it; a missing or invalid config throws out of the constructor, so the form is never
			// created.
			LoadConfiguration();
            BuildInterface();

            // The first check runs automatically once the window is shown, in normal (non-repair)
            // mode.
            Shown += async (_, __) => await CheckAndPatchAsync(false);
			FormClosed += (_, __) =>
				{
					httpClient.Dispose();
					operationLock.Dispose();
				};
		 }

		/// <summary>
		/// Reads launcher-config.json from the client root and rejects a missing manifest URL. It
		/// fills default title and executable names, then applies the same HTTPS rule used for the
		/// manifest's baseUrl.
		/// </summary>
		private void LoadConfiguration()
		{
			string configPath = Path.Combine(clientRoot, "launcher-config.json");
			if (!File.Exists(configPath))
				throw new FileNotFoundException("Lipseste launcher-config.json.", configPath);

			configuration = ReadJson<LauncherConfiguration>(configPath);
            if (configuration == null || String.IsNullOrWhiteSpace(configuration.ManifestUrl))
				throw new InvalidDataException("Configuratia launcherului nu contine manifestUrl.");
			if (String.IsNullOrWhiteSpace(configuration.Title))
				configuration.Title = "VelroRen";
			if (String.IsNullOrWhiteSpace(configuration.GameExecutable))
				configuration.GameExecutable = "Client.exe";

            // The Uri constructor throws on a relative or malformed manifest URL, so a bad config
            // also stops startup.
            ValidateRemoteUrl(new Uri(configuration.ManifestUrl), configuration.AllowHttpForLocalTesting);
		}

		/// <summary>
		/// Lays out fixed-position controls; Play starts disabled until a check succeeds or SetBusy
		/// finds the executable present.
		/// </summary>
		private void BuildInterface()
		{
            Text = configuration.Title + " Launcher";
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(820, 500);
			MinimumSize = new Size(820, 500);
			MaximumSize = new Size(1100, 700);
			BackColor = Color.FromArgb(16, 18, 22);
			ForeColor = Color.WhiteSmoke;
			Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.FromArgb(30, 13, 15) };
			Controls.Add(header);

            Label title = new Label
					{
                    AutoSize = true,
					Text = "VELROREN",
					Font = new Font("Segoe UI", 27F, FontStyle.Bold),
					ForeColor = Color.FromArgb(220, 58, 58),
					Location = new Point(27, 20)
				};
			header.Controls.Add(title);
            Label subtitle = new Label
					{
                    AutoSize = true,
					Text = "Launcher oficial && actualizari securizate SHA-256",
					Font = new Font("Segoe UI", 10F),
					ForeColor = Color.FromArgb(210, 210, 210),
					Location = new Point(31, 72)
				};
			header.Controls.Add(subtitle);

			statusLabel = new Label
					{
                    AutoSize = false,
					Text = "Pornire...",
					Font = new Font("Segoe UI", 13F, FontStyle.Bold),
					Location = new Point(28, 134),
					Size = new Size(750, 28),
					ForeColor = Color.White
				};
			Controls.Add(statusLabel);

			detailLabel = new Label
					{
                    AutoSize = false,
					Text = "Pregatim verificarea clientului.",
					Location = new Point(30, 168),
					Size = new Size(750, 24),
					ForeColor = Color.FromArgb(180, 184, 190)
				};
			Controls.Add(detailLabel);

			progressBar = new ProgressBar
					{
                    Location = new Point(30, 203),
					Size = new Size(758, 22),
					Style = ProgressBarStyle.Continuous,
					Minimum = 0,
					Maximum = 100
				};
			Controls.Add(progressBar);

            activityBox = new TextBox
					{
                    Location = new Point(30, 244),
					Size = new Size(758, 152),
					Multiline = true,
					ReadOnly = true,
					ScrollBars = ScrollBars.Vertical,
					BackColor = Color.FromArgb(22, 25, 30),
					ForeColor = Color.FromArgb(205, 208, 214),
					BorderStyle = BorderStyle.FixedSingle
				};
			Controls.Add(activityBox);

            checkButton = CreateButton("Verifica", new Point(30, 421), new Size(125, 45), Color.FromArgb(52, 58, 68));
			checkButton.Click += async (_, __) => await CheckAndPatchAsync(false);
			Controls.Add(checkButton);

            repairButton = CreateButton("Repara clientul", new Point(165, 421), new Size(155, 45), Color.FromArgb(52, 58, 68));
			repairButton.Click += async (_, __) => await CheckAndPatchAsync(true);
			Controls.Add(repairButton);

            playButton = CreateButton("JOACA", new Point(620, 413), new Size(168, 57), Color.FromArgb(176, 32, 35));
			playButton.Enabled = false;
			playButton.Click += (_, __) => StartGame();
			Controls.Add(playButton);
		 }

        private static Button CreateButton(string text, Point location, Size size, Color color)
		{
            return new Button
					{
                    Text = text,
					Location = location,
					Size = size,
					BackColor = color,
					ForeColor = Color.White,
					FlatStyle = FlatStyle.Flat,
					UseVisualStyleBackColor = false,
					Cursor = Cursors.Hand
				};
		}

		/// <summary>
		/// Runs the whole check: manifest download and validation, an optional version shortcut,
		/// per-file verification, then download and install. forceRepair only skips the version
		/// shortcut; even then, only files failing the size or hash check are downloaded.
		/// </summary>
		private async Task CheckAndPatchAsync(bool forceRepair)
		{
            // WaitAsync(0) returns false immediately if another check holds the lock, so this call
            // simply does nothing.
            if (!await operationLock.WaitAsync(0))
					return;

            SetBusy(true);
			try
				{
                Log(forceRepair ? "Reparare completa pornita." : "Verificare actualizari pornita.");
				SetStatus("Conectare la serverul de patch...", configuration.ManifestUrl, 0);

                PatchManifest manifest = await DownloadManifestAsync();
                ValidateManifest(manifest);
                Log("Manifest versiunea " + manifest.Version + ", " + manifest.Files.Count + " fisiere.");

                LauncherState state = TryReadState();
                // The shortcut trusts the state file; when the versions match, no file is hashed,
                // so local changes since the last run are only caught by Repair.
                if (!forceRepair && state != null && String.Equals(state.Version, manifest.Version, StringComparison.Ordinal))
					{
                        SetReady("Clientul este actualizat.", "Versiune: " + manifest.Version);
						return;
					 }

                List<PatchFile> required = await FindFilesToUpdateAsync(manifest);
                if (required.Count == 0)
					{
                        // The state is written even when nothing was downloaded, so the next
                        // normal start takes the shortcut.
                        WriteState(manifest.Version);
						SetReady("Clientul este verificat.", "Toate fisierele corespund versiunii " + manifest.Version + ".");
						return;
					 }

				Log("Necesita actualizare: " + required.Count + " fisiere.");
				await DownloadAndInstallAsync(manifest, required);
                WriteState(manifest.Version);
                SetReady("Actualizare terminata.", "Clientul este pregatit pentru joc. Versiune: " + manifest.Version);
				 }
            catch (Exception ex)
				{
                readyToPlay = false;
				// After a failure Play stays usable if the executable exists, so a failed update
				// does not block launching the current client.
				playButton.Enabled = File.Exists(GetSafeClientPath(configuration.GameExecutable));
				SetStatus("Actualizarea nu a reusit.", ex.Message, 0);
				Log("EROARE: " + ex.Message);
				MessageBox.Show("Actualizarea nu a putut fi terminata. Niciun fisier neverificat nu a fost instalat.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				 }
            finally
				{
                SetBusy(false);
                // Released in finally, so the early returns and any exception all free the lock
                // for the next click.
                operationLock.Release();
				 }
		 }

        /// <summary>
        /// Up to six attempts. HTTP 429 and 5xx are turned into exceptions, and the catch retries
        /// every exception, including other failed statuses. Waits are 1&lt;&lt;attempt capped at
        /// 30: 2, 4, 8, 16 and 30 seconds after attempts one to five, about a minute in all, with
        /// no wait after the sixth.
        /// </summary>
        private async Task<PatchManifest> DownloadManifestAsync()
		{
			byte[] content = null;
			Exception last = null;

            for (int attempt = 1; attempt <= 6; attempt++)
					{
                        try
							{
                            using (HttpResponseMessage response = await httpClient.GetAsync(configuration.ManifestUrl))
									{
                                    if (response.StatusCode == (HttpStatusCode)429 || (int)response.StatusCode >= 500)
											throw new HttpRequestException("Serverul de patch este ocupat: HTTP " + (int)response.StatusCode + ".");
									response.EnsureSuccessStatusCode();
									content = await response.Content.ReadAsByteArrayAsync();
									break;
									 }
							 }
						catch (Exception ex)
							{
                            last = ex;
							if (attempt < 6)
								{
                                    int delay = Math.Min(30, 1 << attempt);
                                    SetStatus("Serverul de patch este ocupat...", "Reincercare in " + delay + " secunde.", 0);
									await Task.Delay(TimeSpan.FromSeconds(delay));
								 }
							 }
					 }

			if (content == null)
				throw new HttpRequestException("Manifestul nu a putut fi descarcat dupa mai multe incercari.", last);

            // An empty body or one above 16 MiB is rejected before parsing.
            if (content.Length == 0 || content.Length > 16 * 1024 * 1024)
				throw new InvalidDataException("Manifestul are o dimensiune invalida.");

            using (MemoryStream stream = new MemoryStream(content, false))
				{
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PatchManifest));
                    // Malformed JSON makes ReadObject throw, and CheckAndPatchAsync reports it
                    // like any other failure.
                    return (PatchManifest)serializer.ReadObject(stream);
				 }
		 }

        /// <summary>
        /// Accepts only format 1 with a version and a file list. The baseUrl must be absolute and
        /// pass the HTTPS rule. Each entry needs a path, a non-negative size and a 64-character
        /// hash, and no path may repeat or resolve outside the client root.
        /// </summary>
        private void ValidateManifest(PatchManifest manifest)
		{
            if (manifest == null || manifest.Format != 1 || manifest.Files == null || String.IsNullOrWhiteSpace(manifest.Version))
				throw new InvalidDataException("Manifest incompatibil sau incomplet.");

            Uri remoteBase;
            if (!Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out remoteBase))
				throw new InvalidDataException("Manifestul contine un baseUrl invalid.");
            ValidateRemoteUrl(remoteBase, configuration.AllowHttpForLocalTesting);

			HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchFile file in manifest.Files)
					{
                    // 64 characters is the length of a hex SHA-256; the characters themselves are
                    // not checked here, and a non-hex value can never equal a computed hash.
                    if (file == null || file.Size < 0 || String.IsNullOrWhiteSpace(file.Path) || String.IsNullOrWhiteSpace(file.Sha256) || file.Sha256.Length != 64)
							throw new InvalidDataException("Manifestul contine o intrare invalida.");
                    string normalized = NormalizeRelativePath(file.Path);
                    // The set ignores case, so "Data/a.txt" and "data/A.TXT" count as duplicates,
                    // as they would name one file on Windows.
                    if (!paths.Add(normalized))
						throw new InvalidDataException("Cale duplicata in manifest: " + normalized);
                    // Called only for its exception, which rejects paths that would resolve
                    // outside the client root.
                    GetSafeClientPath(normalized);
					 }
		 }

        /// <summary>
        /// A file needs an update if it is missing, has the wrong size or has the wrong hash; the
        /// hash is computed only when the size already matches, which saves reading mismatched
        /// files.
        /// </summary>
        private async Task<List<PatchFile>> FindFilesToUpdateAsync(PatchManifest manifest)
		{
            List<PatchFile> required = new List<PatchFile>();
            long totalSize = manifest.Files.Sum(item => Math.Max(0, item.Size));
			long processed = 0;

            foreach (PatchFile file in manifest.Files)
					{
                    string localPath = GetSafeClientPath(file.Path);
					bool valid = false;
					if (File.Exists(localPath) && new FileInfo(localPath).Length == file.Size)
						{
                            // Hashing runs on a pool thread so large files do not freeze the
                            // window; the continuation resumes on the UI context.
                            string hash = await Task.Run(() => ComputeSha256(localPath));
                            valid = String.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase);
						 }
					if (!valid)
						required.Add(file);

					processed += Math.Max(0, file.Size);
					// Progress is weighted by bytes: with 300 bytes listed and 150 processed, the
					// bar shows 50; an all-empty manifest shows 100.
					int percentage = totalSize == 0 ? 100 : (int)Math.Min(100, processed * 100 / totalSize);
					SetStatus("Verificare fisiere...", file.Path, percentage);
					 }

            return required;
		 }

        /// <summary>
        /// Works in two phases. Every required file is downloaded and hash-checked in staging
        /// before any client file is touched. Then each file is copied in, with the old copy backed
        /// up first. A failed copy reverts the files already installed, in reverse order, and
        /// rethrows.
        /// </summary>
        private async Task DownloadAndInstallAsync(PatchManifest manifest, List<PatchFile> required)
		{
            string stagingRoot = Path.Combine(workRoot, "download");
            string backupRoot = Path.Combine(workRoot, "backup");
			ResetOwnedDirectory(stagingRoot);
			ResetOwnedDirectory(backupRoot);

            long total = required.Sum(item => item.Size);
			long completed = 0;
            List<Tuple<PatchFile, string>> ready = new List<Tuple<PatchFile, string>>();

            foreach (PatchFile file in required)
					{
                    // Staging was just reset, so a ".part" file can only be resumed across the
                    // retry attempts of this run, not from an earlier run.
                    string stagedPath = GetSafeChildPath(stagingRoot, file.Path + ".part");
					Directory.CreateDirectory(Path.GetDirectoryName(stagedPath));
                    Uri remote = BuildRemoteUri(manifest.BaseUrl, file.Path);
					await DownloadFileWithRetryAsync(remote, stagedPath, file.Size, completed, total, file.Path);

                    string hash = await Task.Run(() => ComputeSha256(stagedPath));
                    // A mismatch aborts before the install phase, so the client folder is left
                    // unchanged.
                    if (!String.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Hash SHA-256 invalid dupa descarcare: " + file.Path);

					ready.Add(Tuple.Create(file, stagedPath));
					// The running byte count lets the next file's progress continue from where
					// this one ended.
					completed += file.Size;
					 }

            // Each entry holds the destination, its backup path, and whether the destination
            // existed before the copy.
            List<Tuple<string, string, bool>> installed = new List<Tuple<string, string, bool>>();
				try
					{
                    foreach (Tuple<PatchFile, string> item in ready)
							{
                            string destination = GetSafeClientPath(item.Item1.Path);
                            string backup = GetSafeChildPath(backupRoot, item.Item1.Path);
                            bool existed = File.Exists(destination);
							Directory.CreateDirectory(Path.GetDirectoryName(destination));
							if (existed)
							  {
							  Directory.CreateDirectory(Path.GetDirectoryName(backup));
								File.Copy(destination, backup, true);
							  }

							File.Copy(item.Item2, destination, true);
                            installed.Add(Tuple.Create(destination, backup, existed));
							Log("Instalat: " + item.Item1.Path);
							 }
					 }
				catch
					{
                    // Restores backups of replaced files and deletes files that did not exist
                    // before. Errors during rollback are ignored so every entry is tried and the
                    // original exception is still rethrown.
                    for (int i = installed.Count - 1; i >= 0; i--)
							{
                                Tuple<string, string, bool> item = installed[i];
								 try
									{
                                        if (item.Item3 && File.Exists(item.Item2))
											File.Copy(item.Item2, item.Item1, true);
                                        else if (!item.Item3 && File.Exists(item.Item1))
											File.Delete(item.Item1);
									 }
								catch
									{
									 }
							 }
					throw;
					 }

			// Reached only on success; after a failure the staging and backup folders stay until
			// the next install resets them.
			ResetOwnedDirectory(stagingRoot);
			ResetOwnedDirectory(backupRoot);
		 }

        /// <summary>
        /// Same retry schedule as the manifest. Each attempt calls DownloadFileAsync, which resumes
        /// from whatever partial file the previous attempt left.
        /// </summary>
        private async Task DownloadFileWithRetryAsync(Uri remote, string output, long expectedSize, long completed, long total, string displayName)
		{
			Exception last = null;
            for (int attempt = 1; attempt <= 6; attempt++)
					{
						try
							{
							await DownloadFileAsync(remote, output, expectedSize, completed, total, displayName);
							return;
							 }
				catch (Exception ex)
					{
                    last = ex;
					if (attempt >= 6)
						break;
                    int delay = Math.Min(30, 1 << attempt);
					SetStatus("Descarcare intrerupta temporar...", displayName + " - reincercare in " + delay + " secunde.", total == 0 ? 0 : (int)Math.Min(100, completed * 100 / total));
					await Task.Delay(TimeSpan.FromSeconds(delay));
					 }
				}
            throw new IOException("Fisierul nu a putut fi descarcat dupa mai multe incercari: " + displayName, last);
		}

        /// <summary>
        /// Resumes a partial download. A partial file larger than expected is deleted first.
        /// Otherwise a Range request asks for the rest: with 1000 bytes expected and 400 on disk,
        /// it asks from byte 400 and appends the remaining 600.
        /// </summary>
        private async Task DownloadFileAsync(Uri remote, string output, long expectedSize, long completed, long total, string displayName)
		{
            long existingSize = File.Exists(output) ? new FileInfo(output).Length : 0;
			if (existingSize > expectedSize)
					{ File.Delete(output); existingSize = 0; }

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, remote))
					{
                    if (existingSize > 0)
							request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingSize, null);

                    using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
							{
                            // Any reply other than 206 means the range was not honoured; appending
                            // a full body would duplicate bytes, so the partial file is dropped
                            // and the file is written from the start.
                            if (existingSize > 0 && response.StatusCode != HttpStatusCode.PartialContent)
									{ existingSize = 0; File.Delete(output); }
							response.EnsureSuccessStatusCode();

							FileMode mode = existingSize > 0 ? FileMode.Append : FileMode.Create;
                            using (Stream input = await response.Content.ReadAsStreamAsync())
                            using (FileStream destination = new FileStream(output, mode, FileAccess.Write, FileShare.None, 1024 * 1024, true))
									{
                                    byte[] buffer = new byte[1024 * 1024];
									long current = existingSize;
									int read;
									while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
											{
											await destination.WriteAsync(buffer, 0, read);
											current += read;
											// Overall progress adds the bytes of earlier files to
											// this file's bytes so far.
											long done = completed + current;
										int percentage = total == 0 ? 100 : (int)Math.Min(100, done * 100 / total);
                                        SetStatus("Descarcare actualizare...", displayName + " - " + FormatBytes(current) + " / " + FormatBytes(expectedSize), percentage);
										 }
									 }
							 }
					 }
            // Only the size is checked here; the caller verifies the hash.
            if (!File.Exists(output) || new FileInfo(output).Length != expectedSize)
					throw new InvalidDataException("Dimensiune invalida dupa descarcare: " + displayName);
		 }

        /// <summary>
        /// Resolves the executable through the same containment check as patch files and starts it
        /// through the shell with the client root as working folder, then closes the launcher.
        /// </summary>
        private void StartGame()
		{
            string executable = GetSafeClientPath(configuration.GameExecutable);
			if (!File.Exists(executable))
					{
                    MessageBox.Show("Nu exista " + configuration.GameExecutable + ". Ruleaza Reparare client.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
					 }
            Process.Start(new ProcessStartInfo
					{
                    FileName = executable,
					WorkingDirectory = clientRoot,
					UseShellExecute = true
				});
			Close();
		 }

        private void SetBusy(bool busy)
		{
			checkButton.Enabled = !busy;
			repairButton.Enabled = !busy;
			// Play is allowed when not busy if the last check succeeded or if the executable
			// simply exists.
			playButton.Enabled = !busy && (readyToPlay || File.Exists(GetSafeClientPath(configuration.GameExecutable)));
			UseWaitCursor = busy;
		 }

        private void SetReady(string status, string detail)
		{
			readyToPlay = true;
            SetStatus(status, detail, 100);
			playButton.Enabled = true;
            Log(status + " " + detail);
		 }

        /// <summary>
        /// Marshals to the UI thread when called from elsewhere. The percentage is clamped because
        /// ProgressBar.Value throws outside 0 to 100.
        /// </summary>
        private void SetStatus(string status, string detail, int percentage)
		{
            if (InvokeRequired)
					{
                    BeginInvoke(new Action<string, string, int>(SetStatus), status, detail, percentage);
					return;
					 }
			statusLabel.Text = status;
			detailLabel.Text = detail;
            progressBar.Value = Math.Max(0, Math.Min(100, percentage));
		 }

        /// <summary>
        /// Uses the same thread marshaling as SetStatus, so log lines from any thread are appended
        /// on the UI thread.
        /// </summary>
        private void Log(string message)
		{
            if (InvokeRequired)
					{
                    BeginInvoke(new Action<string>(Log), message);
					return;
					 }
            activityBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);
		 }

        /// <summary>
        /// A missing, unreadable or corrupt state file is treated as absent, which forces a full
        /// file check.
        /// </summary>
        private LauncherState TryReadState()
		{
			try
				{
                    return File.Exists(statePath) ? ReadJson<LauncherState>(statePath) : null;
				 }
            catch
					{
                    return null;
					 }
				 }

        private void WriteState(string version)
		{
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            // UpdatedUtc uses the round-trip "o" format; it is written here but nothing in this
            // form reads it.
            WriteJson(statePath, new LauncherState { Version = version, UpdatedUtc = DateTime.UtcNow.ToString("o") });
		 }

        private static T ReadJson<T>(string path)
		{
            using (FileStream stream = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
		 }

        /// <summary>
        /// Serializes to a ".tmp" file first, so an error while writing leaves the previous file in
        /// place; the old file is then deleted and the temporary one moved over it.
        /// </summary>
        private static void WriteJson<T>(string path, T value)
		{
			string tempPath = path + ".tmp";
            using (FileStream stream = File.Create(tempPath))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            if (File.Exists(path)) File.Delete(path);
			File.Move(tempPath, path);
		 }

        /// <summary>
        /// Returns 64 lowercase hex characters; every comparison ignores case, so manifests may use
        /// either case.
        /// </summary>
        private static string ComputeSha256(string path)
		{
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
				{
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
				foreach (byte item in hash)
					builder.Append(item.ToString("x2"));
                return builder.ToString();
				 }
		 }

        private string GetSafeClientPath(string relative) { return GetSafeChildPath(clientRoot, relative); }

        /// <summary>
        /// Normalizes the relative path, combines it with the root and resolves it, then requires
        /// the result to start with the root.
        /// </summary>
        private static string GetSafeChildPath(string root, string relative)
		{
            string platformRelative = NormalizeRelativePath(relative).Replace('/', Path.DirectorySeparatorChar);
            // The trailing separator keeps a sibling folder such as "client2" from passing as
            // inside "client".
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullRoot, platformRelative));
            if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Cale nesigura: " + relative);
            return fullPath;
		 }

        /// <summary>
        /// Turns backslashes into slashes and trims the path. It rejects empty or rooted paths, any
        /// colon (drive letters, alternate streams), ".." segments and empty segments. For example,
        /// "a\b/c" becomes "a/b/c", while "a//b" and "../x" throw.
        /// </summary>
        private static string NormalizeRelativePath(string path)
		{
            string value = (path ?? String.Empty).Replace('\\', '/').Trim();
            if (String.IsNullOrEmpty(value) || value.StartsWith("/", StringComparison.Ordinal) || value.Contains(":") ||
                value.Split('/').Any(part => part == ".." || part.Length == 0))
				throw new InvalidDataException("Cale relativa invalida: " + path);
            return value;
		 }

        /// <summary>
        /// Escapes each segment so spaces, '#' or '?' cannot change the URL's meaning. The base
        /// gets a trailing slash so the relative path is appended rather than replacing its last
        /// segment; a base ending in "/patch" plus "data/a b.txt" yields "/patch/data/a%20b.txt".
        /// </summary>
        private static Uri BuildRemoteUri(string baseUrl, string relative)
		{
            string[] parts = NormalizeRelativePath(relative).Split('/');
            string encoded = String.Join("/", parts.Select(Uri.EscapeDataString));
            return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), encoded);
		 }

        /// <summary>
        /// HTTPS always passes. Plain HTTP passes only when local testing is enabled and the host
        /// is loopback or "localhost"; every other scheme throws.
        /// </summary>
        private static void ValidateRemoteUrl(Uri uri, bool allowLocalHttp)
		{
            if (uri.Scheme == Uri.UriSchemeHttps)
				return;
			bool local = uri.IsLoopback || String.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
            if (uri.Scheme == Uri.UriSchemeHttp && allowLocalHttp && local)
				return;
            throw new InvalidDataException("Launcherul accepta numai HTTPS. HTTP este permis doar pentru test local.");
		 }

        /// <summary>
        /// Deletes the folder recursively if present and recreates it empty.
        /// </summary>
        private static void ResetOwnedDirectory(string path)
		{
            if (Directory.Exists(path))
					Directory.Delete(path, true);
            Directory.CreateDirectory(path);
		 }

        /// <summary>
        /// Divides by 1024 until below that or at GB: 500 gives "500 B", 1536 gives "1.5 KB"; the
        /// invariant culture always uses a dot.
        /// </summary>
        private static string FormatBytes(long value)
		{
            string[] units = { "B", "KB", "MB", "GB" };
            double number = value;
            int index = 0;
            while (number >= 1024 && index < units.Length - 1)
					{ number /= 1024; index++; }
            return number.ToString(index == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[index];
		 }
	 }
	 }
