/*
 * Mirrors a local source folder to an FTP downloads folder and publishes an HTML page that links
 * to every published file. A file is uploaded only when its MD5 checksum differs from the one
 * stored beside it on the server. An upload, cleanup or listing button, or auto mode once the
 * window is shown, starts a BackgroundWorker that runs RunOperationAsync with a mode string.
 * Messages from that thread go through Report and ProgressChanged, or through Log's Invoke, so the
 * log box is only touched on the UI thread. The shared errorCount decides the final message and,
 * in auto mode, the exit code.
 */
using FileToHtmlDownloader.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace FileToHtmlDownloader
{
    /// <summary>
    /// Holds the UI, the saved FTP settings, and the three background operations: "sync",
    /// "removeold" and "list".
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Runs one operation at a time; its ProgressChanged and RunWorkerCompleted handlers run on
        /// the UI thread.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Set before the worker starts and cleared when it completes; it blocks a second start and
        /// tells Report whether to route messages through ReportProgress.
        /// </summary>
        private bool operationInProgress = false;
        private System.Windows.Forms.Timer heartbeatTimer;
        /// <summary>
        /// Fixed at construction; it switches on the automatic start, the exit code and the result
        /// message box.
        /// </summary>
        private readonly bool autoUpload;
        /// <summary>
        /// Reset at the start of each run and raised by the worker thread on every counted failure;
        /// RunWorkerCompleted and FinishAutoUpload read it afterwards.
        /// </summary>
        private int errorCount = 0;

        /// <summary>
        /// FTP paths include the httpdocs prefix, while DOWNLOAD_DIR_WEB is the same folder as seen
        /// in link URLs.
        /// </summary>
        private const string DOWNLOAD_DIR_FTP = "/httpdocs/downloads";
        private const string DOWNLOAD_DIR_WEB = "/downloads";
        private const string INDEX_FTP_PATH = "/httpdocs/index.html";
        private const string DOWNLOADS_WEB_CONFIG_FTP = "/httpdocs/downloads/web.config";
        private const string ARCHIVE_FOLDER = "Archive";

        // IIS serves .apk and .md5 as plain "file not found" (the website's MIME
        // list only has a few types). This web.config lives in the FTP downloads
        // folder and extends the MIME map so the .md5 checksum files can be
        // downloaded through the portal (browse: /httpdocs/downloads/).
        private const string DOWNLOADS_MIME_WEB_CONFIG =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
            "<configuration>\r\n" +
            "  <system.webServer>\r\n" +
            "    <staticContent>\r\n" +
            "      <remove fileExtension=\".apk\" />\r\n" +
            "      <mimeMap fileExtension=\".apk\" mimeType=\"application/vnd.android.package-archive\" />\r\n" +
            "      <remove fileExtension=\".dfu\" />\r\n" +
            "      <mimeMap fileExtension=\".dfu\" mimeType=\"application/octet-stream\" />\r\n" +
            "      <remove fileExtension=\".md5\" />\r\n" +
            "      <mimeMap fileExtension=\".md5\" mimeType=\"text/plain\" />\r\n" +
            "    </staticContent>\r\n" +
            "  </system.webServer>\r\n" +
            "</configuration>\r\n";

        /// <summary>
        /// Container for designer components, disposed in Dispose.
        /// </summary>
        private IContainer components;
        private TextBox txtSourceFolder;
        private Button btnOpen;
        private Button btnSaveSettings;
        private TextBox txtHost;
        private TextBox txtUser;
        private TextBox txtPass;
        private Button btnEye;
        private Button btnUploadIfDifferent;
        private Button btnRemoveOldFiles;
        private Button btnListTargetFiles;
        private ProgressBar progressBar;
        private RichTextBox richTextLog;
        private Label lblSource;
        private Label lblHost;
        private Label lblUser;
        private Label lblPass;

        /// <summary>
        /// Interactive mode: nothing starts until a button is pressed.
        /// </summary>
        public Form1() : this(false)
        {
        }

        // autoUpload = true: start the upload right after the window is shown and
        // close the program automatically when it finished successfully.
        public Form1(bool autoUpload)
        {
            // Stored before anything else so that every later handler can read it.
            this.autoUpload = autoUpload;
            InitializeComponent();
            // Replaces the title set inside InitializeComponent.
            Text = RevisionHistory.TitleBar; 
            // Must follow InitializeComponent, because it writes into the text boxes created
            // there.
            LoadSettings();

            richTextLog.BackColor = Color.Black;
            richTextLog.ReadOnly = true;
            richTextLog.ForeColor = Color.WhiteSmoke;

            // Ensure visible eye symbol
            btnEye.Text = "👁";   

            // Progress reporting carries log messages rather than percentages; Report always
            // passes 0.
            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            // Writes a timestamp to a temp file once a second for as long as the form lives.
            heartbeatTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            heartbeatTimer.Tick += HeartbeatTimer_Tick;
            heartbeatTimer.Start();

            // The upload starts on Shown rather than here, so the window and its handle exist
            // before the worker, Invoke and message boxes are used.
            Shown += Form1_Shown;
        }

        /// <summary>
        /// Does nothing in interactive mode; in auto mode it restores the window and runs the same
        /// path as the Upload button, including ValidateInputs.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            if (!autoUpload)
            {
                return;
            }
            WindowState = FormWindowState.Normal;
            Activate();
            Log("AUTO: starting upload.", Color.Cyan);
            btnUploadIfDifferent_Click(this, EventArgs.Empty);
        }

        // Auto mode outcome: exit code 0/1 + a visible result.
        private void FinishAutoUpload(bool ok)
        {
            // Exit code 0 means success and 1 means failure; a caller that launched the program
            // can read it after the form closes.
            Environment.ExitCode = ok ? 0 : 1;
            // TopMost makes the result box visible over other windows; on failure it is reset so
            // the log window behaves normally again.
            TopMost = true;
            Activate();
            if (ok)
            {
                MessageBox.Show(this, "Upload Successful", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Closing the form after success ends the automatic run.
                Close();
            }
            else
            {
                MessageBox.Show(this, "Upload FAILED: " + errorCount + " error(s). The log stays open.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                TopMost = false;
            }
        }

        /// <summary>
        /// Writes the current UTC time in round-trip "o" format, overwriting the file each tick;
        /// any I/O error is ignored so the timer never throws.
        /// </summary>
        private void HeartbeatTimer_Tick(object sender, EventArgs e)
        {
            string file = Path.Combine(Path.GetTempPath(), "FileToHtmlDownloader.heartbeat");
            try { File.WriteAllText(file, DateTime.UtcNow.ToString("o")); } catch { }
        }

        /// <summary>
        /// Fills the four fields from user settings; the password is stored base64-encoded and
        /// comes back empty if it is missing or cannot be decoded.
        /// </summary>
        private void LoadSettings()
        {
            txtSourceFolder.Text = Settings.Default.LastSourceFolder ?? "";
            txtHost.Text = Settings.Default.LastFtpHost ?? "";
            txtUser.Text = Settings.Default.LastFtpUsername ?? "";
            txtPass.Text = DecodeBase64(Settings.Default.LastFtpPasswordEnc ?? "");

            // When nothing was found, take the saved settings from another copy.
            if (string.IsNullOrWhiteSpace(txtHost.Text))
                LoadSettingsFromOtherCopy();
        }

        /// <summary>
        /// Looks for user.config files under the local application data folder
        /// "FileToHtmlDownloader", newest first, and takes the first one with a non-blank
        /// LastFtpHost. Any exception, including a malformed XML file, ends the search and is only
        /// logged.
        /// </summary>
        private void LoadSettingsFromOtherCopy()
        {
            try
            {
                string companyRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FileToHtmlDownloader");
                if (!Directory.Exists(companyRoot))
                    return;

                // Searches every subfolder, so settings saved by any copy of the program are
                // found; ordering by last write time prefers the most recently saved copy.
                var configs = new DirectoryInfo(companyRoot)
                    .GetFiles("user.config", SearchOption.AllDirectories)
                    .OrderByDescending(f => f.LastWriteTimeUtc);

                foreach (var configFile in configs)
                {
                    var doc = XDocument.Load(configFile.FullName);
                    var values = new Dictionary<string, string>();
                    foreach (var setting in doc.Descendants("setting"))
                    {
                        // A setting without a name attribute is stored under the empty key; if a
                        // name repeats, the last value wins.
                        string name = (string)setting.Attribute("name") ?? "";
                        values[name] = setting.Element("value")?.Value ?? "";
                    }

                    // A missing key leaves host null, which the blank check treats the same as
                    // empty.
                    values.TryGetValue("LastFtpHost", out string host);
                    if (string.IsNullOrWhiteSpace(host))
                        continue;

                    txtHost.Text = host;
                    txtSourceFolder.Text = values.TryGetValue("LastSourceFolder", out string src) ? src : "";
                    txtUser.Text = values.TryGetValue("LastFtpUsername", out string user) ? user : "";
                    txtPass.Text = DecodeBase64(values.TryGetValue("LastFtpPasswordEnc", out string pass) ? pass : "");
                    // Names the folder two levels above the config file so the log shows which
                    // copy supplied the values.
                    Log("Settings loaded from another copy (" +
                        configFile.Directory?.Parent?.Name + ").", Color.LightBlue);
                    break;
                }
            }
            catch (Exception ex)
            {
                Log("Could not read settings of another copy: " + ex.Message, Color.Orange);
            }
        }

        /// <summary>
        /// Trims host, user and folder but stores the password exactly as typed, matching
        /// CreateFtpRequest, which also uses it untrimmed.
        /// </summary>
        private void SaveSettings()
        {
            Settings.Default.LastSourceFolder = txtSourceFolder.Text.Trim();
            Settings.Default.LastFtpHost = txtHost.Text.Trim();
            Settings.Default.LastFtpUsername = txtUser.Text.Trim();
            Settings.Default.LastFtpPasswordEnc = EncodeBase64(txtPass.Text);
            Settings.Default.Save();
            Log("Settings saved.", Color.LightBlue);
        }

        /// <summary>
        /// Empty input gives "" so that DecodeBase64 returns "" for it again.
        /// </summary>
        private static string EncodeBase64(string text)
            => string.IsNullOrEmpty(text) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Reverses EncodeBase64; invalid base64 yields "" instead of an exception, which leaves
        /// the password box empty.
        /// </summary>
        private static string DecodeBase64(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return "";
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Invoke is synchronous, so lines from the worker thread keep their order and are written
        /// before the caller continues.
        /// </summary>
        private void Log(string message, Color color)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => Log(message, color)));
                return;
            }
            // Moving the caret to the end before setting SelectionColor makes the appended text
            // take that color.
            richTextLog.SelectionStart = richTextLog.TextLength;
            richTextLog.SelectionColor = color;
            richTextLog.AppendText(message + Environment.NewLine);
            richTextLog.SelectionStart = richTextLog.Text.Length;
            richTextLog.ScrollToCaret();
        }

        /// <summary>
        /// While a run is active, messages go through ReportProgress and are logged by
        /// Worker_ProgressChanged on the UI thread. Outside a run, or after WorkerReportsProgress
        /// is turned off, they go straight to Log, which marshals on its own.
        /// </summary>
        private void Report(string message, Color color)
        {
            // Log directly when not in background worker mode (avoids InvalidOperationException)
            if (!operationInProgress || worker == null || !worker.WorkerReportsProgress)
            {
                Log(message, color);
                return;
            }

            try
            {
                worker.ReportProgress(0, new Tuple<string, Color>(message, color));
            }
            catch (InvalidOperationException)
            {
                // Fallback - log normally
                Log(message, color);
            }
            catch (Exception ex)
            {
                Log("Report error: " + ex.Message, Color.Red);
                Log(message, color); // Always show the original message
            }
        }

        private FtpWebRequest CreateFtpRequest(string path, string method, int timeout = 30000)
        {
            var req = (FtpWebRequest)WebRequest.Create($"ftp://{txtHost.Text.Trim()}{path}");
            req.Credentials = new NetworkCredential(txtUser.Text.Trim(), txtPass.Text);
            req.Method = method;
            req.UseBinary = true;
            req.KeepAlive = false;
            req.EnableSsl = false;
            req.UsePassive = true;
            req.Timeout = req.ReadWriteTimeout = timeout;
            return req;
        }

        /// <summary>
        /// Returns the 16-byte digest as 32 lowercase hex characters: BitConverter gives "AB-CD-…",
        /// the dashes are removed and the result is lowercased.
        /// </summary>
        private string CalculateMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Downloads the .md5 file as text; any failure, including a missing file, returns null,
        /// which the sync loop treats as "different".
        /// </summary>
        private async Task<string> GetRemoteMD5Async(string md5Path)
        {
            try
            {
                var req = CreateFtpRequest(md5Path, WebRequestMethods.Ftp.DownloadFile, 15000);
                using (var resp = (FtpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Treats a successful SIZE request as "exists"; any error, including a network failure,
        /// reports false.
        /// </summary>
        private async Task<bool> RemoteFileExistsAsync(string path)
        {
            try
            {
                var req = CreateFtpRequest(path, WebRequestMethods.Ftp.GetFileSize, 10000);
                (await req.GetResponseAsync().ConfigureAwait(false)).Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private async Task UploadFileAsync(string localPath, string ftpPath)
        {
            // The long timeout allows large files on slow links.
            var req = CreateFtpRequest(ftpPath, WebRequestMethods.Ftp.UploadFile, 900000); // 15 minutes
            using (var fs = File.OpenRead(localPath))
            using (var rs = await req.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await fs.CopyToAsync(rs).ConfigureAwait(false);
                (await req.GetResponseAsync().ConfigureAwait(false)).Close();
            }
        }

        /// <summary>
        /// Writes the hash as ASCII with no line break, so a later GetRemoteMD5Async returns
        /// exactly the string CalculateMD5 produces and the equality check can match.
        /// </summary>
        private async Task UploadMD5Async(string md5Path, string md5Value)
        {
            var req = CreateFtpRequest(md5Path, WebRequestMethods.Ftp.UploadFile, 10000);
            var bytes = Encoding.ASCII.GetBytes(md5Value);
            using (var stream = await req.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                (await req.GetResponseAsync().ConfigureAwait(false)).Close();
            }
        }

        /// <summary>
        /// Creates each prefix of the path in turn: "/httpdocs/downloads/apps" issues MKD for
        /// "/httpdocs", "/httpdocs/downloads" and "/httpdocs/downloads/apps". An FTP "file
        /// unavailable" reply is taken to mean the folder already exists. Other errors are reported
        /// but not counted, and the loop continues.
        /// </summary>
        private void CreateRemoteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "/") return;

            string[] segments = path.TrimStart('/').Split('/');
            string currentPath = "";

            foreach (var seg in segments)
            {
                if (string.IsNullOrEmpty(seg)) continue;
                currentPath += "/" + seg;
                try
                {
                    var req = CreateFtpRequest(currentPath, WebRequestMethods.Ftp.MakeDirectory, 10000);
                    req.GetResponse().Close();
                }
                catch (WebException ex) when (ex.Response is FtpWebResponse r &&
                    r.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    // already exists
                }
                catch (Exception ex)
                {
                    Report("Cannot create dir " + currentPath + ": " + ex.Message, Color.OrangeRed);
                }
            }
        }

        #region UI Event Handlers
        /// <summary>
        /// Opens a folder picker, starting at the current folder when it exists; Cancel leaves the
        /// text unchanged.
        /// </summary>
        private void txtSourceFolder_DoubleClick(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                string current = txtSourceFolder.Text.Trim();
                if (Directory.Exists(current))
                    dlg.SelectedPath = current;
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtSourceFolder.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Opens the source folder in Explorer; quoting the path keeps folders with spaces in one
        /// argument.
        /// </summary>
        private void btnOpen_Click(object sender, EventArgs e)
        {
            string path = txtSourceFolder.Text.Trim();
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Log("Source folder is missing.", Color.Red);
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{path}\"",
                UseShellExecute = true
            });
        }

        private void btnSaveSettings_Click(object sender, EventArgs e)
        {
            SaveSettings();
        }

        private void btnEye_Click(object sender, EventArgs e)
        {
            txtPass.UseSystemPasswordChar = !txtPass.UseSystemPasswordChar;
        }

        /// <summary>
        /// The three operation buttons share this pattern: validate the FTP fields, refuse while
        /// busy, clear the log, disable the buttons, then pass a mode string to the worker.
        /// operationInProgress is set before RunWorkerAsync so the first Report in the worker
        /// already uses ReportProgress.
        /// </summary>
        private void btnUploadIfDifferent_Click(object sender, EventArgs e)
        {
            if (!ValidateInputs()) return;
            if (worker.IsBusy || operationInProgress)
            {
                Log("Operation already in progress - please wait.", Color.Orange);
                return;
            }
            richTextLog.Clear();
            progressBar.Value = 0;
            SetButtonsEnabled(false);
            operationInProgress = true;
            Log("Starting sync upload (archive folders skipped)...", Color.Cyan);
            worker.RunWorkerAsync("sync");
        }

        private void btnRemoveOldFiles_Click(object sender, EventArgs e)
        {
            if (!ValidateInputs()) return;
            if (worker.IsBusy || operationInProgress)
            {
                Log("Operation already in progress - please wait.", Color.Orange);
                return;
            }
            richTextLog.Clear();
            progressBar.Value = 0;
            SetButtonsEnabled(false);
            operationInProgress = true;
            Log("Starting REMOVE old files (download to Archive then delete)...", Color.Cyan);
            worker.RunWorkerAsync("removeold");
        }

        private void btnListTargetFiles_Click(object sender, EventArgs e)
        {
            if (!ValidateInputs()) return;
            if (worker.IsBusy || operationInProgress)
            {
                Log("Operation already in progress - please wait.", Color.Orange);
                return;
            }
            richTextLog.Clear();
            progressBar.Value = 0;
            SetButtonsEnabled(false);
            operationInProgress = true;
            Log("Listing remote files in " + DOWNLOAD_DIR_FTP + "...", Color.Cyan);
            worker.RunWorkerAsync("list");
        }
        #endregion

        /// <summary>
        /// Only the operation buttons are toggled; the settings fields stay editable during a run.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            btnUploadIfDifferent.Enabled = enabled;
            btnRemoveOldFiles.Enabled = enabled;
            btnListTargetFiles.Enabled = enabled;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so blocking on the task here does not freeze the UI. The
        /// awaits inside use ConfigureAwait(false), so no continuation waits for the blocked
        /// thread. Any exception that escapes reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            errorCount = 0;
            // A missing argument falls back to the "sync" mode.
            RunOperationAsync(e.Argument?.ToString() ?? "sync").GetAwaiter().GetResult();
        }

        /// <summary>
        /// Shared preparation for all modes: check the source folder, ensure its Archive subfolder
        /// exists, and collect relative paths of the local files. Then exactly one mode branch
        /// runs.
        /// </summary>
        private async Task RunOperationAsync(string mode)
        {
            Report("Background worker started", Color.Magenta);

            string source = txtSourceFolder.Text.Trim();
            // The button handlers only check the FTP fields, so the source folder is checked here.
            if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
            {
                errorCount++;
                Report("Invalid or missing source folder.", Color.Red);
                return;
            }

            // Created in every mode; "removeold" downloads orphaned files into it.
            string archivePath = Path.Combine(source, ARCHIVE_FOLDER);
            Directory.CreateDirectory(archivePath);

            // Skips any file whose full path contains an "\Archive\" segment, in any letter case.
            // It then turns the rest into forward-slash paths relative to the source, for example
            // "C:\src\apps\a.apk" with source "C:\src" becomes "apps/a.apk".
            var localFiles = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories)
                .Where(f => f.IndexOf(Path.DirectorySeparatorChar + ARCHIVE_FOLDER + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) < 0)
                .Select(f => f.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/'))
                .ToList();

            Report($"Found {localFiles.Count} local file(s) (archive folders skipped)", Color.Gray);

            // Only prints the remote folder; the local file list is computed but not used in this
            // mode.
            if (mode == "list")
            {
                Report("Fetching remote directory listing...", Color.Gray);
                try
                {
                    using (var resp = (FtpWebResponse)await CreateFtpRequest(DOWNLOAD_DIR_FTP, WebRequestMethods.Ftp.ListDirectoryDetails, 20000)
                                        .GetResponseAsync().ConfigureAwait(false))
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            if (line.StartsWith("d"))
                            {
                                // The split is limited to 9 parts so that, in a Unix-style listing
                                // line, the last part is the whole name even when it contains
                                // spaces. Lines starting with "d" are folders, and "." and ".."
                                // are hidden.
                                string dirName = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries).Last();
                                if (dirName != "." && dirName != "..")
                                    Report("[DIR] " + dirName, Color.Aqua);
                            }
                            else
                            {
                                string fileName = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries).Last();
                                Report("→ " + fileName, Color.White);
                            }
                        }
                        Report("Remote listing complete.", Color.LightBlue);
                    }
                }
                catch (Exception ex)
                {
                    errorCount++;
                    Report("Listing failed " + DOWNLOAD_DIR_FTP + ": " + ex.Message, Color.Red);
                }
                return;
            }

            if (mode == "sync")
            {
                // Collects only files that ended up on the server, whether unchanged or freshly
                // uploaded, so a failed upload gets no link.
                List<string> indexFiles = new List<string>();

                foreach (var rel in localFiles)
                {
                    string localPath = Path.Combine(source, rel);
                    // For "apps/a.apk" this gives "/httpdocs/downloads/apps/a.apk" and checksum
                    // "/httpdocs/downloads/apps/a.apk.md5".
                    string ftpPath = DOWNLOAD_DIR_FTP + "/" + rel;
                    string md5Path = ftpPath + ".md5";

                    // Reads and hashes every local file on every run; an unreadable file throws
                    // and ends the whole run with e.Error.
                    string localMd5 = CalculateMD5(localPath);
                    string remoteMd5 = await GetRemoteMD5Async(md5Path).ConfigureAwait(false);

                    if (remoteMd5 == localMd5)
                    {
                        Report(localPath + " Skipped md5 matched.", Color.LightGray);
                        if (IsIndexLink(rel)) indexFiles.Add(rel);
                        continue;
                    }

                    Report("MD5 differs or missing → uploading " + ftpPath, Color.Gray);

                    // Path.GetDirectoryName returns backslashes on Windows, so they are turned
                    // back into FTP slashes before creating "/httpdocs/downloads/apps".
                    string dir = Path.GetDirectoryName(ftpPath)?.Replace('\\', '/');
                    if (!string.IsNullOrEmpty(dir))
                        CreateRemoteDirectory(dir);

                    // An existing checksum already implies an earlier upload, so the SIZE probe
                    // only runs when no checksum was read.
                    if (remoteMd5 != null || await RemoteFileExistsAsync(ftpPath).ConfigureAwait(false))
                    {
                        // Delete errors are ignored, so the upload is always attempted and the
                        // "deleted" message appears either way.
                        try { CreateFtpRequest(ftpPath, WebRequestMethods.Ftp.DeleteFile, 30000).GetResponse().Close(); } catch { }
                        try { CreateFtpRequest(md5Path, WebRequestMethods.Ftp.DeleteFile, 30000).GetResponse().Close(); } catch { }
                        Report("Deleted old version: " + ftpPath, Color.Red);
                    }

                    try
                    {
                        // If the upload fails, the checksum is not written and the loop moves on;
                        // the next run sees a missing or different checksum and tries again.
                        await UploadFileAsync(localPath, ftpPath).ConfigureAwait(false);
                        Report("Uploaded " + ftpPath, Color.LimeGreen);
                        if (IsIndexLink(rel)) indexFiles.Add(rel);
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        Report("Upload failed " + ftpPath + ": " + ex.Message, Color.Red);
                        continue;
                    }

                    try
                    {
                        // Written only after the file itself succeeded, so a matching checksum on
                        // the server means a completed upload.
                        await UploadMD5Async(md5Path, localMd5).ConfigureAwait(false);
                        Report("MD5 uploaded for " + rel, Color.Gray);
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        Report("MD5 upload failed " + md5Path + ": " + ex.Message, Color.OrangeRed);
                    }
                }

                // Keep .md5 checksum files downloadable through the portal.
                UploadDownloadsMimeMap();

                Report("Sync complete. Updating index.html...", Color.Cyan);
                // The page lists only the files gathered above, so files that failed to upload get
                // no link.
                UploadIndexHtml(indexFiles);
            }
            else if (mode == "removeold")
            {
                // Archives and removes remote files that no longer exist locally, then rebuilds
                // the MIME map and the index from the local list.
                Report("Starting remove old files...", Color.Yellow);
                var indexFiles = new List<string>();

                try
                {
                    // The bare-name listing is filtered with IsIndexLink, so .md5 files and
                    // web.config are never treated as orphans themselves; an orphan's checksum is
                    // deleted with it.
                    using (var resp = (FtpWebResponse)await CreateFtpRequest(DOWNLOAD_DIR_FTP, WebRequestMethods.Ftp.ListDirectory, 20000)
                                        .GetResponseAsync().ConfigureAwait(false))
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                            if (!string.IsNullOrWhiteSpace(line) && IsIndexLink(line.Trim()))
                                indexFiles.Add(line.Trim());
                    }
                }
                catch (Exception ex)
                {
                    errorCount++;
                    Report("Cannot list remote files: " + ex.Message, Color.Red);
                    return;
                }

                // Lowercasing both sides makes the local-versus-remote match ignore case, for
                // example "A.APK" on the server matches local "a.apk".
                var localRelLower = localFiles.Select(f => f.ToLowerInvariant()).ToHashSet();
                int count = 0;

                foreach (var rel in indexFiles)
                {
                    var clearRel = rel.Replace('\\', '/').TrimStart('/');
                    if (!localRelLower.Contains(clearRel.ToLowerInvariant()))
                    {
                        string ftpPath = DOWNLOAD_DIR_FTP + "/" + clearRel;
                        try
                        {
                            // A remote folder can be listed, a file can't: folders are no orphans.
                            CreateFtpRequest(ftpPath + "/", WebRequestMethods.Ftp.ListDirectory, 10000).GetResponse().Close();
                            continue;
                        }
                        catch (WebException) { }
                        // Checks that a name such as "../x" cannot resolve outside the Archive
                        // folder before any file is written.
                        string target = Path.Combine(archivePath, clearRel.Replace('/', '\\'));
                        if (!IsInsideFolder(archivePath, target))
                        {
                            errorCount++;
                            Report("Skipped remote name outside Archive: " + clearRel, Color.OrangeRed);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));

                        Report("Downloading orphan file to Archive: " + clearRel, Color.Yellow);

                        try
                        {
                            var req = CreateFtpRequest(ftpPath, WebRequestMethods.Ftp.DownloadFile, 30000);
                            // The using declarations close the response and the local file at the
                            // end of this try block, before the delete step below.
                            using var resp = (FtpWebResponse)await req.GetResponseAsync().ConfigureAwait(false);
                            using var fs = File.Create(target);
                            await resp.GetResponseStream().CopyToAsync(fs).ConfigureAwait(false);
                            count++;
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            Report("Download to Archive failed " + ftpPath + ": " + ex.Message, Color.OrangeRed);
                            continue;
                        }

                        try
                        {
                            // Reached only after a successful download, so a file is removed from
                            // the server only when an Archive copy was written; a failed checksum
                            // delete is ignored.
                            CreateFtpRequest(ftpPath, WebRequestMethods.Ftp.DeleteFile, 30000).GetResponse().Close();
                            try { CreateFtpRequest(ftpPath + ".md5", WebRequestMethods.Ftp.DeleteFile, 30000).GetResponse().Close(); } catch { }
                            Report("Deleted from FTP: " + clearRel, Color.Red);
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            Report("Delete from FTP failed " + ftpPath + ": " + ex.Message, Color.Red);
                        }
                    }
                }

                // count counts archived downloads, even if the FTP delete that follows one of them
                // failed.
                if (count == 0)
                    Report("No orphan files found, no changes made.", Color.LightBlue);
                else
                {
                    Report($"Moved {count} orphan file(s) to Archive and deleted from FTP.", Color.LightBlue);
                    Report("HTML FILE successfully Updated.", Color.LightBlue);
                }

                Report("Updating index.html after cleanup...", Color.Cyan);
                // .md5 checksum files stay downloadable through the portal.
                UploadDownloadsMimeMap();
                // The index is rebuilt from the local files, not from what remains on the server.
                var indexList = localFiles.Where(IsIndexLink).ToList();
                UploadIndexHtml(indexList);
            }
        }

        /// <summary>
        /// Adding a trailing separator to the root keeps a sibling such as "C:\src\Archive2\x" from
        /// matching the root "C:\src\Archive". GetFullPath resolves ".." segments before the prefix
        /// test.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // No .md5 checksum file may be shown as an HTML link; the IIS
        // web.config in the downloads folder must stay unlisted too.
        private static bool IsIndexLink(string rel)
        {
            if (rel.EndsWith(".md5", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(Path.GetFileName(rel), "web.config", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        // Uploads /httpdocs/downloads/web.config (MIME types for .md5 etc.).
        private void UploadDownloadsMimeMap()
        {
            try
            {
                CreateRemoteDirectory(DOWNLOAD_DIR_FTP);
                byte[] content = Encoding.UTF8.GetBytes(DOWNLOADS_MIME_WEB_CONFIG);
                var req = CreateFtpRequest(DOWNLOADS_WEB_CONFIG_FTP, WebRequestMethods.Ftp.UploadFile, 20000);
                using (var stream = req.GetRequestStream())
                    stream.Write(content, 0, content.Length);
                req.GetResponse().Close();
                Report("Uploaded IIS MIME map " + DOWNLOADS_WEB_CONFIG_FTP + " (.apk .dfu .md5)", Color.LightBlue);
            }
            catch (Exception ex)
            {
                errorCount++;
                Report("MIME web.config upload FAILED: " + ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// Filters and sorts the names case-insensitively, groups them by folder, builds the HTML
        /// in memory and uploads it over the existing index. Any failure is counted and logged
        /// instead of thrown.
        /// </summary>
        private void UploadIndexHtml(List<string> files)
        {
            try
            {
                files = files.Where(IsIndexLink).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                Report($"Generating index.html with {files.Count} link(s)", Color.Gray);

                var sb = new StringBuilder();
                sb.AppendLine("<!DOCTYPE html>");
                sb.AppendLine("<html lang=\"en\">");
                sb.AppendLine("<head><meta charset=\"UTF-8\"><title>Downloads</title></head>");
                sb.AppendLine("<body>");
                sb.AppendLine("<h1>File Downloads</h1>");
                sb.AppendLine("<p>Available files:</p>");

                if (files.Count == 0)
                {
                    sb.AppendLine("<p>No files found.</p>");
                }
                else
                {
                    // "a.apk" has an empty folder and is shown under "Root"; "apps/a.apk" falls
                    // under "apps", and its link is "/downloads/apps/a.apk".
                    var grouped = files.GroupBy(f => Path.GetDirectoryName(f) ?? "")
                                       .OrderBy(g => g.Key);

                    foreach (var group in grouped)
                    {
                        // Robust null/empty handling + forward slashes
                        string dirName = string.IsNullOrEmpty(group.Key)
                            ? "Root"
                            : group.Key.Replace('\\', '/');

                        sb.AppendLine($"<h2>{dirName}</h2>");
                        sb.AppendLine("<ul>");
                        foreach (var f in group)
                        {
                            string entry = f.Replace('\\', '/');
                            string relUrl = DOWNLOAD_DIR_WEB + "/" + entry;
                            sb.AppendLine($"<li><a href=\"{relUrl}\">{entry}</a></li>");
                        }
                        sb.AppendLine("</ul>");
                    }
                }

                sb.AppendLine("</body></html>");

                // Build the content in memory, no local file needed
                byte[] content = Encoding.UTF8.GetBytes(sb.ToString());
                Report($"Uploading index.html ({content.Length} bytes) to {INDEX_FTP_PATH}", Color.Gray);

                var req = CreateFtpRequest(INDEX_FTP_PATH, WebRequestMethods.Ftp.UploadFile, 20000);
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }

                req.GetResponse().Close();
                Report("index.html successfully uploaded → http://downloads-site.example/httpdocs/index.html", Color.LightBlue);
            }
            catch (Exception ex)
            {
                errorCount++;
                Report("index.html upload FAILED: " + ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// Runs on the UI thread; only a message and color tuple is logged, and other user states
        /// are ignored.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            if (e.UserState is Tuple<string, Color> t)
                Log(t.Item1, t.Item2);
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends, successfully or with an exception.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Disable ReportProgress so later Report() calls log directly
            // instead of raising InvalidOperationException.
            worker.WorkerReportsProgress = false;

            SetButtonsEnabled(true);
            operationInProgress = false;

            // A run counts as successful only with no exception, no cancellation and errorCount at
            // 0; the same rule decides the auto-mode result.
            if (e.Error != null)
                Log("Background error: " + e.Error.Message, Color.Red);
            else if (e.Cancelled)
                Log("Operation cancelled", Color.Orange);
            else
                Log(errorCount == 0 ? "Operation finished." : $"Operation finished with {errorCount} error(s).",
                    errorCount == 0 ? Color.LightBlue : Color.Red);

            if (autoUpload)
                FinishAutoUpload(e.Error == null && !e.Cancelled && errorCount == 0);
        }

        /// <summary>
        /// Requires host, user and password to be non-blank; the source folder is checked later in
        /// the worker.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(txtHost.Text) ||
                string.IsNullOrWhiteSpace(txtUser.Text) ||
                string.IsNullOrWhiteSpace(txtPass.Text))
            {
                if (autoUpload)
                {
                    // Setting errorCount to 1 makes the failure box report one error, because no
                    // run has reset the count.
                    errorCount = 1;
                    Log("FTP host, username or password is not saved for this program.", Color.Red);
                    FinishAutoUpload(false);
                    return false;
                }
                MessageBox.Show("Please fill in FTP host, username and password.",
                    "Input required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes the component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls and wires the button, double-click and eye-toggle
        /// handlers. The eye button gets its text in the constructor, and the log colors are set
        /// there too.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.txtSourceFolder = new TextBox();
            this.btnOpen = new Button();
            this.btnSaveSettings = new Button();
            this.txtHost = new TextBox();
            this.txtUser = new TextBox();
            this.txtPass = new TextBox();
            this.btnEye = new Button();
            this.btnUploadIfDifferent = new Button();
            this.btnRemoveOldFiles = new Button();
            this.btnListTargetFiles = new Button();
            this.progressBar = new ProgressBar();
            this.richTextLog = new RichTextBox();
            this.lblSource = new Label();
            this.lblHost = new Label();
            this.lblUser = new Label();
            this.lblPass = new Label();

            this.SuspendLayout();

            // txtSourceFolder
            this.txtSourceFolder.Location = new Point(130, 20);
            this.txtSourceFolder.Size = new Size(350, 23);
            this.txtSourceFolder.DoubleClick += new EventHandler(this.txtSourceFolder_DoubleClick);

            // btnOpen
            this.btnOpen.Location = new Point(490, 18);
            this.btnOpen.Size = new Size(80, 28);
            this.btnOpen.Text = "OPEN";
            this.btnOpen.Click += new EventHandler(this.btnOpen_Click);

            // btnSaveSettings
            this.btnSaveSettings.Location = new Point(490, 55);
            this.btnSaveSettings.Size = new Size(100, 30);
            this.btnSaveSettings.Text = "Save Settings";
            this.btnSaveSettings.Click += new EventHandler(this.btnSaveSettings_Click);

            // txtHost
            this.txtHost.Location = new Point(130, 60);
            this.txtHost.Size = new Size(250, 23);

            // txtUser
            this.txtUser.Location = new Point(130, 90);
            this.txtUser.Size = new Size(250, 23);

            // txtPass + btnEye
            this.txtPass.Location = new Point(130, 120);
            this.txtPass.Size = new Size(250, 23);
            this.txtPass.UseSystemPasswordChar = true;
            this.btnEye.Location = new Point(390, 118);
            this.btnEye.Size = new Size(35, 28);
            this.btnEye.Click += new EventHandler(this.btnEye_Click);

            // btnUploadIfDifferent
            this.btnUploadIfDifferent.Location = new Point(130, 165);
            this.btnUploadIfDifferent.Size = new Size(140, 40);
            this.btnUploadIfDifferent.Text = "Upload";
            this.btnUploadIfDifferent.Click += new EventHandler(this.btnUploadIfDifferent_Click);

            this.btnRemoveOldFiles.Location = new Point(280, 165);
            this.btnRemoveOldFiles.Size = new Size(140, 40);
            this.btnRemoveOldFiles.Text = "REMOVE Old files";
            this.btnRemoveOldFiles.Click += new EventHandler(this.btnRemoveOldFiles_Click);

            this.btnListTargetFiles.Location = new Point(430, 165);
            this.btnListTargetFiles.Size = new Size(140, 40);
            this.btnListTargetFiles.Text = "LIST TARGET FILES";
            this.btnListTargetFiles.Click += new EventHandler(this.btnListTargetFiles_Click);

            // progressBar
            this.progressBar.Location = new Point(12, 220);
            this.progressBar.Size = new Size(560, 23);
            this.progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            // richTextLog
            this.richTextLog.Location = new Point(12, 250);
            this.richTextLog.Size = new Size(560, 320);
            this.richTextLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Labels
            this.lblSource.AutoSize = true;
            this.lblSource.Location = new Point(12, 23);
            this.lblSource.Text = "Source Folder:";
            this.lblHost.AutoSize = true;
            this.lblHost.Location = new Point(12, 63);
            this.lblHost.Text = "FTP Host:";
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new Point(12, 93);
            this.lblUser.Text = "Username:";
            this.lblPass.AutoSize = true;
            this.lblPass.Location = new Point(12, 123);
            this.lblPass.Text = "Password:";

            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(584, 590);
            this.Controls.Add(this.lblSource);
            this.Controls.Add(this.lblHost);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.lblPass);
            this.Controls.Add(this.txtSourceFolder);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.btnSaveSettings);
            this.Controls.Add(this.txtHost);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.txtPass);
            this.Controls.Add(this.btnEye);
            this.Controls.Add(this.btnUploadIfDifferent);
            this.Controls.Add(this.btnRemoveOldFiles);
            this.Controls.Add(this.btnListTargetFiles);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.richTextLog);
            this.Name = "Form1";
            this.Text = "FileToHtmlDownloader";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
