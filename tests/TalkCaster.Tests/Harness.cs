using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace TalkCaster.Tests
{
    /// <summary>
    /// Drives the real main window as a person does: its menu, its keys and the dialogs it opens.
    /// What it says is read from standard output, where speech goes under Mono.
    /// </summary>
    sealed class Window : IDisposable
    {
        /// <summary>Settings.DataFolder is read once a process, so every window shares this folder,
        /// emptied before each one opens.</summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "tc-data-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        [ModuleInitializer]
        internal static void UseTestData()
        {
            Environment.SetEnvironmentVariable("TALKCASTER_DATA", Data);
            Environment.SetEnvironmentVariable("TALKCASTER_WEB", $"http://127.0.0.1:{Servers.WebPort}");
            // Mono's file dialog opens in the folder it showed last; when a test has deleted that, it falls back
            // to the desktop, and where there is none it stops at a message box that no test closes.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }

        public readonly MainForm Form;
        public readonly string Sound = Temp();
        readonly StringWriter _said = new();
        readonly TextWriter _stdout = Console.Out;

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A fresh data folder with the given settings and files, then the window, shown.</summary>
        public Window(Action<Settings>? setUp = null, Action<string>? files = null)
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
            var s = new Settings();
            setUp?.Invoke(s);
            s.Save();
            files?.Invoke(Data);
            Environment.SetEnvironmentVariable("TALKCASTER_SOUND", Sound);
            Console.SetOut(TextWriter.Synchronized(_said));
            // Mono posts every WindowsFormsSynchronizationContext callback through one control made
            // on the first thread that used Windows Forms. xunit may run a later test on another
            // thread, whose posts would then never run, so that control is made anew on this one.
            var invoker = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (invoker != null)
            {
                var control = new Control();
                control.CreateControl();
                invoker.SetValue(null, control);
            }
            Form = new MainForm();
            Form.Show();
            Pump(300);
        }

        public string Said => _said.ToString();

        /// <summary>The loudest sample of a WAV the stand-in devices wrote.</summary>
        public static float Peak(string wav, double fromSeconds = 0)
        {
            using var reader = new NAudio.Wave.AudioFileReader(wav);
            reader.CurrentTime = TimeSpan.FromSeconds(Math.Min(fromSeconds, reader.TotalTime.TotalSeconds));
            float[] buffer = new float[44100 * 2];
            float peak = 0;
            for (int n; (n = reader.Read(buffer, 0, buffer.Length)) > 0;) peak = Math.Max(peak, buffer.Take(n).Max(Math.Abs));
            return peak;
        }

        public void Pump(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.UtcNow < until);
        }

        /// <summary>Pumps until the condition holds; false after the time is up.</summary>
        public bool WaitFor(Func<bool> done, int ms = 30_000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > until) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public bool Heard(string text, int ms = 30_000) => WaitFor(() => Said.Contains(text), ms);

        /// <summary>Clicks a menu item by its path, e.g. "File/Add songs...", ignoring the &amp; marks.</summary>
        public void Menu(string path)
        {
            ToolStripItemCollection items = Form.MainMenuStrip!.Items;
            ToolStripMenuItem? item = null;
            foreach (string part in path.Split('/'))
            {
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == part);
                items = item.DropDownItems;
            }
            item!.PerformClick();
        }

        /// <summary>When the next dialog opens, fill it and close it; the test goes on meanwhile.</summary>
        public static void OnDialog(Action<Form> fill)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            var before = Application.OpenForms.Cast<Form>().ToList();
            timer.Tick += (_, _) =>
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !before.Contains(x) && x.Visible);
                if (f == null) return;
                timer.Dispose();
                fill(f);
            };
            timer.Start();
        }

        /// <summary>The Mono file dialog: types the path and presses its Open or Save button.</summary>
        public static void OnFileDialog(string path) => OnDialog(f =>
        {
            All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All<Button>(f).First(b => b.Text.Replace("&", "") is "Open" or "Save").PerformClick();
        });

        /// <summary>A message box or dialog button by its text.</summary>
        public static void Press(Form f, string text) => All<Button>(f).First(b => b.Text.Replace("&", "") == text).PerformClick();

        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(All<T>(c)));

        /// <summary>A control of the window by its accessible name (its label).</summary>
        public T Box<T>(string name) where T : Control => All<T>(Form).First(c => c.AccessibleName == name);

        public string[] Rows => Box<ListBox>("Playlist").Items.Cast<object>().Select(o => o.ToString()!).ToArray();

        public void Key(Keys keys)
        {
            var msg = new Message { HWnd = Form.Handle, Msg = 0x100, WParam = (IntPtr)(keys & Keys.KeyCode) };
            typeof(Control).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(Form, [msg, keys]);
            Pump(50);
        }

        /// <summary>Presses a key in a control as its KeyDown handlers see it (the playlist's Delete, Ctrl+C...).</summary>
        public void KeyIn(Control c, Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(c, [new KeyEventArgs(keys)]);
            Pump(50);
        }

        /// <summary>Selects just these playlist rows.</summary>
        public ListBox Select(params int[] rows)
        {
            var list = Box<ListBox>("Playlist");
            list.ClearSelected();
            foreach (int r in rows) list.SetSelected(r, true);
            return list;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            Pump(100);
            Console.SetOut(_stdout);
        }
    }
}
