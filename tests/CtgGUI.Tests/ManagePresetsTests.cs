/*
 * Checks how the preset manager sorts presets from three XML strings into its lists. Each list is
 * read back as "Id:Source", so both membership and order are compared. Presets builds the XML from
 * compact "Id:parameters" specs with the shared Phase helper, and Reported captures what parse
 * failures trace.
 */
using System.Linq;
using CtgGUI.Ctg;
using Xunit;
using static CtgGUI.Tests.PatternTests;

namespace CtgGUI.Tests
{
    // Preset management (CtgManagePresets_VM): local, simulation and server presets in their lists.
    public class ManagePresetsTests
    {
        // "Id:parameter ..." per pattern, one phase each.
        static string Presets(params string[] patterns)
        {
            // Each spec is split at ':' into an id and space-separated parameter ids; e.g. "Local
            // mix:FhrAcc LTVGain" becomes one Pattern "Local mix" with one zero-second phase
            // holding both parameters at 0.5.
            return "<CtgPatterns>" + string.Concat(patterns.Select(p => p.Split(':')).Select(p =>
                "<Pattern Id=\"" + p[0] + "\">" + Phase(0, p[1].Split(' ')) + "</Pattern>")) + "</CtgPatterns>";
        }

        static string[] Names(CtgSetupList_VM list)
        {
            return list.Presets.Select(p => p.Id + ":" + p.Source).ToArray();
        }

        [Fact]
        public void PresetsLandInTheirListsWithTheirSourcesSorted()
        {
            // Arguments are local, server, then simulation XML, as the expected sources show;
            // "Local mix" mixes two kinds of parameter and so lands only in Combined.
            var presets = new CtgManagePresets_VM(Presets("Local FHR:FhrAcc", "Local mix:FhrAcc LTVGain"),
                Presets("Server UA:UaInterval", "A server FHR:FhrLateDecel"), Presets("Sim BV:LTVGain"));

            Assert.Equal(new[] { presets.Combined, presets.FHR, presets.BV, presets.UA }, presets.Lists);
            Assert.Equal(new[] { "Local mix:Local" }, Names(presets.Combined));
            // Sorted by Id across sources: "A server FHR" comes before "Local FHR".
            Assert.Equal(new[] { "A server FHR:Server", "Local FHR:Local" }, Names(presets.FHR));
            Assert.Equal(new[] { "Sim BV:Simulation" }, Names(presets.BV));
            Assert.Equal(new[] { "Server UA:Server" }, Names(presets.UA));
        }

        [Fact]
        public void NewLocalPatternsReplaceTheLocalPresets()
        {
            var presets = new CtgManagePresets_VM(Presets("Old:FhrAcc"), "", Presets("Sim:FhrAcc"));
            string announced = null;
            presets.PresetsChanged += local => announced = local;

            presets.LocalPatterns = Presets("New:UaInterval");

            // Only the local set is replaced: "Old" is gone while the simulation preset stays.
            Assert.Equal(new[] { "Sim:Simulation" }, Names(presets.FHR));
            Assert.Equal(new[] { "New:Local" }, Names(presets.UA));
            Assert.Equal(presets.LocalPatterns, announced);
        }

        [Fact]
        public void PresetXmlThatFailsToParseIsSkippedAndReported()
        {
            CtgManagePresets_VM presets = null;
            var reported = Reported(() => presets = new CtgManagePresets_VM("<CtgPatterns><Pattern", Presets("Server FHR:FhrAcc"), "not xml"));

            // Splitting on the marker and subtracting one counts its occurrences: one warning for
            // each of the two unparsable strings, while the server preset still loads.
            Assert.Equal(2, reported.Split("ClientWarningManager").Length - 1);
            Assert.Equal(new[] { "Server FHR:Server" }, Names(presets.FHR));
            Assert.Empty(presets.Combined.Presets);
        }
    }
}
