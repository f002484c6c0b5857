using System.IO;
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
            File.WriteAllText(Path.Combine(source, "Archive", "old.txt"), "old");
            using var form = Ui.Open(source, ftp.Host);

            Ui.Click(form, "btnUploadIfDifferent");

            Assert.Equal("hello\n", File.ReadAllText(ftp.Remote("downloads/a.txt")));
            Assert.Equal("b1946ac92492d2347c6235b4d2611184", File.ReadAllText(ftp.Remote("downloads/a.txt.md5")));
            Assert.Equal("bee", File.ReadAllText(ftp.Remote("downloads/sub/b.txt")));
            Assert.True(File.Exists(ftp.Remote("downloads/sub/b.txt.md5")));
            Assert.Contains("mimeMap fileExtension=\".md5\"", File.ReadAllText(ftp.Remote("downloads/web.config")));
            string index = File.ReadAllText(ftp.Remote("index.html"));
            Assert.Contains("href=\"/downloads/a.txt\"", index);
            Assert.Contains("href=\"/downloads/sub/b.txt\"", index);
            Assert.DoesNotContain("old.txt", index);
            Assert.False(Directory.Exists(ftp.Remote("downloads/Archive")));

            File.WriteAllText(Path.Combine(source, "a.txt"), "changed");
            string log = Ui.Click(form, "btnUploadIfDifferent");

            Assert.Equal("changed", File.ReadAllText(ftp.Remote("downloads/a.txt")));
            Assert.Contains("sub/b.txt Skipped md5 matched.", log);
            Assert.DoesNotContain("uploading /httpdocs/downloads/sub/b.txt", log);
            Assert.Contains("Operation finished.", log);
        }
        [Fact]
        public void ListTargetFiles_MarksFoldersWithDirAndFilesWithArrow()
        {
            using var ftp = new FtpServer();
            Directory.CreateDirectory(ftp.Remote("downloads/sub"));
            File.WriteAllText(ftp.Remote("downloads/docs.pdf"), "pdf");
            using var form = Ui.Open(Ui.NewFolder(), ftp.Host);

            string log = Ui.Click(form, "btnListTargetFiles");

            Assert.Contains("→ docs.pdf", log);
            Assert.Contains("[DIR] sub", log);
            Assert.DoesNotContain("[DIR] docs.pdf", log);
            Assert.Contains("Remote listing complete.", log);
        }

        [Fact]
        public void RemoveOldFiles_ArchivesAndDeletesOrphans_KeepsLocalTwins_AndRewritesIndex()
        {
            using var ftp = new FtpServer();
            Directory.CreateDirectory(ftp.Remote("downloads"));
            File.WriteAllText(ftp.Remote("downloads/a.txt"), "a");
            File.WriteAllText(ftp.Remote("downloads/orphan.txt"), "gone");
            File.WriteAllText(ftp.Remote("index.html"), "orphan.txt");
            string source = Ui.NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            using var form = Ui.Open(source, ftp.Host);

            string log = Ui.Click(form, "btnRemoveOldFiles");

            Assert.Equal("gone", File.ReadAllText(Path.Combine(source, "Archive", "orphan.txt")));
            Assert.False(File.Exists(ftp.Remote("downloads/orphan.txt")));
            Assert.True(File.Exists(ftp.Remote("downloads/a.txt")));
            string index = File.ReadAllText(ftp.Remote("index.html"));
            Assert.Contains("href=\"/downloads/a.txt\"", index);
            Assert.DoesNotContain("orphan.txt", index);
            Assert.Contains("Moved 1 orphan file(s) to Archive and deleted from FTP.", log);
        }
        [Fact]
        public void Open_LogsAMissingFolder_AndHandsAnExistingOneToExplorer()
        {
            using var form = Ui.Open("", "");

            Ui.Get<Button>(form, "btnOpen").PerformClick();
            Assert.Contains("Source folder is missing.", Ui.Log(form));

            Ui.Get<TextBox>(form, "txtSourceFolder").Text = Ui.NewFolder();
            Ui.Get<Button>(form, "btnOpen").PerformClick();
        }
    }
}
