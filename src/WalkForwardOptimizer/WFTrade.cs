/*
 * Holds one trade decoded from a fixed 68-byte record: entry and exit day numbers, times and
 * prices, a share count, LongExit, NetProfit, MaxDrawDown and three counters. FromBytes reads each
 * field at a fixed offset, and EntryDateTime and ExitDateTime combine the day and millisecond
 * fields. WFData treats a record whose EntryDate is 0 as a separator between runs.
 */
using System;
using System.Text;

namespace WalkForwardOptimizer
{
    public class WFTrade
    {
        private int entryDate;
        private int entryTime;
        private double entryPrice;

        private int exitDate;
        private int exitTime;
        private double exitPrice;

        private int shares;

        private int longExit;
        private double netProfit;
        private double maxDrawDown;

        private int barsInTheMarket;
        private int barsWhenClosed;
        private int daysSinceFirstTrade;

        /// <summary>
        /// Record size in bytes: nine 4-byte ints plus four 8-byte doubles, 9×4 + 4×8 = 68. WFData
        /// steps through the trade file by this amount.
        /// </summary>
        public const int Delta = 68;


        public int EntryDate
        {
            get { return entryDate; }
            set { entryDate = value; }
        }

        public int EntryTime
        {
            get { return entryTime; }
            set { entryTime = value; }
        }

        public double EntryPrice
        {
            get { return entryPrice; }
            set { entryPrice = value; }
        }

        public int ExitDate
        {
            get { return exitDate; }
            set { exitDate = value; }
        }

        public int ExitTime
        {
            get { return exitTime; }
            set { exitTime = value; }
        }

        public double ExitPrice
        {
            get { return exitPrice; }
            set { exitPrice = value; }
        }

        public int Shares
        {
            get { return shares; }
            set { shares = value; }
        }

        public int LongExit
        {
            get { return longExit; }
            set { longExit = value; }
        }

        public double NetProfit
        {
            get { return netProfit; }
            set { netProfit = value; }
        }

        public double MaxDrawDown
        {
            get { return maxDrawDown; }
            set { maxDrawDown = value; }
        }

        public int BarsInTheMarket
        {
            get { return barsInTheMarket; }
            set { barsInTheMarket = value; }
        }

        public int BarsWhenClosed
        {
            get { return barsWhenClosed; }
            set { barsWhenClosed = value; }
        }

        public int DaysSinceFirstTrade
        {
            get { return daysSinceFirstTrade; }
            set { daysSinceFirstTrade = value; }
        }


        /// <summary>
        /// EntryDate counts whole days after a fixed base date, and EntryTime counts milliseconds
        /// into that day. EntryDate 2 with EntryTime 3,600,000 gives two days and one hour past the
        /// base. A separator with both fields 0 maps to the base date itself.
        /// </summary>
        public DateTime EntryDateTime
        {
            get
            {
                var result = new DateTime(1900, 1, 1);
                result = result.AddDays(EntryDate);
                result = result.AddMilliseconds(EntryTime);
                return result;
            }
        }

        /// <summary>
        /// Uses the same day-plus-milliseconds scheme for the exit fields.
        /// </summary>
        public DateTime ExitDateTime
        {
            get
            {
                var result = new DateTime(1900, 1, 1);
                result = result.AddDays(ExitDate);
                result = result.AddMilliseconds(ExitTime);
                return result;
            }
        }


        /// <summary>
        /// Offsets follow the field order with no padding: entry fields at 0, 4 and 8; exit fields
        /// at 16, 20 and 24; Shares at 32, LongExit at 36, NetProfit at 40, MaxDrawDown at 48, and
        /// the counters at 56, 60 and 64. Values are read in machine byte order, and byteData must
        /// hold 68 bytes from iStart, or BitConverter throws.
        /// </summary>
        public static WFTrade FromBytes(byte[] byteData, int iStart)
        {
            WFTrade result = new WFTrade();
            result.EntryDate = BitConverter.ToInt32(byteData, iStart);
            result.EntryTime = BitConverter.ToInt32(byteData, iStart + 4);
            result.EntryPrice = BitConverter.ToDouble(byteData, iStart + 8);

            result.ExitDate = BitConverter.ToInt32(byteData, iStart + 16);
            result.ExitTime = BitConverter.ToInt32(byteData, iStart + 20);
            result.ExitPrice = BitConverter.ToDouble(byteData, iStart + 24);

            result.Shares = BitConverter.ToInt32(byteData, iStart + 32);

            result.LongExit = BitConverter.ToInt32(byteData, iStart + 36);
            result.NetProfit = BitConverter.ToDouble(byteData, iStart + 40);
            result.MaxDrawDown = BitConverter.ToDouble(byteData, iStart + 48);

            result.BarsInTheMarket = BitConverter.ToInt32(byteData, iStart + 56);
            result.BarsWhenClosed = BitConverter.ToInt32(byteData, iStart + 60);
            result.DaysSinceFirstTrade = BitConverter.ToInt32(byteData, iStart + 64);
            return result;
        }


        /// <summary>
        /// Prints the combined DateTimes in the current culture's format rather than the raw day
        /// and time numbers, with single spaces between fields.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendFormat(
                "{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}",
                EntryDateTime.ToString(), EntryPrice, ExitDateTime.ToString(), ExitPrice,
                Shares, LongExit, NetProfit, MaxDrawDown,
                BarsInTheMarket, BarsWhenClosed, DaysSinceFirstTrade);
            return result.ToString();
        }       
    }
}
