/*
 * Builds the window title from the running assembly's version, cut to three parts.
 */
using System.Reflection;

namespace FileToHtmlDownloader
{
    public static class RevisionHistory
    {
        public static string TitleBar =>
            "FileToHtmlDownloader " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    }
}
