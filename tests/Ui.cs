using System;
using System.Linq;
using Timer = System.Threading.Timer;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SsmsVirtualFolders.Tests
{
    /// <summary>
    /// Answers the message boxes and dialogs that the code under test opens, as a user would, from a
    /// background thread: Answer first (true when it answered), else Cancel. Seen lists each one as
    /// "caption: text".
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Timer _timer;
        private readonly System.Collections.Generic.HashSet<Form> _answered = new System.Collections.Generic.HashSet<Form>();
        public Func<Form, bool> Answer = form => false;
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Seen = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public Dialogs()
        {
            _timer = new Timer(_ => Scan(), null, 100, 100);
        }

        private void Scan()
        {
            Form[] forms;
            try
            {
                lock (_answered)
                {
                    forms = Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.IsHandleCreated && f.Visible && !_answered.Contains(f)).ToArray();
                }
            }
            catch (InvalidOperationException)
            {
                return;
            }
            foreach (Form form in forms)
            {
                form.BeginInvoke(new Action(() =>
                {
                    lock (_answered)
                    {
                        if (!_answered.Add(form)) return;
                    }
                    Seen.Enqueue(form.Text + ": " + MessageText(form));
                    if (!Answer(form)) form.DialogResult = DialogResult.Cancel;
                }));
            }
        }

        /// <summary>The text of a message box (Mono keeps it in a private field), or "".</summary>
        public static string MessageText(Form form)
        {
            var field = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return field?.GetValue(form) as string ?? "";
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
