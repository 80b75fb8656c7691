/*
 * Keeps each tooth's stack of implant library configurations and the scene parts loaded from them
 * in step: adding, removing and replacing a configuration or part, and re-checking library files.
 * Every change goes through the tooth's ImplantConfigSetup. The order is always the same: drop the
 * current support part, change the setup, take out the parts the setup reports as incompatible,
 * then load a support for the topmost configuration. Removed parts are taken out of the tooth and
 * the scene and collected in a shared list for later disposal. The manager is a lazily created
 * singleton, so that list is shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig.Utils;
using DentalConfig;
using DentalData;
using System.Printing;
using System.Windows.Media.TextFormatting;
using System.Runtime.CompilerServices;
using static DentalData.ImplantLibraryFilter;
using System.IO;
using DentalData.ImplantPlanning;
using static DentalData.Config;
using DentalData.LibraryPartInfoNS;
using DentalData.ImplantLibraryUtility;

namespace DentalHelperLib
{
    /// <summary>
    /// Singleton that loads and removes implant library parts for teeth, keeping ToothPart objects,
    /// scene objects and ImplantConfigSetup entries consistent with each other.
    /// </summary>
    public class ImplantLibraryManager
    {
        /// <summary>
        /// Marked volatile so that a reader on another thread sees a fully built instance once the
        /// field is set.
        /// </summary>
        private static volatile ImplantLibraryManager _instance;

        /// <summary>
        /// Every part that this class removes from a tooth and from the scene with the false flag
        /// is appended here. This class never clears the list or disposes its entries, so the
        /// holder of the list must do that.
        /// </summary>
        private List<ViewerObject> _objectsToDisposeManually;

        /// <summary>
        /// Mesh data key under which each newly added part stores the CAM descriptor of the
        /// configuration it was loaded from.
        /// </summary>
        private const string MESH_DATA_KEYWORD_IMPLANT_CONFIG = "ImplantConfigLoadedFrom";

        public static ImplantLibraryManager Instance
        {
            // Synchronized locks the getter, so two threads asking at the same time cannot each
            // create their own instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_instance == null)
                {
                    _instance = new ImplantLibraryManager();
                }

                return _instance;
            }
        }

        public List<ViewerObject> ObjectsToDisposeManually
        {
            get { return _objectsToDisposeManually; }
        }
        private ImplantLibraryManager()
        {
            _objectsToDisposeManually = new List<ViewerObject>();
        }

        /// <summary>
        /// Loads the part of the given type from the configuration and adds it to the <see cref="Tooth"/> and its setup.
        /// The configuration already loaded into the tooth is taken into account, configurations that become incompatible
        /// are removed and the support for the topmost configuration is loaded.
        /// </summary>
        /// <param name="configToBeAdded">The configuration to use.</param>
        /// <param name="type">The respective tooth part.</param>
        /// <param name="tooth">The tooth to add the part to.</param>
        /// <param name="scene">The current <see cref="Scene"/>.</param>
        public ToothPart AddImplantConfigToToothAndSceneAndCheckSetup(ImplantConfig configToBeAdded, ToothPartType type, Tooth tooth, Scene scene)
        {
            // A tooth that has never held an implant part has no setup yet, and every method below
            // dereferences it. Each public entry point therefore creates it first.
            this.InitializeImplantConfigsAndSetup(tooth);

            ToothPart addedPart = null;

            // New part to load is compatible with at least one of the other configs in the tooth
            // worst case: may happen that two configuration loaded are compatible but loading the new part yields an incompatible config
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => ImplantLibraryFilter.SelectedIsCompatible(c.ImplantConfig, configToBeAdded, LibraryCompatibilityDirection.Both, (c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.Abutment) || (c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.AbutmentScanBody))))
            {
                // The loop uses the same predicate as the Any check and loads the part through the
                // first compatible set in setup order. That set's existing part is passed along as
                // the reference for the new one.
                foreach (var compatibleConfigSet in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    if (ImplantLibraryFilter.SelectedIsCompatible(compatibleConfigSet.ImplantConfig, configToBeAdded, LibraryCompatibilityDirection.Both, (compatibleConfigSet.ToothPartLoadedFromThisConfig.PartType == ToothPartType.Abutment) || (compatibleConfigSet.ToothPartLoadedFromThisConfig.PartType == ToothPartType.AbutmentScanBody)))
                    {
                        addedPart = compatibleConfigSet.ImplantConfig.LoadImplantPartFromCompatibleImplantConfig(scene, type, configToBeAdded, compatibleConfigSet.ToothPartLoadedFromThisConfig);

                        break;
                    }
                }
            }
            else
            {
                // When no set is compatible, or the setup is empty, the part is loaded on its own
                // from the new configuration.
                addedPart = configToBeAdded.LoadImplantPart(scene, type);
            }

            // A null load leaves the setup and the tooth untouched, and null is returned.
            if (addedPart != null)
            {
                // The current support is removed before the setup changes, because the support has
                // to match the topmost configuration, and that may be about to change.
                RemoveOldSupport(tooth, scene);

                ImplantConfigSet newConfigSet = new ImplantConfigSet(configToBeAdded, addedPart);
                // The setup chooses where the new set goes and returns the sets that conflict with
                // it. These are removed only after the new part is on the tooth.
                var incompatibleConfigs = tooth.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(newConfigSet);
                addedPart.SetMeshData_String(MESH_DATA_KEYWORD_IMPLANT_CONFIG, configToBeAdded.CAMDescriptorForSelected);

                tooth.AddPart(addedPart);

                // This removes the conflicting parts and then loads a support for whatever
                // configuration is now topmost.
                RemoveIncompatibleConfigsAndLoadSupportForTopmost(incompatibleConfigs, tooth, scene);

                // A scan body abutment also needs its ScanBodySupport. That part is added through
                // a recursive call with the topmost configuration, which again removes and reloads
                // the support.
                if (type == ToothPartType.AbutmentScanBody)
                {
                    this.AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.ScanBodySupport, tooth, scene);
                }
            }

            return addedPart;
        }

        public void RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(ToothPart toothPart, Tooth tooth, Scene scene)
        {
            // The support is removed before the guard below is checked, so it is dropped and
            // reloaded even when the given part is not in the setup.
            this.InitializeImplantConfigsAndSetup(tooth);

            RemoveOldSupport(tooth, scene);

            // The part counts as present only if the setup has a config for its part type and one
            // set refers to this exact part object. Single then requires exactly that one set, or
            // it throws.
            if (tooth.ImplantConfigSetup.GetConfig(toothPart.PartType) != null && tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => c.ToothPartLoadedFromThisConfig == toothPart))
            {
                var incompatibleConfigs = tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig == toothPart));
                tooth.RemovePart(toothPart);

                this._objectsToDisposeManually.Add(toothPart);
                // False is passed here, as in the other removals that also queue the part in
                // ObjectsToDisposeManually.
                scene.RemoveObject(toothPart, false);

                // Sets that depended on the removed one are taken out the same way, and a support
                // for the new topmost configuration is loaded.
                RemoveIncompatibleConfigsAndLoadSupportForTopmost(incompatibleConfigs, tooth, scene);
            }
        }

        public void RemoveImplantConfigAndItsCorrespondingToothPartFromToothAndScene(ImplantConfig configToRemove, Tooth tooth, Scene scene)
        {
            this.InitializeImplantConfigsAndSetup(tooth);

            RemoveOldSupport(tooth, scene);

            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => c.ImplantConfig == configToRemove))
            {
                // Enumerable.Reverse buffers the whole list before it yields anything. Removing
                // sets from CurrentImplantConfigSetup inside this loop therefore does not break
                // the enumeration. Every set that uses this configuration is removed, starting
                // from the top.
                foreach (ImplantConfigSet compatibleConfigSet in Enumerable.Reverse(tooth.ImplantConfigSetup.CurrentImplantConfigSetup))
                {
                    if (compatibleConfigSet.ImplantConfig == configToRemove)
                    {
                        tooth.RemovePart(compatibleConfigSet.ToothPartLoadedFromThisConfig);

                        this._objectsToDisposeManually.Add(compatibleConfigSet.ToothPartLoadedFromThisConfig);
                        scene.RemoveObject(compatibleConfigSet.ToothPartLoadedFromThisConfig, false);

                        // The incompatible sets returned here are discarded. The call on the next
                        // step uses an empty list only to reload the support for the new topmost
                        // configuration.
                        tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(compatibleConfigSet);
                    }
                }

                RemoveIncompatibleConfigsAndLoadSupportForTopmost(new List<ImplantConfigSet>(), tooth, scene);
            }
        }

        public ToothPart ReplaceConfigAndUpdateToothPart(ImplantConfig newConfig, ToothPart toothPart, Tooth tooth, Scene scene)
        {
            // Replaces the configuration of an existing part. The new mesh is loaded into a
            // temporary part and then copied into the existing one, so the caller's ToothPart
            // object stays in place. Afterwards the sets above it are reloaded, one per recursive
            // call.
            this.InitializeImplantConfigsAndSetup(tooth);

            ToothPart outputPart = null;

            // the new config could be incompatible with some, but compatible with all other parts in the setup
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => ImplantLibraryFilter.SelectedIsCompatible(c.ImplantConfig, newConfig, LibraryCompatibilityDirection.Both, c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.Abutment)))
            {
                foreach (var currentConfigSet in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    if (ImplantLibraryFilter.SelectedIsCompatible(currentConfigSet.ImplantConfig, newConfig, LibraryCompatibilityDirection.Both, currentConfigSet.ToothPartLoadedFromThisConfig.PartType == ToothPartType.Abutment))
                    {
                        outputPart = currentConfigSet.ImplantConfig.LoadImplantPartFromCompatibleImplantConfig(scene, toothPart.PartType, newConfig, currentConfigSet.ToothPartLoadedFromThisConfig);

                        break;
                    }
                }
            }
            else
            {
                // If no set is compatible but the setup already holds a config for this part type,
                // the load still goes through that config with the old part as reference.
                // Otherwise the part is loaded from the new configuration alone.
                if (tooth.ImplantConfigSetup.GetConfig(toothPart.PartType) != null)
                {
                    outputPart = tooth.ImplantConfigSetup.GetConfig(toothPart.PartType).LoadImplantPartFromCompatibleImplantConfig(scene, toothPart.PartType, newConfig, toothPart);
                }
                else
                {
                    outputPart = newConfig.LoadImplantPart(scene, toothPart.PartType);
                }
            }


            if (outputPart != null)
            {
                // about abutment support: if an abutment has changed, the support surely has changed as well => remove it
                // (if the same is loaded again, it will be loaded again through the abutment surface definition in the plan)
                if (toothPart.PartType != ToothPartType.AbutmentSupport)
                {
                    RemoveOldSupport(tooth, scene);
                }

                // The new configuration is paired with the existing toothPart, not with
                // outputPart, because only the mesh of outputPart is kept.
                var incompatibleConfigs = tooth.ImplantConfigSetup.ReplaceConfigAndReturnIncompatibleConfigs(new ImplantConfigSet(newConfig, toothPart));

                // The freshly loaded mesh, file name, axis and part info are copied into the
                // tooth's existing part of the same type.
                ReplaceMeshForToothPart(tooth, outputPart);

                // The temporary part is removed from the scene with the true flag. It is not
                // queued for manual disposal and was never added to the tooth.
                scene.RemoveObject(outputPart, true);

                RemoveIncompatibleConfigsAndLoadSupportForTopmost(incompatibleConfigs, tooth, scene);

                // recurse
                if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Count > 0 && tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => c.ToothPartLoadedFromThisConfig.PartType == toothPart.PartType))
                {
                    // Single requires exactly one set with this part type, or it throws.
                    ImplantConfigSet currentSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == toothPart.PartType);
                    int indexOfCurrentSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.IndexOf(currentSet);

                    if (indexOfCurrentSet < tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Count - 1)
                    {
                        this.ReplaceConfigAndUpdateToothPart(tooth.ImplantConfigSetup.CurrentImplantConfigSetup[indexOfCurrentSet + 1].ImplantConfig, tooth.ImplantConfigSetup.CurrentImplantConfigSetup[indexOfCurrentSet + 1].ToothPartLoadedFromThisConfig, tooth, scene);
                    }
                }  
            }

            return outputPart;
        }

        /// <summary>
        /// Returns true only when the configuration is still in the installed library with the same
        /// configuration and every part loaded from it still matches its file and part-info file on
        /// disk. With haltOnFirstProblem the method returns at the first problem, so the out values
        /// describe only the problems found up to that point.
        /// </summary>
        public bool IsLibraryAvailableAndOfIntegrity(
            ImplantConfig configToCheck,
            IEnumerable<Tooth> teethToCheck,
            bool haltOnFirstProblem,
            out bool? out_configNotAvailable,
            out bool? out_configSignatureChanged,
            out List<ToothPart> out_partsChanged,
            out List<ToothPart> out_partsWithChangedPartInfo)
        {
            // The nulls mean "not checked". When an early return happens, the two booleans stay
            // null and both lists stay empty.
            out_configNotAvailable = null;
            out_configSignatureChanged = null;
            out_partsChanged = new List<ToothPart>();
            out_partsWithChangedPartInfo = new List<ToothPart>();

            // Only prosthetics configurations may be checked without teeth. Any other library type
            // with null or empty teeth is rejected at once.
            if (configToCheck == null ||
                (configToCheck.SelectedLibraryEntry.LibraryType != ImplantLibraryType.Prosthetics && (teethToCheck == null || !teethToCheck.Any())))
            {
                return false;
            }

            try
            {
                ImplantConfig availableConfig = ImplantLibrary.FindAvailableImplantConfig(configToCheck, false);

                if (availableConfig == null)
                {
                    out_configNotAvailable = true;
                    return false;
                }
                // A changed configuration is recorded, but without halting the check goes on to
                // the parts. The method still returns false at the end.
                if (!availableConfig.ConfigurationEquals(configToCheck, true))
                {
                    out_configSignatureChanged = true;

                    if (haltOnFirstProblem)
                    {
                        return false;
                    }
                }

                List<ToothPart> partsToCheck = new List<ToothPart>();

                // With null teeth, which is possible only for prosthetics, the parts come from the
                // anchor pins that use this configuration as their fixation config.
                if (teethToCheck != null)
                {
                    foreach (var tooth in teethToCheck)
                    {
                        // Sets are matched by reference to configToCheck, and sets without a
                        // loaded part are skipped.
                        var partsToAdd = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Where(configSet => configSet.ImplantConfig == configToCheck && configSet.ToothPartLoadedFromThisConfig != null).Select(configSet => configSet.ToothPartLoadedFromThisConfig);

                        if (partsToAdd.Any())
                        {
                            partsToCheck.AddRange(partsToAdd);
                        }
                    }
                }
                else
                {
                    partsToCheck.AddRange(ImplantPlanningHelper.AnchorPins.Where(ap => ap.FixationConfig == configToCheck).Select(c => c.ImplantConfigSetForThisPart.ToothPartLoadedFromThisConfig));
                }
                // Distinct keeps a part shared by several sets from being checked or reported
                // twice.
                foreach (var toothPart in partsToCheck.Distinct())
                {
                    var originalFilename = toothPart.FileName;
                    // The stored path may point into an older installation. The translated path is
                    // written back into originalFilename and is used for both the hash check and
                    // the part-info check.
                    bool canHaveBeenTranslated = ApplicationSettings.LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref originalFilename, toothPart.Jaw, true);

                    // A part whose path cannot be translated, or whose file hash no longer matches
                    // the load-time hash, is reported as changed. Its part-info check is then
                    // skipped.
                    if (!canHaveBeenTranslated || !toothPart.HashFromFileOnLoad_IsStillEqualTo(originalFilename))
                    {
                        out_partsChanged.Add(toothPart);

                        if (haltOnFirstProblem)
                        {
                            return false;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    var partInfoFilename = originalFilename + LibraryPartInfo.FileExtension;
                    var partInfoFileExists = File.Exists(partInfoFilename);
                    var localToothpartHasPartInfo = toothPart.LibraryPartInfo != null;

                    // The part info has changed if it exists on one side only, or exists on both
                    // but its load-time hash differs. Example: the part has no LibraryPartInfo but
                    // the file exists on disk, so the part is reported.
                    if (localToothpartHasPartInfo != partInfoFileExists || (localToothpartHasPartInfo && partInfoFileExists && !toothPart.LibraryPartInfo.HashOnLoadMatchesFileOnDisk(partInfoFilename)))
                    {
                        out_partsWithChangedPartInfo.Add(toothPart);
                        
                        if (haltOnFirstProblem)
                        {
                            return false;
                        }
                    }
                }

                // Reached only without an earlier return. Any problem recorded while checking
                // without halting makes the result false.
                if (out_configNotAvailable.GetValueOrDefault() || out_configSignatureChanged.GetValueOrDefault() || out_partsChanged.Any() || out_partsWithChangedPartInfo.Any())
                {
                    return false;
                }
                
                return true;
            }
            catch (FileUtils.CacheInvalidException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only a surgery library entry that names a support file triggers extra loading. In every
        /// other case the returned list is empty.
        /// </summary>
        public List<ToothPart> LoadAllMissingPartsFromProstheticLibrary(ImplantConfig config, Tooth tooth, Scene scene, Matrix4 rotation)
        {
            List<ToothPart> loadedParts = new List<ToothPart>();

            // we can load other parts in the active library, if there is one
            if (!string.IsNullOrWhiteSpace(config.SelectedSupportFilename) && config.SelectedLibraryEntry.LibraryType == ImplantLibraryType.Surgery)
            {
                foreach (ToothPartType type in ToothPartTypeCollection.ImplantPartsToLoadFromLibrary)
                {
                    // the part must not be existing in the main setup
                    if (!tooth.Parts.Any(p => p.PartType == type))
                    {
                        ToothPart addedPart = this.AddImplantConfigToToothAndSceneAndCheckSetup(config, type, tooth, scene);

                        if (addedPart != null)
                        {
                            // The rotation is multiplied onto the right-hand side of each new
                            // part's world matrix. Matrix multiplication is not commutative, so
                            // reversing the order would give a different placement.
                            addedPart.MatrixToWorld *= rotation;
                            loadedParts.Add(addedPart);
                        }
                    }
                }

                if (loadedParts.Count > 0)
                {
                    // Each add in the loop above removes and reloads the support, so the support
                    // that ends up on the tooth is rotated only once, here, after the last add.
                    ToothPart abutmentSupport = tooth.GetPartByType(new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.StockAbutmentSupport));

                    if (abutmentSupport != null)
                    {
                        abutmentSupport.MatrixToWorld *= rotation;
                        loadedParts.Add(abutmentSupport);
                    }
                }
            }

            return loadedParts;
        }

        public void RemoveAllAdditionallyLoadedPartsFromProstheticLibrary(ImplantConfig config, Tooth tooth, Scene scene)
        {
            // A null config also takes this path, so it removes the library part types without
            // checking where they came from.
            if (config == null || (!string.IsNullOrWhiteSpace(config.SelectedSupportFilename) && config.SelectedLibraryEntry.LibraryType == ImplantLibraryType.Surgery))
            {
                foreach (ToothPartType type in ToothPartTypeCollection.ImplantPartsToLoadFromLibrary)
                {
                    var part = tooth.GetPartByType(type);

                    if (part != null && type != ToothPartType.Abutment) // we do not want to remove the meshes for the abutment parts since those came with plan and could have changed in between!
                    {
                        // Matching sets are removed directly from the list by part type, not
                        // through RemoveConfigAndReturnIncompatibleConfigs, so no incompatible
                        // sets are looked up.
                        tooth.ImplantConfigSetup.CurrentImplantConfigSetup.RemoveAll(c => c.ToothPartLoadedFromThisConfig.PartType == type);
                        tooth.RemovePart(part);
                    }
                }
            }
        }

        private void ReplaceMeshForToothPart(Tooth tooth, ToothPart toothPartToCopyMeshFrom)
        {
            // The target is the tooth's existing part of the same type. If the tooth has none,
            // nothing is copied.
            var toothPartToReceiveMesh = tooth.GetPartByType(toothPartToCopyMeshFrom.PartType);

            if (toothPartToReceiveMesh != null)
            {
                toothPartToReceiveMesh.CopyMeshFrom(toothPartToCopyMeshFrom);
                toothPartToReceiveMesh.FileName = toothPartToCopyMeshFrom.FileName;
                // The accelerators are rebuilt after the mesh copy, so they describe the new
                // geometry and not the old one.
                toothPartToReceiveMesh.InitMeshAccelerators();
                toothPartToReceiveMesh.AxisOcclusal = toothPartToCopyMeshFrom.AxisOcclusal;

                // The part info is cloned so that the kept part and the discarded temporary part
                // do not share one LibraryPartInfo object.
                toothPartToReceiveMesh.LibraryPartInfo = toothPartToCopyMeshFrom.LibraryPartInfo == null ? null : (LibraryPartInfo)toothPartToCopyMeshFrom.LibraryPartInfo.Clone();
            }
        }

        /// <summary>
        /// Removes every given set the same way the other removal paths do. The sets that those
        /// removals report as incompatible are not followed further.
        /// </summary>
        private void RemoveIncompatibleConfigsAndLoadSupportForTopmost(List<ImplantConfigSet> incompatibleConfigs, Tooth tooth, Scene scene)
        {
            foreach (ImplantConfigSet incompatibleConfig in incompatibleConfigs)
            {
                tooth.RemovePart(incompatibleConfig.ToothPartLoadedFromThisConfig);
                this._objectsToDisposeManually.Add(incompatibleConfig.ToothPartLoadedFromThisConfig);
                scene.RemoveObject(incompatibleConfig.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(incompatibleConfig);
            }

            // Loading a support goes back through AddImplantConfigToToothAndSceneAndCheckSetup,
            // which ends in this method again. That re-entry stops only through the checks at the
            // top of AddAbutmentSupportIfAvailable.
            this.AddAbutmentSupportIfAvailable(tooth, scene);
        }

        private void InitializeImplantConfigsAndSetup(Tooth tooth)
        {
            if (tooth.ImplantConfigSetup == null)
            {
                tooth.ImplantConfigSetup = new ImplantLibraryUtility.ImplantConfigSetup();                
            }
        }

        /// <summary>
        /// At most one support is removed per call, in the order stock, abutment, custom, fixation.
        /// Each branch uses Single, which throws unless exactly one set carries that support type.
        /// </summary>
        private void RemoveOldSupport(Tooth tooth, Scene scene)
        {
            if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.StockAbutmentSupport) != null)
            {
                ImplantConfigSet existingConfigSetForSupport = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.StockAbutmentSupport);

                tooth.RemovePart(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                this._objectsToDisposeManually.Add(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                scene.RemoveObject(existingConfigSetForSupport.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(existingConfigSetForSupport);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.AbutmentSupport) != null)
            {
                ImplantConfigSet existingConfigSetForSupport = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.AbutmentSupport);

                tooth.RemovePart(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                this._objectsToDisposeManually.Add(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                scene.RemoveObject(existingConfigSetForSupport.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(existingConfigSetForSupport);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.CustomAbutmentSupport) != null)
            {
                ImplantConfigSet existingConfigSetForSupport = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.CustomAbutmentSupport);

                tooth.RemovePart(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                this._objectsToDisposeManually.Add(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                scene.RemoveObject(existingConfigSetForSupport.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(existingConfigSetForSupport);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.FixationAbutmentSupport) != null)
            {
                ImplantConfigSet existingConfigSetForSupport = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.FixationAbutmentSupport);

                tooth.RemovePart(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                this._objectsToDisposeManually.Add(existingConfigSetForSupport.ToothPartLoadedFromThisConfig);
                scene.RemoveObject(existingConfigSetForSupport.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(existingConfigSetForSupport);
            }
        }

        /// <summary>
        /// Loads the abutment support, stock abutment support or fixation support of the topmost configuration
        /// of the tooth's setup, if one is available and no support is part of the setup yet.
        /// </summary>
        /// <param name="tooth">The tooth to add the support to.</param>
        /// <param name="scene">The current <see cref="Scene"/>.</param>
        public void AddAbutmentSupportIfAvailable(Tooth tooth, Scene scene) 
        {
            // A support is loaded only when the setup has at least one set and holds no support
            // yet. The first non-empty file name on the topmost configuration decides the kind:
            // abutment support first, then stock, then fixation.
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any() && !tooth.ImplantConfigSetup.IsAbutmentSupportPartOfSetup)
            {
                if (!string.IsNullOrEmpty(tooth.ImplantConfigSetup.TopMost.ImplantConfig.SelectedSupportFilename))
                {
                    try
                    {
                        this.AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.AbutmentSupport, tooth, scene);
                    }
                    catch (FileUtils.CacheInvalidException e)
                    {
                        if (e.ValidConfig != null)
                        {
                            this.AddImplantConfigToToothAndSceneAndCheckSetup(e.ValidConfig as ImplantConfig, ToothPartType.AbutmentSupport, tooth, scene);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(tooth.ImplantConfigSetup.TopMost.ImplantConfig.SelectedStockAbutmentSupportFileName))
                {
                    try
                    {
                        this.AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.StockAbutmentSupport, tooth, scene);
                    }
                    catch (FileUtils.CacheInvalidException e)
                    {
                        if (e.ValidConfig != null)
                        {
                            this.AddImplantConfigToToothAndSceneAndCheckSetup(e.ValidConfig as ImplantConfig, ToothPartType.StockAbutmentSupport, tooth, scene);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(tooth.ImplantConfigSetup.TopMost.ImplantConfig.SelectedFixationSupportFilename))
                {
                    try
                    {
                        this.AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.FixationAbutmentSupport, tooth, scene);
                    }
                    catch (FileUtils.CacheInvalidException e)
                    {
                        if (e.ValidConfig != null)
                        {
                            this.AddImplantConfigToToothAndSceneAndCheckSetup(e.ValidConfig as ImplantConfig, ToothPartType.FixationAbutmentSupport, tooth, scene);
                        }
                    }
                }
            }

            // Whether or not a support was added, the tooth's own ImplantConfig is set to the
            // topmost configuration so that it follows the setup.
            if (tooth.ImplantConfigSetup.TopMost != null)
            {
                tooth.ImplantConfig = tooth.ImplantConfigSetup.TopMost.ImplantConfig;
            }
        }

        [Obsolete(
            "AddAbutmentSupportToMUAbutmentIfAvailableInProstheticsLibrary(...) is deprecated, DO NOT USE AT THE MOMENT.")]
        private void AddAbutmentSupportToMUAbutmentIfAvailableInProstheticsLibrary(Tooth tooth, Scene scene)
        {
            // The tooth's stock abutment configuration is searched for among the prosthetic
            // library entries. Any match is added as an AbutmentSupport through the normal add
            // path.
            ImplantConfig stockAbutmentConfig = tooth.ImplantConfigs.StockAbutmentConfig;

            if (stockAbutmentConfig != null)
            {
                ImplantConfig supportSearchConfig =
                    FindLibraryWithCompatibleAbutmentSupport(stockAbutmentConfig,
                        ImplantLibrary.ProstheticEntries);

                if (supportSearchConfig != null)
                {
                    this.AddImplantConfigToToothAndSceneAndCheckSetup(supportSearchConfig, ToothPartType.AbutmentSupport, tooth, scene);
                }
            }
        }

        [Obsolete(
            "FindLibraryWithCompatibleAbutmentSupport(...) is deprecated, DO NOT USE AT THE MOMENT.")]
        private ImplantConfig FindLibraryWithCompatibleAbutmentSupport(ImplantConfig configToFindSupportFor, IEnumerable<ImplantLibraryEntry> libraries)
        {
            ImplantConfig configToReturn = null;

            // Looks through compatible libraries, then their type entries, then their subtype
            // entries, and returns a new config selected at the first level that qualifies.
            // Returns null when no compatible library has an abutment support.
            var compatibleLibraries = CompatibleFilter(configToFindSupportFor, libraries, LibraryCompatibilityDirection.Both);

            if (compatibleLibraries.Any())
            {
                foreach (var library in compatibleLibraries)
                {
                    var typedLibrary = library as ImplantLibraryEntry;

                    if (library.IsOrContainsEntryWithRequiredParts(ToothPartType.AbutmentSupport))
                    {
                        foreach (var typeEntry in CompatibleFilter(configToFindSupportFor, typedLibrary.TypeEntries, LibraryCompatibilityDirection.Both))
                        {
                            var typedTypeEntry = typeEntry as ImplantTypeConfig;

                            if (typedTypeEntry != null && typeEntry.IsOrContainsEntryWithRequiredParts(ToothPartType.AbutmentSupport))
                            {
                                // The first compatible subtype always ends the search. Its own
                                // entry is selected if it has a support; otherwise the enclosing
                                // type entry is selected.
                                foreach (var subtypeEntry in CompatibleFilter(configToFindSupportFor, typedTypeEntry.SubtypeEntries, LibraryCompatibilityDirection.Both))
                                {
                                    var typedSubtypeEntry = subtypeEntry as ImplantSubtypeConfig;

                                    if (typedSubtypeEntry != null && subtypeEntry.IsOrContainsEntryWithRequiredParts(ToothPartType.AbutmentSupport))
                                    {
                                        configToReturn = new ImplantConfig();
                                        configToReturn.SetSelectedRecursive(subtypeEntry);

                                        return configToReturn;
                                    }

                                    // no subtype support entry - but there may be one in the type of the implant. add the subtype and use the
                                    // abutment support from implant type entry.
                                    configToReturn = new ImplantConfig();
                                    configToReturn.SetSelectedRecursive(typeEntry);

                                    return configToReturn;
                                }

                                // we did not find a subtype entry, try the next type entry
                                continue;
                            }

                            // we did not find a type entry. abort and use the support from the library
                            configToReturn = new ImplantConfig();
                            configToReturn.SetSelectedRecursive(library);

                            return configToReturn;
                        }
                    }
                }
            }

            return configToReturn;
        }
    }
}
