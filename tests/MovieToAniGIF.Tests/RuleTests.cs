/*
 * Checks four small helpers: millisecond time formatting, open-interval containment of a sample
 * time, halving an image by averaging 2x2 blocks, and a per-key sleep and wake between threads.
 * Each test builds its own inputs and shares no state with the others.
 */
using System;
using System.Threading;
using TELSABEX;
using TELSABEX.Multimedia;
using Xunit;

namespace MovieToAniGIF.Tests
{
    public class RuleTests
    {
        [Fact]
        public void HHMMSSShowsEachFieldAndOnlyTheLastTwoHourDigits()
        {
            // 3725000 ms is 3725 s, which is 1 h, 2 min and 5 s.
            Assert.Equal("01:02:05", TimeStrings.HHMMSS(3725000));
            // 123 h 59 min 59.999 s shows as 23:59:59, because only the last two hour digits are
            // kept and the 999 ms are dropped rather than rounded up.
            Assert.Equal("23:59:59", TimeStrings.HHMMSS((123L * 3600 + 59 * 60 + 59) * 1000 + 999));
        }

        [Fact]
        public void SampleTimeContainsExcludesBothEnds()
        {
            SampleTime t = new SampleTime(100, 33);
            // Both 100 and 100 + 33 = 133 lie outside, and 101 and 132 are the first and last
            // values inside.
            Assert.False(t.Contains(100));
            Assert.True(t.Contains(101));
            Assert.True(t.Contains(132));
            Assert.False(t.Contains(133));
        }

        [Fact]
        public unsafe void Resize50PercentAveragesEachByteAndDropsAnOddRowAndColumn()
        {
            // 3x3: the third row and column are dropped, so only the top-left 2x2 block counts.
            uint[] src = {
                0x0A0A0AFF, 0x0B0B0BFF, 0xFFFFFFFF,
                0x0C0C0CFF, 0x0D0D0D01, 0xFFFFFFFF,
                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF };
            int w, h;
            uint[] output;
            fixed (uint* p = src)
            {
                // The method reads through a pointer, so the array is pinned for the call; w and h
                // come back as 3 / 2 = 1.
                output = ImageResize.Resize50Percent(p, 3, 3, out w, out h);
            }
            Assert.Equal(1, w);
            Assert.Equal(1, h);
            // 10, 11, 12 and 13 give 11; 255 * 3 + 1 gives 191, with no carry between bytes.
            Assert.Equal(new uint[] { 0x0B0B0BBF }, output);
        }

        [Fact]
        public unsafe void Resize50PercentOfUnderTwoPixelsIsNull()
        {
            uint[] src = { 1, 2, 3 };
            int w, h;
            fixed (uint* p = src)
            {
                // Halving a width or a height of 1 leaves no pixel, so both shapes give null.
                Assert.Null(ImageResize.Resize50Percent(p, 3, 1, out w, out h));
                Assert.Null(ImageResize.Resize50Percent(p, 1, 3, out w, out h));
            }
        }

        [Fact]
        public void ObjectThreadSleepWakesOneSleeperPerKey()
        {
            object key = new object();
            // With nobody asleep on the key, a wake returns false.
            Assert.False(ObjectThreadSleep.WakeUp(key));

            Thread sleeper = new Thread(() => ObjectThreadSleep.Sleep(key));
            sleeper.IsBackground = true;
            sleeper.Start();
            // The wait lets the first thread become the sleeper before the second one tries.
            SpinWait.SpinUntil(() => ObjectThreadSleep.IsSleeping(key), 5000);

            bool refused = false;
            Thread second = new Thread(() =>
            {
                try { ObjectThreadSleep.Sleep(key); }
                catch (InvalidOperationException) { refused = true; }
            });
            second.IsBackground = true;
            second.Start();
            // The joins are bounded, so a thread that never returns fails the test instead of
            // hanging it.
            Assert.True(second.Join(5000));
            Assert.True(refused);
            // A wake with a sleeper present returns true and releases it.
            Assert.True(ObjectThreadSleep.WakeUp(key));
            Assert.True(sleeper.Join(5000));
            Assert.False(ObjectThreadSleep.IsSleeping(key));

            // A wake that comes before the sleeper reaches its wait still wakes it, time after time.
            Exception error = null;
            Thread repeated = new Thread(() =>
            {
                try { for (int i = 0; i < 20000; i++) ObjectThreadSleep.Sleep(key); }
                catch (Exception e) { error = e; }
            });
            repeated.IsBackground = true;
            repeated.Start();
            // The main thread keeps waking until all 20000 sleeps are done; any exception from
            // Sleep ends the loop and is checked below.
            while (repeated.IsAlive)
                ObjectThreadSleep.WakeUp(key);
            Assert.Null(error);
        }
    }
}
