// Stand-in for the host program's DentalData.ProstheticModelAnalysisData; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ProstheticModelAnalysisData
    {
        // The engine picks the jaw part that stores the model analysis: plain stand-in, no part is picked.
        public static ToothPart GetToothPartForStorage(Jaw jaw) { return null; }
        // Engine work on the parts' mesh data: plain stand-in.
        public static void DiscardPreviousAnalysis(System.Collections.Generic.List<ToothPart> parts) { }
    }
}
