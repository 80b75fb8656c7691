/*
 * Backup record mapping each tooth to its construction parameter backup, exposed read-only.
 */
using System.Collections.Generic;

namespace DentalHelperLib {
    public record ConstructionParamBackupModel(IReadOnlyDictionary<DentalData.Tooth, ConstructionParamSingleToothBackupModel> Values);
}
