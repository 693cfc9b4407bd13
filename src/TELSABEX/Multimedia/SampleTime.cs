/*
 * Start and duration of a media sample, with a derived end and a containment test.
 */
namespace TELSABEX.Multimedia
{
    /**
     * @brief Start time and duration of a media sample
     */
    internal struct SampleTime
    {
        public long StartTime;
        public long Duration;

        public SampleTime(long startTime, long duration)
        {
            StartTime = startTime;
            Duration = duration;
        }

        /**
         * @brief True if the time lies strictly between the start and the end of the sample
         */
        public bool Contains(long time)
        {
            // Both ends are excluded: start 100 with duration 33 gives false for 100 and 133, and
            // true for 101.
            return time > StartTime && time < StartTime + Duration;
        }

        public long EndTime
        {
            get
            {
                return StartTime + Duration;
            }
        }
    }
}
