/*
 * Writes each ortho segmented tooth and gingiva model-cut part of a jaw to its production file,
 * then exports the jaw's model construction info. It returns null when production output is
 * disabled, the user declined writing or no such part exists, false when the info export fails,
 * and true otherwise.
 */
using System;
using System.Windows;
using DentalData;
using DentalBaseDotNet;

namespace DentalHelperLib.Ortho
{
	public class StudyModelHelper
	{
		public static Boolean? SaveAllModelParts(Jaw jaw, IDentalCADWindow window, AsyncOperationWatchDog cancellationToken)
		{
			if (DentalData.Config.ApplicationSettings.SaveFileToProductionDisabled)
				return null;

			if (Viewer.CustomerDisableOutputWriting)
				return null;

			// A null window, or a null dialog result, counts as permission to write.
			if (window != null &&
				!window.DoesControlWriteDataToHardDiscOnAccept_MessageBoxResultFromMainWindow.GetValueOrDefault(true))
				return null;

			using (new HourGlassHolder())
			{
				Boolean existsModelPart = false;

				foreach (ToothPart part in jaw.AllPartsOfType(ToothPartType.OrthoSegmentedTooth | ToothPartType.OrthoGingivaModelCut))
				{
					existsModelPart = true;
					string file = part.SaveFileName;
					part.SaveToFileForProduction(file, cancellationToken);

					// Cancellation is checked only after the current part has been written, then
					// aborts the whole save with UserBreakException.
					if (cancellationToken != null && // z.B. beim Sichern keine weiteres Update zulassen
						cancellationToken.CancellationPending)
					{
						throw new UserBreakException();
					}
				}

				// Construction info is exported only if at least one part was saved.
				if (!existsModelPart)
					return null;

				if (!ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.ModelInfo, null, null))
					return false;
			}

			return true;
		}
	}
}
