using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solveria.Common
{
    /// <summary>
    /// A small window with a progress bar and the percentage done, shown while a batch runs.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly string format;
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top };
        private readonly Label percentage = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        /// <param name="format">Shows the percentage as its {0}.</param>
        public ProgressForm(string format, int maximum, string caption, bool topMost)
        {
            this.format = format;
            Text = caption;
            TopMost = topMost;
            ClientSize = new Size(300, 60);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(percentage);
            Controls.Add(bar);
            SetValue(0, maximum);
        }

        /// <summary>
        /// Shows <paramref name="value"/> of <paramref name="maximum"/> and repaints at once, as the
        /// caller keeps the UI thread busy.
        /// </summary>
        public void SetValue(int value, int maximum)
        {
            bar.Maximum = maximum;
            bar.Value = Math.Min(value, maximum);
            percentage.Text = string.Format(format, maximum > 0 ? 100 * bar.Value / maximum : 0);
            Refresh();
        }
    }
}
