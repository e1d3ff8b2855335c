/*
 * Checks what Run.GetPerofmance measures over date and bar windows, and how commission and trade
 * filters change those figures. It also checks how TradeHelper and Utils compare the equity of two
 * runs. Runs come from TestData with small hand-made trades. Date windows leave out their end,
 * while bar windows include both ends.
 */
using System;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class RunPerformanceTests
    {
        [Fact]
        public void GetPerofmanceMeasuresEquityDrawdownAndDates()
        {
            // Equity 100, 50, 250, 150: drawdowns of 50 and 100 after the highs 100 and 250.
            var run = TestData.MakeRun("1 2", (1, 3, 100), (4, 6, -50), (7, 9, 200), (10, 12, -100));
            run.DrawdownMode = DrawdownModes.ClosedTradeDrawdown;

            var all = run.GetPerofmance(TestData.Day(1), TestData.Day(13));
            Assert.Equal(150, all.NetProfit);
            Assert.Equal(4, all.TradesCount);
            Assert.Equal(-100, all.MaxDrawdown);
            // The two drawdowns, −50 and −100, average to −75.
            Assert.Equal(-75, all.AvgOfTopFiveDrawdowns);
            Assert.Equal(250, all.EquityAtStartDrawdown);
            // Two of four trades win, giving 0.5. A gross profit of 300 over a gross loss of 150
            // gives 2.
            Assert.Equal(0.5f, all.PercentProfitable);
            Assert.Equal(2f, all.ProfitFactor);
            Assert.Equal(TestData.Day(1), all.StartDate);
            // Day 13 less Day 1 is 12 days.
            Assert.Equal(12, all.DaysCount);

            // The end date is left out; the trades before the start make the equity at the beginning.
            var late = run.GetPerofmance(TestData.Day(9), TestData.Day(12));
            // Of the trades closing at 9 and 12, only the 200 counts. 100 − 50 = 50 is carried in.
            Assert.Equal(200, late.NetProfit);
            Assert.Equal(50, late.EquityAtBeginningOfRun);

            // By bars the window is inclusive and reported from the first to the last exit.
            var byBars = run.GetPerofmance(4, 9, null, 0);
            Assert.Equal(150, byBars.NetProfit);
            Assert.Equal(TestData.Day(6), byBars.StartDate);
            Assert.Equal(TestData.Day(9), byBars.EndDate);
            // Bars 4 to 9 inclusive make 9 − 4 + 1 = 6, and the trades ending at 6 and 9 give −50
            // + 200 = 150.
            Assert.Equal(6, byBars.BarsCount);

            // The commission replaces the file's costs on every trade, also in the equity before an empty window.
            Assert.Equal(110, run.GetPerofmance(1, 12, null, 10f).NetProfit);
            Assert.Equal(110, run.GetPerofmance(13, 20, null, 10f).EquityAtBeginningOfRun);
            Assert.Equal(110, run.GetPerofmance(TestData.Day(13), TestData.Day(20), null, 10f).EquityAtBeginningOfRun);
            // The bar, date and six-argument overloads each carry the commission into the equity
            // before the empty window.
            Assert.Equal(110, run.GetPerofmance(13, 20, null, null, null, 10f).EquityAtBeginningOfRun);
        }

        [Fact]
        public void EquityMatchDegreeOfRunsThatShareExitTimes()
        {
            var isRun = TestData.MakeRun("1", (1, 2, 10), (2, 3, 20), (3, 4, -5), (4, 5, 30), (4, 5, 5));
            var same = TestData.MakeRun("1", (1, 2, 20), (2, 3, 40), (3, 4, -10), (4, 5, 60), (4, 5, 10));
            var other = TestData.MakeRun("2", (1, 2, 30), (2, 3, -20), (3, 4, 25), (4, 5, -30));
            var points = TradeHelper.GetTradesDatesNetProfit(isRun.Trades, 0);

            // Trades that close together make one point.
            Assert.Equal(4, points.Length);
            // The two trades closing at 5 sum to 30 + 5 = 35.
            Assert.Equal(35, points.Last().Value);
            // The second run doubles each profit and scores a full match of 1.
            Assert.Equal(1, Utils.CalcEquityMatchDegree(points, TradeHelper.GetTradesDatesNetProfit(same.Trades, 0), 100), 6);
            Assert.True(Utils.CalcEquityMatchDegree(points, TradeHelper.GetTradesDatesNetProfit(other.Trades, 0), 100) < 0.5);
            // With 10 in place of 100, the same pair scores 0.
            Assert.Equal(0, Utils.CalcEquityMatchDegree(points, TradeHelper.GetTradesDatesNetProfit(same.Trades, 0), 10));
        }

        [Fact]
        public void TradesFollowTheTradeTypeAndPositionFilters()
        {
            var run = new Run
            {
                Trades = new[] { TestData.MakeTrade(5, 6, 40, Positions.Short), TestData.MakeTrade(1, 2, 100), TestData.MakeTrade(3, 4, -30, Positions.Short) }.ToList()
            };
            // OrderedTrades sorts by exit, whatever the order of the list.
            Assert.Equal(new[] { 2, 4, 6 }, run.OrderedTrades.Select(t => t.BarsOnExit));

            var shortOnly = run.ShallowClone();
            shortOnly.WalkForwardTradeType = WalkForwardTradeType.ShortOnly;
            // The short-only filter keeps the short trades in list order, 6 then 4.
            Assert.Equal(new[] { 6, 4 }, shortOnly.Trades.Select(t => t.BarsOnExit));
            shortOnly.Trades.Clear();
            // Clearing the clone's list leaves the original's three trades in place.
            Assert.Equal(3, run.Trades.Count);
            run.WalkForwardTradeType = WalkForwardTradeType.LongOnly;
            Assert.Equal(100, run.GetPerofmance(TestData.Day(1), TestData.Day(7)).NetProfit);
            run.WalkForwardTradeType = WalkForwardTradeType.ALL;
            // With all trade types allowed, the position argument still picks the shorts: 40 − 30
            // = 10.
            Assert.Equal(10, run.GetPerofmance(TestData.Day(1), TestData.Day(7), Positions.Short).NetProfit);

            var p = run.GetPerofmance(TestData.Day(1), TestData.Day(7));
            Assert.Equal(110, p.NetProfit);
            // The period is shown two days earlier; a year's profit is scaled from the days.
            Assert.Equal("2019/12/30 - 2020/01/05", p.Period);
            // The window is Day 7 − Day 1 = 6 days, so the figure is 110 / 6 × 365.
            Assert.Equal(110f / 6 * 365, p.AnnualizedPnl, 2);
            // Three trades fall in the window, so a threshold of three yields 1 and four yields 0.
            Assert.Equal(1, p.PromoteTrades(3));
            Assert.Equal(0, p.PromoteTrades(4));
            Assert.Equal(0.0003f, new PerformanceMetrics { MaxDrawdown = -30 }.MaxDrawdownRatio, 6);
            // Nothing in the window: the dates and the equity before it.
            var empty = run.GetPerofmance(TestData.Day(7), TestData.Day(9));
            // An empty window still counts its 2 days and carries the 110 from the three earlier
            // trades.
            Assert.Equal((0, 110f, 2f), (empty.TradesCount, empty.EquityAtBeginningOfRun, empty.DaysCount));
        }
    }
}
