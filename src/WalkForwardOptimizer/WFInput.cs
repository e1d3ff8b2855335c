namespace WalkForwardOptimizer
{
    public class WFInput
    {
        private string _name = string.Empty;
        private double _start;
        private double _stop;
        private double _increment;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public double Start
        {
            get { return _start; }
            set { _start = value; }
        }

        public double Stop
        {
            get { return _stop; }
            set { _stop = value; }
        }

        public double Increment
        {
            get { return _increment; }
            set { _increment = value; }
        }

        public int Steps
        {
            get
            {
                // An increment of zero or less gives zero steps and avoids dividing by zero.
                // The quotient is taken with a small tolerance for the floating-point error, so
                // start 0.1, stop 0.7, increment 0.2 gives 3 and not 2.
                int result = _increment <= 0 ? 0 : (int)((Stop - Start) / Increment + 1e-9);
                if (_increment > 0)
                {
                    // Counts the start value itself: start 1, stop 10, increment 3 gives 3 steps
                    // plus 1 = 4 values (1, 4, 7, 10). When the range is smaller than one
                    // increment, the quotient is 0 and the start value alone gives 1.
                    if ((Start + (result * Increment)) <= Stop + 1e-9)
                        result += 1;
                }
                return result;
            }
        }

        public override string ToString()
        {
            return $"{Name} {Start} {Stop} {Increment}";
        }
    }
}
