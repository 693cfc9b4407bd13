/*
 * Formats a millisecond count as two-digit hours, minutes and seconds.
 */
using System;

namespace TELSABEX
{
    /**
     * @brief helper class to deliver formatted HH:MM:SS and related strings
     */
    static internal class TimeStrings
    {
        /**
         * @brief Return a string formatted HH:MM:SS
         * @param totalMilliseconds Milliseconds to show formatted as HH:MM:SS
         */
        public static string HHMMSS(long totalMilliseconds)
        {
            // Pull out individual components
            int sec = (int)(totalMilliseconds / 1000) % 60;
            int min = (int)(totalMilliseconds / (60 * 1000)) % 60;
            int hour = (int)(totalMilliseconds / (60 * 60 * 1000));

            // Each field is printed digit by digit, and only the last two hour digits show:
            // 3725000 gives 01:02:05, while 100 hours gives 00:00:00.
            return String.Format("{0}{1}:{2}{3}:{4}{5}", (hour % 100) / 10, hour % 10, min / 10, min % 10, sec / 10, sec % 10);
        }
    }
}
