/*
 * Checks the IGES text that the encoder builds from a file name and a list of spline values. It
 * covers the file name in the global section, the parameter lines that hold the values and the
 * closing parameters, the fixed 80-column layout with sequence numbers, and the parameter-line
 * counts in the directory entry and the terminate line.
 */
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

            // Only the last 16 characters of the path are kept, as a 16H Hollerith string that may
            // wrap, so newlines are removed before the search.
            Assert.Contains("16Hng-file-name.igs,", code.Replace("\n", ""));
            Assert.Contains("1.,1.,1.,1.,1.,1.,1.,1.,1.,1.5,-2.25,3,0.125,4,", code);
            Assert.Contains("5.5,", code);
            Assert.Contains("0.,1.,0.,0.,0.;", code);
            Assert.EndsWith("T      1\n", code);
        }

        [Fact]
        public void LinesKeepTheirColumnsAndTheParameterCountFollowsTheLastLine()
        {
            var encoder = new IGESEncoder("a.igs");
            foreach (var v in new[] { -12.3456789012, -23.4567890123, -34.5678901234, -45.6789012345, -56.7890123456, -67.8901234567 })
            {
                encoder.AddValue(v);
            }

            string[] lines = encoder.Code.TrimEnd('\n').Split('\n');

            string[] pLines = System.Array.FindAll(lines, l => l.Contains("1P "));
            for (int i = 0; i < pLines.Length; i++)
            {
                Assert.Equal(80, pLines[i].Length);
                Assert.Equal(i + 1, int.Parse(pLines[i].Substring(73)));
            }
            // Columns 25 to 32 of the directory entry's second line hold the number of parameter
            // lines.
            Assert.Equal(pLines.Length, int.Parse(System.Array.Find(lines, l => l.EndsWith("D      2")).Substring(24, 8)));
            Assert.Contains("P" + string.Format("{0,7}", pLines.Length), lines[lines.Length - 1]);
        }
    }
}
