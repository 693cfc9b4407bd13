/*
 * A worker thread opens the movie, reports its size and duration through callbacks, then sleeps on
 * a shared token. It wakes when the owning thread sets a command code and calls WakeUp. Arguments
 * travel through m_command and m_cmdArgs: 1 reads one frame into a Bitmap, 2 exports a time range
 * to a GIF, and -1 ends the thread. During export, each frame the reader delivers is matched
 * against a queue of wanted times, then halved once or twice, given its own octree palette,
 * dithered and written. After each command the worker resets m_command to 0, which
 * GetBitmapFrameAsync treats as idle.
 */
using System;
using System.Collections.Generic;
using TELSABEX;
using TELSABEX.Multimedia;
using Delegates = TELSABEX.Delegates;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using MovieToAniGIF.Properties;

namespace MovieToAniGIF
{
    /**
     * @brief Asynchronous wrapper of media reader class
     */
    internal unsafe class ThreadedFrameReader : IDisposable
    {
        /// <summary>
        /// Both delegates are invoked on the worker thread, not on the owning thread. They must not
        /// wait for the owning thread, which may itself be waiting for the worker.
        /// </summary>
        public delegate void FrameDeliveredDelegate(Bitmap bm, long timeMS);
        public delegate void MediaOpenSuccess(int frameWidth, int frameHeight, long duration);

        private Thread m_thread; // Thread object
        private BaseMediaReader m_rdr; // Encapsulated media reader
        /// <summary>
        /// 0 means idle, 1 frame grab, 2 export and -1 stop. IssueCommand writes it and the worker
        /// resets it to 0 after each command.
        /// </summary>
        private int m_command = 0; // Command from controlling thread to worker thread
        private bool m_disposed = false; // Tells whether our thread has been disposed

        // Delegates to player form
        private Delegates.Notify m_onOpenFailure = null;

        private MediaOpenSuccess m_onOpenSuccess = null;

        // ThreadedFrameReader is a single consumer - track it via Construction thread ID
        private int m_constructionThread;

        // Time returned by asynchronous frame read operation - track via member
        private long m_frameTime = 0;

        // Command arguments
        private object[] m_cmdArgs = null;

        // Rendering size of movie
        private Size m_frameSize;

        private GifWriter m_gif = null; // Filled by ExportGIF routine
        /// <summary>
        /// Only two tests are made: any value other than 1.0 halves the frame once, and exactly
        /// 0.25 halves it again, so 0.3 halves only once.
        /// </summary>
        private float m_resize = 1.0f; // Resize factor

        // Progress callback
        private Delegates.NotifyDouble m_onProgress = null;

        // GIF export: frame countdown - used for progress computations
        private int m_exportFrameCount;

        // Wait token - future expansion consideration
        private string m_token = "Hello";

        /// <summary>
        /// Records the owning thread and starts the worker at once with the file name. The open
        /// result arrives later through the callbacks, on the worker.
        /// </summary>
        public ThreadedFrameReader(string fileName, MediaOpenSuccess onOpenSuccess, Delegates.Notify onOpenFailure)
        {
            m_constructionThread = Thread.CurrentThread.ManagedThreadId;
            m_onOpenSuccess = onOpenSuccess;
            m_onOpenFailure = onOpenFailure;

            ParameterizedThreadStart start = new ParameterizedThreadStart(this.ThreadFunction);
            m_thread = new Thread(start);

            m_thread.Start(fileName);
        }

        #region IDisposable members
        /**
         * @brief Finalizer
         */
        ~ThreadedFrameReader()
        {
            DisposeInternal();
        }

        /**
         * @brief IDisposable "entry point"
         */
        public void Dispose()
        {
            // Only the owning thread may dispose, and a second Dispose throws.
            if (!Thread.CurrentThread.ManagedThreadId.Equals(m_constructionThread))
            {
                throw new InvalidOperationException("Cannot dispose the ThreadedFrameReader object from a non-owning thread");
            }

            if (m_disposed)
            {
                throw new ObjectDisposedException("ThreadedFrameReader");
            }

            DisposeInternal();
        }

        /**
         * @brief Internal disposer (finalizer or IDispose may call)
         */
        private void DisposeInternal()
        {
            if (m_disposed)
                return;

            // Waits for the worker to open the movie or finish its command. A worker that ended
            // after an open failure needs no stop; any other is woken with -1 so its loop returns.
            // The reader is disposed only once the thread is gone.
            WaitWhileBusy();
            if (m_thread.IsAlive)
                IssueCommand(-1);
            m_thread.Join();
            m_rdr.Dispose();
            m_disposed = true;
        }

