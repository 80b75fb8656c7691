// Stand-in for the host program's DentalData.RecalledLibrarySignatureManager; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class RecalledLibrarySignatureManager
    {
        public static bool IsRecalledLibrarySignature(string signature, LibrarySignatureType type) { return RecalledSignatures.Contains(signature); }
        public static HashSet<string> RecalledSignatures { get; } = new HashSet<string>();
    }
}
