/*
 * Holds one trade parsed from either a binary record or a space-separated text line, with derived
 * bar and point-value figures. Profit adjustments use static commission fields shared by every
 * trade, so those must be set before PointValue or GetNetProfit is read. Both parsers rethrow any
 * failure as ApplicationException with the original as inner exception.
 */
using System;

namespace DataIO
{
    // representation of one trade
    public class Trade
    {
        #region Constant fields

        /// <summary>
        /// Thirty-two plus thirty-six gives 68 bytes; FromBytes reads only the first 64, leaving
        /// the last four untouched.
        /// </summary>
        public const int SizeInBytes = sizeof( Double ) * 4 + sizeof( Int32 ) * 9;

        /// <summary>
        /// Day zero for binary timestamps, which count whole days from it plus milliseconds.
        /// </summary>
        public static readonly DateTime DateOffset = new DateTime( 1900, 1, 1 );

        #endregion

        #region Properties

        public int BarsInMarket { get; set; }
        public int BarsOnExit { get; set; }
        public DateTime EntryDateTime { get; set; }
        public DateTime ExitDateTime { get; set; }
        public Single NetProfit { get; set; }
        public int Contracts { get; set; }
        public Positions Position { get; set; }
        public double EntryPrice { get; set; }
        public double ExitPrice { get; set; }
        public double MaxDrawdown { get; set; }

        /// <summary>
        /// Trade: Bars on entry
        /// Calculated by bar of exit minus BarsInMarket.
        /// </summary>
        public int BarsOnEntry {
            get
            {
                // Exit bar 50 with 8 bars in market gives entry bar 42.
                return this.BarsOnExit - this.BarsInMarket;
            }
        }
        /// <summary>
        /// Trade: Bars on entry
        /// This is alias for a BarsOnEntry
        /// </summary>
        public int EntryBar {
            get { return this.BarsOnEntry; }
        }

        /// <summary>
        /// Trade: Bars on exit
        /// This is alias for a BarsOnExit
        /// </summary>
        public int ExitBar {
            get { return this.BarsOnExit; }
        }

        /// <summary>
        /// Trade: Maximum Adverse Excursion
        /// This is alias for a MaxDrawdown
        /// </summary>
        public double MaxAdverseExcursion {
            get { return this.MaxDrawdown; }
        }

