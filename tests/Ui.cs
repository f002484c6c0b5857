using System;
using System.Collections.Generic;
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

        public static Form1 Open(string source, string host, string user = "user", string password = "secret")
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new Form1();
            Get<TextBox>(form, "txtSourceFolder").Text = source;
            Get<TextBox>(form, "txtHost").Text = host;
            Get<TextBox>(form, "txtUser").Text = user;
            Get<TextBox>(form, "txtPass").Text = password;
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

        // Closes each message box that opens from now on; the list gets their captions.
        public static List<string> CloseMessageBoxes()
        {
            var captions = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                {
                    captions.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
            return captions;
        }

        public static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
