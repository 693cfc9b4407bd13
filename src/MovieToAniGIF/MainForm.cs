using System;
using System.Windows.Forms;
using TELSABEX;
using System.Drawing;
using System.Drawing.Imaging;
using MovieToAniGIF.Properties;
using System.Text;
using System.IO;

namespace MovieToAniGIF
{
    /// <summary>
    /// The main and only form of the application.
    /// </summary>
    internal partial class MainForm : Form
    {
        private AniOptForm m_optForm;

        private ThreadedFrameReader m_rdr = null;

        private ProgressForm m_progForm = null;     // Only valid while Save is in process.

        /// <summary>
        /// The range defaults to 0 to 5,000 ms until the start or end button is used, which matches
        /// the designer's trackBar2 Maximum of 50.
        /// </summary>
        private long m_startTime = 0;               // The effective partial start time.
        private long m_endTime = 5000;              // The effective partial end time.

        private bool m_waitingFrame = false;        // true while a frame is being gotten.

        /// <summary>
        /// Constructs the form and all the stuff necessary to make it do what it is supposed to.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            m_optForm = new AniOptForm();
        }

        /// <summary>
        /// Handles the end point button.
        /// </summary>
        /// <param name="sender">standard param</param>
        /// <param name="e">standard param</param>
        private void btnEndPoint_Click(object sender, EventArgs e)
        {
            if (null == m_rdr)
                return;         // End button disabled when no movie is loaded.
            m_endTime = FullTrackPosMS;
            ExportRangeChanged();
        }

