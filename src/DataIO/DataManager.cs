using System;
using System.Collections.Generic;
using System.Globalization;

namespace DataIO
{
    public static class DataManager
    {
        /// <summary>
        /// The format table cells are read with.
        /// </summary>
        public static IFormatProvider NumbersFormat { get; } = CultureInfo.InvariantCulture;

        /// <summary>
        /// Average true range per calendar date, over the short, medium and long spans.
        /// </summary>
        public static Dictionary<DateTime, float> AverageRangesShort { get; } = new Dictionary<DateTime, float>();
        public static Dictionary<DateTime, float> AverageRangesMedium { get; } = new Dictionary<DateTime, float>();
        public static Dictionary<DateTime, float> AverageRangesLong { get; } = new Dictionary<DateTime, float>();
    }
}
