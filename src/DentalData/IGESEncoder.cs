namespace DentalData
{
    public class IGESEncoder
    {
        private string igesLine = "1.,1.,1.,1.,1.,1.,1.,1.,1.,";
        /// <summary>
        /// Text finished so far; CloseLine appends each completed line here.
        /// </summary>
        private string iges = "";
        private int igesIndex = 30;

        public IGESEncoder(string FilenameToWriteIntoHeaderOfIgsFile)
        {
            string igesOrganizationString = "welnodor -- dental cad";
            string igesFilenameDescription = FilenameToWriteIntoHeaderOfIgsFile;
            // A null name is handled like an empty one.
            if (igesFilenameDescription == null)
            {
                igesFilenameDescription = "";
            }

            int igesOrganisationFieldWidth = 16;

            // Longer names keep only their last 16 characters. Shorter names add one space to the
            // organization string per missing character, so a 5-character name adds 11 spaces and
            // an empty name adds 16, and the two strings together keep the same width.
            if (igesFilenameDescription.Length > igesOrganisationFieldWidth)
            {
                igesFilenameDescription = igesFilenameDescription.Substring(igesFilenameDescription.Length - igesOrganisationFieldWidth, igesOrganisationFieldWidth);
            }
            else
            {
                for (int idx = igesOrganisationFieldWidth - igesFilenameDescription.Length; idx > 0; --idx)
                {
                    igesOrganizationString = igesOrganizationString + " ";
                }
            }

            iges = "welnodor dental                                                           S      1\n";
            // Strings are written as IGES Hollerith constants: the character count, then H, then
            // the text.
            iges = iges + ",,13Hexocad      8," + igesFilenameDescription.Length.ToString() + "H";
            iges = iges + igesFilenameDescription;
            iges = iges + "," + (igesOrganizationString.Length + 1).ToString() + "H" + igesOrganizationString + "8,1H8,32, G      1\n";
            iges = iges + "38,6,38,15,13H<unspecified>,1.,2,2HMM,,0.016,15H20090706.135252,1E-009, G      2\n";
            iges = iges + "22.543728708873,13H<unspecified>,13H<unspecified>,10,0;                 G      3\n";
            // Directory entry of the curve; Code later rewrites the parameter line count on its
            // second line once the final count is known.
            iges = iges + "     126       1       0       0       0       0       0               0D      1\n";
            iges = iges + "     126       0       0     105       0                               0D      2\n";
            // Parameter data begins with the entity type and fixed values, and the following
            // header lines continue that fixed list.
            iges = iges + "126,99,3,0,1,0,0,0.,0.,0.,0.,0.0103092783505,0.020618556701,           1P      1\n";
            iges = iges + "0.0309278350515,0.0412371134021,0.0515463917526,0.0618556701031,       1P      2\n";
            iges = iges + "0.0721649484536,0.0824742268041,0.0927835051546,0.103092783505,        1P      3\n";
            iges = iges + "0.113402061856,0.123711340206,0.134020618557,0.144329896907,           1P      4\n";
            iges = iges + "0.154639175258,0.164948453608,0.175257731959,0.185567010309,           1P      5\n";
            iges = iges + "0.19587628866,0.20618556701,0.216494845361,0.226804123711,             1P      6\n";
            iges = iges + "0.237113402062,0.247422680412,0.257731958763,0.268041237113,           1P      7\n";
            iges = iges + "0.278350515464,0.288659793814,0.298969072165,0.309278350515,           1P      8\n";
            iges = iges + "0.319587628866,0.329896907216,0.340206185567,0.350515463918,           1P      9\n";
            iges = iges + "0.360824742268,0.371134020619,0.381443298969,0.39175257732,            1P     10\n";
            iges = iges + "0.40206185567,0.412371134021,0.422680412371,0.432989690722,            1P     11\n";
            iges = iges + "0.443298969072,0.453608247423,0.463917525773,0.474226804124,           1P     12\n";
            iges = iges + "0.484536082474,0.494845360825,0.505154639175,0.515463917526,           1P     13\n";
            iges = iges + "0.525773195876,0.536082474227,0.546391752577,0.556701030928,           1P     14\n";
            iges = iges + "0.567010309278,0.577319587629,0.587628865979,0.59793814433,            1P     15\n";
            iges = iges + "0.60824742268,0.618556701031,0.628865979381,0.639175257732,            1P     16\n";
            iges = iges + "0.649484536082,0.659793814433,0.670103092784,0.680412371134,           1P     17\n";
            iges = iges + "0.690721649485,0.701030927835,0.711340206186,0.721649484536,           1P     18\n";
            iges = iges + "0.731958762887,0.742268041237,0.752577319588,0.762886597938,           1P     19\n";
            iges = iges + "0.773195876289,0.783505154639,0.79381443299,0.80412371134,             1P     20\n";
            iges = iges + "0.814432989691,0.824742268041,0.835051546392,0.845360824742,           1P     21\n";
            iges = iges + "0.855670103093,0.865979381443,0.876288659794,0.886597938144,           1P     22\n";
            iges = iges + "0.896907216495,0.907216494845,0.917525773196,0.927835051546,           1P     23\n";
            iges = iges + "0.938144329897,0.948453608247,0.958762886598,0.969072164948,           1P     24\n";
            iges = iges + "0.979381443299,0.989690721649,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,        1P     25\n";
            iges = iges + "1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,        1P     26\n";
            iges = iges + "1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,        1P     27\n";
            iges = iges + "1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,        1P     28\n";
            iges = iges + "1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,1.,        1P     29\n";
        }

        public void AddValue(double val)
        {
            // A value is appended only while the line has at most 46 characters, which leaves room
            // in the 71-character data area for one more formatted value and its comma.
            if (igesLine.Length > 46)
            {
                CloseLine();
            }
            // Invariant formatting keeps '.' as the decimal separator under any culture. Up to ten
            // decimals are kept and trailing zeros are dropped, so 2.5 is written as "2.5,".
            igesLine = igesLine + string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "{0:0.##########}", val) + ",";
        }

        private void CloseLine()
        {
            while (igesLine.Length < 71)
            {
                igesLine += " ";
            }
            igesLine = igesLine + "1P    " + string.Format("{0,3}", igesIndex) + "\n";
            iges += igesLine;
            igesLine = "";
            igesIndex++;
        }

        public string Code
        {
            get
            {
                // Each read appends the closing values and changes the current line, so reading
                // Code twice gives a broken result.
                // A line too full for the closing values is closed first.
                if (igesLine.Length + 15 > 71)
                {
                    CloseLine();
                }
                // These 15 characters are the entity's closing values, and ';' ends its parameter
                // data; their length is the 15 tested above.
                igesLine += "0.,1.,0.,0.,0.;";
                while (igesLine.Length < 71)
                {
                    igesLine += " ";
                }
                // The last parameter line takes the next sequence number, and the directory entry's
                // parameter line count follows it.
                igesLine = igesLine + "1P    " + string.Format("{0,3}", igesIndex) + "\n";
                // Terminate record giving the line count of each section: one start line, three
                // global lines, two directory lines and igesIndex parameter lines.
                string part6 = "S      1G      3D      2P" + string.Format("{0,7}", igesIndex) + "                                        T      1\n";
                // The searched text occurs only on the second directory line, so only that entry's
                // count field is replaced, padded to eight characters.
                return iges.Replace("     126       0       0     105", "     126       0       0" + string.Format("{0,8}", igesIndex)) + igesLine + part6;
            }
        }
    }
}
