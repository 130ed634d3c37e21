// This example does the hosts' part: it runs the stand-in server (docs, clock, CTG stream) and sets the module's real classes going.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CtgGUI;
using CtgGUI.Ctg;
using NetClientLib;
using NetParamLibCS;

namespace CtgHost
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Started in the constructor and stopped in Window_Closing, so the CTG stream runs for the
        /// lifetime of the window.
        /// </summary>
        private readonly CtgStreamSender streamSender = new CtgStreamSender();
        /// <summary>
        /// Each 100 ms tick adds 10 to centiSeconds, so the session clock keeps pace with wall
        /// time: ten ticks make one second, or 100 centiseconds.
        /// </summary>
        private readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// The session clock shared by the whole window: the timer increments it, NewSession_Click
        /// sets it back to 0, and a value listener passes it on to the patient monitor.
        /// </summary>
        private readonly ParameterVariableInteger centiSeconds = (ParameterVariableInteger)Doc("centiSeconds");
        /// <summary>
        /// Shared by Feed, PatientMonitorChanged, the clock listener and NewSession_Click, which
        /// all read or drive this one instance.
        /// </summary>
        private readonly CtgPatientMonitor_VM patientMonitor = new CtgPatientMonitor_VM();

        public MainWindow()
        {
            InitializeComponent();

            // The server: the session clock, +10 centiseconds every 100 ms, and the CTG stream computed from its docs.
            clock.Tick += (s, e) => centiSeconds.paramValue += 10;
            // The stream sender starts before the clock, so the first ticks already have a sender
            // running.
            streamSender.Start();
            clock.Start();

            var instructorMonitor = new CtgInstructorMonitor_VM();
            // Parameters are set up before the view model becomes a DataContext, so the panel
            // binds to a ready object.
            instructorMonitor.SetupParameters();
            InstructorMonitor.DataContext = instructorMonitor;

            var options = new CtgOptions_VM(new CtgLibraryViewModel());
            options.SetupParameters();
            options.SynchSounds.Add("Heartbeat");
            options.SynchSounds.Add("Doppler");
            // Both events pass only the sound's name; the enabled flag is read from the options at
            // the moment the event fires.
            options.SynchSoundEnabledChangedEvent += sound => SynchSoundChanged(sound, options.IsSynchSoundEnabled);
            options.SynchSoundSelectionChangedEvent += sound => SynchSoundChanged(sound, options.IsSynchSoundEnabled);
            OptionsPanel.DataContext = options;

            PatientMonitor.DataContext = patientMonitor;
            // Subscribed before the Feed calls below, which push their first values into the
            // monitor straight away.
            patientMonitor.UnifiedChanged += PatientMonitorChanged;
            // The first argument is the monitor's id and the second is the server doc. Here they
            // match, but the FHR lines feed Control ids from Response docs.
            Feed("Zalrevel.Control.CTG.StreamIP", "Zalrevel.Control.CTG.StreamIP");
            Feed("Zalrevel.Control.CTG.StreamPort", "Zalrevel.Control.CTG.StreamPort");
            Feed("Zalrevel.Control.CTG.FHR.Rate", "Zalrevel.Response.CTG.FHR.Rate");
            Feed("Zalrevel.Control.CTG.FHR.Baseline", "Zalrevel.Response.CTG.FHR.Baseline");
            Feed("Zalrevel.Control.CTG.Region", "Zalrevel.Control.CTG.Region");
            // Centiseconds are multiplied by 10 before Tick; after two seconds of ticks the value
            // 200 reaches the monitor as 2000.
            centiSeconds.AddValueListener((s, e) => patientMonitor.Tick(centiSeconds.paramValue * 10));
        }

        /// <summary>
        /// Every doc is asked for with the "CL" prefix and ParameterType.String, whatever its real
        /// type; callers cast the result to the type they expect.
        /// </summary>
        private static ParameterDoc Doc(string name)
        {
            return ParameterMaker.sGet().createServerMirrorParameter("CL", name, ParameterType.String);
        }

        private static ParameterDocValue<T> Value<T>(string name)
        {
            return (ParameterDocValue<T>)Doc(name);
        }

        // Hands the patient monitor a server doc's value now and whenever it changes.
        private void Feed(string unifiedId, string docName)
        {
            // A doc is tried first as a string value and then as an int; the handler below uses
            // whichever cast succeeded.
            ParameterDoc doc = Doc(docName);
            ParameterDocValue<string> text = doc as ParameterDocValue<string>;
            ParameterDocValue<int> number = doc as ParameterDocValue<int>;
            // The monitor always receives text. Ints are formatted with the invariant culture, so
            // 140 is sent as "140".
            PropertyChangedEventHandler changed = (s, e) => patientMonitor.SetUnified(unifiedId,
                text != null ? text.paramValue : number.paramValue.ToString(CultureInfo.InvariantCulture));
            if (text != null)
            {
                text.AddValueListener(changed);
            }
            else
            {
                number.AddValueListener(changed);
            }
            // Called once at once, so the monitor holds the doc's current value before any change
            // arrives; the handler ignores its sender and arguments.
            changed(null, null);
        }

        // What the monitor changes itself (volume, probe connected); the stand-in server has no docs for them.
        private void PatientMonitorChanged(string unifiedId)
        {
            string value = patientMonitor.GetUnified(unifiedId);
            // An empty value is not traced.
            if (value != "")
            {
                Trace.WriteLine("Patient monitor: " + unifiedId + " = " + value);
            }
        }

        // The control panel's synchronised sound; this host has no sound player for it.
        private void SynchSoundChanged(string sound, bool enabled)
        {
            Trace.WriteLine("Synchronised sound: " + sound + (enabled ? " on" : " off"));
        }

        // The pointer left the window: the patient monitor ends a drag on its chart.
        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PatientMonitor.MouseLeftWindow();
        }

        /// <summary>
        /// Fires the session-ready event, then restarts the session clock at zero and clears the
        /// patient monitor's state.
        /// </summary>
        private void NewSession_Click(object sender, RoutedEventArgs e)
        {
            ((ParameterDocEvent)Doc("Session Ready For Start")).Fire();
            centiSeconds.paramValue = 0;
            patientMonitor.Reset();
        }

        // As the instructor application does: the setup dialog with every setup type and the live baselines,
        // over the server's patterns, its choice written back to the server.
        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the server's presets and the main window's position and size.
            var config = new CtgEditorConfig
            {
                ServerPatterns = Value<string>("Zalrevel.Control.CTG.ServerPresets").paramValue,
                Left = Left,
                Top = Top,
                Width = Width,
                Height = Height
            };
            string localPresets = Path.Combine(config.GetLocalPatternFolder(), "CtgPresets.xml");
            // If there is no CtgPresets.xml in the local pattern folder, the local patterns are an
            // empty string.
            config.LocalPatterns = File.Exists(localPresets) ? File.ReadAllText(localPresets) : "";

            var setup = new CtgSetup_VM("CTG setup", config);
            setup.CombinedPattern = Value<string>("Zalrevel.Control.CTG.Combined.Pattern").paramValue;
            setup.FHRPattern = Value<string>("Zalrevel.Control.CTG.FHR.Pattern").paramValue;
            setup.BVPattern = Value<string>("Zalrevel.Control.CTG.BV.Pattern").paramValue;
            setup.UAPattern = Value<string>("Zalrevel.Control.CTG.UA.Pattern").paramValue;
            // Baselines travel as invariant-culture strings. The UA baseline is a double rounded
            // to an int, so 12.6 becomes "13".
            setup.SetValues(new Dictionary<string, string>
            {
                { "FhrBaseline", Value<int>("Zalrevel.Response.CTG.FHR.Baseline").paramValue.ToString(CultureInfo.InvariantCulture) },
                { "UaBaseline", ((int)Math.Round(Value<double>("Zalrevel.Response.CTG.UA.Baseline").paramValue)).ToString(CultureInfo.InvariantCulture) }
            });
            setup.DisplayRegion = Value<string>("Zalrevel.Control.CTG.Region").paramValue;
            // The patterns argument is not used; the four patterns are read back from the setup's
            // own properties. A baseline key that is missing leaves its doc unchanged.
            setup.ApplyPresetsCallback += (patterns, values) =>
            {
                Value<string>("Zalrevel.Control.CTG.Combined.Pattern").paramValue = setup.CombinedPattern;
                Value<string>("Zalrevel.Control.CTG.FHR.Pattern").paramValue = setup.FHRPattern;
                Value<string>("Zalrevel.Control.CTG.BV.Pattern").paramValue = setup.BVPattern;
                Value<string>("Zalrevel.Control.CTG.UA.Pattern").paramValue = setup.UAPattern;
                string value;
                if (values.TryGetValue("FhrBaseline", out value))
                {
                    // The FHR value is parsed as a double and then rounded, so "140.4" is written
                    // as 140.
                    Value<int>("Zalrevel.Response.CTG.FHR.Baseline").paramValue = (int)Math.Round(double.Parse(value, CultureInfo.InvariantCulture));
                }
                if (values.TryGetValue("UaBaseline", out value))
                {
                    Value<double>("Zalrevel.Response.CTG.UA.Baseline").paramValue = double.Parse(value, CultureInfo.InvariantCulture);
                }
            };

            // A modal, owned and resizable dialog at the main window's size. Because a width is
            // given, it does not size to its content.
            IDialog dialog = WindowManager.CreateOldStyleDialog(setup, true, true, Width, Height);
            // The setup asks to close through RequestClose, and this closes the dialog it was
            // shown in.
            setup.RequestClose += () => dialog.Close();
            dialog.ShowDialog();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The clock stops first, so no tick reaches the stream sender or the monitor after
            // they shut down.
            clock.Stop();
            streamSender.Stop();
            PatientMonitor.PrepareToClose();
        }
    }
}
