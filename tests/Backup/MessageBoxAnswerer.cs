using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Tests.Backup
{
    /// <summary>
    /// Answers the message boxes the code under test shows on this thread, as a user would, and keeps their texts.
    /// Create it on the thread that shows them: its timer ticks inside the message box's modal loop.
    /// </summary>
    internal sealed class MessageBoxAnswerer : IDisposable
    {
        private readonly Timer m_timer = new Timer { Interval = 100 };

        public MessageBoxAnswerer(DialogResult a_answer)
        {
            m_timer.Tick += (a_sender, a_args) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    Texts.Add(string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + " " + box.Text);
                    box.DialogResult = a_answer;
                }
            };
            m_timer.Start();
        }

        public List<string> Texts { get; } = new List<string>();

        public void Dispose() => m_timer.Dispose();
    }
}
