using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalConfig.Utils.Benchmarks;
using DentalData;
using JetBrains.Annotations;

namespace DentalHelperLib
{
    public class ProcessorFactory
    {
        private Window _MainWindow;
        public Window MainWindow => _MainWindow;

        public ProcessorFactory(Window mainWindow)
        {
            this._MainWindow = mainWindow;
        }

        #region -> LoadProcessorListFromFile <-
        /// <summary>
        /// Load Acting Processors from a XML File
        /// </summary>
        /// <param name="filename"></param>
        public List<IProcessor> LoadProcessorListFromFile(string filename)
        {
            return LoadProcessorListFromFile(filename, null);
        }
        public List<IProcessor> LoadProcessorListFromFile(string filename, Func<string, bool> filterFunctionOnProcessorTypeFullName)
        {
            // Any load error is shown to the user and whatever processors were created before it
            // are still returned, so a partial list is possible.
            List<IProcessor> res = new List<IProcessor>();
            using (new BenchmarkToken("ProcessorFactory.LoadProcessorListFromFile(" + filename + ")"))
            {
                try
                {
                    List<DentalProcessorInfo> info = null;
                    // Read the file
                    using (System.IO.FileStream fs = System.IO.File.OpenRead(filename))
                    {
                        info = (List<DentalProcessorInfo>)ConfigBase.GetXmlSerializer(typeof(DentalProcessorInfoList)).Deserialize(fs);
                    }
                    // The filter runs before the empty check, so filtering everything out returns
                    // an empty list without a message.
                    if(filterFunctionOnProcessorTypeFullName != null) info.RemoveAll(p=>!filterFunctionOnProcessorTypeFullName(p.ProcessorType));
                    // There is something nonstandard in the XML-File
                    if (info.Count == 0) return new List<IProcessor>();

                    HashSet<string> alreadyAddedProcessorTypes = new HashSet<string>();
                    foreach (DentalProcessorInfo p in info)
                    {
                        try
                        {
                            // get the right Type from the information given in the XML-File
                            if (p.Type == null) throw new Exception("Invalid Processor Name: " + p.ProcessorType);

                            // HashSet.Add returns false on a repeat, so a second entry of the same
                            // processor type aborts the rest of the load.
                            if (!alreadyAddedProcessorTypes.Add(p.ProcessorType)) throw new Exception("Duplicate Proceessor Name:" + p.ProcessorType);
                            // Create an instance of the Processor with the specified Name
                            res.Add(CreateProcessor(p));
                        }
                        catch (Exception exc2)
                        {
                            // Rethrown with the processor name so the outer handler's message says
                            // which entry failed; later entries are not created.
                            throw new Exception("Create Processor failed: " + p.ProcessorType, exc2);
                        }
                    }
                }
                catch (Exception exc)
                {
                    SolverenMessageBox.Show("Error loading config file:" + filename + ". exc=" + exc);
                }
            }
            // Runs after both success and failure.
            ErrorReporting.AddMetaData("LastProcessor", "Unknown", true);
            return res; // send back the list of loaded processors
        }
        #endregion -> LoadProcessorListFromFile <-

        #region -> CreateProcessor <-
        /// <summary>
        /// Create an Instance of a Processor from the Base Class IProcessor and copy the Properties
        /// </summary>
        /// <param name="originalProcessor">The Original Base class Processor instance</param>
        /// <returns>An Instance of the IProcessor</returns>
        public IProcessor CreateProcessor(IProcessor originalProcessor)
        {
            // A null input gives null, so CreateProcessors can return lists containing null
            // entries.
            if (originalProcessor == null) return null; // catch odd instances
            try
            {
                // Create a new instance
                IProcessor proc = (IProcessor)Activator.CreateInstance(originalProcessor.GetType());
                // Copy properties
                proc.IsAdvanced = originalProcessor.IsAdvanced;
                proc.ShowOnlyIfHighPriority = originalProcessor.ShowOnlyIfHighPriority;
                // A processor whose own constructor already set this flag keeps it; only an unset
                // value takes the copied setting.
                if (proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == null)///do not ovrrite settings in xml propertie "local"
                    proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = originalProcessor.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable;
                proc._ProcessorFactory = this;
                // Copies the stored default rather than HighPriority, so any adjustment applied to
                // the source instance carries over.
                proc._HighPriorityDefault = originalProcessor._HighPriorityDefault;
                return proc; // send new Processor Instance
            }
            catch (Exception exc)
            {
                throw new Exception("Could not create processor instance: " + originalProcessor.GetType()?.ToString(), exc);
            }
        }
        /// <summary>
        /// Creatse an Instance for multiple Processors
        /// </summary>
        /// <param name="procs"></param>
        /// <returns></returns>
        public List<IProcessor> CreateProcessors(List<IProcessor> procs)
        {
            var res = new List<IProcessor>();
            if (procs == null) return res;
            foreach (IProcessor p in procs)
            {
                res.Add(CreateProcessor(p));
            }
            return res;
        }
        /// <summary>
        /// Create Instance of a Processor from the informations in the processor file
        /// </summary>
        /// <param name="info">The Information where to find the Processor Type</param>
        /// <returns>The typed Processor class</returns>
        public IProcessor CreateProcessor(DentalProcessorInfo info)
        {
            try
            {
                // Create a new instance
                IProcessor proc = (IProcessor)Activator.CreateInstance(info.Type);
                proc.IsAdvanced = info.IsAdvanced;
                proc.ShowOnlyIfHighPriority = info.ShowOnlyIfHighPriority;
                // Same rule as the copy overload: a value set by the processor itself wins over
                // the file.
                if (proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == null)///do not ovrrite settings in xml propertie "local"
                    proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = info.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable;
                proc._ProcessorFactory = this;
                // Entries without Priority in the file get the unset sentinel here.
                proc._HighPriorityDefault = info.Priority;
                return proc;
            }
            catch (Exception exc)
            {
                throw new Exception("Could not create processor instance: " + info.ProcessorType, exc);
            }
        }

