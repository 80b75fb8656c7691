/*
 * Creates an IProcessorBackup for a given processor instance.
 */
namespace DentalHelperLib.Service;

public interface IProcessorBackupFactoryService
{
    IProcessorBackup Create(IProcessor processor);
}
