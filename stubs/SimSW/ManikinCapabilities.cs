// Stand-in for the simulator maker's manikin capabilities library (Zalrevel.ManikinCapabilitiesHelper and
// Zalrevel.ManikinCapabilitiesLib), which can't be had: age thresholds and the ranges of the responses the CTG module asks for.
using System.Collections.Generic;
using Zalrevel.ManikinCapabilitiesLib.Enumerations;
using static Zalrevel.ScenarioFileLib.Enumerations;

namespace Zalrevel.ManikinCapabilitiesLib.Enumerations
{
    public enum ManikinNameEnum
    {
        UNKNOWN,
        NEWBORN_CTG,
        NEWBORN_SOUNDS,
        NEWBORN_SINGLE
    }

    public enum PlatformNameEnum
    {
        MANI_PC_WINDOWS
    }
}

namespace Zalrevel.ManikinCapabilitiesHelper
{
    public class ResponseRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
    }

    public class ManikinCapabilitiesModel
    {
        private static ManikinCapabilitiesModel instance;

        private readonly Dictionary<AllResponsesEnum, ResponseRange> ranges = new Dictionary<AllResponsesEnum, ResponseRange>
        {
            { AllResponsesEnum.RESPONSET_CtgFhrHistory, new ResponseRange { Min = 50, Max = 210 } }
        };

        public static ManikinCapabilitiesModel get()
        {
            if (instance == null)
            {
                instance = new ManikinCapabilitiesModel();
            }
            return instance;
        }

        public int AgeThresholdGeriatric_Years { get { return 65; } }
        public int AgeThresholdAdult_Years { get { return 18; } }
        public int AgeThresholdChild_Years { get { return 1; } }

        public ResponseRange GetRange(AllResponsesEnum response, PlatformNameEnum platform, ManikinNameEnum manikin, string variant)
        {
            ResponseRange range;
            return ranges.TryGetValue(response, out range) ? range : new ResponseRange();
        }
    }
}
