/*
 * Tests the FHR trend dialog against the server mirror doc for the FHR baseline, which is the name
 * that RESPONSET_CtgFhrHistory maps to. xUnit builds a new instance for each test, so the
 * constructor sets the doc to 140 before each test and Dispose puts the earlier value back after
 * it. The dialog reads the doc when it is made, so changing the doc afterwards shows how a
 * transition is applied.
 */
using System;
using System.Collections.Generic;
using CtgGUI.Ctg;
using NetClientLib;
using NetParamLibCS;
using Xunit;
using Zalrevel.ManikinCapabilitiesLib.Enumerations;
using static Zalrevel.ScenarioFileLib.Enumerations;

namespace CtgGUI.Tests
{
    // The FHR trend dialog (InstantTrend_VM) on the server's FHR baseline doc, 140 while a test runs.
    public class InstantTrendTests : IDisposable
    {
        /// <summary>
        /// The cast throws if the mirror doc for this name is not an int value doc.
        /// </summary>
        readonly ParameterDocValue<int> doc = (ParameterDocValue<int>)ParameterMaker.sGet()
            .createServerMirrorParameter("CL", "Zalrevel.Response.CTG.FHR.Baseline", ParameterType.kNumeric);
        readonly int saved;

        public InstantTrendTests()
        {
            saved = doc.paramValue;
            doc.paramValue = 140;
        }

        public void Dispose()
        {
            doc.paramValue = saved;
        }

        static InstantTrend_VM Trend()
        {
            // The manikin fixes the range the dialog allows, which the tests expect to be 50 to
            // 210.
            return new InstantTrend_VM(AllResponsesEnum.RESPONSET_CtgFhrHistory, ManikinNameEnum.NEWBORN_CTG);
        }

        [Fact]
        public void ANewValueIsAppliedToTheServerAndClosesTheDialog()
        {
            var trend = Trend();
            bool closed = false;
            trend.RequestClose += () => closed = true;
            Assert.Equal((50.0, 210.0, 140.0), (trend.Min, trend.Max, trend.Value));
            // Apply stays off until both a new value and a transition have been picked.
            Assert.False(trend.ApplyCmd.CanExecute(null));

            trend.NewValue = 150;
            // The transition with key -1, "None", is the one that sets the value outright.
            trend.SelectedTransition = new KeyValuePair<string, int>("None", -1);
            Assert.True(trend.ApplyCmd.CanExecute(null));
            trend.ApplyCmd.Execute(null);

            Assert.Equal(150, doc.paramValue);
            Assert.True(closed && !trend.Visible);
        }

        [Fact]
        public void WithATransitionTheServerChangesItsValueByTheDifference()
        {
            var trend = Trend();
            // The doc moves to 145 after the dialog has read 140, and "None" is not picked here,
            // so the server is expected to get the difference: 145 + (150 - 140) = 155 rather than
            // 150.
            doc.paramValue = 145;

            trend.NewValue = 150;
            trend.ApplyCmd.Execute(null);

            Assert.Equal(155, doc.paramValue);
        }

        [Theory]
        [InlineData(300, 210)]
        [InlineData(10, 50)]
        public void NewValuesAreClampedToTheManikinsRange(double asked, double kept)
        {
            var trend = Trend();

            // A value outside 50..210 is held at the nearer end of the range.
            trend.NewValue = asked;

            Assert.Equal(kept, trend.NewValue);
        }
    }
}
