using TELSABEX.Multimedia;
using Xunit;

namespace MovieToAniGIF.Tests
{
    public class BaseMediaReaderTests
    {
        /// <summary>
        /// A 1x1 movie with a frame every 40 ms whose pixel is its start time, and a keyframe every
        /// second: a read starts at the keyframe at or before the wanted time.
        /// </summary>
        private class FrameTimeReader : BaseMediaReader
        {
            public override void Dispose() { }
            public override long DurationMS { get { return 5000; } }
            public override bool HasVideo { get { return true; } }
            public override int Height { get { return 1; } }
            public override int Width { get { return 1; } }
            public override bool Open(string fileName) { return true; }

            public override unsafe void ReadFramesSequential(long requestedStartTime, uint* frameBuffer, ReadFrameDelegate callback, object userData)
            {
                bool more = true;
                for (long t = requestedStartTime / 1000 * 1000; more && t < DurationMS; t += 40)
                {
                    *frameBuffer = (uint)t;
                    callback(new SampleTime(t, 40), frameBuffer, userData, out more);
                }
            }
        }

        private static unsafe uint FrameAt(long timeMS)
        {
            uint pixel = 0;
            new FrameTimeReader().GetFrame(timeMS, &pixel);
            return pixel;
        }

        [Fact]
        public unsafe void GetFrameKeepsTheFrameClosestToTheWantedTime()
        {
            // 1000 is nearer 1010 than 1040 is, though 1040 is read after it.
            Assert.Equal(1000u, FrameAt(1010));
            // 1040 is nearer 1030 than 1000 is.
            Assert.Equal(1040u, FrameAt(1030));

            // Past the end no frame is read, so there is none to give.
            uint pixel = 0;
            Assert.False(new FrameTimeReader().GetFrame(6000, &pixel));
        }
    }
}