        #endregion

        /**
         * @brief Export the current video stream as a GIF file
         * @param fileName File to write to
         * @param startTime Starting position in video
         * @param endTime Ending position in video
         */
        private void ExportGIF(string fileName, long startTime, long endTime, Delegates.Notify onOpenFailure, Delegates.Notify onCompletion)
        {
            // Prep the GIF file
            m_gif = new GifWriter();

            int w = m_rdr.Width;
            int h = m_rdr.Height;

            // Mirrors OnExportFrame's halving with integer division, so a 641×361 frame at 0.25
            // gives 320×180, then 160×90, matching Resize50Percent's output.
            if (1.0f != m_resize)
            {
                w /= 2;
                h /= 2;
            }

            if (0.25f == m_resize)
            {
                w /= 2;
                h /= 2;
            }

            // On failure only onOpenFailure runs, and no frames are read.
            if (false == m_gif.OpenForWriting(fileName, w, h, null, false, true, true))
            {
                onOpenFailure();
                return;
            }

            // Write animated GIF header info
            m_gif.WriteComment("Created with Movie to Animated GIF Converter by Dana Reyes (www.danareyes.example)");

            // Frame size
            m_frameSize = new Size(m_rdr.Width, m_rdr.Height);

            // Determine how many frames we'll be reading
            Queue<long> times = new Queue<long>();

            // Wanted times run from startTime up to but not including endTime in steps of 100, so
            // 0 to 250 gives 0, 100 and 200. An endTime not above startTime leaves the queue empty,
            // and then no frames are read.
            for (long time = startTime; time < endTime; time += 100)
            {
                times.Enqueue(time);
            }

            // The total is kept so progress can be computed from the frames remaining.
            m_exportFrameCount = times.Count;

            // Begin reading frames: allocate the read buffer
            uint[] pixels = new uint[m_rdr.Width * m_rdr.Height];

            // The buffer stays pinned for the whole sequential read, because the reader writes
            // every frame into it and OnExportFrame reads it. The queue travels as userData.
            fixed (uint* pxls = pixels)
            {
                if (0 < times.Count)
                    m_rdr.ReadFramesSequential(times.Peek(), pxls, new BaseMediaReader.ReadFrameDelegate(this.OnExportFrame), times);
            }

            // Finalize the GIF file
            m_gif.Close();

            // Runs on the worker thread after the file is closed.
            onCompletion();
        }

        /**
         * @brief Export to an animated GIF asynchronously
         * @param fileName File to write to
         * @param startTime Start time in movie
         * @param endTime End time in movie
         * @param resizeFactor Export size of movie (either 50% or 25% of frame width and height)
         * @param onOpenFailure Delegate to call when export fails to start
         * @param onCompletion Delegate to call when export completes
         * @param onProgress Delegate to call periodically to update a progress display
         */
        public void ExportGIFAsync(string fileName, long startTime, long endTime, float resizeFactor,
            Delegates.Notify onOpenFailure, Delegates.Notify onCompletion, Delegates.NotifyDouble onProgress)
        {
            // A running command still reads the fields set below, so they wait for it to end.
            WaitWhileBusy();
            m_resize = resizeFactor;
            m_onProgress = onProgress;
            // Packed in the order ThreadFunction unpacks them: file, start, end, failure callback,
            // completion callback.
            m_cmdArgs = new object[] {fileName, startTime, endTime, onOpenFailure, onCompletion};
            this.IssueCommand(2);
        }

        /**
         * @brief Retrieve a bitmap for the video frame at a specified time
         * @param onFrameRead Delegate to receive bitmap and actual time in milliseconds
         * @param timeMS Desired time to receive in frame
         * @param wantExact Set to true if the frame must be the one at timeMS and not simply the next available frame
         */
        public bool GetBitmapFrameAsync(FrameDeliveredDelegate onFrameRead, long timeMS, bool wantExact)
        {
            if (!Thread.CurrentThread.ManagedThreadId.Equals(m_constructionThread))
            {
                throw new InvalidOperationException("Cannot grab media frames from a non-owning thread");
            }

            // If the asynchronous worker is ready, proceed and return true
            if (0 != m_command)
            {
                // Returns false while a command is pending or running, so the caller has to try
                // again later.
                return false;
            }

            // Packed in the order GetBitmapFrameThreaded unpacks them.
            m_cmdArgs = new object[] { onFrameRead, timeMS, wantExact };
            IssueCommand(1);

            return true;
        }