        /// <summary>
        /// Create an Instance of the Processor according to Standard processor extension methods
        /// </summary>
        /// <param name="type">Type of the Processor to create</param>
        /// <param name="teeth">List of Teeth to process</param>
        /// <param name="startLocationInfo">Info from where the Processor has to be started</param>
        /// <returns>A Processor Instance of the requested Type</returns>
        public IProcessor CreateProcessor(Type type, List<Tooth> teeth, ObjectPartInfo startLocationInfo)
        {
            // Create a new instance
            IProcessor proc = (IProcessor)Activator.CreateInstance(type);
            if (teeth != null)
                proc.Teeth = teeth;
            if (startLocationInfo != null)
                proc.StartLocationInfo = startLocationInfo;
            proc._ProcessorFactory = this;
            return proc;
        }

        /// <summary>
        /// Adds AddValue to every matching processor, or all of them when the type list is null;
        /// returns how many were changed. Matching is by exact runtime type, not by subclass.
        /// </summary>
        public int AdjustHighPriorities([CanBeNull] List<IProcessor> wizardProcessors, List<Type> onlyTheseTypesOrAllIfNull, int AddValue) 
        {
            if (wizardProcessors == null) return 0;
            int numChanges = 0;
            foreach (var p in wizardProcessors.Where(p => onlyTheseTypesOrAllIfNull == null || onlyTheseTypesOrAllIfNull.Contains(p.GetType())))
            {
                p._HighPriorityDefault += AddValue;
                numChanges++;
            }
            return numChanges;
        }
        /// <summary>
        /// Returns only the count of processors that were above zero; negative priorities stay as
        /// they are.
        /// </summary>
        public int AdjustHighPrioritiesZeroThem([CanBeNull] List<IProcessor> wizardProcessors, List<Type> onlyTheseTypesOrAllIfNull)
        {
            if (wizardProcessors == null) return 0;
            int numChanges = 0;
            foreach (var p in wizardProcessors.Where(p => onlyTheseTypesOrAllIfNull == null || onlyTheseTypesOrAllIfNull.Contains(p.GetType())))
            {
                if (p._HighPriorityDefault > 0)
                {
                    p._HighPriorityDefault = 0;
                    numChanges++;
                }
            }
            return numChanges;
        }

        /// <summary>
        /// Not recommended for functional code, but for initializing only! Sets the the priority to the given value, 
        /// or if not existing in wizardProcessors to the Processors position inside the given listToCheck
        /// </summary>
        /// <param name="listToCheck"></param>
        /// <param name="wizardProcessors_unchanged"></param>
        /// <param name="setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority"></param>
        public void FetchHighPrioritesIfNotSetInFile(List<IProcessor> listToCheck, List<IProcessor> wizardProcessors_unchanged, int? setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority)
        {
            foreach (var proc in listToCheck)
            {
                // Only processors still carrying the sentinel are touched, so priorities from the
                // file are never overwritten.
                if (proc.HighPriority == DentalProcessorInfo.DefaultPriorityIfNotSetInfile)//means, priority was not set for this processor
                {
                    IProcessor foundInWizardProcessors = wizardProcessors_unchanged.FirstOrDefault(w => w.GetType() == proc.GetType());
                    if (foundInWizardProcessors == null)
                    {//if special case, like "StartScanPrepMove" for "ScanPrepMove":
                        // Fallback match by name prefix, e.g. ScanPrepMove takes the priority of
                        // StartScanPrepMove.
                        string NameWithStart = "Start" + proc.GetType().Name;
                        foundInWizardProcessors = wizardProcessors_unchanged.FirstOrDefault(w => w.GetType().Name == NameWithStart);
                    }
                    
                    if (foundInWizardProcessors != null)
                    {
                        // When both lists hold the same instance, copying would be a no-op.
                        if (proc != foundInWizardProcessors) // avoid both From = null => To: copyProcessors =null
                            proc._HighPriorityDefault = foundInWizardProcessors._HighPriorityDefault;
                    }
                    else
                    {
                        // With a null value, unmatched processors keep the sentinel.
                        if (setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority.HasValue)
                            proc._HighPriorityDefault = setThisPriorityToProcessorsThatDoNotExistAndHaveUndefinedPriority.Value;//above 0 to show the seondary markee
                    }
                }
            }
        }
        #endregion -> CreateProcessor <-

