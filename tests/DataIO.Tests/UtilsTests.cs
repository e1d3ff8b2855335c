/*
 * Checks the helpers in Utils against answers that can be worked by hand: stability scores from
 * input strings, Pearson correlation and similarity of curves, curve interpolation, value and
 * colour scaling, time conversions, date helpers, path resolution and zip extraction. The sound
 * and zip checks use their own temporary folders.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void StabilityScoreComparesTheChosenInputsAnchoredOrRolling()
        {
            // Ten points when the chosen inputs agree, two fewer for each one that differs, none past three.
            var runs = new[] { "1 10 7", "2 10 7", "1 10 8" };
            // In anchored mode each run is compared with "1 10 9" on inputs 0 and 1: "1 10 7" and
            // "1 10 8" score 10 and "2 10 7" scores 8. The rolling total gives 8 to the third run,
            // so later runs are compared with the run before them.
            Assert.Equal(10 + 8 + 10, Utils.CalcStabilityScore(true, "1 10 9", runs, new[] { 0, 1 }));
            Assert.Equal(10 + 8 + 8, Utils.CalcStabilityScore(false, "1 10 9", runs, new[] { 0, 1 }));
            // With 3 all three inputs count: a run that differs in one input scores 8, and "2 10
            // 7" differs in two and scores 6.
            Assert.Equal(8 + 6 + 8, Utils.CalcStabilityScore(true, "1 10 9", runs, 3));
            // The array overload gives 0 with no matching entries and 4 when one of four entries
            // matches; arrays of different length, or no runs at all, give 0.
            Assert.Equal(0, Utils.CalcStabilityScore(new[] { "1", "2", "3", "4" }, new[] { "5", "6", "7", "8" }));
            Assert.Equal(4, Utils.CalcStabilityScore(new[] { "1", "2", "3", "4" }, new[] { "5", "6", "7", "4" }));
            Assert.Equal(0, Utils.CalcStabilityScore(new[] { "1" }, new[] { "1", "2" }, 1));
            Assert.Equal(0, Utils.CalcStabilityScore(true, "1 10", new string[0], new[] { 0 }));
            // Above ten runs the total is scaled to at most 100: 12 agreeing runs give 120 × 10 / 12.
            Assert.Equal(100, Utils.CalcStabilityScore(true, "1 10", Enumerable.Repeat("1 10", 12).ToArray(), new[] { 0, 1 }));
        }

        [Fact]
        public void CurveMeasuresGiveTheirKnownAnswers()
        {
            // Linear curves correlate at exactly 1 or −1.
            Assert.Equal(1, Utils.CalcPearsonOfCurves(new[] { 1.0, 2, 3 }, new[] { 2.0, 4, 6 }), 9);
            Assert.Equal(-1, Utils.CalcPearsonOfCurves(new[] { 1.0, 2, 3 }, new[] { 6.0, 4, 2 }), 9);

            // Curve 2 sits between curve 1's dates: each is sampled at the other's dates.
            var x1 = new[] { 0, 2, 4 }.Select(d => TestData.Day(1 + d)).ToArray();
            var x2 = new[] { 1, 3 }.Select(d => TestData.Day(1 + d)).ToArray();
            double[] y1 = { 0, 2, 4 }, y2 = { 10, 30 };
            // Sampling uses the dates from both curves that fall inside their overlap, days 1 to
            // 3, and returns values latest first: y1 = d gives 3, 2, 1, and y2 gives 30, 20, 10.
            // With 70 only the two latest samples remain.
            Utils.InterpolateCurves(x1, y1, x2, y2, 100, out var out1, out var out2);
            Assert.Equal(new[] { 3.0, 2, 1 }, out1);
            Assert.Equal(new[] { 30.0, 20, 10 }, out2);
            Utils.InterpolateCurves(x1, y1, x2, y2, 70, out out1, out out2);
            Assert.Equal(new[] { 3.0, 2 }, out1);
            // Both sampled curves are linear in time, so their correlation is 1; with 10 the
            // result is 0.
            Assert.Equal(1, Utils.CalcPearsonOfCurves(x1, y1, x2, y2, 100), 5);
            Assert.Equal(0, Utils.CalcPearsonOfCurves(x1, y1, x2, y2, 10));

            // Identical curves give 1, {1, 2} against {1, 4} gives exp(−0.25), and curves of
            // unequal length or a null curve give 0.
            Assert.Equal(1, Utils.CalcSimilarityOfCurves(new[] { 1.0, 2 }, new[] { 1.0, 2 }));
            Assert.Equal(Math.Exp(-0.25), Utils.CalcSimilarityOfCurves(new[] { 1.0, 2 }, new[] { 1.0, 4 }), 9);
            Assert.Equal(0, Utils.CalcSimilarityOfCurves(new[] { 1.0 }, new[] { 1.0, 4 }));
            Assert.Equal(0, Utils.CalcEquityMatchDegree(null, new DateTimePointPair[0], 50));
        }

        [Fact]
        public void SmallUtilities()
        {
            // The strings are display texts, not member names.
            Assert.Equal(new[] { "ALL", "Long Only", "Short Only", "LO+SO" }, Utils.GetEnumValueStrings<WalkForwardTradeType>());
            // The step is (240 − 100) / 4 = 35, and the values stop before 240.
            Assert.Equal(new[] { 100, 135, 170, 205 }, Utils.ScaleValues(100, 240, 4));
            // The second of four shades keeps the main channel at 255 and sets the others to 135,
            // the same second step as ScaleValues(100, 240, 4).
            Assert.Equal(Color.FromArgb(255, 135, 135), Utils.ScaleColorRed(4)[1]);
            Assert.Equal(Color.FromArgb(135, 135, 255), Utils.ScaleColorBlue(4)[1]);

            // UTC kind keeps the Unix-seconds and ticks round trips exact.
            var t = new DateTime(2020, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(1583064000L, t.ToUnixTime());
            Assert.Equal(t, 1583064000L.FromUnixTime());
            Assert.Equal(t, t.ToTicks().FromTicks());
            // True range is max(high, previous close) − min(low, previous close): 12 − 7 = 5, and
            // 14 − 10 = 4.
            Assert.Equal(5, Utils.CalcTrueRange(12, 10, 7));
            Assert.Equal(4, Utils.CalcTrueRange(12, 10, 14));
            Assert.Equal(t, Utils.GetMax(t, t.AddDays(-1)));
            // Null dates are skipped, and all nulls give null.
            Assert.Equal(t.AddDays(-1), Utils.GetMinDate(null, t, t.AddDays(-1)));
            Assert.Equal(t, Utils.GetMaxDate(t.AddDays(-1), null, t));
            Assert.Null(Utils.GetMaxDate(null, null));
            // 36 hours is 1.5 days, returned as a float.
            Assert.Equal(1.5f, Utils.GetDaysDifference(t, t.AddHours(36)));
            Assert.Equal("20200203.2", AppVersion.Version);

            // A relative name is combined with the base folder, and a rooted Windows path is
            // returned unchanged.
            Assert.Equal(Path.Combine("/app", "Chimes.wav"), Utils.GetLocalAbsolutePath("/app", "Chimes.wav"));
            Assert.Equal(@"C:\sounds\Chimes.wav", Utils.GetLocalAbsolutePath("/app", @"C:\sounds\Chimes.wav"));
            // PlaySound on a missing file must return without throwing.
            Utils.PlaySound(Path.Combine(TestData.TempFolder(), "missing.wav"));

            var folder = TestData.TempFolder();
            var zip = Path.Combine(folder, "data.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("S/S.inputs.bin").Open()))
                writer.Write("inputs");
            // Extraction keeps the entry's folder, so S/S.inputs.bin lands under out/S.
            Utils.ExtractZipFile(zip, Path.Combine(folder, "out"));
            Assert.Equal("inputs", File.ReadAllText(Path.Combine(folder, "out", "S", "S.inputs.bin")));
        }
    }
}
