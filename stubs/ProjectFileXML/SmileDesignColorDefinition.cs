// Stand-in for the host program's ProjectFileXML.SmileDesignColorDefinition; it declares what DentalHelperLib uses of it.
namespace ProjectFileXML
{
    public class SmileDesignColorDefinition
    {
        public class SmileDesignColor
        {
            public string Keyword;
            public string Color;
        }
        public System.Collections.Generic.List<SmileDesignColor> SmileDesignColors;
    }
}
