/*
 * Exercises the pattern view model through its XML property: loading and rewriting patterns,
 * deriving the pattern kind from its phases' parameters, and the copy, add, move and delete
 * commands with their renumbering. Phase and Pattern build the XML inputs and Reported collects
 * trace output; all three are internal static so the other test classes import them with using
 * static.
 */
using System.Linq;
using CtgGUI.Ctg;
using Xunit;
using PatternEnum = Zalrevel.ScenarioFileLib.Enumerations.CtgPatternEnum;

namespace CtgGUI.Tests
{
    // The preset editor's pattern model (CtgPattern_VM).
    public class PatternTests
    {
        /// <summary>
        /// Both durations get the same number, so each phase has a fixed length, and every
        /// parameter gets Value 0.5; e.g. Phase(30, "LTVGain") yields one 30-second phase holding
        /// LTVGain.
        /// </summary>
        internal static string Phase(int seconds, params string[] ids)
        {
            return "<Phase MinDuration=\"" + seconds + "\" MaxDuration=\"" + seconds + "\">"
                + string.Concat(ids.Select(id => "<Param Id=\"" + id + "\" Value=\"0.5\" />")) + "</Phase>";
        }

        internal static CtgPattern_VM Pattern(string id, params string[] phases)
        {
            // Phases are concatenated in argument order, which is the order the asserts expect
            // their indexes 0, 1, 2 to follow.
            return new CtgPattern_VM { XML = "<Pattern Id=\"" + id + "\">" + string.Concat(phases) + "</Pattern>" };
        }

        // What the module reports to the suite's warning manager (traced by its stand-in) while the action runs.
        internal static string Reported(System.Action action)
        {
            var said = new System.IO.StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(said);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                // Removing the listener in finally keeps it from outliving a throwing action and
                // catching text from later tests; Flush pushes anything it still holds into the
                // writer before that is read.
                System.Diagnostics.Trace.Listeners.Remove(listener);
                listener.Flush();
            }
            return said.ToString();
        }

        [Fact]
        public void MultiPhasePatternXmlRoundTrips()
        {
            var pattern = new CtgPattern_VM();
            // Two fixed phases of 60 and 30 seconds, so the preview length expected below is their
            // sum, 90.
            pattern.XML = "<Pattern Id=\"Two\" Type=\"FHR\"><Phase MinDuration=\"60\" MaxDuration=\"60\"><Param Id=\"FhrAcc\" Value=\"0.5\" /></Phase>"
                + "<Phase MinDuration=\"30\" MaxDuration=\"30\"><Param Id=\"FhrLateDecel\" Value=\"1\" /></Phase></Pattern>";

            var copy = new CtgPattern_VM();
            copy.XML = pattern.XML;

            Assert.Equal(2, copy.Phases.Count);
            Assert.True(copy.IsFHR);
            Assert.True(copy.IsSequential);
            Assert.True(copy.IsEqual(pattern));
            Assert.Equal(90, copy.PreviewLength);

            // Loading new XML replaces the phases outright: one phase at index 0, the selection
            // moves to it, and the kind flags follow its LTVGain parameter.
            copy.XML = Pattern("One", Phase(30, "LTVGain")).XML;
            Assert.Equal(new[] { 0 }, copy.Phases.Select(p => p.Index));
            Assert.Same(copy.Phases[0], copy.SelectedPhase);
            Assert.True(copy.IsBV && !copy.IsFHR);
        }

        [Fact]
        public void APatternThatFailsToLoadSaysWhy()
        {
            var said = new System.IO.StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(said);
            try
            {
                // A pattern type with an id and no phases; nothing catches around this call, so
                // the test expects the constructor to report the failure on the console instead of
                // throwing.
                new CtgPattern_VM(new Zalrevel.ScenarioFileLib.CtgPatternType { Id = "No phases" }, CtgPresetSource.Local);
            }
            finally
            {
                System.Console.SetOut(console);
            }

            Assert.Contains("ArgumentOutOfRangeException", said.ToString());
        }

        [Theory]
        [InlineData("FhrAcc", PatternEnum.FHR, PatternType.FHRPattern)]
        [InlineData("LTVGain", PatternEnum.FHR_BV, PatternType.BVPattern)]
        [InlineData("UaInterval", PatternEnum.FHR_UA, PatternType.UAPattern)]
        [InlineData("FhrAcc UaInterval", PatternEnum.Combined, PatternType.Preset)]
        public void PhaseParametersDecideTheKindAndTheTypeWrittenOut(string ids, PatternEnum written, PatternType kind)
        {
            var pattern = Pattern("P", Phase(0, ids.Split(' ')));

            // A single parameter sets only the flag whose name its id contains ("Fhr", "LTV" or
            // "Ua"); e.g. "FhrAcc UaInterval" is combined and expects all four flags true, kind
            // Preset and written type Combined.
            bool combined = ids.Contains(' ');   // a combined phase is a full preset: every group included
            Assert.Equal(new[] { combined || ids.Contains("Fhr"), combined || ids.Contains("LTV"), combined || ids.Contains("Ua"), combined },
                new[] { pattern.IsFHR, pattern.IsBV, pattern.IsUA, pattern.IsCombined });
            Assert.Equal(kind, pattern.SelectedPatternType);
            // Loading the written XML into a fresh model checks the Type attribute as serialized,
            // not only in memory.
            Assert.Equal(written, new CtgPattern_VM { XML = pattern.XML }.Obj.Type);
        }

