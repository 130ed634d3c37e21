using CtgGUI.Ctg;
using Xunit;

namespace CtgGUI.Tests
{
    public class PatternTests
    {
        [Fact]
        public void MultiPhasePatternXmlRoundTrips()
        {
            var pattern = new CtgPattern_VM();
            pattern.XML = "<Pattern Id=\"Two\" Type=\"FHR\"><Phase MinDuration=\"60\" MaxDuration=\"60\"><Param Id=\"FhrAcc\" Value=\"0.5\" /></Phase>"
                + "<Phase MinDuration=\"30\" MaxDuration=\"30\"><Param Id=\"FhrLateDecel\" Value=\"1\" /></Phase></Pattern>";

            var copy = new CtgPattern_VM();
            copy.XML = pattern.XML;

            Assert.Equal(2, copy.Phases.Count);
            Assert.True(copy.IsFHR);
            Assert.True(copy.IsEqual(pattern));
            Assert.Equal(90, copy.PreviewLength);
        }
    }
}
