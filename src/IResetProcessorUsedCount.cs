/*
 * Contract for resetting used counts of a jaw's listed tooth part types.
 */
using DentalData;

namespace DentalHelperLib;

public interface IResetProcessorUsedCount
{
    void ResetProcessorUsedCountFromExternal(Jaw jaw, ToothPartTypeCollection tptobereseted);

}
