/*
 * Drives a CTG preview graph from a set of pattern strings and parameter values.
 * ApplyPreviewPatterns stores the patterns, values and preview length, then RecreateData rebuilds
 * the CtgPreviewData object that the constructor attached to the graph, and RefreshData ticks the
 * graph forward. SetupParameters mirrors a server-side region parameter and subscribes to it, so
 * every change to that value updates the graph's display region.
 */
using CtgStreaming;
using Lleap.Ui.Base.Bases;
using NetClientLib;
using NetParamLibCS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace CtgGUI.Ctg
{
    public class CtgPreviewMonitor_VM : PropertyChangedBase
    {
        private CtgGraph_VM _ctgDisplay = new CtgGraph_VM(false);

        public CtgPreviewMonitor_VM()
        {
            // The data object is created once and handed to the graph here; later rebuilds call
            // CreateData on this same instance rather than replacing it.
            data = new CtgPreviewData();
            CtgDisplay.CtgData = data;
        }

        CtgPreviewData data;
        int length = 0;

        public void SetupParameters()
        {
            SetupRegion();
        }

        public void RecreateData()
        {
            int displayLength = _ctgDisplay.TimeSpanLength;
            // The length is the larger of the stored preview length times 1000 and the graph's own
            // time span. For example, a preview length of 5 with a time span of 3000 gives 5000,
            // while a time span of 8000 gives 8000.
            length = Math.Max(_previewLength * 1000, displayLength);
            data.CreateData(_previewPatterns, _previewValues, length, 1);
            RefreshData();
        }

        public void RefreshData()
        {
            int displayLength = _ctgDisplay.TimeSpanLength;
            length = Math.Max(_previewLength * 1000, displayLength);
            // Ticks the graph by the same length used to build the data, then raises a change
            // notification for CtgDisplay so bindings re-read it.
            _ctgDisplay.Tick(length);
            NotifyPropertyChanged("CtgDisplay");
        }

        int _previewLength;
        List<string> _previewPatterns;
        Dictionary<string, string> _previewValues;
        static string ParameterListName = Common.Get().GetApplicationParameterListName("CL");

        public void ApplyPreviewPatterns(List<string> patterns, Dictionary<string, string> values, int length)
        {
            _previewPatterns = patterns;
            _previewLength = length;
            _previewValues = values;

            RecreateData();
        }

        protected void SetupRegion()
        {
            ParameterMaker pm = ParameterMaker.sGet();
            regionDoc = (ParameterDocValue<string>)pm.createServerMirrorParameter(
                CtgPreviewMonitor_VM.ParameterListName,
                "Zalrevel.Control.CTG.Region",
                ParameterType.READ_WRITE);
            // If the mirror parameter comes back null, no listener is attached and the graph keeps
            // its current region.
            if (regionDoc != null)
            {
                regionDoc.AddValueListener(RegionChanged);
                // Called once by hand so the graph takes on the parameter's current value straight
                // away instead of waiting for the first change.
                RegionChanged(null, null);
            }
        }

        ParameterDocValue<string> regionDoc;

        protected void RegionChanged(object sender, EventArgs args)
        {
            switch (regionDoc.paramValue)
            {
                case "US":
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.US;
                    break;
                case "NonUS":
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.NonUS;
                    break;
                case "CH":
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.CH;
                    break;
                // Any value not listed, including null, falls back to the US region.
                default:
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.US;
                    break;
            }

        }

        public CtgGraph_VM CtgDisplay { get { return _ctgDisplay; } }

    }
}
