using System.IO;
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
    }
}
