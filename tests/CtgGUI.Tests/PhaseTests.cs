/*
 * Tests the phase view model by building CtgPhase objects directly from id and value pairs and
 * wrapping them. It checks which groups and parameters the model selects and what its Obj writes
 * back. It also covers durations, number writing under another culture and the defaults of
 * unselected parameters.
 */
using System.Globalization;
using System.Linq;
using CtgGUI.Ctg;
using Xunit;
using Zalrevel.ScenarioFileLib;
using static CtgGUI.Tests.PatternTests;

namespace CtgGUI.Tests
{
    // A phase of a pattern (CtgPatternPhase_VM) and its parameters.
    public class PhaseTests
    {
        /// <summary>
        /// Arguments come in id, value pairs; e.g. ("FhrAcc", "0.5") adds one parameter with that
        /// raw value.
        /// </summary>
        static CtgPatternPhase_VM Read(int min, int max, params string[] idValues)
        {
            var phase = new CtgPhase { MinDuration = min, MaxDuration = max };
            for (int i = 0; i < idValues.Length; i += 2)
            {
                phase.ParamCol.Add(new CtgParam { Id = idValues[i], PrimitiveValue = idValues[i + 1] });
            }
            return new CtgPatternPhase_VM(phase);
        }

        static string Value(CtgPhase phase, string id)
        {
            // Null when the id was not written; SingleOrDefault throws if it was written twice.
            return phase.ParamCol.Where(p => p.Id == id).Select(p => p.PrimitiveValue).SingleOrDefault();
        }

        static CtgParameter_VM Param(CtgPatternGroup_VM group, string id)
        {
            return group.Parameters.Single(p => p.Id == id);
        }

        [Fact]
        public void ReadPhaseIncludesItsGroupsAndWritesOnlyThoseBack()
        {
            var phase = Read(60, 60, "FhrLateDecel", "0.6", "UaInterval", "180");

            Assert.Equal(new[] { true, false, true, false },
                new[] { phase.FHR.IsIncludedInPattern, phase.BV.IsIncludedInPattern, phase.UA.IsIncludedInPattern, phase.Delivery.IsIncludedInPattern });
            var written = phase.Obj;
            Assert.Equal((60, 60), (written.MinDuration, written.MaxDuration));
            // LTVGain was never read, so nothing is written for it and Value gives null.
            Assert.Equal(new[] { "0.6", "180", null }, new[] { Value(written, "FhrLateDecel"), Value(written, "UaInterval"), Value(written, "LTVGain") });
        }

        [Fact]
        public void AValueThatCannotBeReadIsReported()
        {
            // "fast" is not a number, so reading it is expected to trace a FormatException instead
            // of throwing out of Read.
            Assert.Contains("FormatException", Reported(() => Read(0, 0, "FhrAcc", "fast")));
        }

        [Theory]
        [InlineData("LTVGain", "3", true)]
        [InlineData("FhrAcc", "0.5", false)]
        public void FhrOffsetIsSelectedAtZeroWhenNoFhrParameterIs(string id, string value, bool offsetSelected)
        {
            var phase = Read(0, 0, id, value);

            // The offset is chosen only when no FHR parameter is present, and its value string is
            // "0" either way.
            Assert.Equal(offsetSelected, phase.FhrOffset.IsSelected);
            Assert.Equal("0", phase.FhrOffset.ValueString);
        }

        [Theory]
        [InlineData("UaInterval", "180", true)]
        [InlineData("UaOffset", "10", false)]
        public void ContractionParametersSelectTheAutomaticUaGroupInsteadOfTheOffset(string id, string value, bool automatic)
        {
            var phase = Read(0, 0, id, value);

            Assert.Equal(automatic, Param(phase.UA, "AutomaticUA").IsSelected);
            Assert.Equal(!automatic, Param(phase.UA, "UaOffset").IsSelected);
        }

        [Theory]
        [InlineData("0.4", true)]
        [InlineData("0", false)]
        public void ACustomDecelerationDepthSelectsTheCustomDeceleration(string depth, bool selected)
        {
            var phase = Read(0, 0, "FhrCustomDecelDepth", depth);

            // A depth of 0 does not count as a custom deceleration.
            Assert.Equal(selected, Param(phase.FHR, "FhrCustomDecel").IsSelected);
        }

        [Fact]
        public void DeliveryIsWrittenOnlyWhileDelivering()
        {
            var phase = Read(0, 0, "IsDelivering", "False", "DeliverInXContractions", "3", "FhrAcc", "0.5");

            // IsDelivering False still includes the Delivery group, but while the phase is not
            // delivering, DeliverInXContractions is not written.
            Assert.True(phase.Delivery.IsIncludedInPattern);
            Assert.Null(Value(phase.Obj, "DeliverInXContractions"));
        }

        [Fact]
        public void FixedDurationsMoveTogetherAndRandomOnesKeepMinBelowMax()
        {
            var phase = Read(30, 90, "FhrAcc", "0.5");
            Assert.False(phase.IsFixedDuration);

            phase.DurationTypeCommand.Execute("Fixed");
            phase.MinDuration = 50;
            // In fixed mode, setting MinDuration also sets MaxDuration.
            Assert.Equal((50, 50), (phase.MinDuration, phase.MaxDuration));

            phase.DurationTypeCommand.Execute("Random");
            // Back in random mode, max becomes 60 from min 50, i.e. 10 more; setting max to 40,
            // below min, then pulls min down to 40.
            Assert.Equal((50, 60), (phase.MinDuration, phase.MaxDuration));
            phase.MaxDuration = 40;
            Assert.Equal((40, 40), (phase.MinDuration, phase.MaxDuration));
        }

        [Fact]
        public void DoubleParameterWritesInvariantAndFallsBackToItsDefaultWhileUnselected()
        {
            var phase = new CtgPatternPhase_VM();
            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal separator, so reading "0.25" back
            // unchanged shows the value is written invariantly; the culture is restored in
            // finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                phase.FhrAcc.ValueString = "0.25";
                Assert.Equal("0.25", Value(phase.Obj, "FhrAcc"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            phase.FhrAcc.IsSelected = false;
            // While unselected, the parameter writes its default 0, and a fresh phase writes no
            // IsDelivering.
            Assert.Equal("0", Value(phase.Obj, "FhrAcc"));
            Assert.Null(Value(phase.Obj, "IsDelivering"));

            phase.FhrAcc.ValueString = "0.25";
            // Setting a new value string gets it written again without setting IsSelected.
            Assert.Equal("0.25", Value(phase.Obj, "FhrAcc"));
        }
    }
}
