using System;
using System.IO;
using DentalConfig;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Interface.Services;

namespace DentalHelperLib.Example
{
    /// <summary>
    /// Does the host's start: reads the processor list file named on the command line (default:
    /// processors.xml beside the program), creates each listed processor, lets the library's
    /// processor-info service apply the list's settings and prints each one's type and display name.
    /// ProcessorFactory.LoadProcessorListFromFile does these steps too, but the factory holds a WPF
    /// Window, which Mono cannot load; so the program takes the steps with the classes the factory
    /// uses, and stops at an unknown type as the factory does.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string listFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "processors.xml"));

            // The host's settings point at the folder of the list; its texts are handed in.
            DentalData.Config.ApplicationSettings.ConfigDir = Path.GetDirectoryName(listFile);
            ConfigBase.Translation["DentalProcessors.LoadDicomDataProcessor.MenuEntry"] = "Load DICOM data";
            // The host's service container holds the library's processor-info service.
            var service = (ISetProcessorInfoService)Activator.CreateInstance(typeof(DentalProcessorInfo).Assembly.GetType("DentalHelperLib.SetProcessorInfoService"), true);

            DentalProcessorInfoList infos;
            using (var stream = File.OpenRead(listFile))
            {
                infos = (DentalProcessorInfoList)ConfigBase.GetXmlSerializer(typeof(DentalProcessorInfoList)).Deserialize(stream);
            }
            Console.WriteLine("processor list " + listFile + ": " + infos.Count + " entries");

            foreach (var info in infos)
            {
                if (info.Type == null)
                {
                    Console.WriteLine("Create Processor failed: " + info.ProcessorType + " (Invalid Processor Name: " + info.ProcessorType + ")");
                    return 1;
                }
                var processor = (IIProcessor)Activator.CreateInstance(info.Type);
                service.ApplyProcessorInfo(processor, Path.GetFileName(listFile));
                Console.WriteLine("  " + info.Type.FullName + " (" + info.Type.Assembly.GetName().Name + ") | " + info.NameForDisplay + " | priority " + ((IProcessor)processor).HighPriority);
                ((IDisposable)processor).Dispose();
            }
            return 0;
        }
    }
}
