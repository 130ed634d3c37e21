/*
 * Tests the setup view models that hand patterns on: individual per-kind lists, a single list, a
 * combined preset list, a custom single-phase setup and live baseline values. Each is filled with
 * patterns from the Pattern and Phase helpers. Each is then checked through GetPatterns,
 * GetPreviewPatterns, GetPreviewLength and the SetupChanged event.
 */
using System.Collections.Generic;
using System.Linq;
using CtgGUI.Ctg;
using Xunit;
using static CtgGUI.Tests.PatternTests;

namespace CtgGUI.Tests
{
    // The setup dialog's lists and setups (CtgSetups.cs).
    public class SetupTests
    {
        [Fact]
        public void IndividualSetupHandsOnTheSelectedPatternsAndTheLongestPreview()
        {
            var setup = new CtgSetupIndividual_VM();
            int changes = 0;
            setup.SetupChanged += () => changes++;
            setup.FHR.Presets.Add(Pattern("Late", Phase(600, "FhrLateDecel")));
            setup.FHR.Presets.Add(Pattern("Acc", Phase(60, "FhrAcc")));
            setup.UA.Presets.Add(Pattern("Contractions", Phase(300, "UaInterval")));

            // One selection by name and one by matching XML; each raises SetupChanged once, hence
            // 2 changes.
            setup.FHR.SelectPresetByName("Acc");
            setup.UA.SelectPreset(Pattern("Contractions", Phase(300, "UaInterval")).XML);

            var expected = new[] { setup.FHR.Presets[1].XML, setup.UA.Presets[0].XML };
            Assert.Equal(expected, setup.GetPatterns());
            Assert.Equal(expected, setup.GetPreviewPatterns());
            // The preview length is the longest selected one, 300 over 60; the unselected
            // 600-second preset does not count.
            Assert.Equal(300, setup.GetPreviewLength());
            Assert.Equal(2, changes);
        }

        [Fact]
        public void ListSortsByIdAndKeepsItsSelectionWhenNothingMatches()
        {
            var list = new CtgSetupList_VM("FHR");
            foreach (var id in new[] { "b", "c", "a" })
            {
                list.Presets.Add(Pattern(id, Phase(0, "FhrAcc")));
            }

            list.Sort();
            list.SelectPresetByName("b");
            // This XML differs from "b" in its 30-second duration, and "x" names nothing, so
            // neither changes the selection.
            list.SelectPreset(Pattern("b", Phase(30, "FhrAcc")).XML);
            list.SelectPresetByName("x");

            Assert.Equal("abc", string.Concat(list.Presets.Select(p => p.Id)));
            Assert.Equal("b", list.SelectedPreset.Id);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DeselectingEverythingNeedsAllowDeselectAll(bool allow)
        {
            // The second argument allows deselecting everything; without it, setting null leaves
            // the preset selected.
            var list = new CtgSetupList_VM("UA", allow);
            var preset = Pattern("a", Phase(0, "UaInterval"));
            list.Presets.Add(preset);

            list.SelectedPreset = preset;
            list.SelectedPreset = null;

            Assert.Equal(allow, list.SelectedPreset == null);
            Assert.Equal(!allow, preset.IsSelected);
        }

        [Fact]
        public void CombinedSetupHandsOnItsSelectedPreset()
        {
            var setup = new CtgSetupCombined_VM();
            // With nothing selected there are no patterns and the preview length is 0.
            Assert.Empty(setup.GetPatterns());
            Assert.Equal(0, setup.GetPreviewLength());
            var labor = Pattern("Labor", Phase(45, "FhrAcc", "UaInterval"));
            setup.Presets.Add(Pattern("Zero", Phase(0, "FhrAcc", "LTVGain")));
            setup.Presets.Add(labor);
            bool changed = false;
            setup.SetupChanged += () => changed = true;

            // Sorting by id puts "Labor" before "Zero", so Presets[0] is labor.
            setup.Sort();
            setup.SelectedPreset = setup.Presets[0];

            Assert.True(changed && labor.IsSelected);
            Assert.Equal(new[] { labor.XML }, setup.GetPatterns());
            Assert.Equal(setup.GetPatterns(), setup.GetPreviewPatterns());
            Assert.Equal(45, setup.GetPreviewLength());
        }

        [Fact]
        public void CustomSetupReadsAPhaseAndWritesItAsANumberedCustomPattern()
        {
            var setup = new CtgSetupCustom_VM();
            setup.XML = Pattern("Any", Phase(90, "FhrLateDecel")).XML;
            bool changed = false;
            setup.SetupChanged += () => changed = true;

            // The custom phase is written as a new pattern whose id starts with "Custom ", and its
            // phase compares equal to the one read from the input.
            var written = new CtgPattern_VM { XML = setup.GetPatterns().Single() };

            Assert.StartsWith("Custom ", written.Id);
            Assert.True(written.Phase.IsEqual(setup.Custom));
            Assert.False(setup.Custom.ShowOffsets);
            Assert.Equal(90, setup.GetPreviewLength());
            // Editing the custom phase raises SetupChanged.
            setup.Custom.MinDuration = 30;
            Assert.True(changed);
        }

        [Fact]
        public void BaselinesGiveBackOnlyTheValuesSet()
        {
            var live = new CtgSetupLive_VM();
            Assert.Empty(live.GetValues());

            // Only FhrBaseline and UaBaseline are kept, and the "Other" key is dropped.
            live.SetValues(new Dictionary<string, string> { { "FhrBaseline", "150" }, { "UaBaseline", "20.5" }, { "Other", "1" } });

            Assert.Equal(new Dictionary<string, string> { { "FhrBaseline", "150" }, { "UaBaseline", "20.5" } }, live.GetValues());
        }
    }
}
