/*
 * Reports whether a wizard is open and adds processors to its history.
 */
namespace DentalHelperLib;

public interface IWizardManager
{
    bool IsWizardOpen
    {
        get;
    }
    void SecretlyAddIntoWizardHistory(IProcessor proc);

}
