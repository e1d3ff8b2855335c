/*
 * Describes a stability score as a product of fitness types raised to weights plus an optimization
 * commission, read from and written back to text of the form "<name>^<value> * ... //
 * OptimizationCommission=<value>". FromString checks that text and builds an instance. It records
 * the reason for any failure in the static ErrorMessage and each fitness type it meets in the
 * static FitnessDictionary, and both are shared by all callers. Once BestRun and WalkForwadRun are
 * set, the performance properties compare optimization results against walk-forward results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataIO
{
    public class StabilityScore
    {
        /// <summary>
        /// FromString adds each newly seen fitness type here with value 0 and never removes
        /// entries, including ones added just before a later piece fails.
        /// </summary>
        public static Dictionary<FitnessType, float> FitnessDictionary { get; } =
            new Dictionary<FitnessType, float>();

        float optimzationCommisionSlippage;
        public float OptimzationCommisionSlippage
        {
            get => optimzationCommisionSlippage;
            set => optimzationCommisionSlippage = value;
        }

        /// <summary>
        /// Doubles the per-side value into a roundtrip cost, so 1.5 becomes 3.
        /// </summary>
        public float RoundtripCommissionAndSlippagOptimization => 2.0f*OptimzationCommisionSlippage;

        public Dictionary<FitnessType, float> Fitnesses
        {
            get => fitnesses;
            set => fitnesses = value;
        }

        Dictionary<FitnessType, float> fitnesses = new Dictionary<FitnessType, float>();

        public double ScoreRolling { get; set; }
        public double ScoreAnchored { get; set; }

        public Summary BestSummary { get; set; }
        public Run BestRun { get; set; }
        public Run WalkForwadRun { get; set; }

        /// <summary>
        /// Both performance properties recompute over the full date range on every access;
        /// ISOOSRatio reads each one once into a local.
        /// </summary>
        public PerformanceMetrics OptimizationPerformance => BestRun.GetPerofmance(DateTime.MinValue, DateTime.MaxValue);

        public PerformanceMetrics WalkForwardPerformance => WalkForwadRun.GetPerofmance(DateTime.MinValue, DateTime.MaxValue);

        public float ISOOSRatio
        {
            get
            {
                var optPerformance = OptimizationPerformance;
                var wfPerformance = WalkForwardPerformance;
                
                var avgTradeIsNorm = optPerformance.AvgTrade - RoundtripCommissionAndSlippagOptimization;
                var avgTradeOosNorm = wfPerformance.AvgTrade - RoundtripCommissionAndSlippagOptimization;

                var profitPerTradeIs = optPerformance.NetProfit * avgTradeIsNorm;

                // Example with commission 1, so a roundtrip of 2: IS NetProfit 1000 and AvgTrade
                // 50, OOS NetProfit 500 and AvgTrade 26. The adjusted trades are 48 and 24, and
                // 1000*48/500/24 gives 4.
                return profitPerTradeIs / wfPerformance.NetProfit / avgTradeOosNorm;
            }
        }

        public float FitnessIS { get; set; }
        public float FitnessOOS { get; set; }

        public float FitnessOOSISRatio
        {
            // A zero IS fitness yields 0 instead of dividing; IS 2 and OOS 1.5 give 0.75.
            get => FitnessIS != 0 ? FitnessOOS / FitnessIS : 0;
        }

        public float PearsonOOSIS { get; set; }

        public float EquityMatchDegree { get; set; }

        public string FitnessesString
        {
            get
            {
                // Follows the dictionary's enumeration order and formats numbers in the current
                // culture, which float.Parse in FromString also uses.
                string fitnessString =
                    string.Join(" * ", Fitnesses.Select(f => f.Key.ToString() + "^" + f.Value.ToString()));

                return fitnessString + string.Format(" // OptimizationCommission={0}", OptimzationCommisionSlippage);
            }
        }

        public static string ErrorMessage { get; set; }

        public static StabilityScore FromString(string text)
        {
            ErrorMessage = null;

            if (string.IsNullOrEmpty(text) || !text.Contains(" // "))
            {
                ErrorMessage =
                    "The Fitness string is invalid.\n Valid fitness string is:\n <name>^<value> [* <name>^<value> ...] // OptimizationCommission=<value>";
                return null;
            }

            int endIdx;

            string fitnessesCandidate;
            string optimizationCommissionCandidate;

            try
            {
                // first locate the whole StabilityScore segment from the text
                endIdx = text.IndexOf(" // ");
                fitnessesCandidate = text.Substring(0, endIdx);
                optimizationCommissionCandidate = text.Substring(endIdx + 4);


                // if fitness is not defined the string is invalid
                if (string.IsNullOrEmpty(fitnessesCandidate))
                {
                    ErrorMessage =
                        "The Fitness string is invalid!\n Valid fitness string is:\n <name>^<value> [* <name>^<value> ...] // OptimizationCommission=<value>";
                    return null;
                }

                // if optimization commission is not defined the string is invalid
                if (string.IsNullOrEmpty(optimizationCommissionCandidate))
                {
                    ErrorMessage = "OptimizationCommission is missing in the string!";
                    return null;
                }

                // start mapping the candidate strings in to the StabilityScore

                // first the fitnesses
                var stabilityScore = new StabilityScore();
                // Pieces are split on '|' or '*', and each must split on '^' into exactly two
                // parts: a FitnessType name and a float.
                var fitnesses = fitnessesCandidate.Split('|', '*');
                foreach (var fitness in fitnesses)
                {
                    var fitnessParts = fitness.Split('^');
                    if (fitnessParts != null && fitnessParts.Length == 2)
                    {
                        var fitnessType = (FitnessType)Enum.Parse(typeof(FitnessType), fitnessParts[0]);
                        // Dictionary.Add throws on a repeated fitness type, and the catch then
                        // returns null; unknown names and numbers that cannot be parsed end the
                        // same way.
                        stabilityScore.Fitnesses.Add(fitnessType, float.Parse(fitnessParts[1]));

                        if (!FitnessDictionary.ContainsKey(fitnessType))
                        {
                            FitnessDictionary.Add(fitnessType, 0);
                        }
                    }
                    else
                    {
                        ErrorMessage = "'" + fitness + "' is invalid!";
                        return null;
                    }
                }

                // then the optimization commission
                var commissionParts = optimizationCommissionCandidate.Split('=');
                // Only the text after '=' is used, and the key before it is not checked; a second
                // '=' fails the two-part test.
                if (commissionParts != null && commissionParts.Length == 2)
                {
                    stabilityScore.OptimzationCommisionSlippage = float.Parse(commissionParts[1]);
                }
                else
                {
                    ErrorMessage = "Commission '" + optimizationCommissionCandidate + "' is invalid!";
                    return null;
                }

                return stabilityScore;
            }
            catch (Exception e)
            {
                // Any thrown exception is logged and its message kept in ErrorMessage before null
                // is returned.
                Log.Error(e);
                ErrorMessage = e.Message;
            }

            return null;
        }

        public static bool IsValidFitnessString(string text)
        {
            // Runs a full parse, so it also overwrites ErrorMessage and may add entries to
            // FitnessDictionary.
            return FromString(text) != null;
        }

        /// <summary>
        /// A substring test over the rendered text, so any fitness type name containing one of
        /// these words counts.
        /// </summary>
        public bool IsSQN => FitnessesString.Contains("Rank") || FitnessesString.Contains("MinNetProfitDrawdown") ||
                             FitnessesString.Contains("SQN");
    }

}
