using System;

namespace TELSABEX.Multimedia
{
    /// <summary>
    /// Abstract base for Media Readers
    /// </summary>
    internal abstract class BaseMediaReader : IDisposable
    {
        /// <summary>
        /// Delegate used when reading frames from media
        /// </summary>
        public unsafe delegate void ReadFrameDelegate(SampleTime frameTime, uint* pixels, object userData, out bool continueReading);

        /// <summary>
        /// Release any resources allocated by reader
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Total movie duration in milliseconds or -1L if unknown
        /// </summary>
        public abstract long DurationMS { get; }

        /// <summary>
        /// Does media have video data?
        /// </summary>
        public abstract bool HasVideo { get; }

        /// <summary>
        /// (Possibly adjusted) Height of movie in pixels.
        /// </summary>
        public abstract int Height { get; }

        /// <summary>
        /// Open the specified movie file.
        /// </summary>
        /// <param name="fileName">Name of file to open.</param>
        /// <returns>True on success, false on failure.</returns>
        public abstract bool Open(string fileName);

        /// <summary>
        /// Read all frames sequentially starting at requested time.
        /// </summary>
        /// <param name="requestedStartTime">Time in milliseconds for first frame.  If 0, then frames start at beginning of media.</param>
        /// <param name="frameBuffer">User buffer to receive copy of pixels for each frame or NULL if not needed.</param>
        /// <param name="callback">Called for each frame found in media </param>
        /// <param name="userData">Additional user data passed to callback</param>
        public abstract unsafe void ReadFramesSequential(long requestedStartTime, uint* frameBuffer, ReadFrameDelegate callback, object userData);

        /// <summary>
        /// Width of movie in pixels.
        /// </summary>
        public abstract int Width { get; }

        /// <summary>
        /// Look through the current movie for a frame closest to timeMS
        /// </summary>
        /// <param name="timeMS">Desired time for frame.  If the specified frame is not available, then the closest
        /// frame following timeMS is found.  Note that this may be preceeded by a keyframe so it's not necessarily
        /// the last frame processed on any call to this method.</param>
        /// <param name="output">User buffer to hold the pixels for the frame.</param>
        /// <returns>True on success, false on failure.</returns>
        /// <remarks>This method is not meant to be used to read all frames sequentially, use ReadFramesSequential for that purpose
        /// and in general that will be faster.  You may, however, if necessary or convenient use this method for that purpose.</remarks>
        public virtual unsafe bool GetFrame(long timeMS, uint* output)
        {
            // The desired time and the best difference so far are stored in fields because
            // GetFrameCallback reads them on every frame. Only one GetFrame call can run on an
            // instance at a time.
            m_getFrameDesiredTime = timeMS;
            m_getFrameLastDif = long.MaxValue;

            // The scratch buffer holds Width * Height pixels, so Width and Height must be set
            // before calling, which means Open must have succeeded. With a size of zero the final
            // copy does nothing.
            int count = this.Width * this.Height;
            uint[] scratchArray = new uint[count];
            if (null == scratchArray)
            {
                return false;
            }

            fixed (uint* pScratch = scratchArray)
            {
                // The reader writes each frame into output, and the callback copies the closest one
                // so far into the scratch buffer passed as userData.
                this.ReadFramesSequential(timeMS, output, this.GetFrameCallback, new IntPtr(pScratch));
                // No frame reached the callback, past the end of the media for one, so there is
                // nothing to copy.
                if (long.MaxValue == m_getFrameLastDif)
                {
                    return false;
                }

                // Copies the closest frame from the scratch buffer into output.
                uint* scratch = pScratch;
                while (count > 0)
                {
                    *output = *scratch;
                    output++;
                    scratch++;
                    count--;
                }
                return true;
            }
        }

        /// <summary>
        /// The search stops as soon as a frame is farther from the desired time than the best one
        /// so far. Reading continues only while frame times are still before the desired time.
        /// </summary>
        private unsafe void GetFrameCallback(SampleTime frameTime, uint* pixels, object userData, out bool continueReading)
        {
            long dif = Math.Abs(frameTime.StartTime - this.m_getFrameDesiredTime);
            // Reaching this check assumes timestamps go up through the seek position. Once the
            // distance starts to grow, the earlier frame was the closest.
            if (dif > m_getFrameLastDif)
            {
                continueReading = false;
                return;
            }

            // caller wants this frame
            m_getFrameLastDif = dif;
            int count = this.Width * this.Height;
            uint* scratch = (uint*)(((IntPtr)userData).ToPointer());
            while (count > 0)
            {
                *scratch = *pixels;
                scratch++;
                pixels++;
                count--;
            }

            // keep looking if not there yet (frame preceeding requested frame was a key frame so we'll have to keep on looking)
            continueReading = (frameTime.StartTime < m_getFrameDesiredTime);
        }

        long m_getFrameDesiredTime;
        long m_getFrameLastDif;
    }
}
