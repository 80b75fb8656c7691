// Stand-in for the host program's DentalBaseDotNet.RetVal; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum RetVal
    {
        ADDITIONAL_INVISIBLE_FREEFORM_POINTS,
        ERROR,
        ERROR_NO_CHANGES_SINCE_LAST_BACKUP,
        INVALID_ARGUMENTS,
        NO_ERROR,
        OK,
        ORDINARY_OBJECTS,
        PREVIOUSLY_ADDED_TO_UNDO_REDO_CONTROL_INFO,
        RETVAL_OK,
        SuccessNoErrors,
        UNDO_REDO_FILTER_EXCLUDED,
        eOK,
        eRetNoUpdateApplied,
        eRetSuccess,
        ok,
        utilization_failed
    }
}
