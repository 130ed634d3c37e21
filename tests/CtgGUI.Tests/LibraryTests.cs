/*
 * Tests the CTG preset library and the control panel against process-wide server docs. Before any
 * library is made, a module initializer writes a local presets file; Panel then builds a single
 * CtgOptions_VM that every test shares. Each test wraps its work in a ServerState, which snapshots
 * the docs a test may change and restores them afterwards. Because the library writes some values
 * after a delay, the tests poll with WaitFor instead of reading those docs at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NetClientLib;
using NetParamLibCS;
using Xunit;

// The server docs are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CtgGUI.Tests
{
    // The in-session control panel, set up once for the whole run on the local CtgPresets.xml written before it.
    static class Panel
    {
        /// <summary>
        /// The library reads this local presets file; any earlier content is kept aside for the
        /// length of the run.
        /// </summary>
        static readonly string LocalFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Zalrevel Medical", "SimSW", "CTG", "CtgPresets.xml");
        static CtgOptions_VM options;

        // The library's folder watcher calls WPF when this file changes: write it before any library exists, never after.
        [ModuleInitializer]
        internal static void WriteLocalPresets()
        {
            string made = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical");
            // made keeps the top folder only when this run creates it, so the exit handler deletes
            // nothing that was there before.
            made = Directory.Exists(made) ? null : made;
            Directory.CreateDirectory(Path.GetDirectoryName(LocalFile));
            if (File.Exists(LocalFile))
            {
                // An existing file is moved to .saved, replacing an older .saved, and is moved
                // back when the process exits.
                File.Move(LocalFile, LocalFile + ".saved", true);
            }
            // Neither pattern has a Type attribute; the tests expect the one with FHR and BV
            // params among the combined presets and the one with only an FHR param among the FHR
            // presets.
            File.WriteAllText(LocalFile, "<CtgPatterns>"
                + "<Pattern Id=\"A local mix\"><Phase><Param Id=\"FhrAcc\" Value=\"0.4\" /><Param Id=\"LTVGain\" Value=\"8\" /></Phase></Pattern>"
                + "<Pattern Id=\"Local FHR\"><Phase><Param Id=\"FhrAcc\" Value=\"0.4\" /></Phase></Pattern></CtgPatterns>");
            // ProcessExit runs once, when the test process ends, so the file stays in place for as
            // long as the shared library lives.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                File.Delete(LocalFile);
                if (File.Exists(LocalFile + ".saved"))
                {
                    File.Move(LocalFile + ".saved", LocalFile);
                }
                if (made != null)
                {
                    Directory.Delete(made, true);
                }
            };
        }

        public static CtgOptions_VM Options
        {
            get
            {
                if (options == null)
                {
                    // No UI thread here: set up without a synchronization context, the docs call the library on the writing thread.
                    var context = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(null);
                    options = new CtgOptions_VM(new CtgLibraryViewModel());
                    options.SetupParameters();
                    // The caller's context is put back, so only listeners added during this setup
                    // are affected.
                    SynchronizationContext.SetSynchronizationContext(context);
                }
                return options;
            }
        }
    }

    // The server docs a library test may change, put back when it ends: the settings first, the values once the
    // library's delayed (~500 ms) writes have landed.
    sealed class ServerState : IDisposable
    {
        /// <summary>
        /// The 24 names split on spaces: the first nine are the Control settings (patterns,
        /// simulation presets, steps), the rest are the Response values.
        /// </summary>
        static readonly string[] Names = ("Control.CTG.Combined.Pattern Control.CTG.FHR.Pattern Control.CTG.BV.Pattern Control.CTG.UA.Pattern "
            + "Control.CTG.SimulationPresets Control.CTG.Combined.Step Control.CTG.FHR.Step Control.CTG.BV.Step Control.CTG.UA.Step "
            + "Response.CTG.FHR.Baseline Response.CTG.FHR.Offset Response.CTG.FHR.Acceleration Response.CTG.FHR.EarlyDeceleration "
            + "Response.CTG.FHR.LateDeceleration Response.CTG.FHR.VariableDeceleration Response.CTG.FHR.SynchedDeceleration "
            + "Response.CTG.BV.LTVGain Response.CTG.BV.LTVFreq Response.CTG.BV.STVGain Response.CTG.UA.Baseline Response.CTG.UA.Offset "
            + "Response.CTG.UA.Interval Response.CTG.UA.Duration Response.CTG.UA.ContractionHeight").Split(' ');
        const int SettingCount = 9;
        /// <summary>
        /// The snapshot is taken when a test creates the instance, before that test changes
        /// anything.
        /// </summary>
        readonly object[] saved = Names.Select(n => (object)Doc(n).paramValue).ToArray();

        public static dynamic Doc(string name)
        {
            // The result is dynamic, so paramValue can be read and written as a string for
            // patterns and as a number for values without casts.
            return ParameterMaker.sGet().createServerMirrorParameter("CL", "Zalrevel." + name, ParameterType.INT);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 5 seconds; the last Assert turns a timeout into a test
            // failure.
            for (var end = DateTime.Now.AddSeconds(5); !condition() && DateTime.Now < end;)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                if (i == SettingCount)
                {
                    // Placed before the first Response value: restoring the settings can make the
                    // library schedule its delayed writes, and 800 ms lets those land so they
                    // don't overwrite the values restored next.
                    Thread.Sleep(800);
                }
                // Casting to dynamic gives the assignment the saved value's runtime type.
                Doc(Names[i]).paramValue = (dynamic)saved[i];
            }
        }
    }

    public class LibraryTests
    {
        /// <summary>
        /// Every test uses this same library, so choices made in one test carry over to the next
        /// unless they are undone.
        /// </summary>
        static CtgLibraryViewModel Lib
        {
            get { return Panel.Options.Library; }
        }

        static string[] Names(IEnumerable<CtgLibraryPattern> presets)
        {
            // A preset with no source, such as "None", shows as "None:".
            return presets.Select(p => p.Id + ":" + p.Source).ToArray();
        }

        [Fact]
        public void PresetsLoadFromTheServerTheSimulationAndTheLocalFile()
        {
            using var server = new ServerState();
            // A simulation pattern with only LTVGain, which the test expects to find among the BV
            // presets.
            ServerState.Doc("Control.CTG.SimulationPresets").paramValue =
                "<CtgPatterns><Pattern Id=\"Sim variability\"><Phase><Param Id=\"LTVGain\" Value=\"7\" /></Phase></Pattern></CtgPatterns>";

            // The expected order is alphabetical by Id, with "None" last.
            Assert.Equal(new[] { "A local mix:Local", "Deteriorating labor:Server", "Late decelerations in labor:Server", "No labor:Server",
                "Normal labor:Server", "None:" }, Names(Lib.CombinedPresets));
            Assert.Contains("Local FHR:Local", Names(Lib.FhrPresets));
            Assert.Contains("Sim variability:Simulation", Names(Lib.BvPresets));
        }

        [Theory]
        [InlineData("Normal labor", "Normal|Normal variability|Normal contractions", true, false)]
        [InlineData("No labor", "Normal|Normal variability|Not in labor", false, false)]
        [InlineData("Deteriorating labor", "Normal|Normal variability|Normal contractions", true, true)]
        [InlineData("A local mix", "Local FHR|Custom|None", true, false)]
        public void PickingACombinedPresetWritesItAndPicksTheMatchingPresets(string combined, string matching, bool inLabor, bool sequential)
        {
            using var server = new ServerState();
            var preset = Lib.CombinedPresets.Single(p => p.Id == combined);

            Lib.SelectedCombinedPreset = preset;

            // The combined pattern doc receives the preset's data text unchanged.
            Assert.Equal(preset.Data, (string)ServerState.Doc("Control.CTG.Combined.Pattern").paramValue);
            // "A local mix" has FhrAcc 0.4 like "Local FHR", an LTVGain of 8 that is expected to
            // match no BV preset (Custom), and no UA params (None).
            Assert.Equal(matching, Lib.SelectedFhrPreset.Id + "|" + Lib.SelectedBvPreset.Id + "|" + Lib.SelectedUaPreset.Id);
            Assert.Equal(inLabor, Lib.IsInLabor);
            // A sequential combined preset turns off editing in all three parameter groups.
            Assert.Equal(new[] { sequential, !sequential, !sequential, !sequential },
                new[] { Lib.IsCombinedSequential, Lib.AllowFhrParamChange, Lib.AllowBvParamChange, Lib.AllowUaParamChange });
        }

        [Theory]
        [InlineData("0.6", 1, "Late decelerations")]
        [InlineData("0.3", 1, "Custom")]
        [InlineData("0.6", 2, "Custom")]
        public void AServerFhrPatternShowsAsItsPresetOrAsCustom(string lateDecel, int phases, string shown)
        {
            using var server = new ServerState();
            // Builds a server pattern from the "Late decelerations" preset under another Id, with
            // every "0.6" value replaced.
            var data = Lib.FhrPresets.Single(p => p.Id == "Late decelerations").Data
                .Replace("\"Late decelerations\"", "\"From the server\"").Replace("\"0.6\"", "\"" + lateDecel + "\"");
            // start..end covers the phases, from the first "<Phase" up to just before
            // "</Pattern>".
            int start = data.IndexOf("<Phase"), end = data.IndexOf("</Pattern>");

            // With two phases, that whole span is inserted again before "</Pattern>", which
            // doubles the phases.
            ServerState.Doc("Control.CTG.FHR.Pattern").paramValue = data.Insert(end, phases > 1 ? data.Substring(start, end - start) : "");

            // Matching goes by content, not by Id: unchanged values show the preset's name even
            // under "From the server", while 0.3 or a second phase shows Custom.
            Assert.Equal(shown, Lib.SelectedFhrPreset.Id);
            // Custom is expected in the list only while it is the selection.
            Assert.Equal(shown == "Custom", Lib.FhrPresets.Any(p => p.Id == "Custom"));
            Assert.Equal(new[] { phases > 1, phases == 1 }, new[] { Lib.IsFhrSequential, Lib.AllowFhrParamChange });
        }

        [Fact]
        public void APresetsValuesAreReadInTheInvariantCulture()
        {
            using var server = new ServerState();
            var culture = CultureInfo.CurrentCulture;
            // In de-DE the dot is not the decimal separator, so reading "1.5" with the current
            // culture would not give 1.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Lib.SelectedBvPreset = Lib.BvPresets.Single(p => p.Id == "Reduced variability");
            }
            finally
            {
                // The culture is restored before the asserts, on the expectation that the values
                // were read when the preset was selected.
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(new[] { 1.5, 0.05 }, Lib.BvParams.Take(2).Select(p => ((CtgGUI.Ctg.CtgDouble_VM)p).Value));
        }

        [Fact]
        public void WithoutApplyDirectlyTheChoicesWaitForApplySelections()
        {
            using var server = new ServerState();
            ServerState.Doc("Control.CTG.SimulationPresets").paramValue = "<CtgPatterns><Pattern Id=\"Two contraction phases\">"
                + "<Phase><Param Id=\"UaInterval\" Value=\"180\" /></Phase><Phase><Param Id=\"UaInterval\" Value=\"120\" /></Phase></Pattern></CtgPatterns>";
            var tachycardia = Lib.FhrPresets.Single(p => p.Id == "Tachycardia");
            Lib.ApplyDirectly = false;
            // The library is shared, so the finally puts ApplyDirectly back for the tests that
            // follow.
            try
            {
                Lib.SelectedFhrPreset = tachycardia;
                // Nothing is written yet: the FHR pattern doc still holds an empty text.
                Assert.Equal("", (string)ServerState.Doc("Control.CTG.FHR.Pattern").paramValue);

                // The step shown stays at the first phase, and so do the values shown.
                Lib.SelectedUaPreset = Lib.UaPresets.Single(p => p.Id == "Two contraction phases");
                ServerState.Doc("Control.CTG.UA.Step").paramValue = 1;
                // Step 0 and the first phase's interval of 180 are expected, not the 120 of step
                // 1.
                Assert.Equal((0, 180), (Lib.UaCurrentStep, ((CtgGUI.Ctg.CtgInt_VM)Lib.UaParams[CtgOptions_VM.INTERVAL_INDEX]).Value));

                // ApplySelections writes the choices that were held back.
                Lib.ApplySelections();
                Assert.Equal(tachycardia.Data, (string)ServerState.Doc("Control.CTG.FHR.Pattern").paramValue);
            }
            finally
            {
                Lib.ApplyDirectly = true;
            }
        }

        [Fact]
        public void TheUaIntervalIsSetInMinutesAndSecondsAndReachesTheServer()
        {
            using var server = new ServerState();
            var options = Panel.Options;

            options.IntervalMinutes = 2;
            // 75 seconds is held at 59, so the interval is 2 * 60 + 59 = 179 seconds.
            options.IntervalSeconds = 75;
            options.DurationParameter.Value = 75;

            Assert.Equal((2, 59, 179), (options.IntervalMinutes, options.IntervalSeconds, options.IntervalParameter.Value));
            // These docs change only after the library's delay, so the test polls instead of
            // reading them once.
            ServerState.WaitFor(() => ServerState.Doc("Response.CTG.UA.Duration").paramValue == 75);
            ServerState.WaitFor(() => ServerState.Doc("Response.CTG.UA.Interval").paramValue == 179);
        }

        [Fact]
        public void ATonusPresetWritesTheUaBaseline()
        {
            using var server = new ServerState();

            // "Increased" is expected to write 30 to the UA baseline.
            Lib.SelectedUaTonus = Lib.UaTonusValues.Single(t => t.Id == "Increased");

            ServerState.WaitFor(() => ServerState.Doc("Response.CTG.UA.Baseline").paramValue == 30.0);
        }

        [Fact]
        public void AServerTonusThatIsNoPresetShowsAsCustom()
        {
            using var server = new ServerState();

            // 22 matches no tonus preset, so a Custom entry carrying 22 is expected to be selected
            // and added to the choices.
            ServerState.Doc("Response.CTG.UA.Baseline").paramValue = 22.0;

            Assert.Equal(("Custom", 22.0), (Lib.SelectedUaTonus.Id, Lib.SelectedUaTonus.Value));
            Assert.Contains(Lib.SelectedUaTonus, Lib.UaTonusValues);
        }
    }
}
