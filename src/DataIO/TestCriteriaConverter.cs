/*
 * Rebuilds ITestCriteria objects from JSON. ReadJson loads the whole object, Create picks a
 * concrete class from its Name property, and the serializer then fills that instance's settable
 * properties; writing is left to Json.NET.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataIO
{
    /// <summary>
    /// Generic base for converters that must inspect the JSON before choosing which type to
    /// instantiate; subclasses supply only Create.
    /// </summary>
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Create an instance ITestCriteria type.
        /// </summary>
        protected abstract T Create(Type objectType, JObject jObject);

        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override bool CanWrite
        {
            // With CanWrite false, Json.NET serializes these objects by its own rules and does not
            // call WriteJson.
            get { return false; }
        }

        /// <summary>
        /// Reads the json.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The object is buffered first so Create can read Name before anything is
            // deserialized.
            var jObject = JObject.Load(reader);
            var target = Create(objectType, jObject);
            // Populate sets Value, Enabled and Type from the JSON; Name has no setter and
            // Description is ignored, so both keep the class's own values.
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }
    }

    public class TestCriteriaConverter : JsonCreationConverter<ITestCriteria>
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Names are compared in a fixed order and must match each class's Name exactly; an
        /// unrecognized name yields OverallProfitabilityTestCriteria with the JSON's settings
        /// applied to it.
        /// </summary>
        protected override ITestCriteria Create(Type objectType, JObject jObject)
        {
            if (HasName("Overall Profitability", jObject))
            {
                return new OverallProfitabilityTestCriteria();
            }
            else if (HasName("Walk-forward Robustness", jObject))
            {
                return new WalkForwardRobustnessTestCriteria();
            }
            else if (HasName("AN P/L RO (OOS/IS)", jObject))
            {
                return new AnnualizedPLRoOosIsTestCriteria();
            }
            else if (HasName("Consistency of Profit", jObject))
            {
                return new ConsistencyOfProfitTestCriteria();
            }
            else if (HasName("Distribution of Profit", jObject))
            {
                return new DistributionOfProfitTestCriteria();
            }
            else if (HasName("Maximum Drawdown %", jObject))
            {
                return new MaximumDrawdownTestCriteria();
            }
            else if (HasName("Parameter Stability", jObject))
            {
                return new ParameterStabilityTestCriteria();
            }
            else if (HasName("Ratio IS/OOS", jObject))
            {
                return new RatioIsOosTestCriteria();
            }
            else if (HasName("Equity Match Degree", jObject))
            {
                return new EquityMatchDegreeTestCriteria();
            }
            else if (HasName("Custom Fitness Function", jObject))
            {
                return new CustomFitnessFunctionTestCriteria();
            }
            else
            {
                return new OverallProfitabilityTestCriteria();
            }
        }

        private bool HasName(string name, JObject jObject)
        {
            // The comparison is ordinal and case-sensitive; a JSON object without a Name property
            // gives null here, and ToString throws.
            return jObject["Name"].ToString().Equals(name);
        }
    }
}
