/*
 * Reads a processor list file the way the processor factory does and applies its entries to real
 * processor instances. A helper writes processors.xml with the given type names and priority 7
 * into a fresh temporary folder and sets that folder as the config dir. The file is deserialised
 * with the shared XML serializer into a DentalProcessorInfoList. The host's
 * SetProcessorInfoService is created by reflection and told to apply the list named processors.xml
 * to a processor, which should change HighPriority only when the processor's type is listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalConfig;
using DentalData;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Interface.Services;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The processor list with the tree's processor DentalProcessors.LoadDicomDataProcessor
    /// ProcessorFactory itself holds a WPF Window, which Mono cannot load, so the list is read
    /// with the classes the factory uses: the list model, its type resolution and the host's
    /// processor-info service.
    /// </summary>
    public class ProcessorListTests
    {
        /// <summary>
        /// Each call makes a new GUID-named folder and points ConfigDir at it. The service is
        /// handed only the file name, so ConfigDir must name this folder for the service to read
        /// this test's list.
        /// </summary>
        private static string ListFileInConfigDir(params string[] processorTypes)
        {
            var dir = Path.Combine(Path.GetTempPath(), "part1-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DentalData.Config.ApplicationSettings.ConfigDir = dir;
            // Each type name becomes one DentalProcessorInfo entry with Priority 7. The tests
            // check the applied priority against that value.
            var entries = string.Concat(Array.ConvertAll(processorTypes, t => "<DentalProcessorInfo><ProcessorType>" + t + "</ProcessorType><Priority>7</Priority></DentalProcessorInfo>"));
            File.WriteAllText(Path.Combine(dir, "processors.xml"), "<?xml version=\"1.0\"?><ArrayOfDentalProcessorInfo>" + entries + "</ArrayOfDentalProcessorInfo>");
            return Path.Combine(dir, "processors.xml");
        }

        private static DentalProcessorInfoList Read(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (DentalProcessorInfoList)ConfigBase.GetXmlSerializer(typeof(DentalProcessorInfoList)).Deserialize(stream);
            }
        }

        private static ISetProcessorInfoService HostService()
        {
            // The service type is looked up by name in the assembly that defines
            // DentalProcessorInfo. Passing true as nonPublic lets Activator use a non-public
            // constructor.
            return (ISetProcessorInfoService)Activator.CreateInstance(typeof(DentalProcessorInfo).Assembly.GetType("DentalHelperLib.SetProcessorInfoService"), true);
        }

        [Fact]
        public void ListedTreeProcessorIsCreatedAndGetsItsPriorityFromTheList()
        {
            // The single entry resolves its name to the type in the DentalProcessors assembly. The
            // processor made from it names its control type and takes priority 7 from the list.
            var info = Assert.Single(Read(ListFileInConfigDir("DentalProcessors.LoadDicomDataProcessor")));
            var processor = (IProcessor)Activator.CreateInstance(info.Type);

            HostService().ApplyProcessorInfo(processor, "processors.xml");

            Assert.Equal("DentalProcessors.LoadDicomDataProcessor, DentalProcessors", info.Type.FullName + ", " + info.Type.Assembly.GetName().Name);
            Assert.Equal("DentalProcessorControls.LoadDicomDataProcessorControl", processor.ControlTypeName);
            Assert.Equal(7, processor.HighPriority);
            processor.Dispose();
        }

        [Fact]
        public void UnknownTypeResolvesToNothingAndAnUnlistedProcessorKeepsItsPriority()
        {
            // A name with no type behind it deserialises with a null Type. The processor is not in
            // the list, so it keeps the priority it had before ApplyProcessorInfo.
            var infos = Read(ListFileInConfigDir("DentalProcessors.NoSuchProcessor"));
            var processor = (IProcessor)Activator.CreateInstance(Type.GetType("DentalProcessors.LoadDicomDataProcessor, DentalProcessors"));
            int priority = processor.HighPriority;

            HostService().ApplyProcessorInfo(processor, "processors.xml");

            Assert.Null(Assert.Single(infos).Type);
            Assert.Equal(priority, processor.HighPriority);
            processor.Dispose();
        }

        [Fact]
        public void ServiceRefusesAnInfoThatIsNoProcessorListEntry()
        {
            var processor = (IIProcessor)Activator.CreateInstance(Type.GetType("DentalProcessors.LoadDicomDataProcessor, DentalProcessors"));

            // A plain string passed as the info object, rather than a list entry, must raise
            // ArgumentException. The processor is typed IIProcessor here, so it is disposed
            // through IDisposable.
            Assert.Throws<ArgumentException>(() => HostService().ApplyProcessorInfo(processor, (object)"DentalProcessors.LoadDicomDataProcessor"));
            ((IDisposable)processor).Dispose();
        }

        [Fact]
        public void ProcessorKeepsItsTeethAlongTheArch()
        {
            var processor = (IProcessor)Activator.CreateInstance(Type.GetType("DentalProcessors.LoadDicomDataProcessor, DentalProcessors"));

            // Teeth are handed in as 21, 11, 12 and read back as 12, 11, 21. That order is neither
            // the input order nor numeric order.
            processor.Teeth = new List<Tooth> { new Tooth { ToothNumber = 21 }, new Tooth { ToothNumber = 11 }, new Tooth { ToothNumber = 12 } };

            Assert.Equal(new[] { 12, 11, 21 }, processor.Teeth.ConvertAll(t => t.ToothNumber));
            processor.Dispose();
        }
    }
}
