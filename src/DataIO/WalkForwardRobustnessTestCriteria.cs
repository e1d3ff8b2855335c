/*
 * Fails when walk-forward efficiency, a fraction scaled here to a percent, is below Value; Type
 * only picks description text, and with a single entry every Type shows "Efficiency".
 */
using System;
using Newtonsoft.Json;

namespace DataIO
{
    public class WalkForwardRobustnessTestCriteria : ITestCriteria
    {
        public static readonly string[] ValueTypeTextList = { "Efficiency"};

        // default settings
        public string Name => "Walk-forward Robustness";

        [JsonIgnore]
        public string Description => string.Format("Fail if Walk-Forward {0} < {1}%", GetTypeText(), Value);

        public float Value { get; set; } = 50.0f;

        public bool Enabled { get; set; } = true;


        public bool IsFailed(Result result)
        {
            // An efficiency of 0.6 becomes 60 and passes at the default 50, while 0.4 fails.
            return (result.WalkForwardEfficiency*100) < Value;
        }

        public int Type { get; set; }

        public string GetTypeText()
        {
            var index = Type < 0 || Type >= ValueTypeTextList.Length ? 0 : Type;
            return ValueTypeTextList[index];
        }
    }
}
