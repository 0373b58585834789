// Stand-in for the BareTail log viewer: `baretail "<file>"` shows the file's lines, scrolled to its end, and follows
// it, re-reading it once a second while the program that writes it keeps it open.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Baretail
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : "output.log";
            var view = new ListBox { HorizontalScrollbar = true, IntegralHeight = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
            var form = new Form { Text = Path.GetFileName(file), Width = 800, Height = 500 };
            form.Controls.Add(view);
            var timer = new Timer { Interval = 1000 };
            timer.Tick += (sender, e) => Follow(file, view);
            form.Shown += (sender, e) => { Follow(file, view); timer.Start(); };
            Application.Run(form);
        }

        /// <summary>Shows the file's text when it changed, scrolled to its end; a missing file shows nothing.</summary>
        private static void Follow(string file, ListBox view)
        {
            var text = "";
            if (File.Exists(file))
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    text = reader.ReadToEnd();
            if (text == (string)view.Tag) return;
            view.Tag = text;
            view.BeginUpdate();
            view.Items.Clear();
            view.Items.AddRange(text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'));
            view.TopIndex = view.Items.Count - 1;
            view.EndUpdate();
        }
    }
}
