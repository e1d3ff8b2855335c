/*
 * Checks that the settings types survive their storage formats and keep their derived values:
 * criteria settings through JSON with a type converter, walk-forward settings through XML and
 * field-ordered JSON, the capping of the core count, and the expansion of a cluster grid into
 * settings. Each test builds its object in code, writes it with Utils, reads it back and compares
 * it field by field. The JSON test writes into a fresh temporary folder from TestData, so test
 * runs don't share files.
 */
using System;
using System.IO;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TestCriteriaSettingsRoundTripThroughJsonWithTheConverter()
        {
            var settings = new TestCriteriaSettings { InitialCapital = 50000m };
            // Criteria are reached by position, so these edits rely on the default list order;
            // index 7 is the entry that the fallback step reads again after renaming Ratio IS/OOS.
            settings.Criterias[4].Value = 60;
            settings.Criterias[4].Type = 1;
            settings.Criterias[5].Type = 2;
            settings.Criterias[7].Enabled = false;
            var path = Path.Combine(TestData.TempFolder(), "criteria.json");
            Utils.SerializeJsonFile(path, settings);

            // The converter is passed only when reading. It has to rebuild each concrete criteria
            // class, which the comparison of runtime types checks.
            var read = Utils.DeserializeJsonFile<TestCriteriaSettings>(path, new TestCriteriaConverter());

            Assert.Equal(50000m, read.InitialCapital);
            Assert.Equal(settings.Criterias.Select(c => c.GetType()), read.Criterias.Select(c => c.GetType()));
            Assert.Equal(settings.Criterias.Select(c => (c.Value, c.Type, c.Enabled)), read.Criterias.Select(c => (c.Value, c.Type, c.Enabled)));
            // Description must not be written to the file.
            Assert.DoesNotContain("Description", File.ReadAllText(path));

            // A criterion name the converter does not know must not throw: the entry comes back as
            // an OverallProfitabilityTestCriteria with Value 0.3, Type -1 and Enabled false.
            var unknown = File.ReadAllText(path).Replace("\"Ratio IS/OOS\"", "\"Something Else\"");
            var fallback = Utils.DeserializeJson<TestCriteriaSettings>(unknown, new TestCriteriaConverter()).Criterias[7];
            Assert.IsType<OverallProfitabilityTestCriteria>(fallback);
            Assert.Equal((0.3f, -1, false), (fallback.Value, fallback.Type, fallback.Enabled));
        }

        [Fact]
        public void SettingsRoundTripThroughXmlAndOrderedJson()
        {
            // The object sets enums, flags, a date and two arrays, so the XML round trip covers
            // each kind of member.
            var settings = new Settings
            {
                WalkForwardType = WalkForwardType.Days, Param1 = 120, Param2 = 30, Anchored = true, HasDateFilter = true,
                From = new DateTime(2020, 5, 1), StabilityFitnesses = new[] { "NetProfit^1 // OptimizationCommission=2" },
                FitenessList = new[] { new Fitness { FitnessType = FitnessType.Pearson, Weight = 2 } }
            };

            // Serialize and Deserialize work through a string, so no file is involved here.
            var read = Utils.Deserialize<Settings>(Utils.Serialize(settings));

            Assert.Equal((WalkForwardType.Days, 120, 30, true, true), (read.WalkForwardType, read.Param1, read.Param2, read.Anchored, read.HasDateFilter));
            Assert.Equal(settings.From, read.From);
            Assert.Equal(settings.StabilityFitnesses, read.StabilityFitnesses);
            Assert.Equal((FitnessType.Pearson, 2f), (read.FitenessList.Single().FitnessType, read.FitenessList.Single().Weight));
            // GetIsOosText builds its label from WalkForwardType and both parameters: Days with
            // 120 and 30 gives this text.
            Assert.Equal("IS Days: 120, OOS Days: 30", read.GetIsOosText());

            var json = Utils.SerializeJsonOrdered(new Fitness { FitnessType = FitnessType.Pearson, Weight = 2 });
            // Ordered JSON writes enums as names and floats with a decimal point, and the expected
            // strings put keys in name order: FitnessType before Weight, and Anchored first in
            // Settings.
            Assert.Equal("{\"FitnessType\":\"Pearson\",\"Weight\":2.0}", json);
            Assert.StartsWith("{\"Anchored\":true,", Utils.SerializeJsonOrdered(settings));
            Assert.Equal(FitnessType.Pearson, Utils.DeserializeJson<Fitness>(json).FitnessType);
        }

        [Fact]
        public void AdvancedSettingsUseTheChosenCoresOnlyWithinTheMachine()
        {
            // In Custom mode DetermineCpuCores returns the chosen count capped at ProcessorCount.
            // An unset count, or Max mode, gives ProcessorCount. On a one-core machine the first
            // two checks give the same value.
            var max = Environment.ProcessorCount;
            var settings = new AdvancedSettings { CpuCoresMode = CPUCoresMode.Custom, CpuCores = 1 };
            Assert.Equal(1, settings.DetermineCpuCores());
            settings.CpuCores = max + 1;
            Assert.Equal(max, settings.DetermineCpuCores());
            settings.CpuCores = null;
            Assert.Equal(max, settings.DetermineCpuCores());
            Assert.Equal(max, new AdvancedSettings { CpuCoresMode = CPUCoresMode.Max, CpuCores = 1 }.DetermineCpuCores());

            var clone = new AdvancedSettings { CpuCoresMode = CPUCoresMode.Custom, CpuCores = 1, MinRequiredTrades = 5 }.Clone();
            Assert.Equal((CPUCoresMode.Custom, (int?)1, 5), (clone.CpuCoresMode, clone.CpuCores, clone.MinRequiredTrades));
        }

        [Fact]
        public void ClusterAnalysisSettingsMakeOneSettingPerGridCell()
        {
            // The default grid has Param1 from 15 to 23 and Param2 from 7 to 15, each in steps of
            // 2, so 5 × 5 = 25 settings. The three true flags and the minimum of 12 go into every
            // one of them.
            var list = ClusterAnalysisSettings.Default.GetWalkForwardSettingsList(true, true, 12, true);

            Assert.Equal(25, list.Length);
            Assert.Equal(new[] { 15, 17, 19, 21, 23 }, list.Select(s => s.Param1).Distinct());
            Assert.Equal(new[] { 7, 9, 11, 13, 15 }, list.Where(s => s.Param1 == 15).Select(s => s.Param2));
            Assert.All(list, s => Assert.True(s.HasDateFilter && s.UseTruePeriods && s.SQNMetricsEnabled && s.Anchored
                && s.MinRequiredTrades == 12 && s.WalkForwardType == WalkForwardType.RunsOos));

            // Clone must not share Parameter1 with its source. Narrowing the clone to the single
            // value 15 leaves 5 settings, while the default's Stop stays at 23.
            var clone = ClusterAnalysisSettings.Default.Clone();
            clone.Parameter1.Stop = 15;
            Assert.Equal(5, clone.GetWalkForwardSettingsList(false, false, 0, false).Length);
            Assert.Equal(23, ClusterAnalysisSettings.Default.Parameter1.Stop);
            // IsInSample and IsBackward must survive Clone.
            var flags = new ClusterAnalysisSettings { Parameter1 = clone.Parameter1, Parameter2 = clone.Parameter2, IsInSample = true, IsBackward = true }.Clone();
            Assert.True(flags.IsInSample && flags.IsBackward);
        }
    }
}