        /**
         * @brief Worker thread retrieving a frame
         */
        private void GetBitmapFrameThreaded()
        {
            // Get arguments and callback
            FrameDeliveredDelegate onFrameRead = (FrameDeliveredDelegate)m_cmdArgs[0];
            long timeMS = (long)m_cmdArgs[1];
            bool wantExact = (bool)m_cmdArgs[2];

            // Size bitmap appropriately
            int w = m_rdr.Width;
            int h = m_rdr.Height;

            // Get the bitmap
            Rectangle rect = new Rectangle(0, 0, w, h);
            // The bitmap's pixel memory is locked so the reader writes straight into it through
            // Scan0.
            Bitmap bm = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            BitmapData bmd = bm.LockBits(rect, ImageLockMode.ReadWrite, bm.PixelFormat);
            uint* pixels = (uint*)bmd.Scan0.ToPointer();

            // Read next frame
            if (true == wantExact)
            {
                // Worker thread: retrieving the specified frame
                m_rdr.GetFrame(timeMS, pixels);
                // An exact read reports the requested time. Otherwise OnFrameRead stores the first
                // delivered frame's start in m_frameTime and stops the read.
                m_frameTime = timeMS;
            }
            else
            {
                // Worker thread: retrieving the next available frame
                m_rdr.ReadFramesSequential(timeMS, pixels, new BaseMediaReader.ReadFrameDelegate(this.OnFrameRead), null);
            }

            // Unlocked before delivery, so the callback receives an ordinary bitmap.
            bm.UnlockBits(bmd);

            // Notify callback that read has completed
            onFrameRead(bm, m_frameTime);
        }

        /**
         * @brief Issue a command to the worker thread (commands include -1=Stop, 1=FrameGrab and 2=ExportGIF)
         */
        private void IssueCommand(int command)
        {
            // A command issued while the worker opens the movie or runs another waits for it,
            // because the worker resets m_command when done and only a sleeping worker is woken.
            WaitWhileBusy();

            // Throws once the worker has ended, after an open failure or a stop.
            if (!m_thread.IsAlive)
            {
                throw new InvalidOperationException();
            }

            // The command is stored before waking, so the worker sees it when Sleep returns.
            m_command = command;
            ObjectThreadSleep.WakeUp(m_token);
        }

        /**
         * @brief Wait until the worker thread sleeps between commands or has ended
         */
        private void WaitWhileBusy()
        {
            while (m_thread.IsAlive && !Ready)
            {
                Thread.Sleep(1);
            }
        }

