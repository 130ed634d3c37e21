/*
 * Rebuilds the CTG history curves of a CtgGraph_VM from patterns and response parameters.
 * SetupParameters mirrors server parameters from the application parameter list and listens for
 * changes to centiSeconds and to the history length; whenever centiSeconds is 0, the history is
 * regenerated from the server values. UpdateHistoryPreview takes the same route but draws its
 * inputs from a CtgLibraryViewModel selection. Both paths collect pattern XML strings plus a
 * name-to-text parameter map and pass them to CreateHistoryData. CreateHistoryData lets a private
 * CtgPreviewData synthesise samples, copies the FHR and UA samples into the display's buffers and
 * ticks the display across the whole history.
 */
using CtgStreaming;
using NetClientLib;
using NetParamLibCS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CtgGUI.Ctg
{
    public class CtgHistoryGenerator
    {
        /// <summary>
        /// Scratch generator; its FHR and UA buffers are produced here and then copied into
        /// display.
        /// </summary>
        CtgPreviewData data;
        CtgGraph_VM display;

        /// <summary>
        /// Each map key is the parameter name passed to CtgPreviewData.CreateData, and each value
        /// is the mirrored server parameter whose current value is sent under that key.
        /// </summary>
        Dictionary<string, ParameterDoc> baselineParams;
        Dictionary<string, ParameterDoc> fhrParams;
        Dictionary<string, ParameterDoc> bvParams;
        Dictionary<string, ParameterDoc> uaParams;

        ParameterDocValue<int> ctgHistoryLength_Minutes;
        ParameterDocValue<string> combinedPattern;
        ParameterDocValue<string> fhrPattern;
        ParameterDocValue<string> bvPattern;
        ParameterDocValue<string> uaPattern;

        /// <summary>
        /// Listened to so the history is rebuilt; every rebuild from server parameters is skipped
        /// unless its value is 0.
        /// </summary>
        ParameterVariableInteger centiSeconds;
        static string ParameterListName = Common.Get().GetApplicationParameterListName("CL");
                                                                  
        /// <summary>
        /// All parameters are set up and an initial history is drawn before the constructor
        /// returns.
        /// </summary>
        public CtgHistoryGenerator(CtgGraph_VM display)
        {
            data = new CtgPreviewData();
            this.display = display;
            SetupParameters();
        }

        /// <summary>
        /// Each createServerMirrorParameter result is cast with as, so a parameter of another type
        /// becomes null; listeners are attached to centiSeconds and the history length only when
        /// their casts succeeded.
        /// </summary>
        private void SetupParameters()
        {
            ParameterMaker maker = ParameterMaker.sGet();

            centiSeconds = maker.createServerMirrorParameter(ParameterListName, "centiSeconds", ParameterType.PLIST_VARIABLE_INTEGER) as ParameterVariableInteger;
            if (centiSeconds != null)
            {
                centiSeconds.AddValueListener(CentiSecondsChanged);
            }

            ctgHistoryLength_Minutes = maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.Config.CtgHistory_Minutes", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<int>;
            if (ctgHistoryLength_Minutes != null)
            {
                ctgHistoryLength_Minutes.AddValueListener(ctgHistoryLength_Minutes_Changed);
            }
            combinedPattern = maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.Combined.Pattern", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<string>;
            fhrPattern = maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.FHR.Pattern", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<string>;
            bvPattern = maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.BV.Pattern", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<string>;
            uaPattern = maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.UA.Pattern", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<string>;

            fhrParams = new Dictionary<string, ParameterDoc>();
            // The FHR entries mix double values with one bool (FhrSinusoid); AddParam formats each
            // one according to its type.
            fhrParams.Add("FhrOffset", maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.Offset", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            fhrParams.Add("FhrAcc",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.Acceleration", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            fhrParams.Add("FhrEarlyDecel",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.EarlyDeceleration", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            fhrParams.Add("FhrLateDecel",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.LateDeceleration", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            fhrParams.Add("FhrVariableDecel",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.VariableDeceleration", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            fhrParams.Add("FhrSynchedDecel",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.SynchedDeceleration", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            fhrParams.Add("FhrSinusoid",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.Sinusoid", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<bool>);

            bvParams = new Dictionary<string, ParameterDoc>();
            bvParams.Add("LTVGain", maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.BV.LTVGain", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            bvParams.Add("LTVFreq", maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.BV.LTVFreq", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            bvParams.Add("STVGain", maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.BV.STVGain", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);

            uaParams = new Dictionary<string, ParameterDoc>();
            uaParams.Add("UaOffset",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.UA.Offset", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>) ;
            // UaInterval and UaDuration are ints; CreateHistoryData also reads UaInterval to size
            // the history.
            uaParams.Add("UaInterval",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.UA.Interval", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<int>) ;
            uaParams.Add("UaDuration",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.UA.Duration", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<int>) ;
            uaParams.Add("UaHeight",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.UA.ContractionHeight", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>) ;

            baselineParams = new Dictionary<string, ParameterDoc>();
            baselineParams.Add("FhrBaseline",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.Baseline", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<int>) ;
            baselineParams.Add("UaBaseline",  maker.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.UA.Baseline", ParameterType.PLIST_PARAMETER_DOC_VALUE_INTEGER) as ParameterDocValue<double>);
            // Builds the first history right away from the values mirrored so far.
            ctgHistoryLength_Minutes_Changed(null, null);
        }  
        
        /// <summary>
        /// Rebuilds only while centiSeconds is 0; at any other value this listener does nothing.
        /// </summary>
        private void CentiSecondsChanged(object sender, EventArgs args)
        {
            if (centiSeconds.paramValue == 0)
            {
                ctgHistoryLength_Minutes_Changed(null, null);
            }
        }

        /// <summary>
        /// Builds a preview history from the library selection, without the centiSeconds check. A
        /// preset equal to customPattern is left out, and a null selection adds a null entry, which
        /// CreateHistoryData counts as a one-phase pattern. The UA entries must be a CtgInt_VM at
        /// the interval and duration indexes and a CtgDouble_VM at the intensity index; otherwise
        /// the cast yields null and reading Value throws.
        /// </summary>
        public void UpdateHistoryPreview(int minutesOfPreviewHistory, CtgLibraryViewModel ctgLibrary)
        {
            CtgLibraryPattern customPattern = new CtgLibraryPattern { Id = "Custom", Data = "", Source = "" };
            List<string> patterns = new List<string>();                                                                           
            Dictionary<string, string> pv = new Dictionary<string, string>();

            if (ctgLibrary.SelectedFhrPreset != customPattern)
            {
                patterns.Add(ctgLibrary.SelectedFhrPreset?.Data);                                               
            }
            if (ctgLibrary.SelectedBvPreset != customPattern)
            {
                patterns.Add(ctgLibrary.SelectedBvPreset?.Data);
            }
            if (ctgLibrary.SelectedUaPreset != customPattern)
            {
                patterns.Add(ctgLibrary.SelectedUaPreset?.Data);
            }

            // Baselines and UA timing always come from the library controls, even when presets are
            // selected.
            pv.Add("FhrBaseline", ctgLibrary.FhrBaseline.Value.ToString());

            pv.Add("UaBaseline", ctgLibrary.UaTonus.Value.ToString());

            pv.Add("UaInterval", (ctgLibrary.UaParams[CtgOptions_VM.INTERVAL_INDEX] as CtgInt_VM).Value.ToString());
            pv.Add("UaDuration", (ctgLibrary.UaParams[CtgOptions_VM.DURATION_INDEX] as CtgInt_VM).Value.ToString());
            pv.Add("UaHeight", (ctgLibrary.UaParams[CtgOptions_VM.INTENSITY_INDEX] as CtgDouble_VM).Value.ToString());

            CreateHistoryData(minutesOfPreviewHistory, patterns, pv);
        }

        /// <summary>
        /// Public entry point for a rebuild from server values; it goes through the same
        /// centiSeconds check.
        /// </summary>
        public void UpdateHistory()
        {
            CentiSecondsChanged(null, null);
        }

        /// <summary>
        /// A non-empty combined pattern replaces everything else: it becomes the only input and no
        /// parameters are sent. Otherwise the baselines are always sent, and for each of FHR, BV
        /// and UA either that curve's pattern or, when the pattern is empty, all of its raw
        /// parameters. For example, with only an FHR pattern set, patterns holds that one pattern
        /// and pv holds the two baselines, the three BV values and the four UA values.
        /// </summary>
        private void ctgHistoryLength_Minutes_Changed(object sender, EventArgs e)
        {
            if (centiSeconds.paramValue == 0)
            {
                List<string> patterns = new List<string>();                                                                           
                Dictionary<string, string> pv = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(combinedPattern.paramValue))
                {
                    patterns.Add(combinedPattern.paramValue);
                }
                else
                {
                    // Need all of the baseline parameters from Server side
                    foreach (KeyValuePair<string, ParameterDoc> kv in baselineParams)
                    {
                        AddParam(kv, pv);
                    }
                    if (!string.IsNullOrEmpty(fhrPattern.paramValue))
                    {
                        patterns.Add(fhrPattern.paramValue);
                    }
                    else
                    {
                        // Need all of the FHR parameters from Server side
                        foreach (KeyValuePair<string, ParameterDoc> kv in fhrParams)
                        {
                            AddParam(kv, pv);
                        }
                    }
                    if (!string.IsNullOrEmpty(bvPattern.paramValue))
                    {
                        patterns.Add(bvPattern.paramValue);
                    }
                    else
                    {
                        // Need all of the BV parameters from Server side
                        foreach (var kv in bvParams)
                        {
                            AddParam(kv, pv);
                        }
                    }
                    if (!string.IsNullOrEmpty(uaPattern.paramValue))
                    {
                        patterns.Add(uaPattern.paramValue);
                    }
                    else
                    {
                        // Need all of the UA parameters from Server side
                        foreach (KeyValuePair<string, ParameterDoc> kv in uaParams)
                        {
                            AddParam(kv, pv);
                        }
                    }
                }
                // The length comes from the mirrored history-length parameter, in minutes.
                CreateHistoryData(ctgHistoryLength_Minutes.paramValue, patterns, pv);
            }
        }

        /// <summary>
        /// Clears and refills the FHR and UA buffers of display. uaInterval stays 0 when pv has no
        /// UaInterval or its text does not parse. When display has no CtgData nothing is touched,
        /// and when historyMinutes is 0 or less the buffers are left empty.
        /// </summary>
        private void CreateHistoryData(int historyMinutes, List<string> patterns, Dictionary<string, string> pv)
        {
            int uaInterval = 0;
            if (pv.ContainsKey("UaInterval"))
            {
                int.TryParse(pv["UaInterval"], out uaInterval);
            }

            if (display.CtgData == null)
            {
                return;
            }

            CurveBuffer fhrBuffer = display.CtgData.GetBuffer("FHR");
            CurveBuffer uaBuffer = display.CtgData.GetBuffer("UA");

            fhrBuffer.ClearData();
            uaBuffer.ClearData();

            if (historyMinutes > 0)
            {
                // numPhases becomes the largest phase count among the patterns, at least 1. A null
                // or empty entry counts as one phase, and one that fails to parse is logged and
                // does not raise the count.
                int numPhases = 1;
                foreach (string pattern in patterns)
                {
                    try
                    {
                        int iNumPhases = 1;
                        if (!string.IsNullOrEmpty(pattern))
                        {
                            var xml = new Zalrevel.ScenarioFileLib.CtgPatternType();
                            xml.FromXml(pattern);
                            iNumPhases = xml.PhaseCol.Count;
                        }
                        numPhases = Math.Max(numPhases, iNumPhases);
                    }
                    catch (Exception e)
                    {
                        CtgStreaming.Log.Info(string.Format("Failed to load EFM pattern: {0}, {1}", pattern, e));
                    }
                }

                int actualHistorySeconds = historyMinutes * 60;
                // With a single phase and a known UA interval, the length is rounded up to a whole
                // number of intervals. For example, 10 minutes is 600 s; with a 180 s interval,
                // 600 / 180 = 3 gives 540 s, and the remainder of 60 adds one more interval, for
                // 720 s.
                if (uaInterval > 0 && numPhases == 1)
                {
                    var historyUaSize = uaInterval * (historyMinutes * 60 / uaInterval);
                    if (historyMinutes * 60 % uaInterval != 0)
                    {
                        historyUaSize += uaInterval;
                    }
                    actualHistorySeconds = historyUaSize;
                }

                // CreateData returns the length it actually produced, which replaces the requested
                // one for the tick loop below.
                int historyMilliseconds = actualHistorySeconds * 1000;
                // Get duration from pattern library
                historyMilliseconds = data.CreateData(patterns, pv, historyMilliseconds, numPhases);

                // Samples are copied from the scratch data into the display's buffers, which were
                // cleared above.
                fhrBuffer.AddHistoryData(data.GetBuffer("FHR").Samples);
                uaBuffer.AddHistoryData(data.GetBuffer("UA").Samples);

                // Runs from -historyMilliseconds to 0 inclusive in 1000 ms steps, so 720000 ms
                // gives 721 ticks.
                for (int ms = -historyMilliseconds; ms <= 0; ms += 1000)
                {
                    //Tick each second in the restored history to make sure it's exactly as the server history.
                    display.Tick(ms);
                }
            }
        }

        /// <summary>
        /// Converts a mirrored value to text with ToString under the current culture and adds it to
        /// pv. Dictionary.Add throws if the key is already present, and a parameter that is not a
        /// double, int or bool value throws as well.
        /// </summary>
        private void AddParam(KeyValuePair<string, ParameterDoc> kv, Dictionary<string, string> pv)
        {
            if (kv.Value is ParameterDocValue<double>)
            {
                pv.Add(kv.Key, (kv.Value as ParameterDocValue<double>).paramValue.ToString());
            }
            else if (kv.Value is ParameterDocValue<int>)
            {
                pv.Add(kv.Key, (kv.Value as ParameterDocValue<int>).paramValue.ToString());
            }
            else if (kv.Value is ParameterDocValue<bool>)
            {
                pv.Add(kv.Key, (kv.Value as ParameterDocValue<bool>).paramValue.ToString());
            }
            else
            {
                throw new Exception("Not supported, program correctly!");
            }
        }
    }
}
