using System;

using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// One optimization parameter: a float range from Start to Stop walked in Increment steps, plus
    /// its position in Index.
    /// </summary>
    public class Parameter
    {
        #region Fields

        private string _name = String.Empty;
        private float _increment;
        private float _start;
        private float _stop;

        #endregion

        #region Properties

        public float Increment
        {
            get { return _increment; }
            set { _increment = value; }
        }

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Single Start
        {
            get { return _start; }
            set { _start = value; }
        }

        public int Steps
        {
            get
            {
                // A zero or negative increment yields zero steps, so the parameter is treated as
                // fixed; the division truncates toward zero, e.g. Start 10, Stop 20, Increment 3
                // gives 3.
                // The quotient is taken with a small tolerance for the float error, so Start 0.1,
                // Stop 0.7, Increment 0.2 gives 3, then 4.
                int steps = _increment <= 0 ? 0 : ((int)((Stop - Start) / Increment + 1e-4));
                // add 1 when the range divides evenly by the increment
                if (steps != 0) if (Math.Abs((Stop - Start) / Increment - steps) < 1e-4) steps++;
                // With an exact fit the end point counts too, e.g. Start 10, Stop 20, Increment 5
                // gives 2, then 3 for 10, 15 and 20.
                return steps;
            }
        }

        public Single Stop
        {
            get { return _stop; }
            set { _stop = value; }
        }

        public int Index { get; set; }


        #endregion

        #region Methods

        public override string ToString()
        {
            // A zero increment marks a fixed parameter, so only its name is shown.
            if ( Increment == 0 )
            {
                return Name;
            }
            else
            {
                return String.Format( "{0} ({1} {2} {3})", Name, Start, Stop, Increment );
            }
        }

        #endregion
    }
}
