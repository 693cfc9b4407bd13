using System;
using System.Windows.Forms;

namespace MovieToAniGIF
{
    /// <summary>
    /// Shows the progress of an animated GIF export while the reader's thread writes it.
    /// </summary>
    internal partial class ProgressForm : Form
    {
        public ProgressForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Moves the progress bar from any thread.
        /// </summary>
        /// <param name="fraction">Fraction of the export done, from 0 to 1.</param>
        public void SetProgressCrossThread(double fraction)
        {
            // A report that comes before ShowDialog has created the window is dropped.
            if (!IsHandleCreated)
                return;
            Invoke(new TELSABEX.Delegates.NotifyDouble(SetProgress), new object[] { fraction });
        }

        private void SetProgress(double fraction)
        {
            progressBar1.Value = (int)(fraction * progressBar1.Maximum);
        }
    }
}
