/*
 * Pairs a strategy name, empty by default, with its array of WFInput start, stop and increment
 * ranges.
 */
namespace WalkForwardOptimizer
{
    public class WFStrategy
    {
        private string _name = string.Empty;
        WFInput[] _inputs;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public WFInput[] Inputs
        {
            get { return _inputs; }
            set { _inputs = value; }
        }



    }
}
