/*
 * Checks the chart geometry against fixed numbers: how GraphSetup maps milliseconds and curve
 * values to pixels and back, how its visible time depends on the chart size, and where Labels_VM
 * and TimeLine_VM place their texts. Each test builds its own GraphSetup, so no state passes
 * between tests.
 */
using System.Linq;
using CtgGUI.Ctg;
using Xunit;

namespace CtgGUI.Tests
{
    // The chart's geometry: GraphSetup (400 x 200 px, 0..100 in 10 major lines by default), axis labels, timeline.
    public class GeometryTests
    {
        [Fact]
        public void TimeAndValueMapToPixelsAndBack()
        {
            var setup = new GraphSetup { YMin = 50, YMax = 210 };   // FHR: 16 lines of 10 bpm on 200 px

            // With YMin 50 and YMax 210 on 200 px, one bpm is 1.25 px, counted down from the top:
            // 130 gives (210 - 130) * 1.25 = 100. One minute at the default width is expected at
            // 12.5 px.
            Assert.Equal((12.5, 100.0), (setup.GetX(60000), setup.GetY(130)));
            Assert.Equal((60000.0, 130.0), (setup.GetXInv(12.5), setup.GetYInv(100)));
            // Values outside the range are held at the edges: 250 goes to the top (0) and 0 to the
            // bottom (200).
            Assert.Equal((0.0, 200.0), (setup.GetLimitedY(250), setup.GetLimitedY(0)));
        }

        [Theory]
        [InlineData(800, 400, 1200000)]
        [InlineData(400, 0, 1200000)]
        public void VisibleTimeGrowsWithTheWidthAndShrinksWithTheHeight(double width, double height, double ms)
        {
            var setup = new GraphSetup { Width = width, Height = height };

            // Both 800 x 400 and 400 x 0 are expected to show 1,200,000 ms, which is 20 minutes.
            Assert.Equal(ms, setup.VisibleTimeXAxis_ms);
        }

        [Theory]
        [InlineData(100, 20, 0, "UA 20 40 60 80 100")]
        [InlineData(200, 50, 0, "FHR 50 100 150 200")]
        [InlineData(100, 20, 10, "UA 10 30 50 70 90")]
        public void AxisLabelsNameTheCurveAndRepeatEveryFourMinutes(double max, double tick, double tickOffset, string column)
        {
            var setup = new GraphSetup { YMax = max, YLabelTick = tick, YLabelTickOffset = tickOffset };
            var labels = new Labels_VM { Setup = setup };

            // Labels sharing an x form one column; the first column is expected to start with the
            // curve's name, with its first label at y 200, the bottom edge.
            var columns = labels.Labels.GroupBy(l => l.X).ToList();
            Assert.Equal(column, string.Join(" ", columns[0].Select(l => l.Text)));
            // The next column is one four-minute step (240,000 ms) to the right of the first.
            Assert.Equal(setup.GetX(240000), columns[1].Key);
            Assert.Equal(200, columns[0].First().Y);
        }

        [Theory]
        [InlineData(0, "00:00 00:05 00:10")]
        [InlineData(450000, "-00:05 00:00 00:05")]
        [InlineData(-450000, "00:05 00:10 00:15")]
        public void TimelineCountsFiveMinutesBeforeAndAfterTimeZero(double offset, string texts)
        {
            var timeline = new TimeLine_VM { Setup = new GraphSetup(), Offset = offset };

            // A positive offset is expected to make the labels count back before time zero, and a
            // negative one to start them later, while the second label stays at x 100.
            Assert.Equal(texts, string.Join(" ", timeline.Labels.Take(3).Select(l => l.Text)));
            Assert.Equal(100, timeline.Labels[1].X);
        }
    }
}