        [Theory]
        [InlineData(PatternType.FHRPattern, true, false, false)]
        [InlineData(PatternType.BVPattern, false, true, false)]
        [InlineData(PatternType.UAPattern, false, false, true)]
        [InlineData(PatternType.Preset, true, true, true)]
        public void SelectedPatternTypeSwitchesTheGroupsOfEveryPhase(PatternType type, bool fhr, bool bv, bool ua)
        {
            var pattern = Pattern("P", Phase(30, "FhrAcc"), Phase(30, "LTVGain"));

            // Setting the kind rewrites group inclusion in every phase, including the one that
            // held LTVGain; Delivery is included only for Preset.
            pattern.SelectedPatternType = type;

            Assert.All(pattern.Phases, p => Assert.Equal(new[] { fhr, bv, ua, type == PatternType.Preset },
                new[] { p.FHR.IsIncludedInPattern, p.BV.IsIncludedInPattern, p.UA.IsIncludedInPattern, p.Delivery.IsIncludedInPattern }));
            Assert.Equal(type, pattern.SelectedPatternType);
        }

        [Fact]
        public void APresetPhaseSetToDeliverWritesItAndReadsItBack()
        {
            var pattern = Pattern("P", Phase(60, "FhrAcc", "UaInterval"));
            var phase = pattern.Phases[0];
            // Setting NoDelivery to false turns delivery on; the phase holds FHR and UA
            // parameters, so it is a combined phase.
            phase.NoDelivery = false;
            phase.DeliverInXContractions = 3;
            phase.ContinuousPushing = true;

            Assert.Contains("<Param Id=\"IsDelivering\" Value=\"True\" />", pattern.XML);
            var read = new CtgPattern_VM { XML = pattern.XML }.Phases[0];
            Assert.Equal((false, 3, true), (read.NoDelivery, read.DeliverInXContractions, read.ContinuousPushing));
        }

        [Fact]
        public void CopiedAndAddedPhasesTakeTheNextIndex()
        {
            var pattern = Pattern("P", Phase(60, "FhrLateDecel"), Phase(40, "FhrAcc"));

            pattern.SelectedPhase = pattern.Phases[0];
            // Copying phase 0 appends the copy at index 2, selects it and keeps its XML identical,
            // and the pattern stays FHR-only.
            pattern.CopyPhaseCommand.Execute(null);
            Assert.Same(pattern.Phases[2], pattern.SelectedPhase);
            Assert.Equal(pattern.Phases[0].Obj.ToXml(), pattern.Phases[2].Obj.ToXml());
            Assert.True(pattern.IsFHR && !pattern.IsCombined);

            pattern.AddPhaseCommand.Execute(null);
            Assert.Equal(new[] { 0, 1, 2, 3 }, pattern.Phases.Select(p => p.Index));
            // The added phase gets 30 seconds, while the copy keeps the 60 seconds of phase 0.
            Assert.Equal(new[] { 60, 40, 60, 30 }, pattern.Phases.Select(p => p.MaxDuration));
            Assert.Equal(PatternType.FHRPattern, pattern.SelectedPatternType);
        }

        [Fact]
        public void MovingAndDeletingFollowTheSelectedPhaseAndRenumber()
        {
            var pattern = Pattern("P", Phase(10, "FhrAcc"), Phase(20, "FhrAcc"), Phase(30, "FhrAcc"));
            var durations = new System.Func<string>(() => string.Join(" ", pattern.Phases.Select(p => p.Index + ":" + p.MinDuration)));

            // The first phase starts selected, so it cannot move backward; moving it forward swaps
            // it with the 20-second phase.
            Assert.False(pattern.MoveBackwardCommand.CanExecute(null));
            pattern.MoveForwardCommand.Execute(null);
            Assert.Equal("0:20 1:10 2:30", durations());

            pattern.SelectedPhase = pattern.Phases[2];
            Assert.False(pattern.MoveForwardCommand.CanExecute(null));
            pattern.MoveBackwardCommand.Execute(null);
            Assert.Equal("0:20 1:30 2:10", durations());

            // Deleting the selected 30-second phase renumbers the rest and selects the first
            // phase; after a second delete, the single remaining phase cannot be deleted.
            pattern.DeletePhaseCommand.Execute(null);
            Assert.Equal("0:20 1:10", durations());
            Assert.Same(pattern.Phases[0], pattern.SelectedPhase);
            pattern.DeletePhaseCommand.Execute(null);
            Assert.False(pattern.DeletePhaseCommand.CanExecute(null));
        }

        [Fact]
        public void SequentialGivesASinglePhaseThirtySecondsAndOffClearsThem()
        {
            // A single zero-second phase counts as not sequential; turning sequential on sets 30
            // and 30, and turning it off sets both back to 0.
            var pattern = Pattern("P", Phase(0, "FhrAcc"));
            Assert.False(pattern.IsSequential);

            pattern.IsSequential = true;
            Assert.Equal((30, 30), (pattern.Phase.MinDuration, pattern.Phase.MaxDuration));

            pattern.IsSequential = false;
            Assert.Equal((0, 0), (pattern.Phase.MinDuration, pattern.Phase.MaxDuration));
        }

        [Theory]
        [InlineData("P", 1, 60, true)]
        [InlineData("Q", 1, 60, false)]
        [InlineData("P", 2, 60, false)]
        [InlineData("P", 1, 30, false)]
        public void IsEqualComparesTheIdAndEveryPhase(string id, int phases, int seconds, bool equal)
        {
            var pattern = Pattern("P", Phase(60, "FhrAcc"));

            // Repeating the phase builds a two-phase variant; each row differs from the 60-second
            // "P" in one thing only: id, phase count or duration.
            var other = Pattern(id, Enumerable.Repeat(Phase(seconds, "FhrAcc"), phases).ToArray());

            Assert.Equal(equal, pattern.IsEqual(other.XML));
        }
    }
}
