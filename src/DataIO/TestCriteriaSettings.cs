/*
 * Holds the process-wide criteria configuration: a static Default instance carrying the criteria
 * list and the initial capital that drawdown checks and display values divide by.
 */
namespace DataIO
{
    public class TestCriteriaSettings
    {
        private static TestCriteriaSettings defaultInstance = new TestCriteriaSettings();

        /// <summary>
        /// One default instance of each of the ten criteria, in the same order in which
        /// TestCriteriaConverter tests names.
        /// </summary>
        private ITestCriteria[] defaultCriteriaList = new ITestCriteria[]
        {
            new OverallProfitabilityTestCriteria(),
            new WalkForwardRobustnessTestCriteria(),
            new AnnualizedPLRoOosIsTestCriteria(),
            new ConsistencyOfProfitTestCriteria(),
            new DistributionOfProfitTestCriteria(),
            new MaximumDrawdownTestCriteria(),
            new ParameterStabilityTestCriteria(),
            new RatioIsOosTestCriteria(),
            new EquityMatchDegreeTestCriteria(),
            new CustomFitnessFunctionTestCriteria()
        };

        public ITestCriteria[] Criterias
        {
            get => defaultCriteriaList;
            // The setter swaps the whole array reference, so callers replace the list rather than
            // edit the defaults.
            set => defaultCriteriaList = value;
        }

        /// <summary>
        /// Use it to calculate pass criteria limit.
        /// </summary>
        public decimal InitialCapital { get; set; } = 100000m;

        public static TestCriteriaSettings Default => defaultInstance;

        public static void LoadFrom(TestCriteriaSettings settings)
        {
            // Replaces the instance outright rather than copying fields, so code that reads
            // Default afterwards sees the new capital and criteria.
            defaultInstance = settings;
        }
    }
}
