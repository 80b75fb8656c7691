using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class IGESEncoderTests
    {
        [Fact]
        public void SplineControlPointsGiveTheirParameterLinesAndClosingParameters()
        {
            var encoder = new IGESEncoder("C:\\cases\\a-very-long-file-name.igs");
            foreach (var v in new[] { 1.5, -2.25, 3.0, 0.125, 4.0, 5.5 })
            {
                encoder.AddValue(v);
            }

            string code = encoder.Code;

            Assert.Contains("16Hng-file-name.igs,", code.Replace("\n", ""));
            Assert.Contains("1.,1.,1.,1.,1.,1.,1.,1.,1.,1.5,-2.25,3,0.125,4,", code);
            Assert.Contains("5.5,", code);
            Assert.Contains("0.,1.,0.,0.,0.;", code);
            Assert.EndsWith("T      1\n", code);
        }
    }
}