        public double PointValue
        {
            get
            {
                // The round-trip amount is added back, divided by the price move and signed by
                // direction. Long from 100 to 102 with NetProfit 90 and 10 in files gives 100 / 2
                // * 1 = 50; short from 102 to 100 gives 100 / -2 * -1 = 50. Equal prices make the
                // divisor zero, yielding infinity or NaN rather than an exception.
                return ( this.NetProfit + RoundtripCommissionAndSlippageInFiles ) / ( this.ExitPrice - this.EntryPrice ) * ( int )this.Position;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Layout from startIndex: entry days and milliseconds (ints) at 0 and 4, entry price at 8,
        /// exit days and milliseconds at 16 and 20, exit price at 24, contracts and position at 32
        /// and 36, profit at 40, drawdown at 48, bars in market and bars on exit at 56 and 60.
        /// </summary>
        public static Trade FromBytes( byte[] data, int startIndex )
        {
            try
            {
                Trade newTrade = new Trade();

                DateTime tmpDateTime = Trade.DateOffset;
                tmpDateTime = tmpDateTime.AddDays( BitConverter.ToInt32( data, startIndex ) );
                // Days 1 and milliseconds 3600000 give one day and one hour after DateOffset.
                newTrade.EntryDateTime = tmpDateTime.AddMilliseconds( BitConverter.ToInt32( data, startIndex + sizeof( Int32 ) ) );

                newTrade.EntryPrice = BitConverter.ToDouble( data, startIndex + 2 * sizeof( Int32 ) );

                tmpDateTime = Trade.DateOffset;
                tmpDateTime = tmpDateTime.AddDays( BitConverter.ToInt32( data, startIndex + 2 * sizeof( Int32 ) + sizeof( Double ) ) );
                newTrade.ExitDateTime = tmpDateTime.AddMilliseconds( BitConverter.ToInt32( data, startIndex + 3 * sizeof( Int32 ) + sizeof( Double ) ) );

                newTrade.ExitPrice = BitConverter.ToDouble( data, startIndex + 4 * sizeof( Int32 ) + sizeof( Double ) );

                newTrade.Contracts = BitConverter.ToInt32( data, startIndex + 4 * sizeof( Int32 ) + 2 * sizeof( Double ) );
                Int32 position = BitConverter.ToInt32( data, startIndex + 5 * sizeof( Int32 ) + 2 * sizeof( Double ) );
                // Any value other than Long's 1 becomes Short, so a stored 0 reads as Short.
                newTrade.Position = ( position == ( Int32 )DataIO.Positions.Long ? Positions.Long : Positions.Short );

                // Profit is narrowed from double to float, while prices and drawdown stay double.
                newTrade.NetProfit = ( Single )BitConverter.ToDouble( data, startIndex + 6 * sizeof( Int32 ) + 2 * sizeof( Double ) );

                newTrade.MaxDrawdown = BitConverter.ToDouble( data, startIndex + 6 * sizeof( Int32 ) + 3 * sizeof( Double ) );

                newTrade.BarsInMarket = BitConverter.ToInt32( data, startIndex + 6 * sizeof( Int32 ) + 4 * sizeof( Double ) );
                newTrade.BarsOnExit = BitConverter.ToInt32( data, startIndex + 7 * sizeof( Int32 ) + 4 * sizeof( Double ) );

                return newTrade;
            }
            catch ( Exception ex )
            {
                throw new ApplicationException( "Corrupt or incomplete (trades) data files", ex );
            }
        }

        public static Trade FromString( string text )
        {
            try
            {
                // Tokens are cut on each single space, so doubled spaces create empty tokens and
                // shift every index. Tokens 6 and 8 and any after 9 are not read.
                string[] tokens = text.Split( new Char[] { ' ' } );

                Trade newTrade = new Trade();

                newTrade.EntryDateTime = GetTradeDateTimeFromString( tokens[ 0 ], tokens[ 1 ] );
                newTrade.ExitDateTime = GetTradeDateTimeFromString( tokens[ 2 ], tokens[ 3 ] );

                int cp = int.Parse( tokens[ 4 ] );
                newTrade.Contracts = Math.Abs( cp );
                // The sign of the signed count gives direction, so -2 becomes Contracts 2 and
                // Short; a 0 casts to 0, which no Positions member names.
                newTrade.Position = ( Positions )Math.Sign( cp ); // MC: Long = 1, Short = -1, Flat=0

                newTrade.NetProfit = ( float )Double.Parse( tokens[ 5 ], System.Globalization.CultureInfo.InvariantCulture );
                newTrade.BarsInMarket = int.Parse( tokens[ 7 ] );
                newTrade.BarsOnExit = int.Parse( tokens[ 9 ] );

                return newTrade;
            }
            catch ( Exception ex )
            {
                throw new ApplicationException( "Corrupt or incomplete (trades) data files", ex );
            }
        }

        public static DateTime GetTradeDateTimeFromString( String datePart, String timePart )
        {
            // convert '860325' to '19860325'
            int datenum = int.Parse( datePart ) + 19000000;

            // Because 19000000 is added, a date part of 1000325 yields 20000325, so years from
            // 2000 on carry a leading 1. Padding turns 930 into 0930 to fit the HHmm pattern.
            string timestring = timePart.PadLeft( 4, '0' );

            return DateTime.ParseExact( datenum.ToString() + timestring, "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture );
        }

        /// <summary>
        /// Swaps the in-files round-trip amount for the given commission: NetProfit 90, 10 in files
        /// and commission 4 give 96.
        /// </summary>
        public float GetNetProfit( float commission )
        {
            return this.NetProfit + RoundtripCommissionAndSlippageInFiles - commission;
        }



        public override string ToString()
        {
            // Prices, bars and drawdown are left out of this text.
            return String.Format(
                "{0} {1} {2} {3} {4}",
                this.EntryDateTime,
                this.ExitDateTime,
                this.Contracts,
                this.Position,
                this.NetProfit );
        }
        public static float PerSideCommissionInFiles;
        public static float PerSideSlippageInFiles;
        /// <summary>
        /// Added back to NetProfit by PointValue and GetNetProfit, so stored profits count as
        /// already net of it; being static, one value serves every trade.
        /// </summary>
        public static float RoundtripCommissionAndSlippageInFiles;
        public static float RoundtripCommissionAndSlippagOptimization;
        public static float RoundtripCommissionAndSlippagReports;
        #endregion
    }
}
