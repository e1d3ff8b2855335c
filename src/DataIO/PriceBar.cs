/*
 * Holds one price bar's time, high, low and close, built either from a fixed-size binary record of
 * doubles or from a comma-separated text line. Both inputs carry more fields than are kept: the
 * binary reader skips the double at offset 8 and the last two, and the text reader ignores fields
 * 2 and 6. ToString prints only the time of day, not the date.
 */
using System;

namespace DataIO
{
    public class PriceBar
    {
        #region Constant fields

        /// <summary>
        /// Seven doubles make 56 bytes per record, though FromBytes reads only the doubles at
        /// offsets 0, 16, 24 and 32.
        /// </summary>
        public const int SizeInBytes = sizeof( double ) * 7;
        /// <summary>
        /// Day zero for binary times: a stored 1.5 becomes one and a half days after this offset,
        /// noon of the next day.
        /// </summary>
        static readonly DateTime dateOffset = new DateTime( 1900, 1, 1 );

        #endregion

        #region Fields

        private Single _close;
        private Single _high;
        private Single _low;
        /// <summary>
        /// Stays DateTime.MinValue until Time is assigned.
        /// </summary>
        DateTime _time = DateTime.MinValue;

        #endregion

        #region Properties

        public float Close
        {
            get { return _close; }
            set { _close = value; }
        }

        public float High
        {
            get { return _high; }
            set { _high = value; }
        }

        public float Low
        {
            get { return _low; }
            set { _low = value; }
        }

        public DateTime Time
        {
            get { return _time; }
            set { _time = value; }
        }

        #endregion

        #region Methods

        public PriceBar()
        {
        }

        /// <summary>
        /// At least 40 bytes must remain from startIndex or BitConverter throws. Prices narrow from
        /// double to float and keep only about seven significant digits.
        /// </summary>
        public static PriceBar FromBytes( byte[] bytes, int startIndex )
        {
            return new PriceBar()
            {
                Time = dateOffset.AddDays( BitConverter.ToDouble( bytes, startIndex ) ),
                High = ( Single )BitConverter.ToDouble( bytes, startIndex + 16 ),
                Low = ( Single )BitConverter.ToDouble( bytes, startIndex + 24 ),
                Close = ( Single )BitConverter.ToDouble( bytes, startIndex + 32 ),
            };
        }

        public static PriceBar FromString( string priceLine, String dateTimeFormat )
        {
            // 0: date
            // 1: time hh:mm
            // 2: open
            // 3: high
            // 4: low
            // 5: close
            // 6: volume
            String[] pb = priceLine.Split( new Char[] { ',' } );

            PriceBar newPb = new PriceBar();

            // Seven fields are required even though only the first six are read.
            if ( pb.Length < 7 )
            {
                throw new ApplicationException( "Corrupt or incomplete (prices) data files" );
            }

            String time = pb[ 1 ];

            // strip of seconds if present
            if ( time.Length > 5 )
            {
                // Cuts at the last colon, so 09:30:15 becomes 09:30 and the format only needs
                // hours and minutes.
                time = time.Substring( 0, time.LastIndexOf( ':' ) );
            }

            // The format must match date and time joined by one space; the numeric fields use a
            // decimal point, whatever the machine's culture.
            newPb.Time = DateTime.ParseExact( pb[ 0 ] + " " + time, dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture );
            newPb.High = ( float )Double.Parse( pb[ 3 ], System.Globalization.CultureInfo.InvariantCulture );
            newPb.Low = ( float )Double.Parse( pb[ 4 ], System.Globalization.CultureInfo.InvariantCulture );
            newPb.Close = ( float )Double.Parse( pb[ 5 ], System.Globalization.CultureInfo.InvariantCulture );

            return newPb;
        }

        public override string ToString()
        {
            // The long time string omits the date, so bars on different days can print alike.
            return String.Format( "{0} {1} {2} {3}",
                    Time.ToLongTimeString(),
                    High,
                    Low,
                    Close );

        }

        #endregion
    }
}
