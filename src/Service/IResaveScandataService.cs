/*
 * Contract for resaving scan data of tooth parts: three overloads add more options for turning an
 * unregistered file into a registered one, and two overloads resave through a scan data editor
 * when required for the parts a processor modified, returning a nullable result.
 */
using DentalData;
using System.Collections.Generic;

namespace DentalHelperLib.Service;

public interface IResaveScandataService
{
    bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectRequiredFlag);
    bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectRequiredFlag, bool also_resave_files_without_unregisted_in_filename);
    bool ReSaveFileIfUnregisteredToRegistered(ToothPart tp, bool ignoreTiltProjectFlag, bool also_resave_files_without_unregisted_in_filename, bool forceEvenIfNotRegistered, bool dontChangeFileNameAtAll, bool saveWithLoadToothPartMatrix);

    bool? ResaveScanDataEditorIfRequired(string Title, List<ToothPart> modifiedPartsByThisProcessor);

    bool? ResaveScanDataEditorIfRequired(List<ToothPart> toothParts, string Title, List<ToothPart> modifiedPartsByThisProcessor);

}
