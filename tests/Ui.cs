using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace FileToHtmlDownloader.Tests
{
    // Drives Form1 as a user does: fills its fields, clicks its buttons and pumps the message loop.
    static class Ui
    {
        public static T Get<T>(Form1 form, string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static string Log(Form1 form) => Get<RichTextBox>(form, "richTextLog").Text;

        // Starts Form1 as the program does; with a source folder, types the four fields over the saved ones.
        public static Form1 Open(string source = null, string host = "", string user = "user", string password = "secret")
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new Form1();
            if (source != null)
            {
                Get<TextBox>(form, "txtSourceFolder").Text = source;
                Get<TextBox>(form, "txtHost").Text = host;
                Get<TextBox>(form, "txtUser").Text = user;
                Get<TextBox>(form, "txtPass").Text = password;
            }
            form.Show();
            return form;
        }

        // Clicks a button and waits until the operation it started has finished; returns the log.
        public static string Click(Form1 form, string button)
        {
            Get<Button>(form, button).PerformClick();
            PumpUntil(() => Get<Button>(form, "btnUploadIfDifferent").Enabled);
            return Log(form);
        }

        public static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(60))
                    throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Settings.Default of the program, as the next start reads it.
        public static ApplicationSettingsBase Settings =>
            (ApplicationSettingsBase)typeof(Form1).Assembly.GetType("FileToHtmlDownloader.Properties.Settings")
                .GetProperty("Default").GetValue(null);

        public static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    // Answers each dialog that opens while it lives: OK where it has one, in a folder browser
    // after choosing the user's Personal folder. Captions gets their titles.
    sealed class Dialogs : IDisposable
    {
        public readonly List<string> Captions = new List<string>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public Dialogs()
        {
            timer.Tick += (s, e) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                {
                    Captions.Add(dialog.Text);
                    var folders = dialog.Controls.OfType<TreeView>().FirstOrDefault();
                    if (folders != null)
                        folders.SelectedNode = folders.Nodes[0].Nodes[0]; // Desktop > Personal
                    if (dialog.AcceptButton != null)
                        dialog.AcceptButton.PerformClick();
                    else
                        dialog.Close();
                }
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }
}