        #region -> CreateControlForExistingProcessor <-
        /// <summary>
        /// Create a ProcessorControl for a existing Processor Instance (for instance, on return from a cancel on the processor control).
        /// </summary>
        /// <param name="existingProcessor">The Processor for which a control is to be created</param>
        /// <param name="statusHandler">An EventHandler for the DentalProcessorStatusIcon itself</param>
        /// <returns>The Processor control</returns>
        public IProcessorControl CreateControlForExistingProcessor(IProcessor existingProcessor, IProcessorControl.StatusChangedEventHandler statusHandler, bool call_reattach_existing_processor)
        {
            // Processors without a control type get no control and statusHandler is not attached.
            if (existingProcessor.ControlTypeName == null) return null;

            IProcessorControl ctrl;

            try
            {
                Type controlType = GetProcessorControlType(existingProcessor.ControlTypeName);
                // A missing type only shows a message; CreateInstance then throws on null and the
                // catch rethrows it.
                if (controlType == null)
                    SolverenMessageBox.Show("DentalProcessorControl-Load-Error: Type '" + existingProcessor.ControlTypeName + "' not found)!");

                ctrl = (IProcessorControl)Activator.CreateInstance(controlType);
                ctrl._ProcessorFactory = this;
                ctrl._DentalCADWindow = this.MainWindow;
                ErrorReporting.AddSessionEvent($"CreateControlForExistingProcessor_{existingProcessor.GetType()}");
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to create control for requested type string " + existingProcessor.ControlTypeName, exc);
            }

            // Assign values and Events
            ctrl.OnStatusChanged += statusHandler;
            // Either the control's reattach logic runs or the processor is just assigned; the
            // caller chooses which.
            if (call_reattach_existing_processor) ctrl.ReattachExistingProcessor(existingProcessor);
            else ctrl.Processor = existingProcessor;
            return ctrl; // send created Control back
        }
        #endregion -> CreateControlForExistingProcessor <-

        #region -> CreateControlAndProcessor <-

        public IProcessorControl CreateControlAndProcessor(out IProcessor createdProcessor, Type type, List<Tooth> teeth) 
            => CreateControlAndProcessor(out createdProcessor, type, teeth, null, false);

        public Type GetProcessorControlType(string ControlTypeName)
        {
            if (ControlTypeName == null || ControlTypeName == "")
                return null;
            // Names without an assembly part are resolved in DentalProcessorControls; a name that
            // already has one is used unchanged.
            if (!ControlTypeName.Contains(","))
                    ControlTypeName = ControlTypeName + ",DentalProcessorControls";
            return Type.GetType(ControlTypeName);
        }

        public IProcessorControl CreateControlAndProcessor(out IProcessor createdProcessor, Type type, 
            List<Tooth> teeth, ObjectPartInfo startLocationInfo, bool createNonInteractiveControlIfApplicable = false)
        {
            // Create a new instance of the Type definded (Processor of Type <type>)
            createdProcessor = CreateProcessor(type, teeth, startLocationInfo);
            // The processor is still created and returned through the out parameter even when no
            // control is made.
            if (createdProcessor.ControlTypeName == null) return null;
            // Overwrites the processor's own control type name, so later calls also see the
            // non-interactive control.
            if(createNonInteractiveControlIfApplicable && !createdProcessor.InteractivityRequired)
                createdProcessor.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
            IProcessorControl ctrl;

            try
            {
                // Create a new instance of the Processor Control of Type <type>
                // DentalProcessorControl must end in DentalProcessorControls
                Type controlType = GetProcessorControlType(createdProcessor.ControlTypeName);
                // As in the existing-processor overload, this message is followed by an exception
                // from CreateInstance.
                if (controlType == null)
                    SolverenMessageBox.Show("DentalProcessorControl-Load-Error: Type '" + createdProcessor.ControlTypeName + "' not found!");

                ctrl = (IProcessorControl)Activator.CreateInstance(controlType);
                ctrl._ProcessorFactory = this;
                ctrl._DentalCADWindow = this.MainWindow;
                ErrorReporting.AddSessionEvent("CreateControlAndProcessor_" + type.ToString());
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc?.ToString() ?? "");
                throw new Exception("Unable to create control for requested type string " + createdProcessor.ControlTypeName, exc);
            }

            ctrl.Processor = createdProcessor;// Assign values and Events

            return ctrl; // send created Control back
        }
        #endregion -> CreateControlAndProcessor <-
    }
}
