/*
 * Collects the tooth models of one jaw side into a DesignInfo, skipping virtually extracted or
 * file-less parts, and reports whether the design now holds any tooth model.
 */
using System;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
namespace DesignInfoFileXML
{
    //----------------------------------------------------------------------------------------------------
    public static class DesignInfoFileXMLExtensions
    {
        //----------------------------------------------------------------------------------------------------
        public static bool ExtractToothModels(this DesignInfo designInfo, Jaw jaw, Matrix4 transformationMatrix, JawType jawTypeToWorkOn)
        {
            // Only a non-null jaw with the lower or upper side is handled; any other jaw type
            // returns false at once without touching designInfo.
            if ((jaw != null) && (jawTypeToWorkOn == JawType.LOWER_JAW || jawTypeToWorkOn == JawType.UPPER_JAW))
            {
                var teeth = (jawTypeToWorkOn == JawType.LOWER_JAW) ? jaw.LowerTeeth : jaw.UpperTeeth;
                foreach (var tooth in teeth)
                {
                    var toothModel = tooth.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
                    if (toothModel != null && !ImplantPlanningHelper.IsToothPartVirtuallyExtracted(toothModel))
                    {
                        // A part whose file name is empty or equal, ignoring case, to the
                        // placeholder "uninitialized_string" has no model file and is skipped.
                        if (!String.IsNullOrEmpty(toothModel.FileName) && !String.Equals(toothModel.FileName, "uninitialized_string", StringComparison.InvariantCultureIgnoreCase))
                        {
                            designInfo.AddToothModel(tooth, toothModel, transformationMatrix);
                        }
                    }
                }
            }
            else
            {
                return false;
            }
            // The result comes from designInfo's own state rather than a count kept by this loop.
            return designInfo.HasAnyToothModel;
        }
    }
}
