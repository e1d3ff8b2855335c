using System;

using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// A pass or fail test applied to an optimization result, kept in JSON with its threshold.
    /// </summary>
    public interface ITestCriteria
    {
        // The name of the ITestCriteria function, ITestCriteria Name
        String Name { get; }

        // The description of the ITestCriteria function,
        [JsonIgnore]
        String Description { get; }

        // The value associated with this particular ITestCriteria, for instance,
        // the drawdown limit in the max drawdown criteria
        float Value { get; set; }

        // The IsFailed method will evaluate the result with parameter result. If it meets
        // the criteria then return false, if it fails the criteria then return true.
        bool IsFailed( Result result );

        // Whether or not the criteria is enabled.
        bool Enabled { get; set; }

        // This holds the int value that represents this criteria type.
        int Type { get; set; }

        // This method returns a string representation of this criterias type
        string GetTypeText();
    }
}
