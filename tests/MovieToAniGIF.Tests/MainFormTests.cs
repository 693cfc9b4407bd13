/*
 * Drives MainForm through reflection: Field reads private controls by name, handlers such as
 * trackBar1_Scroll and tsmiSaveAniGIF_Click are invoked directly, and PumpUntil runs the message
 * loop until the reader thread's results reach the screen. Each movie test calls OpenMovie after
 * Show, which gives the form a ThreadedFrameReader wired to the form's own callbacks. The assembly
 * runs tests one at a time, which keeps another test's forms out of Application.OpenForms while
 * the dialog-answering timers inspect its last entry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MovieToAniGIF.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Reads a private instance field by name; with a misspelt name GetField returns null and
        /// the call throws NullReferenceException.
        /// </summary>
        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Handles queued window messages every 10 ms, so results the reader thread posts to the
        /// form are processed on this thread; after 20 s it stops and asserts, so a condition that
        /// is never met fails the test instead of hanging it.
        /// </summary>
        private static void PumpUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < 20)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Opens the test movie in the form as tsbOpen_Click does after its file dialog, and waits
        /// for the first frame.
        /// </summary>
        private static ThreadedFrameReader OpenMovie(MainForm form)
        {
            ThreadedFrameReader rdr = new ThreadedFrameReader(
                ThreadedFrameReaderTests.Movie,
                (ThreadedFrameReader.MediaOpenSuccess)Delegate.CreateDelegate(typeof(ThreadedFrameReader.MediaOpenSuccess), form, "NewMediaOpenedCrossThread"),
                (TELSABEX.Delegates.Notify)Delegate.CreateDelegate(typeof(TELSABEX.Delegates.Notify), form, "MovieOpenReadFailureCrossThread"));
            // The form's scroll, range and save handlers work through m_rdr, so setting it points
            // them all at this reader.
            form.GetType().GetField("m_rdr", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, rdr);
            PictureBox picture = Field<PictureBox>(form, "pictureBox1");
            PumpUntil(() => null != picture.Image && rdr.Ready);
            return rdr;
        }

        private static void Scroll(MainForm form, string trackBar, int value)
        {
            // Setting Value in code does not raise the Scroll event, so the handler named after
            // the bar is invoked by hand with a null sender.
            Field<TrackBar>(form, trackBar).Value = value;
            form.GetType().GetMethod(trackBar + "_Scroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void StartShowsTheMainWindowWithItsResources()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                Assert.Equal("Movie to Animated GIF", form.Text);
                Assert.NotNull(Field<ToolStripButton>(form, "tsbOpen").Image);
                Assert.NotNull(Field<ToolStripButton>(form, "tsbAbout").Image);
                Assert.False(Field<ToolStripSplitButton>(form, "tssbSave").Enabled);
            }
        }

        [Fact]
        public void OpenedMovieShowsItsFirstFrameAndTheBarsScrubIt()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                OpenMovie(form);
                PictureBox picture = Field<PictureBox>(form, "pictureBox1");
                ToolStripTextBox position = Field<ToolStripTextBox>(form, "tstbPositionDuration");
                Assert.Equal("00:00:00 of 00:00:05", position.Text);
                Assert.True(Field<ToolStripSplitButton>(form, "tssbSave").Enabled);
                Assert.True(ThreadedFrameReaderTests.IsColour(((Bitmap)picture.Image).GetPixel(5, 5), 255, 0, 0));

                // The full bar loads the first frame after seeking to the keyframe at 2 s.
                Scroll(form, "trackBar1", 37);
                // Frames load on the reader thread, so the message loop must run before the
                // position text and the picture change.
                PumpUntil(() => "00:00:02 of 00:00:05" == position.Text);
                Assert.True(ThreadedFrameReaderTests.IsColour(((Bitmap)picture.Image).GetPixel(5, 5), 0, 0, 255));

                // The partial bar loads the exact frame.
                Scroll(form, "trackBar2", 37);
                PumpUntil(() => "00:00:03 of 00:00:05" == position.Text);
                Assert.True(ThreadedFrameReaderTests.IsColour(((Bitmap)picture.Image).GetPixel(5, 5), 255, 255, 255));

                // Save current frame as PNG and as JPEG write what the picture box shows.
                foreach (ImageFormat format in new[] { ImageFormat.Png, ImageFormat.Jpeg })
                {
                    string file = Path.GetTempFileName();
                    picture.Image.Save(file, format);
                    using (Bitmap saved = new Bitmap(file))
                    {
                        Assert.Equal(format.Guid, saved.RawFormat.Guid);
                        Assert.True(ThreadedFrameReaderTests.IsColour(saved.GetPixel(5, 5), 255, 255, 255));
                    }
                    // GDI+ keeps a file locked while a Bitmap made from it is alive, so the delete
                    // waits until the using block has disposed it.
                    File.Delete(file);
                }
                form.Close();
            }
        }

        [Fact]
        public void SaveAnimatedGIFShowsProgressUntilTheExportEnds()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");
            using (MainForm form = new MainForm())
            {
                form.Show();
                OpenMovie(form);
                Field<TrackBar>(form, "trackBar1").Value = 2;
                Field<Button>(form, "btnEndPoint").PerformClick();

                // The options are accepted at 25 %; a progress dialog still open after five
                // seconds is closed by hand and counted as stuck.
                bool stuck = false;
                Stopwatch watch = Stopwatch.StartNew();
                // tsmiSaveAniGIF_Click blocks inside its dialogs, but a WinForms timer still ticks
                // on this thread within their message loops, so it can answer them.
                System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 100 };
                driver.Tick += (sender, e) =>
                {
                    Form top = Application.OpenForms[Application.OpenForms.Count - 1];
                    if (top is AniOptForm && top.Visible)
                    {
                        Field<TextBox>(top, "tbOutputFile").Text = file;
                        Field<RadioButton>(top, "rbResize25").Checked = true;
                        // Setting DialogResult closes the modal options dialog; restarting the
                        // watch makes the five seconds count from the moment the options are
                        // accepted.
                        top.DialogResult = DialogResult.OK;
                        watch.Restart();
                    }
                    else if (top is ProgressForm && watch.Elapsed.TotalSeconds > 5)
                    {
                        stuck = true;
                        // Closing the dialog lets the handler return, so a stuck export fails the
                        // assertion below instead of hanging the run.
                        top.Close();
                    }
                };
                driver.Start();
                form.GetType().GetMethod("tsmiSaveAniGIF_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                driver.Stop();
                Assert.False(stuck);
                form.Close();
            }

            using (Bitmap gif = new Bitmap(file))
            {
                // 16x12 is the movie's frame size at the 25 % chosen in the options.
                Assert.Equal(new Size(16, 12), gif.Size);
                Assert.Equal(2, gif.GetFrameCount(FrameDimension.Time));
            }
            File.Delete(file);
        }

        [Fact]
        public void RangeButtonsSetTheExportRangeAndCloseEndsTheReader()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                ThreadedFrameReader rdr = OpenMovie(form);
                TrackBar full = Field<TrackBar>(form, "trackBar1");
                TrackBar partial = Field<TrackBar>(form, "trackBar2");
                ToolStripMenuItem saveGIF = Field<ToolStripMenuItem>(form, "tsmiSaveAniGIF");

                // Bar values 20 and 40 read as 2 s and 4 s; the partial bar's range becomes
                // exactly that export range, and the menu item carries no warning image while the
                // range is valid.
                full.Value = 20;
                Field<Button>(form, "btnStartPoint").PerformClick();
                full.Value = 40;
                Field<Button>(form, "btnEndPoint").PerformClick();
                Assert.Equal("00:00:02 to 00:00:04", Field<ToolStripTextBox>(form, "tstbExportRange").Text);
                Assert.Equal(20, partial.Minimum);
                Assert.Equal(40, partial.Maximum);
                Assert.True(partial.Enabled);
                Assert.Null(saveGIF.Image);

                // A start after the end warns and disables the partial bar.
                full.Value = 45;
                Field<Button>(form, "btnStartPoint").PerformClick();
                Assert.Equal("00:00:04 to 00:00:04", Field<ToolStripTextBox>(form, "tstbExportRange").Text);
                Assert.NotNull(saveGIF.Image);
                Assert.False(partial.Enabled);

                // Save animated GIF with the start equal to the end warns instead of showing the options.
                full.Value = 40;
                Field<Button>(form, "btnStartPoint").PerformClick();
                Form shown = null;
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 };
                // Stops itself first so it fires only once, 200 ms in, and closes whatever form is
                // last in Application.OpenForms so that a dialog opened by the handler does not
                // block the test.
                closer.Tick += (sender, e) => { closer.Stop(); shown = Application.OpenForms[Application.OpenForms.Count - 1]; shown.Close(); };
                closer.Start();
                form.GetType().GetMethod("tsmiSaveAniGIF_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.IsNotType<AniOptForm>(shown);
                Assert.Equal(form.Text, shown.Text);

                form.Close();
                // Closing the form should end the reader's thread; the 20 s join limit turns a
                // thread that keeps running into a failure instead of a hang.
                Assert.True(Field<Thread>(rdr, "m_thread").Join(TimeSpan.FromSeconds(20)));
            }
        }
    }
}
