/*
 * Holds one price bar decoded from a fixed 56-byte record: a day-number date, open, high, low and
 * close prices, and two volume counts. FromBytes reads the fields at fixed offsets, and
 * DateTimeValue turns the day number into a DateTime.
 */
using System;
using System.Text;

namespace WalkForwardOptimizer
{
    public class WFPrices
    {
        private double _date;
        private double _open;
        private double _high;
        private double _low;
        private double _close;
        private long _volumeUp;
        private long _volumeDown;
        /// <summary>
        /// Record size in bytes: five 8-byte doubles plus two 8-byte longs, 5×8 + 2×8 = 56.
        /// WFData.GetPrices steps through the file by this amount.
        /// </summary>
        public const int Delta = 56;

        public DateTime DateTimeValue
        {
            get
            {
                // Date is a day count, fractions included, added to a fixed base date. A Date of
                // 1.5 gives noon on the day after the base.
                DateTime result = new DateTime(1900, 1, 1);
                return result.AddDays(Date);
            }
        }


        public double Date
        {
            get { return _date; }
            set { _date = value; }
        }

        public double Open
        {
            get { return _open; }
            set { _open = value; }
        }

        public double High
        {
            get { return _high; }
            set { _high = value; }
        }

        public double Low
        {
            get { return _low; }
            set { _low = value; }
        }

        public double Close
        {
            get { return _close; }
            set { _close = value; }
        }

        public long VolumeUp
        {
            get { return _volumeUp; }
            set { _volumeUp = value; }
        }

        public long VolumeDown
        {
            get { return _volumeDown; }
            set { _volumeDown = value; }
        }


        /// <summary>
        /// Reads the fields in declaration order at offsets 0 to 48, 8 bytes apart, in machine byte
        /// order. byteData must hold 56 bytes from iStart, or BitConverter throws.
        /// </summary>
        public static WFPrices FromBytes(byte[] byteData, int iStart)
        {
            WFPrices result = new WFPrices();
            result.Date = BitConverter.ToDouble(byteData, iStart);
            result.Open = BitConverter.ToDouble(byteData, iStart + 8);
            result.High = BitConverter.ToDouble(byteData, iStart + 16);
            result.Low = BitConverter.ToDouble(byteData, iStart + 24);
            result.Close = BitConverter.ToDouble(byteData, iStart + 32);
            result.VolumeUp = BitConverter.ToInt64(byteData, iStart + 40);
            result.VolumeDown = BitConverter.ToInt64(byteData, iStart + 48);
            return result;
        }


        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendFormat(
                "{0} {1} {2} {3} {4} {5} {6}",
                DateTimeValue.ToString(), Open, High, Low, Close, VolumeUp, VolumeDown);
            return result.ToString();
        }       
    }
}
