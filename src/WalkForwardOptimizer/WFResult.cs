/*
 * Carries one walk-forward slice: the dates it spans, how many trades it covers, their summed
 * profit and its in-sample fraction. WFData.walkForward fills those fields and leaves Inputs and
 * OutOfSample at their defaults.
 */
using System;

namespace WalkForwardOptimizer
{
    public class WFResult
    {
        private string _inputs;

        public string Inputs
        {
            get { return _inputs; }
            set { _inputs = value; }
        }

        private DateTime _periodStart;

        public DateTime PeriodStart
        {
            get { return _periodStart; }
            set { _periodStart = value; }
        }

        private DateTime _periodStop;

        public DateTime PeriodStop
        {
            get { return _periodStop; }
            set { _periodStop = value; }
        }

        private int _bars;

        /// <summary>
        /// In walkForward this is a count of trades, not of price bars.
        /// </summary>
        public int Bars
        {
            get { return _bars; }
            set { _bars = value; }
        }

        private double _netProfit;

        public double NetProfit
        {
            get { return _netProfit; }
            set { _netProfit = value; }
        }

        private double _inSample;

        public double InSample
        {
            get { return _inSample; }
            set { _inSample = value; }
        }

        private double _outOfSample;

        public double OutOfSample
        {
            get { return _outOfSample; }
            set { _outOfSample = value; }
        }

    }
}
