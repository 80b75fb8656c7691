/*
 * Builds processors and their UI controls. LoadProcessorListFromFile reads an XML processor list
 * and adds models-assembly copies of entries that resolve in both assemblies. It then creates each
 * entry through CreateProcessor(DentalProcessorInfo), which applies the entry's settings through
 * the info service. The other CreateProcessor overloads copy a few settings from an existing
 * processor or build one from a type, teeth and a start location, and each sets _ProcessorFactory
 * to this factory. The control methods resolve a control type from the processor's
 * ControlTypeName, wrap legacy controls as view models and attach the processor, while the
 * priority helpers shift, zero or fill in _HighPriorityDefault across processor lists.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Ioc;
using DentalData;
using DentalHelperLib;
using DentalProcessors;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Interface.Services;
using welnodor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Xml.Serialization;

namespace DentalHelperLib
{
    /// <summary>
    /// Its only state is the window and the lazily resolved info service, so one instance can serve
    /// any number of load and create calls.
    /// </summary>
    public class ProcessorFactory
    {
        private ISetProcessorInfoService _setProcessorInfoService;
        public ISetProcessorInfoService SetProcessorInfoService
        {
            // Resolved from DependencyLocator on the first read and then kept; assigning null
            // makes the next read resolve it again.
            get => _setProcessorInfoService ??= DependencyLocator.GetDependency<ISetProcessorInfoService>();
            set => _setProcessorInfoService = value;
        }

        private Window _MainWindow;
        public Window MainWindow
        {
            get
            {
                return _MainWindow;
            }
        }

        /// <summary>
        /// The window is stored as given and later set as DentalCADWindowObject on every control
        /// this factory creates.
        /// </summary>
        public ProcessorFactory(Window mainWindow)
        {
            this._MainWindow = mainWindow;
        }

        //Empty List if nothing found
        public List<IProcessor> LoadProcessorListFromFile(string filename)
        {
            return LoadProcessorListFromFile(filename, null);
        }

        //Empty List if nothing found
        public List<IProcessor> LoadProcessorListFromFile(string filename, Func<string, bool> filterFunctionOnProcessorTypeFullName)
        {
            // The outer catch falls through to this list, so after a failure the caller gets the
            // processors created before the failing entry.
            var ret = new List<IProcessor>();
            using (new BenchmarkToken("ProcessorFactory.LoadProcessorListFromFile(" + filename + ")"))
            {
                try
                {
                    List<DentalProcessorInfo> procInfos = null;
                    using (var readStream = File.OpenRead(filename))
                    {
                        // Each element becomes a DentalProcessorInfo whose missing fields keep
                        // their defaults; for example, Priority stays 999999999 when the file
                        // gives none.
                        procInfos = (List<DentalProcessorInfo>)ConfigBase.GetXmlSerializer(typeof(DentalProcessorInfoList)).Deserialize(readStream);
                    }
                    if (filterFunctionOnProcessorTypeFullName != null)
                    {
                        // The filter sees the raw ProcessorType text from the file, before any
                        // type resolution or cloning, and entries it rejects are dropped.
                        procInfos.RemoveAll(p => !filterFunctionOnProcessorTypeFullName.Invoke(p.ProcessorType));
                    }
                    if (procInfos.Count == 0)
                    {
                        // This early return also skips the ErrorReporting metadata reset at the
                        // end of the method.
                        return new List<IProcessor>();
                    }
                    // Cloning comes after filtering and before creation. A clone resolves to the
                    // models type, so it gets its own processor instead of colliding with the
                    // original in the duplicate check.
                    this.CloneProcessorsInfoWhereDefinedInBothAssemblies(procInfos);
                    HashSet<string> fullNames = new HashSet<string>();
                    foreach (var pi in procInfos)
                    {
                        try
                        {
                            if (pi.Type == null)
                            {
                                throw new Exception("Invalid Processor Name: " + pi.ProcessorType);
                            }
                            // Duplicates are judged on the resolved type, not on the text. Two
                            // entries naming the same class throw, while an original and its
                            // forced models clone have different assembly-qualified names and both
                            // pass.
                            if (!fullNames.Add(pi.Type.AssemblyQualifiedName))
                            {
                                throw new Exception("Duplicate Proceessor Name:" + pi.ProcessorType);
                            }
                            ret.Add(CreateProcessor(pi));
                        }
                        catch (Exception ex)
                        {
                            // This wrap adds the processor name, and the outer catch turns it into
                            // a message box instead of letting it reach the caller.
                            throw new Exception("Create Processor failed: " + pi.ProcessorType, ex);
                        }

                    }
                }
                catch (Exception ex)
                {
                    ExoMessageBox.Show("Error loading config file:" + filename + ". exc=" + ex.ToString());
                }
            }

            // Runs after success and after a reported failure alike, setting LastProcessor back to
            // Unknown.
            ErrorReporting.AddMetaData("LastProcessor", "Unknown", true);
            return ret;
        }

        /// <summary>
        /// adds a copy of each processor info whose type exists in both assemblies; the copy uses the type in the models assembly
        /// </summary>
        /// <param name="defList"></param>
        private void CloneProcessorsInfoWhereDefinedInBothAssemblies(List<DentalProcessorInfo> defList)
        {
            // Only entries whose name resolves in both assemblies are cloned. If the
            // DentalProcessors type implements IDeprecatedProcessor, TypeInCLIProject is null and
            // no copy is made.
            var ProcessorsToClone = new DentalProcessorInfoList();
            foreach (var @in in defList.Where(d => d.TypeInModelsProject != null
                                                     && d.TypeInCLIProject != null))
            {
                ProcessorsToClone.Add(@in);
            }
            if (ProcessorsToClone.Count <= 0)
            {
                return;
            }

            using var memStream = new MemoryStream();
            var ser = ConfigBase.GetXmlSerializer(typeof(DentalProcessorInfoList));
            // A round trip through the same XML serializer yields new objects with the same field
            // values. ForceUseTypeInProcessorModelsAssembly is XmlIgnore, so it comes back false
            // and must be set afterwards.
            ser.Serialize(memStream, ProcessorsToClone);
            memStream.Position = 0;
            var clonedInfos = (List<DentalProcessorInfo>)ser.Deserialize(memStream); //this is a deep copy
            clonedInfos.ForEach(pi => pi.ForceUseTypeInProcessorModelsAssembly = true);
            foreach (var clonedInfo in clonedInfos)
            {
                // The first entry that matches in either assembly is at the latest the original
                // itself, so each clone lands just ahead of it; for example, [A, B] with only B in
                // both assemblies becomes [A, B-clone, B].
                var idx = defList.FindIndex(pi => pi.TypeInCLIProject == clonedInfo.TypeInCLIProject ||
                                                        pi.TypeInModelsProject == clonedInfo.TypeInModelsProject);
                if (idx < 0)
                {
                    idx = defList.Count; //order of processors does not matter
                }
                defList.Insert(idx, clonedInfo);
            }
        }

        /// <summary>
        /// May return null.
        /// Deep Copies all properties.
        /// Manuelly fixes Properties of base class!
        /// </summary>
        /// <param name="originalProcessor">may not be null!</param>
        /// <returns></returns>
        public IProcessor CreateProcessor(IProcessor originalProcessor)
        {
            if (originalProcessor == null)
            {
                return null;
            }

            try
            {
                // Creates a fresh instance of the same runtime type through its parameterless
                // constructor and copies only IsAdvanced, ShowOnlyIfHighPriority, the tri-state
                // flag, the factory link and _HighPriorityDefault; teeth, start location and tooth
                // reduction fields keep the new instance's defaults.
                var processor = (IProcessor)Activator.CreateInstance(originalProcessor.GetType());
                processor.IsAdvanced = originalProcessor.IsAdvanced;
                processor.ShowOnlyIfHighPriority = originalProcessor.ShowOnlyIfHighPriority;
                // The tri-state flag is copied only if the new instance's constructor left it
                // null, so a value set by the processor class itself is kept.
                if (processor.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == null)
                {
                    processor.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = originalProcessor.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable;
                }
                processor._ProcessorFactory = this;
                processor._HighPriorityDefault = originalProcessor._HighPriorityDefault;
                return processor;
            }
            catch (Exception e)
            {
                throw new Exception("Could not create processor instance: " + originalProcessor.GetType()?.ToString(), e);
            }
        }
        public List<IProcessor> CreateProcessors(List<IProcessor> procs)
        {
            var ret = new List<IProcessor>();
            // A null list yields an empty list. Null entries inside the list come back as null
            // entries, because CreateProcessor returns null for them.
            if (procs == null)
            {
                return ret;
            }
            foreach (var proc in procs)
            {
                ret.Add(CreateProcessor(proc));
            }
            return ret;
        }
        public IProcessor CreateProcessor(DentalProcessorInfo info)
        {
            try
            {
                // info.Type chooses the assembly, DentalProcessors first unless the entry is a
                // forced models clone. Settings are then applied with a null priority override,
                // which SetProcessorInfoService resolves to info.Priority.
                var proc = (IProcessor)Activator.CreateInstance(info.Type);
                this.SetProcessorInfoService.ApplyProcessorInfo(proc, info, null);
                proc._ProcessorFactory = this;
                return proc;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not create processor instance: " + info.ProcessorType, ex);
            }
        }

        /// <summary>
        /// Null teeth or startLocationInfo leave whatever the constructor set, and no list file is
        /// consulted, so the flags and priority stay at the class defaults.
        /// </summary>
        public IProcessor CreateProcessor(Type type, List<Tooth> teeth, ObjectPartInfo startLocationInfo)
        {
            var proc = (IProcessor)Activator.CreateInstance(type);
            if (teeth != null)
            {
                proc.Teeth = teeth;
            }
            if (startLocationInfo != null)
            {
                proc.StartLocationInfo = startLocationInfo;
            }
            proc._ProcessorFactory = this;
            return proc;
        }

        /// <summary>
        /// does not change wizardProcessors. returns number of adjustments
        /// </summary>
        /// <param name="wizardProcessors"></param>
        /// <param name="onlyTheseTypesOrAllIfNull"></param>
        /// <param name="AddValue"></param>
        /// <returns></returns>
        public int AdjustHighPriorities(List<IProcessor> wizardProcessors, List<Type> onlyTheseTypesOrAllIfNull, int AddValue)
        {
            if (wizardProcessors == null)
            {
                return 0;
            }
            int numChanges = 0;
            // Matching uses the exact runtime type, so subclasses of a listed type are skipped.
            // Each match counts even when AddValue is 0; for example, priorities 10 and 20 with
            // AddValue 5 become 15 and 25, and 2 is returned.
            foreach (var p in wizardProcessors.Where(p => (onlyTheseTypesOrAllIfNull == null || onlyTheseTypesOrAllIfNull.Contains(p.GetType()))))
            {
                p._HighPriorityDefault += AddValue;
                numChanges++;
            }
            return numChanges;
        }

        /// <summary>
        /// does not change wizardProcessors. returns number of adjustments
        /// </summary>
        /// <param name="wizardProcessors"></param>
        /// <param name="onlyTheseTypesOrAllIfNull"></param>
        /// <returns></returns>
        public int AdjustHighPrioritiesZeroThem(List<IProcessor> wizardProcessors, List<Type> onlyTheseTypesOrAllIfNull)
        {
            if (wizardProcessors == null)
            {
                return 0;
            }
            int numChanges = 0;
            foreach (var p in wizardProcessors.Where(p => (onlyTheseTypesOrAllIfNull == null || onlyTheseTypesOrAllIfNull.Contains(p.GetType()))))
            {
                // Only positive values are reset and counted; for example, 7, 0 and -3 become 0, 0
                // and -3, and 1 is returned.
                if (p._HighPriorityDefault > 0)
                {
                    p._HighPriorityDefault = 0;
                    numChanges++;
                }
            }
            return numChanges;
        }

        /// <summary>
        /// Fetch the latest Hochpriorität settings
        /// </summary>
        /// <param name="listToCheck"></param>
        /// <param name="wizardProcessors_unchanged"></param>
        /// <param name="setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority"></param>
        public void FetchHighPrioritesIfNotSetInFile(List<IProcessor> listToCheck, List<IProcessor> wizardProcessors_unchanged, int? setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority)
        {
            foreach (var proc in listToCheck)
            {
                // Only processors whose HighPriority still equals 999999999 are touched; any other
                // value, including 0, is kept.
                if (proc.HighPriority == DentalProcessorInfo.DefaultPriorityIfNotSetInfile) // no wizard.xml entry found.
                {
                    var newVar = wizardProcessors_unchanged.FirstOrDefault(w => w.GetType() == proc.GetType());  // try to find a wizard with exact same name.
                    if (newVar == null)
                    {
                        //try to find a element from the wizardprocessors which has the same - but with a Start in front of it... i.e.
                        //steg.xml processorname = DentalProcessorControls.PointMarginMultipleTeethProcessor
                        //wizard .processorname = DentalProcessorControls.StartPointMarginMultipleTeethProcessor
                        var NameWithStart = "Start" + proc.GetType().Name;
                        // Name is the short class name, so the Start-prefixed match may come from
                        // any namespace.
                        newVar = wizardProcessors_unchanged.FirstOrDefault(w => w.GetType().Name == NameWithStart);  // try to find a wizard with the name prefixed by Start.
                    }
                    if (newVar != null)
                    {
                        // dont set high prio if it was found in the wizard itself. processor from steg.xml with same name counts as no prio.
                        if (proc != newVar)
                        {
                            proc._HighPriorityDefault = newVar._HighPriorityDefault;
                        }
                    }
                    else if (setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority != null)
                    {
                        proc._HighPriorityDefault = setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority.Value;
                    }
                }
            }
        }

        public IProcessorViewModel CreateControlForExistingProcessor(IProcessor existingProcessor, EventHandler<ProcessorStatusChangedEventArgs> statusHandler, bool call_reattach_existing_processor)
        {
            // A null ControlTypeName means the processor has no control, so null is returned
            // before any handler is subscribed or any processor attached.
            if (existingProcessor.ControlTypeName == null)
            {
                return null;
            }

            IProcessorViewModelInternal control;
            try
            {
                var type = GetProcessorControlType(existingProcessor.ControlTypeName);
                if (type == null)
                {
                    ExoMessageBox.Show("DentalProcessorControl-Load-Error: Type '" + existingProcessor.ControlTypeName + "' not found)!");//LoggingOnly
                }

                // Control types whose assembly-qualified name contains "ViewModel" take the
                // processor as a constructor argument. Others need a parameterless constructor and
                // receive the processor only after construction.
                if (type.AssemblyQualifiedName.Contains("ViewModel"))
                {
                    control = AsViewModel(Activator.CreateInstance(type, existingProcessor));
                }
                else
                {
                    control = AsViewModel(Activator.CreateInstance(type));
                }
                control.ProcessorFactory = this;

                control.DentalCADWindowObject = this.MainWindow;
                ErrorReporting.AddSessionEvent("CreateControlForExistingProcessor_" + existingProcessor.GetType().ToString());
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create control for requested type string " + existingProcessor.ControlTypeName, ex);
            }

            // The handler is subscribed before the processor is attached, so status changes raised
            // synchronously during ReattachExistingProcessor or the Processor setter already reach
            // it.
            control.OnStatusChanged += statusHandler;
            if (call_reattach_existing_processor)
            {
                control.ReattachExistingProcessor(existingProcessor);
            }
            else
            {
                control.Processor = existingProcessor;
            }

            return control;
        }

        /// <summary>
        /// A created IProcessorControl is wrapped as a view model; anything else is one already.
        /// </summary>
        private static IProcessorViewModelInternal AsViewModel(object created) => created is IProcessorControl legacy ? new ProcessorLegacyViewModel(legacy) : (IProcessorViewModelInternal)created;

        public IProcessorViewModel CreateControlAndProcessor(out IProcessor createdProcessor, Type type, List<Tooth> teeth)
        {
            return this.CreateControlAndProcessor(out createdProcessor, type, teeth, null, false);
        }

        public Type GetProcessorControlType(string ControlTypeName)
        {
            // Null and empty names both yield null.
            if (ControlTypeName == null || ControlTypeName == "")
            {
                return null;
            }
            // A name without a comma is looked up in DentalProcessorControls; for example,
            // "DentalProcessorControls.NonInteractiveProcessorControl" becomes
            // "DentalProcessorControls.NonInteractiveProcessorControl,DentalProcessorControls".
            // Names that contain a comma are used as given.
            if (!ControlTypeName.Contains(","))
            {
                ControlTypeName += ",DentalProcessorControls";
            }
            // This Type.GetType overload returns null rather than throwing when no type matches.
            var type = Type.GetType(ControlTypeName);
            return type;
        }

        public IProcessorViewModel CreateControlAndProcessor(out IProcessor createdProcessor, Type type, List<Tooth> teeth, ObjectPartInfo startLocationInfo, bool createNonInteractiveControlIfApplicable = false)
        {
            // The processor is created and stored in createdProcessor first, so the caller
            // receives it even when null is returned or control creation throws.
            createdProcessor = CreateProcessor(type, teeth, startLocationInfo);
            if (createdProcessor.ControlTypeName == null)
            {
                return null;
            }

            // This rewrites ControlTypeName on the processor itself, so a later
            // CreateControlForExistingProcessor on the same processor also gets the
            // non-interactive control.
            if (createNonInteractiveControlIfApplicable && !createdProcessor.InteractivityRequired)
            {
                createdProcessor.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
            }

            IProcessorViewModelInternal control;
            try
            {
                var controlType = GetProcessorControlType(createdProcessor.ControlTypeName);
                if (controlType == null)
                {
                    ExoMessageBox.Show("DentalProcessorControl-Load-Error: Type '" + createdProcessor.ControlTypeName + "' not found!");//LoggingOnly
                }

                // The same constructor choice as in CreateControlForExistingProcessor: a
                // "ViewModel" type gets the processor as a constructor argument.
                if (controlType.AssemblyQualifiedName.Contains("ViewModel"))
                {
                    control = AsViewModel(Activator.CreateInstance(controlType, createdProcessor));
                }
                else
                {
                    control = AsViewModel(Activator.CreateInstance(controlType));
                }
                control.ProcessorFactory = this;
                control.DentalCADWindowObject = this.MainWindow;
                ErrorReporting.AddSessionEvent("CreateControlAndProcessor_" + type.ToString());
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex?.ToString() ?? "");
                throw new Exception("Unable to create control for requested type string " + createdProcessor.ControlTypeName, ex);
            }
            // Unlike CreateControlForExistingProcessor, no status handler is attached here, and
            // the processor is set only after the control is fully configured.
            control.Processor = createdProcessor;
            return control;
        }
    }
}
