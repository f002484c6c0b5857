using System;
using System.Linq;
using System.Windows.Forms;

namespace FileToHtmlDownloader
{
    static class Program
    {
        // "/auto" on the command line: upload unattended; the exit code is the one Form1 sets.
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool autoUpload = args.Any(a => string.Equals(a, "/auto", StringComparison.OrdinalIgnoreCase));
            Application.Run(new Form1(autoUpload));
        }
    }
}