        /**
         * @brief Frame read callback during export (passed to m_rdr.ReadFramesSequential)
         * @param frameTime Time span of the frame that was read
         * @param pixels Frame pixels
         * @param userData Queue of times still to be exported
         * @param continueReading Set to true while more frames are needed
         */
        private void OnExportFrame(SampleTime frameTime, uint* pixels, object userData, out bool continueReading)
        {
            // Cast user data to queue of times
            Queue<long> queue = (Queue<long>)userData;

            // Check to see if the current read pointer is the next one we need
            long time = queue.Peek();

            // We only consider a frame to be the right one if its duration includes the desired time
            // Slight hack (most movies are 29.97 fps) - in a future version the duration would
            // be taken into consideration all the way in the decoder - which should search a little
            // further (not sure how to do it in MF though)
            if (frameTime.StartTime >= time || frameTime.Contains(time))
            {
                // Remove the current required time
                queue.Dequeue();

                // Reaching here means the frame was accepted for the time just dequeued. With 200
                // wanted, a frame spanning 167 to 200 is rejected because Contains excludes the
                // end, and the next frame starting at 200 is accepted. Only one wanted time is
                // consumed per accepted frame.
                int resizedW = m_frameSize.Width;
                int resizedH = m_frameSize.Height;

                // SECTION: RESIZE
                uint[] resizedImg = null;

                // Resize50Percent replaces resizedW and resizedH through its out parameters. For
                // 0.25 the halved buffer is pinned and halved again.
                if (1.0f != m_resize)
                {
                    resizedImg = ImageResize.Resize50Percent(pixels, resizedW, resizedH, out resizedW, out resizedH);

                    if (0.25f == m_resize)
                    {
                        fixed (uint* p2 = resizedImg)
                        {
                            resizedImg = ImageResize.Resize50Percent(p2, resizedW, resizedH, out resizedW, out resizedH);
                        }
                    }
                }

                // SECTION: CONSTRUCT PALETTE
                OctreeQuantizer quant = new OctreeQuantizer(256);

                uint[] palette;

                // A fresh quantizer per frame gives each frame its own palette of at most 256
                // colours, built from the same buffer that is dithered next.
                if (null == resizedImg)
                {
                    palette = quant.GeneratePalette(pixels, m_frameSize.Width * m_frameSize.Height);
                }
                else
                {
                    fixed (uint* p2 = resizedImg)
                    {
                        palette = quant.GeneratePalette(p2, resizedW * resizedH);
                    }
                }

                // SECTION: DITHER

                // Allocate a buffer to accept the dithered (palletized) version of the input image
                byte[] imgDithered = new byte[resizedW * resizedH];

                // Dither - use the sized version of the input image if it's smaller than the original
                if (null == resizedImg)
                {
                    // Without resizing, resizedW and resizedH still equal the frame size, so the
                    // dimensions match pixels.
                    Ditherer.DoDither32(pixels, resizedW, resizedH, palette, imgDithered, quant);
                }
                else
                {
                    Ditherer.DoDither32(resizedImg, resizedW, resizedH, palette, imgDithered, quant);
                }

                // Flip red and blue channels to make the GDI+ palettes happy
                for (int i = 0; i < palette.Length; i++)
                {
                    // Swaps bytes 0 and 2 while keeping bytes 1 and 3, so 0xFF112233 becomes
                    // 0xFF332211. This is done only after dithering, because ClosestPaletteMatch
                    // reads entries in the quantizer's byte order.
                    palette[i] = palette[i] & 0xFF00FF00 | (palette[i] & 0xFF) << 16 | (palette[i] & 0xFF0000) >> 16;
                }

                // SECTION: WRITE TO FILE
                // Prepare the write options (100ms per frame, regardless of input rate)
                GifWriter.GraphicControlExtension opts = new GifWriter.GraphicControlExtension();
                // Every frame gets the same delay, whatever the spacing of the source frames.
                opts.SetDelayInMilliseconds(100);

                // Write out the frame
                m_gif.WriteImage(imgDithered, resizedW, resizedH, palette, 0, 0, false, opts);
                imgDithered = null;
                resizedImg = null;

                if (null != m_onProgress)
                {
                    // The fraction of wanted times consumed so far: 10 frames with 3 left gives
                    // 0.7. It is reported on the worker thread.
                    m_onProgress(1.0 * (m_exportFrameCount - queue.Count) / m_exportFrameCount);
                }
            }

            // Reading stops once every wanted time has been consumed.
            continueReading = queue.Count > 0;
        }

        /**
         * @brief Invoked by ReadFramesSequential delegate (allows asynchrony through allocation in template consumer)
         * @param frameTime Time span of the frame that was read
         * @param pixels Frame pixels
         * @param userData Unused
         * @param continueReading Always set to false (one frame is enough)
         */
        private void OnFrameRead(SampleTime frameTime, uint* pixels, object userData, out bool continueReading)
        {
            // GetBitmapFrameThreaded reads this value after the read returns.
            m_frameTime = frameTime.StartTime;
            continueReading = false;
        }

        /**
         * @brief True if our worker thread is waiting for a command to be issued
         */
        public bool Ready
        {
            get
            {
                // True only while the worker is blocked in Sleep on the token.
                return ObjectThreadSleep.IsSleeping(m_token);
            }
        }

        /**
         * @brief Worker thread execution function
         * @param arg Thread argument - for this thread it's the file name to operate on
         */
        private void ThreadFunction(object arg)
        {
            string fileName = (string)arg;

            // The reader is created and opened on the worker thread. If opening fails, the failure
            // callback runs there and the thread ends, after which IssueCommand throws.
            m_rdr = new MFMediaReader();

            // Attempt to open the input media
            if (!m_rdr.Open(fileName))
            {
                m_onOpenFailure();
                return;
            }

            // Notify the UI thread that it can update itself (load time strings, etc)
            m_onOpenSuccess(m_rdr.Width, m_rdr.Height, m_rdr.DurationMS);

            while (true)
            {
                // Process command
                ObjectThreadSleep.Sleep(m_token);

                // Process stop command
                if (-1 == m_command)
                {
                    // Ends the thread without resetting m_command.
                    return;
                }

                // Any other code does nothing, and the loop still resets m_command to 0 and sleeps
                // again.
                if (1 == m_command)
                {
                    GetBitmapFrameThreaded();
                }
                else if (2 == m_command)
                {
                    ExportGIF((string)m_cmdArgs[0], (long)m_cmdArgs[1], (long)m_cmdArgs[2], (Delegates.Notify)m_cmdArgs[3], (Delegates.Notify)m_cmdArgs[4]);
                }

                // Command is complete - idle
                m_command = 0;
            }
        }
    }
}
