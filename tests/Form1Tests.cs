/*
 * Drives the main form end to end against a real local FTP server: uploads with .md5 companions,
 * remote listing, orphan archiving, saved settings and their fallback, dialogs, auto-upload exit
 * codes, input checks and the heartbeat file. Each test builds its own temporary source folder and
 * server, opens the form, triggers a button or event, then asserts on the remote tree under
 * httpdocs and on the form's log text. Tests that change user settings or Environment.ExitCode
 * restore them at the end, because both are process-wide and would leak into later tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FileToHtmlDownloader.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void Upload_SendsChangedFilesWithMd5_WebConfigAndIndex_AndSkipsArchiveAndEqualFiles()
        {
            using var ftp = new FtpServer();
            string source = Ui.NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(Path.Combine(source, "Archive"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "hello\n");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "bee");
            // Files under a folder named Archive must never reach the server or the index, as the
            // last asserts of the first run check.
            File.WriteAllText(Path.Combine(source, "Archive", "old.txt"), "old");
            using var form = Ui.Open(source, ftp.Host);

            Ui.Click(form, "btnUploadIfDifferent");

            Assert.Equal("hello\n", File.ReadAllText(ftp.Remote("downloads/a.txt")));
            // The companion must hold exactly this digest string and nothing else, with no file
            // name or line break, since the whole file is compared.
            Assert.Equal("b1946ac92492d2347c6235b4d2611184", File.ReadAllText(ftp.Remote("downloads/a.txt.md5")));
            Assert.Equal("bee", File.ReadAllText(ftp.Remote("downloads/sub/b.txt")));
            Assert.True(File.Exists(ftp.Remote("downloads/sub/b.txt.md5")));
            // The uploaded web.config must carry a mimeMap entry for the .md5 extension.
            Assert.Contains("mimeMap fileExtension=\".md5\"", File.ReadAllText(ftp.Remote("downloads/web.config")));
            // index.html sits at the httpdocs root, one level above downloads, and its links use
            // site-absolute /downloads/ paths.
            string index = File.ReadAllText(ftp.Remote("index.html"));
            Assert.Contains("href=\"/downloads/a.txt\"", index);
            Assert.Contains("href=\"/downloads/sub/b.txt\"", index);
            Assert.DoesNotContain("old.txt", index);
            Assert.False(Directory.Exists(ftp.Remote("downloads/Archive")));

            // Second run: only a.txt changes, so the unchanged sub/b.txt must be skipped on its
            // matching digest and never sent again.
            File.WriteAllText(Path.Combine(source, "a.txt"), "changed");
            string log = Ui.Click(form, "btnUploadIfDifferent");

            Assert.Equal("changed", File.ReadAllText(ftp.Remote("downloads/a.txt")));
            Assert.Contains("sub/b.txt Skipped md5 matched.", log);
            // Remote paths in the log are absolute from the FTP root and start with /httpdocs.
            Assert.DoesNotContain("uploading /httpdocs/downloads/sub/b.txt", log);
            Assert.Contains("Operation finished.", log);
        }

        [Fact]
        public void ListTargetFiles_MarksFoldersWithDirAndFilesWithArrow()
        {
            using var ftp = new FtpServer();
            // The server tree is seeded straight on disk under the FTP root, not through FTP.
            Directory.CreateDirectory(ftp.Remote("downloads/sub"));
            File.WriteAllText(ftp.Remote("downloads/docs.pdf"), "pdf");
            using var form = Ui.Open(Ui.NewFolder(), ftp.Host);

            string log = Ui.Click(form, "btnListTargetFiles");

            Assert.Contains("→ docs.pdf", log);
            Assert.Contains("[DIR] sub", log);
            // A file must never be tagged as a folder.
            Assert.DoesNotContain("[DIR] docs.pdf", log);
            Assert.Contains("Remote listing complete.", log);
        }

        [Fact]
        public void RemoveOldFiles_ArchivesAndDeletesOrphansWithTheirMd5_PassesOverFoldersAndWebConfig_AndRewritesIndex()
        {
            using var ftp = new FtpServer();
            // The remote side holds a.txt, which has a local counterpart, plus a folder,
            // web.config and orphan.txt with its .md5, none of which exist locally; index.html
            // starts out naming the orphan.
            Directory.CreateDirectory(ftp.Remote("downloads/sub"));
            File.WriteAllText(ftp.Remote("downloads/a.txt"), "a");
            File.WriteAllText(ftp.Remote("downloads/web.config"), "<configuration />");
            File.WriteAllText(ftp.Remote("downloads/orphan.txt"), "gone");
            File.WriteAllText(ftp.Remote("downloads/orphan.txt.md5"), "x");
            File.WriteAllText(ftp.Remote("index.html"), "orphan.txt");
            string source = Ui.NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            using var form = Ui.Open(source, ftp.Host);

            string log = Ui.Click(form, "btnRemoveOldFiles");

            // The orphan's content is copied into the local Archive folder before the remote copy
            // is deleted, while web.config is left out of archiving although it has no local
            // counterpart.
            Assert.Equal("gone", File.ReadAllText(Path.Combine(source, "Archive", "orphan.txt")));
            Assert.False(File.Exists(ftp.Remote("downloads/orphan.txt")));
            Assert.False(File.Exists(ftp.Remote("downloads/orphan.txt.md5")));
            Assert.False(File.Exists(Path.Combine(source, "Archive", "web.config")));
            Assert.True(File.Exists(ftp.Remote("downloads/a.txt")));
            string index = File.ReadAllText(ftp.Remote("index.html"));
            Assert.Contains("href=\"/downloads/a.txt\"", index);
            Assert.DoesNotContain("orphan.txt", index);
            // Only orphan.txt counts: its .md5 goes along with it, and the folder and web.config
            // are passed over, so the count is 1.
            Assert.Contains("Moved 1 orphan file(s) to Archive and deleted from FTP.", log);
            Assert.Contains("Operation finished.", log);
        }

        [Fact]
        public void Open_LogsAMissingFolder_AndHandsAnExistingOneToExplorer()
        {
            using var form = Ui.Open("");

            Ui.Get<Button>(form, "btnOpen").PerformClick();
            Assert.Contains("Source folder is missing.", Ui.Log(form));

            Ui.Get<TextBox>(form, "txtSourceFolder").Text = Ui.NewFolder();
            // This click has no assertion; it passes as long as handing an existing folder to
            // Explorer does not throw.
            Ui.Get<Button>(form, "btnOpen").PerformClick();
        }

        [Fact]
        public void SaveSettings_ThenTheNextStartShowsTheFourFields_WithThePasswordHiddenUntilTheEye()
        {
            // The password contains a non-ASCII letter, so the round trip through the saved form
            // is checked character by character.
            using (var form = Ui.Open("/data/src", "127.0.0.1:2121", "me", "pässword"))
                Ui.Get<Button>(form, "btnSaveSettings").PerformClick();
            // Reload discards the in-memory values and rereads the stored ones, so the next form
            // sees only what was actually saved.
            Ui.Settings.Reload();

            using var next = Ui.Open();

            Assert.Equal(RevisionHistory.TitleBar, next.Text);
            Assert.Equal("/data/src", Ui.Get<TextBox>(next, "txtSourceFolder").Text);
            Assert.Equal("127.0.0.1:2121", Ui.Get<TextBox>(next, "txtHost").Text);
            Assert.Equal("me", Ui.Get<TextBox>(next, "txtUser").Text);
            var pass = Ui.Get<TextBox>(next, "txtPass");
            Assert.Equal("pässword", pass.Text);
            // The password starts masked, and the eye button unmasks it.
            Assert.True(pass.UseSystemPasswordChar);
            Ui.Get<Button>(next, "btnEye").PerformClick();
            Assert.False(pass.UseSystemPasswordChar);
        }

        [Fact]
        public void WithNoHostSaved_TheNewestUserConfigOfAnotherCopyThatHasAHostFillsTheFields()
        {
            // User.config files of other copies of the app are written under LocalApplicationData
            // in the layout product folder, copy folder, version folder, user.config.
            string company = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileToHtmlDownloader");
            void Copy(string name, string host, int hoursAhead)
            {
                string config = Path.Combine(Directory.CreateDirectory(Path.Combine(company, name, "1.0.0.0")).FullName, "user.config");
                File.WriteAllText(config, "<configuration><userSettings><FileToHtmlDownloader.Properties.Settings>" +
                    $"<setting name=\"LastFtpHost\"><value>{host}</value></setting>" +
                    "<setting name=\"LastSourceFolder\"><value>/other/src</value></setting>" +
                    "<setting name=\"LastFtpUsername\"><value>them</value></setting>" +
                    "<setting name=\"LastFtpPasswordEnc\"><value>c2VjcmV0</value></setting>" +
                    "</FileToHtmlDownloader.Properties.Settings></userSettings></configuration>");
                // Write times are pushed 1, 2 and 3 hours ahead, so their order is fixed no matter
                // how fast the files were written.
                File.SetLastWriteTimeUtc(config, DateTime.UtcNow.AddHours(hoursAhead));
            }
            Copy("Oldest.exe_Url_test", "oldest:21", 1);
            Copy("Other.exe_Url_test", "other:21", 2);
            // The newest copy has an empty host, so the form must pass over it and pick Other: 3
            // hours ahead is skipped, and 2 beats 1.
            Copy("Newest.exe_Url_test", "", 3);
            // An empty current host is what makes the form look at other copies.
            Ui.Settings["LastFtpHost"] = "";

            using var form = Ui.Open();

            Assert.Equal("other:21", Ui.Get<TextBox>(form, "txtHost").Text);
            Assert.Equal("/other/src", Ui.Get<TextBox>(form, "txtSourceFolder").Text);
            Assert.Equal("them", Ui.Get<TextBox>(form, "txtUser").Text);
            Assert.Equal("secret", Ui.Get<TextBox>(form, "txtPass").Text);
            Assert.Contains("Settings loaded from another copy (Other.exe_Url_test).", Ui.Log(form));
            // The fake copies are removed and the settings reloaded, so later tests start from the
            // real settings.
            Directory.Delete(company, true);
            Ui.Settings.Reload();
        }

        [Fact]
        public void DoubleClickOnTheSourceField_FillsItFromTheFolderBrowser()
        {
            using var dialogs = new Dialogs();
            using var form = Ui.Open("/no/such/folder");
            var source = Ui.Get<TextBox>(form, "txtSourceFolder");

            // OnDoubleClick is protected on Control, so reflection raises the DoubleClick event
            // without real mouse input.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(source, new object[] { EventArgs.Empty });

            // Exactly one dialog must appear, and the nonexistent starting path must be replaced
            // by the Personal folder.
            Assert.Equal(new[] { "Browse For Folder" }, dialogs.Captions);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), source.Text);
        }

        [Fact]
        public void AutoUpload_ClosesWithExitCode0_OrKeepsTheWindowWithExitCode1WhenNothingIsSaved()
        {
            using var ftp = new FtpServer();
            string source = Ui.NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            // Auto mode works only from saved settings, so all four are filled in before the form
            // is created.
            Ui.Settings["LastSourceFolder"] = source;
            Ui.Settings["LastFtpHost"] = ftp.Host;
            Ui.Settings["LastFtpUsername"] = "user";
            Ui.Settings["LastFtpPasswordEnc"] = "c2VjcmV0";
            using var dialogs = new Dialogs();

            // Form1(true) runs in auto mode; on success the form disposes itself, which PumpUntil
            // waits for, and the exit code is 0.
            using (var form = new Form1(true))
            {
                form.Show();
                Ui.PumpUntil(() => form.IsDisposed);
                Assert.Equal(0, Environment.ExitCode);
                Assert.Equal("a", File.ReadAllText(ftp.Remote("downloads/a.txt")));
            }

            // With the saved password cleared, auto mode must fail: two dialogs, ExitCode 1, and
            // the window stays open.
            Ui.Settings["LastFtpPasswordEnc"] = "";
            using (var form = new Form1(true))
            {
                form.Show();
                Ui.PumpUntil(() => dialogs.Captions.Count == 2);
                Assert.Equal(1, Environment.ExitCode);
                Assert.True(form.Visible);
                Assert.Contains("FTP host, username or password is not saved", Ui.Log(form));
            }
            // ExitCode is process-wide, so it is reset here to leave the test run's own exit
            // status alone, and the settings are reloaded to drop the values set above.
            Environment.ExitCode = 0;
            Ui.Settings.Reload();
        }

        [Fact]
        public void InputChecks_AnEmptyUsernameStopsBeforeTheServer_AMissingSourceFolderEndsWithAnError()
        {
            using var ftp = new FtpServer();
            using var dialogs = new Dialogs();
            // Both inputs are bad at once; the empty username must be caught first, before any
            // connection, which leaves the server root with no entries at all.
            using var form = Ui.Open(Path.Combine(ftp.Root, "missing"), ftp.Host, user: "");

            Ui.Get<Button>(form, "btnUploadIfDifferent").PerformClick();

            Assert.Equal(new[] { "Input required" }, dialogs.Captions);
            Assert.Empty(Directory.GetFileSystemEntries(ftp.Root));

            // With a username in place, the run gets as far as the source folder check and counts
            // it as one error.
            Ui.Get<TextBox>(form, "txtUser").Text = "user";
            string log = Ui.Click(form, "btnUploadIfDifferent");

            Assert.Contains("Invalid or missing source folder.", log);
            Assert.Contains("Operation finished with 1 error(s).", log);
        }

        [Fact]
        public void Heartbeat_WritesTheCurrentUtcTimeEverySecond()
        {
            // The heartbeat file has a fixed name in the temp folder; deleting it first ensures
            // the value read later was written by this form.
            string file = Path.Combine(Path.GetTempPath(), "FileToHtmlDownloader.heartbeat");
            File.Delete(file);
            DateTime start = DateTime.UtcNow;

            using var form = Ui.Open("");
            // Pumping messages for 1.5 seconds lets the one-second beat run at least once.
            Ui.PumpUntil(() => DateTime.UtcNow > start.AddSeconds(1.5));

            // RoundtripKind keeps a trailing UTC marker as DateTimeKind.Utc, so the parsed time
            // compares directly with the UTC bounds.
            DateTime beat = DateTime.Parse(File.ReadAllText(file), null, DateTimeStyles.RoundtripKind);
            Assert.InRange(beat, start, DateTime.UtcNow);
        }
    }
}
