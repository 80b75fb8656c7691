/*
 * Contract for an object exposing a readable and writable content information string.
 */
namespace DentalHelperLib.PlanningReport.Interfaces;

public interface IContentInfo
{
    string ContentInformation
    {
        get;
        set;
    }

}
