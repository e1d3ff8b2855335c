/*
 * Static helpers used across the program: token-by-token stability scoring of input lines against
 * earlier runs, XML and JSON serialization wrappers, and comparison of two time-stamped curves.
 * The curve comparison aligns the curves by linear interpolation, then applies Pearson correlation
 * or a distance-based similarity. It also holds a reverse-cumulative match degree, Unix-time and
 * tick conversions, a true-range calculation, and small date, enum, sound, path and zip helpers.
 * The CalcStabilityScore overloads chain: the string forms split text into tokens, and the
 * multi-run forms add up repeated calls to the pairwise form, which returns 0 to 10. The curve
 * routines walk each series from its newest point backwards, so they expect timestamps in
 * ascending order. The class holds no fields.
 */
using MathNet.Numerics.Statistics;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace DataIO
{
    public static class Utils
    {

        /// <summary>
        /// Returns n integers starting at from, with step (end - from) / n, so end itself is never
        /// produced. For example, (100, 240, 4) has step 35 and gives 100, 135, 170, 205. Each
        /// value is truncated by the int cast. n = 0 yields an empty array, and a negative n makes
        /// Enumerable.Range throw.
        /// </summary>
        public static int[] ScaleValues(int from, int end, int n)
        {
            double step = (double)(end - from) / n;
            return Enumerable.Range(0, n).Select(x => (int)(from + x * step)).ToArray();
        }

        public static Color[] ScaleColorRed(int n)
        {
            // Red stays at 255 while green and blue rise together, so the n colours run from a
            // strong red toward a pale, near-white red.
            return ScaleValues(100, 240, n).Select(x => Color.FromArgb(255, x, x)).ToArray();
        }

        public static Color[] ScaleColorBlue(int n)
        {
            // Blue stays at 255 while red and green rise together, so the n colours run from a
            // strong blue toward a pale blue.
            return ScaleValues(100, 240, n).Select(x => Color.FromArgb(x, x, 255)).ToArray();
        }

        /// <summary>
        /// Calcula en unporcentaje la estabilidad
        /// </summary>
        public static int CalcStabilityScore(string[] inputsCurrent, string[] inputsRunLast, int count)
        {
            // A null array or arrays of different length score 0, which is the same as the least
            // stable result.
            if (inputsCurrent == null || inputsRunLast == null) return 0;
            if (inputsCurrent.Length != inputsRunLast.Length)
            {
                return 0;
            }

            // Only positions 0 to count - 1 are compared. A negative count compares nothing and
            // scores the full 10.
            if (count > inputsCurrent.Length) count = inputsCurrent.Length;

            int sum = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                if (inputsCurrent[i] != inputsRunLast[i]) sum += 1;
            }

            // Each mismatch costs 2 points: 0 gives 10, 1 gives 8, 2 gives 6, 3 gives 4, and 4 or
            // more give 0. The result therefore never equals 2.
            int score = sum > 3 ? 0 : 10 - 2 * sum;

            Log.Instance.Debug("{0} : {1} = Score {2}", string.Join(" ", inputsCurrent), string.Join(" ", inputsRunLast), score);

            return score;
        }

        public static int CalcStabilityScore(string[] inputsCurrent, string[] inputsRunLast)
        {
            // inputsCurrent must not be null here, because its Length is read before the called
            // overload's null check.
            return CalcStabilityScore(inputsCurrent, inputsRunLast, inputsCurrent.Length);
        }

        public static int CalcStabilityScore(bool anchored, string[] inputsCurrent, string[][] inputsRuns, int count)
        {
            // A null or empty run list scores 0 before any comparison.
            if (inputsRuns == null || inputsRuns.Length < 1) return 0;

            int nInputs = inputsRuns.Length;

            string[] inputsRunLast = inputsRuns.Last();

            // The first score always compares the current tokens with the most recent run, which
            // is the last element.
            int score = CalcStabilityScore(inputsCurrent, inputsRunLast, count);

            // Anchored mode compares the current tokens with every earlier run. Otherwise each run
            // is compared with the one before it. Either way nInputs scores of up to 10 are
            // summed. For example, three runs all matching score 30.
            if (anchored)
            {
                for (int i = nInputs - 1; i > 0; i--)
                {
                    score += CalcStabilityScore(inputsCurrent, inputsRuns[i - 1], count);
                }
            }
            else
            {
                for (int i = nInputs - 1; i > 0; i--)
                {
                    score += CalcStabilityScore(inputsRuns[i], inputsRuns[i - 1], count);
                }
            }

            // Past ten runs the sum is rescaled to at most 100. With 20 fully stable runs, 200 *
            // 10 / 20 = 100. Integer division truncates the result.
            if (nInputs > 10)
            {
                score = score * 10 / nInputs;
            }

            return score;
        }

        public static int CalcStabilityScore(bool anchored, string inputsCurrent, string[] inputsRuns, int count)
        {
            // Splitting on spaces and tabs while dropping empty entries keeps repeated whitespace
            // from producing empty tokens that would shift positions.
            return CalcStabilityScore(anchored,
                inputsCurrent.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries),
                inputsRuns.Select(r => r.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).ToArray(),
                count
                );
        }

        public static int CalcStabilityScore(bool anchored, string inputsCurrent, string[] inputsRuns, int[] indices)
        {
            // An empty separator array splits on whitespace but keeps empty entries, so a double
            // space adds an empty token. The indices refer to positions after this split, and an
            // index past the last token throws IndexOutOfRangeException.
            string[] cur = inputsCurrent.Split(new char[0]);
            string[] c = indices.Select(i => cur[i]).ToArray();

            Log.Instance.Debug("Current: " + inputsCurrent);

            // Logs the runs from newest to oldest, each labelled with its 1-based position in the
            // array.
            for (int i = inputsRuns.Length - 1; i >= 0; i--)
            {
                Log.Instance.Debug(string.Format("{0} {1}", i + 1, inputsRuns[i]));
            }

            // Each run is reduced to the same selected positions, so passing indices.Length as the
            // count compares every selected token.
            string[][] runs = inputsRuns.Select(r => r.Split(new char[0])).Select(r => indices.Select(i => r[i]).ToArray()).ToArray();

            return CalcStabilityScore(anchored, c, runs, indices.Length);
        }

        public static string Serialize<T>(T t)
        {
            using (var stringwriter = new System.IO.StringWriter())
            {
                // The runtime type of t is used rather than T, so a derived instance is written
                // with its own members. A null t throws on GetType.
                var serializer = new XmlSerializer(t.GetType());
                serializer.Serialize(stringwriter, t);
                return stringwriter.ToString();
            }
        }

        public static T Deserialize<T>(string s)
        {
            // The reader prohibits DTDs and has no resolver, so input containing a DTD makes
            // deserialization throw an XmlException.
            using (var reader = new System.IO.StringReader(s))
            using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(xmlReader);
            }
        }

        public static string SerializeJson<T>(T t)
        {
            // Produces indented output with null members omitted and dates in ISO 8601 form.
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.Formatting = Newtonsoft.Json.Formatting.Indented;

            return JsonConvert.SerializeObject(t, settings);
        }

        public static void SerializeJsonFile<T>(string filePath, T t)
        {
            File.WriteAllText(filePath, SerializeJson<T>(t));
        }

        /// <summary>
        /// Sorts the properties by name with the default string comparer, so the key order does not
        /// depend on declaration order.
        /// </summary>
        public class OrderedContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return base.CreateProperties(type, memberSerialization).OrderBy(p => p.PropertyName).ToList();
            }
        }

        /// <summary>
        /// Produces compact output with null members included. Because the properties are ordered
        /// by name, two objects with equal values give identical text.
        /// </summary>
        public static string SerializeJsonOrdered<T>(T t)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            settings.ContractResolver = new OrderedContractResolver();
            settings.Formatting = Newtonsoft.Json.Formatting.None;

            return JsonConvert.SerializeObject(t, settings);
        }

        public static T DeserializeJson<T>(string s)
        {
            return JsonConvert.DeserializeObject<T>(s);
        }

        public static T DeserializeJsonFile<T>(string filePath)
        {
            return DeserializeJson<T>(File.ReadAllText(filePath));
        }

        public static T DeserializeJson<T>(string s, params JsonConverter[] converters)
        {
            return JsonConvert.DeserializeObject<T>(s, converters);
        }

        public static T DeserializeJsonFile<T>(string filePath, params JsonConverter[] converters)
        {
            return DeserializeJson<T>(File.ReadAllText(filePath), converters);
        }

        /// <summary>
        /// Aligns two curves onto shared timestamps and returns the paired values, newest first.
        /// Each x array must be ascending and match its y array in length. The first pass walks
        /// curve 2: where its time equals a curve-1 time, the raw values are paired, and where it
        /// falls strictly between two curve-1 times, curve 1 is interpolated there. The second pass
        /// does the reverse for curve-1 points inside curve 2's span. Points outside the other
        /// curve's span are dropped.
        /// </summary>
        public static void InterpolateCurves(DateTime[] x1, double[] y1, DateTime[] x2, double[] y2, int percent, out double[] yOut1, out double[] yOut2)
        {
            List<DateTimePointPair> yOut_1 = new List<DateTimePointPair>();
            List<DateTimePointPair> yOut_2 = new List<DateTimePointPair>();

            int i = y1.Length - 1, j = y2.Length - 1;
            while (j >= 0 && i >= 0)
            {
                // This loop stops at i = 0. When x2[j] is earlier than every x1 point, i rests at
                // 0 and neither branch adds a pair.
                while (x1[i] > x2[j] && i > 0)
                {
                    i--;
                }

                if (x2[j] == x1[i])
                {
                    yOut_1.Add(new DateTimePointPair { DateTime = x1[i], Value = y1[i] });
                    yOut_2.Add(new DateTimePointPair { DateTime = x2[j], Value = y2[j] });
                    Log.Instance.Debug(string.Format("Pearson == {0} {1}: {2} {3}", x1[i], y1[i], x2[j], y2[j]));
                }
                else if (i < (y1.Length - 1))
                {
                    // The guard on i keeps i + 1 in range. A curve-2 point later than the last
                    // curve-1 point adds nothing.
                    if (x2[j] > x1[i] && x2[j] < x1[i + 1])
                    {
                        double t1 = x1[i].ToOADate(), t2 = x1[i + 1].ToOADate();
                        double y11 = y1[i], y12 = y1[i + 1];
                        double t = x2[j].ToOADate();
                        // Linear interpolation over OLE Automation day numbers. For example, with
                        // day 0 at 10 and day 2 at 20, a point at day 1 gets 10 + 0.5 * 10 = 15.
                        double y = y11 + ((t - t1) / (t2 - t1)) * (y12 - y11);

                        yOut_1.Add(new DateTimePointPair { DateTime = x2[j], Value = y });
                        yOut_2.Add(new DateTimePointPair { DateTime = x2[j], Value = y2[j] });
                    }
                }

                j--;
            }

            i = y1.Length - 1;
            j = y2.Length - 1;
            while (i >= 0 && j >= 0)
            {
                while (x2[j] > x1[i] && j > 0)
                {
                    j--;
                }

                // The strict inequalities skip exact time matches, which the first pass has
                // already paired, so no pair is added twice.
                if (j < (y2.Length - 1) && x1[i] > x2[j] && x1[i] < x2[j + 1])
                {
                    double t1 = x2[j].ToOADate(), t2 = x2[j + 1].ToOADate();
                    double y21 = y2[j], y22 = y2[j + 1];
                    double t = x1[i].ToOADate();
                    double y = y21 + ((t - t1) / (t2 - t1)) * (y22 - y21);

                    yOut_1.Add(new DateTimePointPair { DateTime = x1[i], Value = y1[i] });
                    yOut_2.Add(new DateTimePointPair { DateTime = x1[i], Value = y });
                }

                i--;
            }

            // m is truncated: 7 pairs at 50 percent keep the 3 newest. A percent above 100 keeps
            // all the pairs.
            int m = (int)(yOut_1.Count * (percent / 100.0));
            // Both lists were appended in lockstep with the same timestamps, and OrderByDescending
            // is stable, so the values at each index of yOut1 and yOut2 still belong to the same
            // time.
            yOut1 = yOut_1.OrderByDescending(v => v.DateTime).Select(v => v.Value).Take(m).ToArray();
            yOut2 = yOut_2.OrderByDescending(v => v.DateTime).Select(v => v.Value).Take(m).ToArray();
        }

        public static double CalcPearsonOfCurves(double[] y1, double[] y2)
        {
            // Pearson correlation is symmetric, so the order of the two arguments does not change
            // the result.
            return Correlation.Pearson(y2, y1);
        }

        /// <summary>
        /// Runs the same two-pass alignment as InterpolateCurves, keeps the newest percent of the
        /// pairs, and returns their Pearson correlation as a float.
        /// </summary>
        public static float CalcPearsonOfCurves(DateTime[] x1, double[] y1, DateTime[] x2, double[] y2, int percent)
        {
            List<DateTimePointPair> yOut_1 = new List<DateTimePointPair>();
            List<DateTimePointPair> yOut_2 = new List<DateTimePointPair>();

            int i = y1.Length - 1, j = y2.Length - 1;
            while (j >= 0 && i >= 0)
            {
                while (x1[i] > x2[j] && i > 0)
                {
                    i--;
                }

                if (x2[j] == x1[i])
                {
                    yOut_1.Add(new DateTimePointPair { DateTime = x1[i], Value = y1[i] });
                    yOut_2.Add(new DateTimePointPair { DateTime = x2[j], Value = y2[j] });
                    Log.Debug(string.Format("Pearson == {0} {1}: {2} {3}", x1[i], y1[i], x2[j], y2[j]));
                }
                else if (i < (y1.Length - 1))
                {
                    if (x2[j] > x1[i] && x2[j] < x1[i + 1])
                    {
                        double t1 = x1[i].ToOADate(), t2 = x1[i + 1].ToOADate();
                        double y11 = y1[i], y12 = y1[i + 1];
                        double t = x2[j].ToOADate();
                        double y = y11 + ((t - t1) / (t2 - t1)) * (y12 - y11);

                        yOut_1.Add(new DateTimePointPair { DateTime = x2[j], Value = y });
                        yOut_2.Add(new DateTimePointPair { DateTime = x2[j], Value = y2[j] });
                    }
                }

                j--;
            }

            i = y1.Length - 1;
            j = y2.Length - 1;
            while (i >= 0 && j >= 0)
            {
                while (x2[j] > x1[i] && j > 0)
                {
                    j--;
                }

                if (j < (y2.Length - 1) && x1[i] > x2[j] && x1[i] < x2[j + 1])
                {
                    double t1 = x2[j].ToOADate(), t2 = x2[j + 1].ToOADate();
                    double y21 = y2[j], y22 = y2[j + 1];
                    double t = x1[i].ToOADate();
                    double y = y21 + ((t - t1) / (t2 - t1)) * (y22 - y21);

                    yOut_1.Add(new DateTimePointPair { DateTime = x1[i], Value = y1[i] });
                    yOut_2.Add(new DateTimePointPair { DateTime = x1[i], Value = y });
                }

                i--;
            }

            int n = (int)(yOut_1.Count * (percent / 100.0));
            // The aligned curve-1 values are stored in y2 and the curve-2 values in y1. Because
            // Pearson correlation is symmetric, the result is unchanged.
            y2 = yOut_1.OrderByDescending(v => v.DateTime).Select(v => v.Value).Take(n).ToArray();
            y1 = yOut_2.OrderByDescending(v => v.DateTime).Select(v => v.Value).Take(n).ToArray();
            // When no pairs are kept, 0 is returned instead of correlating empty arrays.
            if (y2.Length == 0) return 0;
            return (float)(Correlation.Pearson(y2, y1));
        }

        /// <summary>
        /// Returns exp(-sqrt(sum of squared differences) / max / n), which is 1 for identical
        /// curves and smaller as they diverge. For y1 = {1, 2} and y2 = {1, 4}: max 4, sum 4, sqrt
        /// 2, 2 / 4 / 2 = 0.25, giving about 0.78. Empty arrays make Max throw.
        /// </summary>
        public static double CalcSimilarityOfCurves(double[] y1, double[] y2)
        {
            if (y1 == null || y2 == null || y1.Length != y2.Length) return 0;
            int n = y1.Length;
            double m = Math.Max(y1.Max(), y2.Max());
            double sum = Enumerable.Range(0, n).Sum(i => (y1[i] - y2[i]) * (y1[i] - y2[i]));

            return 1 / Math.Exp(Math.Sqrt(sum) / m / n);
        }

        /// <summary>
        /// Builds a reverse cumulative sum for each curve on the union of both timelines. Each
        /// position holds the sum of that curve's values at or after its time. It then correlates
        /// the newest percent of positions. For example, with in-sample points 5 at t1 and 2 at t3
        /// and an out-of-sample point at t2, the in-sample series is {7, 2, 2}. The points are
        /// expected in ascending time order with distinct timestamps.
        /// </summary>
        public static double CalcEquityMatchDegree(DateTimePointPair[] isPoints, DateTimePointPair[] oosPoints, double percent)
        {
            //曲线重叠度
            try
            {
                if (isPoints == null || oosPoints == null || isPoints.Length < 1 || oosPoints.Length < 1)
                {
                    Log.Instance.Error("Invalid points");
                    return 0;
                }

                var dates = isPoints.Select(p => p.DateTime).Union(oosPoints.Select(p => p.DateTime)).OrderBy(t => t).ToArray();

                int n = dates.Count();

                double[] isPointsOut = new double[n];
                double[] oosPointsOut = new double[n];

                int j = isPoints.Length - 1;
                int k = n - 1;
                double sum = 0;
                for (int i = n - 1; i >= 0; i--)
                {
                    var t = dates[i];
                    if (j >= 0 && t == isPoints[j].DateTime)
                    {
                        // Positions skipped since the last match get the sum of the newer values,
                        // carrying the curve flat across times that belong only to the other
                        // series.
                        if(k - i > 1)
                        {
                            for (int l = k - 1; l > i; l--)
                            {
                                isPointsOut[l] = sum;
                            }
                        }

                        sum += isPoints[j].Value;
                        isPointsOut[i] = sum;
                        k = i;
                        j--;
                    }

                    // Once every point is consumed, all earlier positions keep the full total.
                    if (j < 0)
                    {
                        isPointsOut[i] = sum;
                    }
                }

                j = oosPoints.Length - 1;
                k = n - 1;
                sum = 0;
                for (int i = n - 1; i >= 0; i--)
                {
                    var t = dates[i];
                    if (j >= 0 && t == oosPoints[j].DateTime)
                    {
                        if (k - i > 1)
                        {
                            for (int l = k - 1; l > i; l--)
                            {
                                oosPointsOut[l] = sum;
                            }
                        }

                        sum += oosPoints[j].Value;
                        oosPointsOut[i] = sum;
                        k = i;
                        j--;
                    }

                    if (j < 0)
                    {
                        oosPointsOut[i] = sum;
                    }
                }

                // n * percent / 100 is truncated, and fewer than one position returns 0.
                int m = (int)(n * (percent / 100.0));
                if (m < 1)
                {
                    Log.Instance.Error("Invalid points: m={m}");
                    return 0;
                }

                // Reverse puts the newest positions first, so Take(m) correlates the m most recent
                // ones.
                return Correlation.Pearson(
                    isPointsOut.Reverse().Take(m).ToArray(),
                    oosPointsOut.Reverse().Take(m).ToArray());

            }
            catch (Exception e)
            {
                // Any exception is logged and 0 is returned, which a caller cannot tell apart from
                // a genuine zero result.
                Log.Instance.Error(e);
            }

            return 0;
        }

        public static DateTime FromUnixTime(this long unixTime)
        {
            // The result has DateTimeKind.Utc.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        public static long ToUnixTime(this DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The subtraction ignores Kind, so a local date is counted as if it were UTC.
            // Convert.ToInt64 rounds to the nearest second instead of truncating.
            return Convert.ToInt64((date - epoch).TotalSeconds);
        }

        public static long ToTicks(this DateTime datetime)
        {
            return datetime.Ticks;
        }

        public static DateTime FromTicks(this long ticks)
        {
            // The rebuilt DateTime has Kind Unspecified, so a round trip through ToTicks does not
            // keep the Kind.
            return new DateTime(ticks);
        }

        /// <summary>
        /// Calcula el valor absoluto más alto del actual, teniendo en cuenta el precio de cierre anterior.(Es parte de hacer el Calculo del ATR).
        /// </summary>
        /// <param name="high">Máximo (precio más alto) </param>
        /// <param name="low">Mínimo (precio más bajo)</param>
        /// <param name="close_previous">Cierre este valor anterior</param>
        public static float CalcTrueRange(float high, float low, float close_previous)
        {
            // For example, high 10, low 8 and previous close 12 give candidates 2, 2 and 4, so the
            // result is 4.
            return new float[]{ high-low, Math.Abs(high - close_previous), Math.Abs(low - close_previous)  }.Max();
        }

        public static string[] GetEnumValueStrings<T>()
        {
            var type = typeof(T);
            List<string> values = new List<string>();
            foreach (var value in Enum.GetValues(type))
            {
                // Every enum member must carry a DescriptionAttribute, otherwise desc is null and
                // reading Description throws. Values are returned in Enum.GetValues order.
                var desc = (DescriptionAttribute)Attribute.GetCustomAttribute(type.GetField(Enum.GetName(type, value)), typeof(DescriptionAttribute));
                values.Add(desc.Description);
            }

            return values.ToArray();
        }

        /// <summary>
        /// 取对较大的日期
        /// </summary>
        public static DateTime GetMax(DateTime d1, DateTime d2)
        {
            return d1 > d2 ? d1 : d2;
        }

        /// <summary>
        /// 取对较小的日期
        /// </summary>
        public static DateTime? GetMinDate(params DateTime?[] dates)
        {
            // Null entries are skipped. If all entries are null, or none are passed, the result is
            // null.
            return dates.Where(d => d != null).OrderBy(d => d.Value).FirstOrDefault();
        }

        /// <summary>
        /// 取对较大的日期
        /// </summary>
        public static DateTime? GetMaxDate(params DateTime?[] dates)
        {
            // Null entries are skipped. If all entries are null, or none are passed, the result is
            // null.
            return dates.Where(d => d != null).OrderBy(d => d.Value).LastOrDefault();
        }

        public static float GetDaysDifference(DateTime start, DateTime end)
        {
            // The result is fractional, and negative when end comes before start.
            return (float)(end - start).TotalDays;
        }

        public static void PlaySound(string soundFile)
        {
            // A missing file is ignored without any error. Play returns at once while the sound
            // plays in the background.
            if (File.Exists(soundFile))
            {
                SoundPlayer sndPlayerNotice = new SoundPlayer(soundFile);
                sndPlayerNotice.Play();
            }
        }

        public static string GetLocalAbsolutePath(string appFolder, string path)
        {
            // Only paths containing a drive-letter form such as ":\" are left unchanged. A null
            // path is returned as null. Other relative paths are joined to appFolder, though
            // Path.Combine still returns a rooted second path such as "\data" unchanged.
            if(path != null && !path.Contains(":\\"))
            {
                path = Path.Combine(appFolder, path);
            }

            return path;
        }

        public static void ExtractZipFile(string filePath, string targetDirectory)
        {
            // The target directory is created if it is missing. Extraction throws if a file being
            // extracted already exists there.
            ZipFile.ExtractToDirectory(filePath, targetDirectory);            
        }
    }
}
