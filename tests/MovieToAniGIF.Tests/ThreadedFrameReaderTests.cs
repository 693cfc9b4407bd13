/*
 * Drives the threaded frame reader against a short test movie and a file that is not a movie,
 * covering opening, single-frame fetches, GIF export, refusal while busy, and disposal. The reader
 * answers through callbacks, so each test waits on an event set in a callback and then polls Ready
 * before its next command, because a request made while a command runs is refused. Every wait is
 * bounded by Wait, so a stalled reader fails the test instead of hanging the run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

namespace MovieToAniGIF.Tests
{
    /// <summary>
    /// The test movie is 64x48, 5 s at 25 fps, red, green, blue, white then black for a second
    /// each, with keyframes at 0, 2 and 4 s.
    /// </summary>
    public class ThreadedFrameReaderTests
    {
        internal static readonly string Movie = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "colors5s.mp4");
        /// <summary>
        /// Upper bound for every wait on the reader's worker.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Decoded video rarely keeps exact colours, so each channel may differ from the expected
        /// value by up to 4.
        /// </summary>
        internal static bool IsColour(Color c, int r, int g, int b)
        {
            return Math.Abs(c.R - r) <= 4 && Math.Abs(c.G - g) <= 4 && Math.Abs(c.B - b) <= 4;
        }

        private static ThreadedFrameReader OpenMovie(out int[] sizeAndDuration)
        {
            int[] opened = null;
            // The first callback receives width, height and duration, stored as three ints; the
            // second is the open-failure callback, which is unused here.
            ThreadedFrameReader rdr = new ThreadedFrameReader(Movie, (w, h, d) => opened = new[] { w, h, (int)d }, () => { });
            Assert.True(SpinWait.SpinUntil(() => rdr.Ready, Wait));
            sizeAndDuration = opened;
            return rdr;
        }

        private static ThreadedFrameReader OpenMovie()
        {
            int[] ignored;
            return OpenMovie(out ignored);
        }

        /// <summary>
        /// Requests one frame and blocks until the delivery callback hands over the bitmap and its
        /// time, then waits for Ready so the caller's next request is not refused.
        /// </summary>
        private static Bitmap GetFrame(ThreadedFrameReader rdr, long timeMS, bool wantExact, out long deliveredMS)
        {
            Bitmap frame = null;
            long delivered = -1;
            ManualResetEvent done = new ManualResetEvent(false);
            Assert.True(rdr.GetBitmapFrameAsync((bm, t) => { frame = bm; delivered = t; done.Set(); }, timeMS, wantExact));
            Assert.True(done.WaitOne(Wait));
            Assert.True(SpinWait.SpinUntil(() => rdr.Ready, Wait));
            deliveredMS = delivered;
            return frame;
        }

        [Fact]
        public void OpenReportsSizeAndDuration()
        {
            int[] opened;
            using (OpenMovie(out opened))
            {
                // The result is 64x48 pixels and a duration of 5000 ms, covering the movie's five
                // one-second colours.
                Assert.Equal(new[] { 64, 48, 5000 }, opened);
            }
        }

        [Fact]
        public void OpenFailureIsReportedForAFileThatIsNotAMovie()
        {
            ManualResetEvent failed = new ManualResetEvent(false);
            bool opened = false;
            ThreadedFrameReader rdr = new ThreadedFrameReader(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "notamovie.txt"),
                (w, h, d) => opened = true,
                () => failed.Set());
            Assert.True(failed.WaitOne(Wait));
            // The worker has ended, and the owner disposes the reader after that.
            Assert.True(MainFormTests.Field<Thread>(rdr, "m_thread").Join(Wait));
            rdr.Dispose();
            // The opened callback is never raised for a file that fails to open.
            Assert.False(opened);
        }

        [Fact]
        public void FrameAtATimeIsTheNearestOrTheExactOne()
        {
            using (ThreadedFrameReader rdr = OpenMovie())
            {
                long delivered;
                // Nearest: the first frame after seeking to the keyframe at 0.
                using (Bitmap bm = GetFrame(rdr, 1500, false, out delivered))
                {
                    // Without exact timing, 1500 ms gives the frame at 0, the keyframe before it,
                    // which is still red.
                    Assert.Equal(0, delivered);
                    Assert.True(IsColour(bm.GetPixel(10, 10), 255, 0, 0));
                }

                using (Bitmap bm = GetFrame(rdr, 1500, true, out delivered))
                {
                    // With exact timing, the frame at 1500 ms is delivered, inside the green
                    // second from 1 to 2 s.
                    Assert.Equal(1500, delivered);
                    Assert.True(IsColour(bm.GetPixel(10, 10), 0, 255, 0));
                }
            }
        }

        [Fact]
        public void ExportWritesALoopingGifWithAFramePer100Ms()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");
            double progress = 0;
            bool failed = false;
            ManualResetEvent done = new ManualResetEvent(false);
            using (ThreadedFrameReader rdr = OpenMovie())
            {
                // The range runs from 500 to 2500 ms at a scale of 0.25, so 64x48 becomes 16x12,
                // and 2000 ms at one frame per 100 ms gives 20 frames.
                rdr.ExportGIFAsync(file, 500, 2500, 0.25f, () => failed = true, () => done.Set(), p => progress = p);
                Assert.True(done.WaitOne(Wait));
                Assert.True(SpinWait.SpinUntil(() => rdr.Ready, Wait));
            }

            Assert.False(failed);
            // Progress ends at exactly 1.0 once the export finishes.
            Assert.Equal(1.0, progress);
            using (Bitmap gif = new Bitmap(file))
            {
                Assert.Equal(new Size(16, 12), gif.Size);
                Assert.Equal(20, gif.GetFrameCount(FrameDimension.Time));
                // Property 0x5101 is the GIF loop count, and 0 means loop forever.
                Assert.Equal(0, BitConverter.ToInt16(gif.GetPropertyItem(0x5101).Value, 0));
                // Frame 4 is at 900 ms, 5 at 1000 ms and 15 at 2000 ms.
                int[][] expected = { new[] { 4, 255, 0, 0 }, new[] { 5, 0, 255, 0 }, new[] { 15, 0, 0, 255 } };
                foreach (int[] e in expected)
                {
                    gif.SelectActiveFrame(FrameDimension.Time, e[0]);
                    // Property 0x5100 is the frame delay in hundredths of a second, so 10 is 100
                    // ms; pixel (8, 6) is the centre of the 16x12 frame.
                    Assert.Equal(10, BitConverter.ToInt32(gif.GetPropertyItem(0x5100).Value, 0));
                    Assert.True(IsColour(gif.GetPixel(8, 6), e[1], e[2], e[3]));
                }
            }
            // The file is deleted only after the Bitmap is disposed, since GDI+ keeps an image
            // file open while its Bitmap lives.
            File.Delete(file);
        }

        [Fact]
        public void ExportReportsAnOutputFileThatCannotBeCreatedAndCompletesAnEmptyRange()
        {
            ManualResetEvent failed = new ManualResetEvent(false);
            ManualResetEvent completed = new ManualResetEvent(false);
            string empty = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");
            using (ThreadedFrameReader rdr = OpenMovie())
            {
                // A fresh GUID directory that does not exist, so the output file cannot be
                // created.
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "x.gif");
                rdr.ExportGIFAsync(file, 0, 1000, 0.5f, () => failed.Set(), () => completed.Set(), null);
                Assert.True(failed.WaitOne(Wait));
                Assert.True(SpinWait.SpinUntil(() => rdr.Ready, Wait));
                // After a failure, the completion callback is not raised.
                Assert.False(completed.WaitOne(0));

                // An end that is not after the start gives a GIF with no frames.
                rdr.ExportGIFAsync(empty, 1000, 1000, 0.5f, () => failed.Set(), () => completed.Set(), null);
                Assert.True(completed.WaitOne(Wait));
            }
            // Even with no frames, the file starts with the GIF89a header.
            Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(empty), 0, 6));
            File.Delete(empty);
        }

        [Fact]
        public void FrameRequestIsRefusedWhileACommandRunsAndExportOrDisposeWaitForIt()
        {
            ThreadedFrameReader rdr = OpenMovie();
            ManualResetEvent inCallback = new ManualResetEvent(false);
            ManualResetEvent release = new ManualResetEvent(false);
            // Blocks the worker inside the delivery callback until release is set, which keeps the
            // reader busy.
            ThreadedFrameReader.FrameDeliveredDelegate held = (bm, t) => { inCallback.Set(); release.WaitOne(Wait); };
            Assert.True(rdr.GetBitmapFrameAsync(held, 0, false));
            Assert.True(inCallback.WaitOne(Wait));
            // A second frame request made during the held callback is refused with false.
            Assert.False(rdr.GetBitmapFrameAsync((bm, t) => { }, 0, false));

            // An export asked for while the frame is delivered runs once it has been.
            ThreadPool.QueueUserWorkItem(state => { Thread.Sleep(200); release.Set(); });
            ManualResetEvent exported = new ManualResetEvent(false);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");
            rdr.ExportGIFAsync(file, 0, 100, 0.25f, () => { }, () => exported.Set(), null);
            Assert.True(exported.WaitOne(Wait));
            File.Delete(file);

            // So does a stop: Dispose ends the worker after the frame.
            inCallback.Reset();
            release.Reset();
            Assert.True(SpinWait.SpinUntil(() => rdr.Ready, Wait));
            Assert.True(rdr.GetBitmapFrameAsync(held, 0, false));
            Assert.True(inCallback.WaitOne(Wait));
            ThreadPool.QueueUserWorkItem(state => { Thread.Sleep(200); release.Set(); });
            // Dispose is called while the callback is still held; the join below shows that the
            // worker ends after the release.
            rdr.Dispose();
            Assert.True(MainFormTests.Field<Thread>(rdr, "m_thread").Join(Wait));
        }

        [Fact]
        public void DisposeEndsTheWorkerAndIsRefusedFromAnotherThreadOrTwice()
        {
            // Disposed at once, while the worker may still be opening the movie.
            ThreadedFrameReader rdr = new ThreadedFrameReader(Movie, (w, h, d) => { }, () => { });
            Exception fromOtherThread = null;
            Thread other = new Thread(() =>
            {
                try { rdr.Dispose(); }
                catch (Exception e) { fromOtherThread = e; }
            });
            other.Start();
            other.Join();
            // Dispose from another thread is refused with InvalidOperationException, while the
            // creating thread's call below succeeds.
            Assert.IsType<InvalidOperationException>(fromOtherThread);

            rdr.Dispose();
            Assert.True(MainFormTests.Field<Thread>(rdr, "m_thread").Join(Wait));
            // A second Dispose throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => rdr.Dispose());
        }
    }
}
