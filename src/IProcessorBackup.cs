namespace DentalHelperLib
{
    /// <summary>
    /// The undo/redo backup that a processor keeps of the parts and teeth it changes.
    /// </summary>
    public partial class IProcessorBackup
    {
    }
}
