/*
 * Holds the four bar numbers and four day bounds of one walk-forward window, set once and
 * read-only afterwards. The two short constructors chain into the full one, so day windows carry
 * bar numbers of 0. Summary reads the days for the Days layout and the bars otherwise, treating a
 * default day as no date. Bar bounds are inclusive, as the tests' windows show (in-sample 1 to
 * 500, out-of-sample 501 to 625).
 */
using System;

namespace DataIO
{
    /// <summary>
    /// One walk-forward window: the in-sample and out-of-sample ranges, as bar numbers for the
    /// bar layouts and as days for the day layout. Days a constructor does not take stay
    /// default(DateTime).
    /// </summary>
    public class RunBars
    {
        public RunBars(int inSampleStartBar, int inSampleEndBar, int outOfSampleStartBar, int outOfSampleEndBar)
            : this(inSampleStartBar, inSampleEndBar, outOfSampleStartBar, outOfSampleEndBar, default, default, default, default)
        {
        }

        public RunBars(DateTime inSampleStartDay, DateTime inSampleEndDay, DateTime outOfSampleStartDay, DateTime outOfSampleEndDay)
            : this(0, 0, 0, 0, inSampleStartDay, inSampleEndDay, outOfSampleStartDay, outOfSampleEndDay)
        {
        }

        /// <summary>
        /// The full form lets a bar window carry its dates as well.
        /// </summary>
        public RunBars(int inSampleStartBar, int inSampleEndBar, int outOfSampleStartBar, int outOfSampleEndBar,
            DateTime inSampleStartDay, DateTime inSampleEndDay, DateTime outOfSampleStartDay, DateTime outOfSampleEndDay)
        {
            InSampleStartBar = inSampleStartBar;
            InSampleEndBar = inSampleEndBar;
            OutOfSampleStartBar = outOfSampleStartBar;
            OutOfSampleEndBar = outOfSampleEndBar;
            InSampleStartDay = inSampleStartDay;
            InSampleEndDay = inSampleEndDay;
            OutOfSampleStartDay = outOfSampleStartDay;
            OutOfSampleEndDay = outOfSampleEndDay;
        }

        public int InSampleStartBar { get; }
        public int InSampleEndBar { get; }
        public int OutOfSampleStartBar { get; }
        public int OutOfSampleEndBar { get; }

        public DateTime InSampleStartDay { get; }
        public DateTime InSampleEndDay { get; }
        public DateTime OutOfSampleStartDay { get; }
        public DateTime OutOfSampleEndDay { get; }
    }
}
