using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using System.Xml.Serialization;

namespace DentalHelperLib.Ortho
{
    public class StudyModelHelper
    {
        /// <summary>
        /// Saves the <see cref="ToothPart"/>s of the <paramref name="jaw"/>.
        /// </summary>
        /// <returns>
        /// <c>true</c> if saving was successful.<br></br>
        /// <c>false</c> if any save operation failed<br></br>
        /// <c>null</c> if there was nothing to be saved.
        /// </returns>
        public static bool? SaveAllModelParts(Jaw jaw, IDentalCADWindow window, AsyncOperationWatchDog cancellationToken)
        {
            // A disabled production save returns null before anything is written.
            if (ApplicationSettings.SaveFileToProductionDisabled)
            {
                return null;
            }

            // A null window means writing needs no confirmation. Only an explicit false result
            // suppresses it.
            if (!Viewer.CustomerDisableOutputWriting && (window == null || window.DoesControlWriteDataToHardDiscOnAccept_MessageBoxResultFromMainWindow != false))
            {
                using (var dummy = new HourGlassHolder())
                {
                    bool atLeastOneToothPartWasSaved = false;
                    // save the model infos, i.e. the tooth movement data
                    foreach (ToothPart tp in jaw.AllPartsOfType(ToothPartType.ToothOrRoot))
                    {
                        atLeastOneToothPartWasSaved = true;
                        string newModelFileName = tp.SaveFileName;
                        tp.SaveToFileForProduction(newModelFileName, cancellationToken);
                        // Cancellation is checked after each part, so the part in progress
                        // finishes. Parts saved before the throw are not removed here.
                        if (cancellationToken != null && cancellationToken.CancellationPending)
                        {
                            throw new UserBreakException();
                        }
                    }
                    // With no tooth parts, construction info is not exported either.
                    if (!atLeastOneToothPartWasSaved)
                        return null;
                    // Model info is exported only after all parts have been saved.
                    if (!ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.ModelInfo, null, null))
                    {
                        return false;
                    }
                }
                return true;
            }
            return null;
        }
    }
}
