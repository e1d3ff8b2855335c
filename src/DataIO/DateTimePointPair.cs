/*
 * Pairs a timestamp with a double value, without logic.
 */
using System;

namespace DataIO {
    public class DateTimePointPair {
        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}