        /// <summary>
        /// Handles the end point button's Help function.
        /// </summary>
        /// <param name="sender">standard param</param>
        /// <param name="hlpevent">standard param</param>
        private void btnEndPoint_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            MessageBox.Show(this, Resources.EndPointHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handles the start point button.
        /// </summary>
        /// <param name="sender">standard param</param>
        /// <param name="e">standard param</param>
        private void btnStartPoint_Click(object sender, EventArgs e)
        {
            if (null == m_rdr)
                return;         // Start button disabled when no movie is loaded.
            m_startTime = FullTrackPosMS;
            ExportRangeChanged();
        }

        /// <summary>
        /// Handles the start point button's Help function.
        /// </summary>
        /// <param name="sender">standard param</param>
        /// <param name="hlpevent">standard param</param>
        private void btnStartPoint_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            MessageBox.Show(this, Resources.StartPointHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handles export finished message.
        /// </summary>
        private void ExportCompletion()
        {
            // Setting DialogResult closes the progress dialog that tsmiSaveAniGIF_Click is waiting
            // on.
            m_progForm.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Same as ExportCompletion but executes on GUI thread.
        /// </summary>
        private void ExportCompletionCrossThread()
        {
            // The GUI thread runs it from the progress dialog's message loop, so the result is set
            // while the dialog is shown, even when the export ends before ShowDialog is called.
            Invoke(new TELSABEX.Delegates.Notify(ExportCompletion));
        }

        /// <summary>
        /// Fixes everything to act like it should when export start or end point are changed.
        /// </summary>
        private void ExportRangeChanged()
        {
            // Each trackBar2 step is 100 ms, so an export range of 12,345 to 17,999 ms gives the
            // partial bar a range of 123 to 179. When start is after end the range is inverted and
            // cannot be applied to the bar, so the else branch disables the bar and shows a
            // warning icon instead.
            if (m_startTime <= m_endTime)
            {
                trackBar2.Minimum = (int)(m_startTime / 100);
                trackBar2.Maximum = (int)(m_endTime / 100);
                // The partial bar follows the full bar's current position. TrackBar.Value must lie
                // between Minimum and Maximum, so this only holds when the current position is
                // inside the new range.
                trackBar2.Value = trackBar1.Value;
                tsmiSaveAniGIF.Image = null;
                trackBar2.Enabled = true;
            }
            else
            {
                tsmiSaveAniGIF.Image = Resources.WarningHS;
                trackBar2.Enabled = false;
            }

            UpdateStatusBar();
        }

        /// <summary>
        /// Handles the frame delivery from the cross thread Invoke.
        /// </summary>
        /// <param name="bm">The bitmap of the retrieved frame.</param>
        /// <param name="timeMS">The retrieved time.</param>
        private void FrameDelivered(Bitmap bm, long timeMS)
        {
            // The old image is disposed only after the new bitmap is assigned, so the PictureBox
            // never holds a disposed image while it paints.
            Image im = pictureBox1.Image;       // Remember for cleanup.
            pictureBox1.Image = bm;             // Display the derived bitmap.
            if (null != im)
            {   // Garbage collect.
                im.Dispose();
                im = null;
            }

            FullTrackPosMS = timeMS;            // Update needs to be done on the GUI thread.
            // The partial bar is only moved when the delivered time falls inside the export range.
            // Outside it the value would not fit between trackBar2's Minimum and Maximum.
            if (timeMS >= m_startTime && timeMS <= m_endTime)
                PartialTrackPosMS = timeMS;
            tslLoadingFrame.Visible = false;    // No longer showing this text.
            toolStripProgressBar1.Visible = false;
            UpdateStatusBar();
            m_waitingFrame = false;             // Not waiting for a frame.
        }

        /// <summary>
        /// Ensures a frame delivery is calling back over on the GUI thread.
        /// </summary>
        /// <param name="bm">The bitmap of the retrieved frame.</param>
        /// <param name="timeMS">The retrieved time.</param>
        private void FrameDeliveredCrossThread(Bitmap bm, long timeMS)
        {
            // BeginInvoke runs FrameDelivered on the GUI thread, because controls may only be touched
            // from the thread that created them. The reader's thread does not wait for it, since
            // the GUI thread may be waiting for that thread to finish.
            BeginInvoke(new ThreadedFrameReader.FrameDeliveredDelegate(FrameDelivered), new object[] { bm, timeMS });
        }

        /// <summary>
        /// Gets and sets the position, in milliseconds of the full track.
        /// </summary>
        private long FullTrackPosMS
        {
            // Track bars count in 100 ms steps. The getter multiplies by 100L so the result is
            // computed as a long, and the setter truncates, so 12,345 ms becomes 123.
            get { return trackBar1.Value * 100L; }
            set { trackBar1.Value = (int)(value / 100); }
        }

        /// <summary>
        /// Handles GIF open/write failure.
        /// </summary>
        private void GIFOpenWriteFailure()
        {
            // Abort closes the progress dialog before the error message appears.
            m_progForm.DialogResult = DialogResult.Abort;
            MessageBox.Show(this, Resources.CantOpenOutputFile, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Same as GIFOpenWriteFailure but executes on GUI thread.
        /// </summary>
        private void GIFOpenWriteFailureCrossThread()
        {
            Invoke(new TELSABEX.Delegates.Notify(GIFOpenWriteFailure));
        }

        /// <summary>
        /// Load the frame at a specified moment in the movie.
        /// </summary>
        /// <param name="timeMS">The time of the requested frame.</param>
        /// <param name="wantExact">true to need the exact frame requested.</param>
        private void LoadFrame(long timeMS, bool wantExact)
        {
            // Only one frame request may be outstanding at a time. Later requests are dropped
            // until FrameDelivered clears the flag, so a request made while one is pending is
            // lost.
            if (m_waitingFrame)
                return;
            m_waitingFrame = true;              // We are waiting on a frame
            if (wantExact)
            {
                tslLoadingFrame.Visible = true;
                toolStripProgressBar1.Visible = true;
            }
            m_rdr.GetBitmapFrameAsync(
                new ThreadedFrameReader.FrameDeliveredDelegate(FrameDeliveredCrossThread),
                timeMS,
                wantExact);
        }

        /// <summary>
        /// Handles MainForm_FormClosed event.
        /// </summary>
        /// <param name="sender">Typical param.</param>
        /// <param name="e">Typical param.</param>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (null == m_rdr)
                return;             // No movie reader.
            // Dispose may wait for the reader thread to finish, so closing can pause briefly.
            m_rdr.Dispose();        // May end up blocking on thread death.
            m_rdr = null;
        }

        /// <summary>
        /// Close our movie file and notify the user we had a problem playing it.
        /// </summary>
        private void MovieOpenReadFailure()
        {
            // The polling timer is stopped before the reader is disposed and cleared, so no tick
            // reaches the reader after it is gone.
            tmrGetFrame.Enabled = false;                    // Stop polling for new frames.
            m_rdr.Dispose();                                // Detach from movie file.
            m_rdr = null;                                   // Not running any more.
            tssbSave.Enabled = false;                       // No movie... why save it?
            MessageBox.Show(
                this,
                Resources.CantOpenMovieFile,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }

        /// <summary>
        /// Same as MovieOpenReadFailure but executes on GUI thread.
        /// </summary>
        private void MovieOpenReadFailureCrossThread()
        {
            BeginInvoke(new TELSABEX.Delegates.Notify(MovieOpenReadFailure));
        }

        /// <summary>
        /// A new media source has been selected.
        /// </summary>
        /// <param name="w">Width of the image.</param>
        /// <param name="h">Height of the image.</param>
        /// <param name="duration">Duration of the movie.</param>
        private void NewMediaOpened(int w, int h, long duration)
        {
            SizeFormForVideo(w, h);
            // The full bar uses 100 ms steps, so a 90,000 ms movie gives a Maximum of 900.
            trackBar1.Maximum = (int)(duration / 100);      // Set full duration
            trackBar1.Value = 0;
            tssbSave.Enabled = true;
            UpdateStatusBar();                              // Make sure duration gets displayed
            // The first frame is not requested here. tmrFirstFrame waits for the reader to report
            // Ready.
            tmrFirstFrame.Enabled = true;                   // Set so we can grab the first frame once the thread gets the first one.
        }

        /// <summary>
        /// Ensures that new media open is called back on the GUI thread.
        /// </summary>
        /// <param name="w">Width of the image.</param>
        /// <param name="h">Height of the image.</param>
        /// <param name="duration">Duration of the movie.</param>
        private void NewMediaOpenedCrossThread(int w, int h, long duration)
        {
            BeginInvoke(new ThreadedFrameReader.MediaOpenSuccess(NewMediaOpened), new object[] { w, h, duration });
        }

        /// <summary>
        /// Gets and sets the position, in milliseconds of the partial track.
        /// </summary>
        private long PartialTrackPosMS
        {
            get { return (trackBar2.Value * 100L); }
            set { trackBar2.Value = (int)(value / 100); }
        }

        /// <summary>
        /// Resizes the form appropriately for the size of the loaded movie.
        /// </summary>
        /// <param name="w">Picture width.</param>
        /// <param name="h">Picture height.</param>
        private void SizeFormForVideo(int w, int h)
        {   // Determine the total window size needed for the frame image.
            int dw = Width - pictureBox1.Width;
            int dh = Height - pictureBox1.Height;
            Screen sc = Screen.FromHandle(Handle);

            int neww = w + dw;
            int newh = h + dh;

            // If bigger than the screen's working area, reduce it by half repeatedly until it
            // fits in the working area.
            while (neww > sc.WorkingArea.Width || newh > sc.WorkingArea.Height)
            {
                neww /= 2;
                newh /= 2;
            }

            if (neww < 300) neww = 300;             // Minimum width
            if (newh < 300) newh = 300;             // Minimum height

            Width = neww;
            Height = newh;
        }

        /// <summary>
        /// Handles Help request on pictureBox1.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="hlpevent">Standard.</param>
        private void pictureBox1_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            MessageBox.Show(this, Resources.ImageFrameHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handles first frame timer tick event.
        /// </summary>
        /// <param name="sender">Typical param.</param>
        /// <param name="e">Typical param.</param>
        private void tmrFirstFrame_Tick(object sender, EventArgs e)
        {
            // The reader becomes Ready on its own thread after the open callback, so this timer
            // polls until Ready turns true before asking for the first frame.
            if (null != m_rdr && m_rdr.Ready)
            {   // Frame reader is ready to retrieve frames. Grab the first one.
                tmrFirstFrame.Enabled = false;
                LoadFrame(0, false);
            }
        }

        /// <summary>
        /// Handles get frame timer tick event.
        /// </summary>
        /// <param name="sender">Typical param.</param>
        /// <param name="e">Typical param.</param>
        private void tmrGetFrame_Tick(object sender, EventArgs e)
        {
            // This acts as a debounce. Each Scroll restarts the timer, and with its 1000 ms
            // interval a frame is fetched only once the bar has been still for a second. The timer
            // stops itself so that it fires once per pause.
            tmrGetFrame.Enabled = false;        // Stop scrubbing to maybe start scrubbing again.

            bool wantExact = false;             // True if it is not okay to just display the nearest keyframe.
            // Tag stays null until a track bar has been scrolled, so the default here is the
            // nearest-keyframe fetch.
            if (tmrGetFrame.Tag is bool)        // Was Tag previously set to a boolean?
            {
                wantExact = (bool)tmrGetFrame.Tag;
            }
            LoadFrame(FullTrackPosMS, wantExact);
        }

        /// <summary>
        /// Handles Help request on toolstrip2.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="hlpevent">Standard.</param>
        private void toolStrip2_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            MessageBox.Show(this, Resources.StatusBarHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handles Help request on trackBar1.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="hlpevent">Standard.</param>
        private void trackBar1_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            MessageBox.Show(this, Resources.FullTrackBarHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handles an update event in the full track's track bar.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            tmrGetFrame.Enabled = false;            // Make sure it is reset if pressed while active.
            tmrGetFrame.Tag = false;                // wantExact should stay false for this track bar.
            tmrGetFrame.Enabled = true;
        }

        /// <summary>
        /// Handles Help request on trackBar2.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="hlpevent">Standard.</param>
        private void trackBar2_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            MessageBox.Show(this, Resources.PartialTrackBarHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handles an update event in the partial track's track bar.
        /// We should set trackBar1 too, since setting trackBar2 does not cause it to send a Scroll
        /// event.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void trackBar2_Scroll(object sender, EventArgs e)
        {
            // FullTrackPosMS reads trackBar1, so the partial bar's value is copied there first.
            // Both bars use the same 100 ms units, so the values match one to one.
            trackBar1.Value = trackBar2.Value;
            tmrGetFrame.Enabled = false;            // Make sure it is reset if pressed while active.
            // Frames chosen on the partial bar are fetched exactly, because they may become export
            // points. The full bar accepts the nearest keyframe for faster scrubbing.
            tmrGetFrame.Tag = true;                 // wantExact should true for this track bar.
            tmrGetFrame.Enabled = true;
        }

        /// <summary>
        /// Handle tsbAbout's Click event.
        /// </summary>
	/// <remarks>Gives the intro message, somewhat encoded.</remarks>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void tsbAbout_Click(object sender, EventArgs e)
        {
            // The About text is stored as negated character codes. Each value is negated and
            // narrowed to a byte to give one character.
            int[] encoded = new int[] {
                -65, -98, -111, -117, -116, -32, -116,
                -104, -105, -115, -32, -112, -114, -111,
                -103, -114, -97, -109, -58, -13, -10, -13,
                -10, -68, -101, -118, -101, -108, -111, -112,
                -101, -100, -32, -98, -121, -32, -69, -118,
                -97, -110, -32, -79, -108, -100, -115, -13,
                -10, -119, -119, -119, -46, -101, -118, -97,
                -110, -111, -108, -100, -115, -46, -99, -111,
                -109, -13, -10, -84, -104, -105, -115, -32,
                -105, -115, -32, -102, -114, -101, -101, -32,
                -115, -111, -102, -116, -119, -97, -114, -101
            };
            StringBuilder buf = new StringBuilder();
            for (int ix = 0; ix < encoded.Length; ix++)
                buf.Append((char)(byte)(-encoded[ix]));

            MessageBox.Show(this, buf.ToString(), Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Handle tsbOpen's Click event.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void tsbOpen_Click(object sender, EventArgs e)
        {
            string fileName = null;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Multiselect = false;        // Just one file.
                dlg.Title = "Open Movie File";
                dlg.Filter = "Movie Files|*.avi;*.mpg;*.mpeg;*.wmv;*.mp4;*.m4v;*.mov|All Files|*.*";
                if (DialogResult.OK != dlg.ShowDialog())
                {
                    dlg.Dispose();
                    return;     // Cancelled opening a new movie file.
                }
                fileName = dlg.FileName;        // We have a new file to open.
            }

            // Any previous reader is disposed before a new one is created, so only one movie file
            // and reader thread are open at a time.
            if (null != m_rdr)
                m_rdr.Dispose();            // Get rid of old one if it exists.

            m_rdr = new ThreadedFrameReader(
                fileName,
                new ThreadedFrameReader.MediaOpenSuccess(NewMediaOpenedCrossThread),
                new TELSABEX.Delegates.Notify(MovieOpenReadFailureCrossThread)
            );
        }

        /// <summary>
        /// Handle tsmiSaveAniGIF's Click event.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void tsmiSaveAniGIF_Click(object sender, EventArgs e)
        {
            if (null == m_rdr)
                return;        // Not sure why we would get here with no movie loaded.

            // A range whose start is not before its end is refused here as well, because
            // ExportRangeChanged only shows a warning and does not block the menu item.
            if (m_startTime >= m_endTime)
            {   // The start point was not set before the end point.
                MessageBox.Show(
                    this,
                    Resources.StartBeforeEndError,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            if (DialogResult.OK != m_optForm.ShowDialog())
                return;                             // User did not want to save animated GIF.

            // m_progForm exists only for the length of this export. The completion and failure
            // callbacks set its DialogResult, and that closes the modal dialog below and lets this
            // method continue.
            m_progForm = new ProgressForm();        // We will be displaying progress.

            // Export runs on the reader's thread. Progress is reported through the form's
            // cross-thread setter, and open/write failure is marshalled to the GUI thread.
            m_rdr.ExportGIFAsync(
                m_optForm.OutputFileName,
                m_startTime,
                m_endTime,
                m_optForm.ResizeFactor,
                new TELSABEX.Delegates.Notify(GIFOpenWriteFailureCrossThread),
                new TELSABEX.Delegates.Notify(ExportCompletionCrossThread),
                new TELSABEX.Delegates.NotifyDouble(m_progForm.SetProgressCrossThread)
            );

            // ShowDialog blocks until a callback sets DialogResult. Only then is the form disposed
            // and the field cleared.
            m_progForm.ShowDialog(this);        // Show progress until it is done.
            m_progForm.Dispose();
            m_progForm = null;
        }

        /// <summary>
        /// Handle tsmiSaveJPEG's Click event.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void tsmiSaveJPEG_Click(object sender, EventArgs e)
        {
            // Nothing is saved until a frame has been delivered into the PictureBox.
            if (null == pictureBox1.Image)
                return;

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "JPEG Images|*.jpg;*.jpeg;*.jfif";
                dlg.Title = "Save JPEG Frame";
                dlg.DefaultExt = "jpg";
                dlg.AddExtension = true;
                if (DialogResult.OK != dlg.ShowDialog())
                    return;

                pictureBox1.Image.Save(dlg.FileName, ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Handle tsmiSavePng's Click event.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void tsmiSavePng_Click(object sender, EventArgs e)
        {
            if (null == pictureBox1.Image)
                return;

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "PNG Images|*.png";
                dlg.Title = "Save PNG Frame";
                dlg.DefaultExt = "png";
                dlg.AddExtension = true;
                if (DialogResult.OK != dlg.ShowDialog())
                    return;

                pictureBox1.Image.Save(dlg.FileName, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Handle tssbSave's ButtonClick event.
        /// </summary>
        /// <param name="sender">Standard.</param>
        /// <param name="e">Standard.</param>
        private void tssbSave_ButtonClick(object sender, EventArgs e)
        {
            tssbSave.ShowDropDown();
        }

        /// <summary>
        /// Updates things with text in the status bar.
        /// </summary>
        private void UpdateStatusBar()
        {
            if (null == m_rdr)
                tstbPositionDuration.Visible = false;   // No movie loaded. So nothing to display.
            else
            {
                tstbExportRange.Text = String.Format("{0} to {1}", TimeStrings.HHMMSS(m_startTime), TimeStrings.HHMMSS(m_endTime));
                // The duration is rebuilt from the bar's Maximum, so it is rounded down to a whole
                // 100 ms.
                tstbPositionDuration.Text = TimeStrings.HHMMSS(FullTrackPosMS) + " of " + TimeStrings.HHMMSS(trackBar1.Maximum * 100L);
                tstbPositionDuration.Visible = true;
            }
        }
    }
}
