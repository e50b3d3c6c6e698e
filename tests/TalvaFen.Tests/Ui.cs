using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The dialogs share one message loop per thread, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvaFen.Tests
{
    /// <summary>Finds, presses and waits on the real controls of the dialogs.</summary>
    public static class Ui
    {
        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control =>
            All(root).OfType<T>().First(c => match == null || match(c));

        public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text.Contains(text));

        /// <summary>Clicks a control that has no PerformClick, such as a card panel.</summary>
        public static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

        public static bool HasText(Control root, string text) => All(root).Any(c => c.Text == text);

        public static void PumpUntil(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Answers the modal dialogs that open while it lives, each with the next action, from a timer
        /// that runs inside their modal loops. Texts holds each message box's text in order.
        /// </summary>
        public sealed class Dialogs : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            private readonly List<Form> answered = new List<Form>();

            public Dialogs(params Action<Form>[] answers)
            {
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
                    if (dialog == null || answered.Count == answers.Length) return;
                    answered.Add(dialog);
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Texts.Add(text != null ? (string)text.GetValue(dialog) : dialog.Text);
                    answers[answered.Count - 1](dialog);
                };
                timer.Start();
            }

            public void Dispose() => timer.Dispose();
        }

        /// <summary>Presses a message box button: "Yes", "No" or "OK".</summary>
        public static Action<Form> Press(string button) => box => Find<Button>(box, b => b.Text == button).PerformClick();
    }

    /// <summary>
    /// Points the registry at a folder of this test run and lays a fresh copy of the sample printers
    /// from stubs/registry into it; puts the cmd.exe stand-in on PATH.
    /// </summary>
    public static class Seed
    {
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        private static readonly string Store = Path.Combine(Path.GetTempPath(), "talvafen-tests-" + Guid.NewGuid());

        static Seed()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the first registry access of the process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static void Reset()
        {
            // Deleting through the registry also drops Mono's cached keys, so the copy is read anew.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Print", false);
            string from = Path.Combine(Stubs, "registry");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Store + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
        }
    }
}
