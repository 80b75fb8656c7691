using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalBaseDotNet;
using DentalConfig.Utils;
using DentalData;
using static DentalData.ImplantLibraryUtility;
using DentalData.ImplantPlanning;
using DentalData.LibraryPartInfoNS;

namespace DentalHelperLib
{
    /// <summary>
    /// Utility for caching/loading/adding/removing of library ToothParts to/from ImplantConfigs and their corresponding ToothParts from teeth and scene
    /// </summary>
    public class ImplantLibraryManager
    {
        #region Singleton
        private static volatile ImplantLibraryManager _instance;
        /// <summary>
        /// The only instance of the class
        /// </summary>
        public static ImplantLibraryManager Instance
        {
            // Synchronized on a static accessor locks on the type for every call, so only one
            // instance is created even when the first accesses run concurrently.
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
        #endregion

        private const string MESH_DATA_KEYWORD_IMPLANT_CONFIG = "ImplantConfigLoadedFrom";

        /// <summary>
        /// This class only ever adds to this list and never clears it, so whoever reads
        /// ObjectsToDisposeManually is responsible for disposing and clearing it.
        /// </summary>
        private List<ViewerObject> _objectsToDisposeManually;
        /// <summary>
        /// List of objects that were removed from scene and shouldn't be used anymore
        /// </summary>
        public List<ViewerObject> ObjectsToDisposeManually
        {
            get { return _objectsToDisposeManually; }
        }

        /// <summary>
        /// Private constructor
        /// </summary>
        private ImplantLibraryManager()
        {
            _objectsToDisposeManually = new List<ViewerObject>();
        }

        /// <summary>
        /// Adds the ImplantConfig to a tooth and scene and checks/sets current setup status
        /// </summary>
        /// <param name="configToBeAdded">ImplantConfig to be added</param>
        /// <param name="type">ToothPartType for which the config is added</param>
        /// <param name="tooth">Tooth where the config is added</param>
        /// <param name="scene">Scene from where the tooth part from the config is added</param>
        /// <returns>ToothPart that was added or null</returns>
        public ToothPart AddImplantConfigToToothAndSceneAndCheckSetup(ImplantConfig configToBeAdded, ToothPartType type, Tooth tooth, Scene scene)
        {
            // Every public mutator starts with this call because the code below dereferences
            // tooth.ImplantConfigSetup without a null check.
            InitializeImplantConfigsAndSetup(tooth);

            ToothPart toothPart;
            // This predicate must stay identical to the one in the loop below. Because Any
            // succeeded, the loop always finds a set, so compatibleConfigSet is never null at the
            // load call. When several sets are compatible, the first one in setup order wins.
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => ImplantLibraryFilter.SelectedIsCompatible(c.ImplantConfig, configToBeAdded, isAbutment: c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.CustomAbutment || c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.ImplantMU)))
            {
                //compatible implantConfigSet found
                ImplantConfigSet compatibleConfigSet = null;
                foreach (ImplantConfigSet implantConfigSet in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    if (ImplantLibraryFilter.SelectedIsCompatible(implantConfigSet.ImplantConfig, configToBeAdded, isAbutment: implantConfigSet.ToothPartLoadedFromThisConfig.PartType == ToothPartType.CustomAbutment || implantConfigSet.ToothPartLoadedFromThisConfig.PartType == ToothPartType.ImplantMU))
                    {
                        compatibleConfigSet = implantConfigSet;
                        break;
                    }
                }
                // The requested part type is loaded through the compatible set's config, using the
                // part already loaded from that set.
                toothPart = compatibleConfigSet.ImplantConfig.LoadImplantPartFromCompatibleImplantConfig(scene, type, configToBeAdded, compatibleConfigSet.ToothPartLoadedFromThisConfig);
            }
            else
            {
                //no compatible implantConfigSet, load from the config itself
                toothPart = configToBeAdded.LoadImplantPart(scene, type);
            }

            // If loading returned null, the tooth, the setup and the support are left untouched.
            // Otherwise the old support is removed before the new set is inserted, so it is not
            // part of the incompatibility check, and a support for the new topmost config is
            // loaded afterwards.
            if (toothPart != null)
            {
                //remove old support
                RemoveOldSupport(tooth, scene);

                // The new set pairs the added config with the freshly loaded part. The part
                // carries the config descriptor under the same key that is used for parts loaded
                // from the prosthetic library.
                ImplantConfigSet newImplantConfigSet = new ImplantConfigSet(configToBeAdded, toothPart);
                //add implant to setup and returned incompatible setups
                List<ImplantConfigSet> incompatibleConfigs = tooth.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(newImplantConfigSet);

                //save config signature in mesh data
                toothPart.SetMeshData_String(MESH_DATA_KEYWORD_IMPLANT_CONFIG, configToBeAdded.CAMDescriptorForSelected);

                //add tooth part
                tooth.AddPart(toothPart);

                //remove incompatible configs and load support
                RemoveIncompatibleConfigsAndLoadSupportForTopmost(incompatibleConfigs, tooth, scene);

                //add analog if available
                if (type == ToothPartType.ImplantMU)
                {
                    // The analog is added by the same method, so this call removes and reloads the
                    // support once more. It uses whatever config is topmost after the support
                    // reload, not necessarily configToBeAdded.
                    AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.Analog, tooth, scene);
                }
            }
            return toothPart;
        }

        /// <summary>
        /// Removes the tooth part and its corresponding config from tooth and scene
        /// </summary>
        /// <param name="toothPart">ToothPart to be removed</param>
        /// <param name="tooth">Tooth where the toothPart and its corresponding config are removed from</param>
        /// <param name="scene">Scene from where the toothPart is removed</param>
        public void RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(ToothPart toothPart, Tooth tooth, Scene scene)
        {
            InitializeImplantConfigsAndSetup(tooth);

            //remove old support
            RemoveOldSupport(tooth, scene);

            // The part must belong to a set, compared by reference rather than Equals. The Single
            // call inside throws if more than one set references the same part.
            if (tooth.ImplantConfigSetup.GetConfig(toothPart.PartType) != null && tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => ReferenceEquals(c.ToothPartLoadedFromThisConfig, toothPart)))
            {
                //get incompatible implant config setups
                List<ImplantConfigSet> incompatibleConfigs = tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => ReferenceEquals(c.ToothPartLoadedFromThisConfig, toothPart)));
                //remove tooth part
                tooth.RemovePart(toothPart);
                //PlanningImplant specific since RemovePart doesn't remove toothPart from planningimplant and vice versa
                if (toothPart.ChildObjectParent != null)
                {
                    PlanningImplant pi = toothPart.ChildObjectParent as PlanningImplant;
                    if (pi != null)
                    {
                        pi.DeattachViewerObjectFromPlanningImplant(toothPart);
                    }
                }
                //dispose manually, since this will not happen in GCViewerObject
                _objectsToDisposeManually.Add(toothPart);
                //remove toothpart from here
                scene.RemoveObject(toothPart, false);

                //remove incompatible configs and load support
                RemoveIncompatibleConfigsAndLoadSupportForTopmost(incompatibleConfigs, tooth, scene);
            }
        }

        /// <summary>
        /// Removes the config and its toothpart(s) from the tooth and scene
        /// </summary>
        /// <param name="configToRemove">Config to be removed</param>
        /// <param name="tooth">Tooth where the tooth parts which are loaded from the config are removed from</param>
        /// <param name="scene">Scene from where the tooth parts are removed</param>
        public void RemoveImplantConfigAndItsCorrespondingToothPartFromToothAndScene(ImplantConfig configToRemove, Tooth tooth, Scene scene)
        {
            InitializeImplantConfigsAndSetup(tooth);

            //remove old support
            RemoveOldSupport(tooth, scene);

            // Sets are matched by reference, and every set that uses this config is removed, one
            // per part type loaded from it. The incompatible sets returned inside the loop are not
            // acted on. The empty list passed afterwards means that step only reloads the support
            // and updates tooth.ImplantConfig.
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => ReferenceEquals(c.ImplantConfig, configToRemove)))
            {
                //iterate in reverse (to be able to use tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs() here on a "synced" list)
                foreach (ImplantConfigSet configSet in Enumerable.Reverse(tooth.ImplantConfigSetup.CurrentImplantConfigSetup.ToList()))
                {
                    // Each removed part is queued for manual disposal before it leaves the scene,
                    // the same as in the other removal paths.
                    if (ReferenceEquals(configSet.ImplantConfig, configToRemove))
                    {
                        //remove tooth part
                        tooth.RemovePart(configSet.ToothPartLoadedFromThisConfig);
                        //dispose manually, since this will not happen in GCViewerObject
                        _objectsToDisposeManually.Add(configSet.ToothPartLoadedFromThisConfig);
                        //remove toothpart from here
                        scene.RemoveObject(configSet.ToothPartLoadedFromThisConfig, false);

                        //remove implant config and incompatible implant config setups
                        tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(configSet);
                    }
                }

                //remove incompatible configs and load support
                RemoveIncompatibleConfigsAndLoadSupportForTopmost(new List<ImplantConfigSet>(), tooth, scene);
            }
        }

        /// <summary>
        /// Replaces the config of the tooth part and updates it in the scene
        /// </summary>
        /// <param name="newConfig">New ImplantConfig</param>
        /// <param name="toothPart">Tooth part which is updated</param>
        /// <param name="tooth">Tooth where the old config is replaced in the setup of the tooth part and its corresponding toothPart is removed</param>
        /// <param name="scene">Scene where the toothPart is updated</param>
        /// <returns>The updated tooth part</returns>
        public ToothPart ReplaceConfigAndUpdateToothPart(ImplantConfig newConfig, ToothPart toothPart, Tooth tooth, Scene scene)
        {
            InitializeImplantConfigsAndSetup(tooth);

            ToothPart toothPartToReturn = null;

            // This predicate must match the one in the loop below, so that compatibleConfigSet is
            // never null. Here only CustomAbutment is treated as an abutment, while the add path
            // also counts ImplantMU.
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => ImplantLibraryFilter.SelectedIsCompatible(c.ImplantConfig, newConfig, isAbutment: c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.CustomAbutment)))
            {
                //compatible implantConfigSet found
                ImplantConfigSet compatibleConfigSet = null;
                foreach (ImplantConfigSet configSet in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    if (ImplantLibraryFilter.SelectedIsCompatible(configSet.ImplantConfig, newConfig, isAbutment: configSet.ToothPartLoadedFromThisConfig.PartType == ToothPartType.CustomAbutment))
                    {
                        compatibleConfigSet = configSet;
                        break;
                    }
                }
                // The new part is loaded in the existing part's type, so the result can replace
                // that part's mesh in place.
                toothPartToReturn = compatibleConfigSet.ImplantConfig.LoadImplantPartFromCompatibleImplantConfig(scene, toothPart.PartType, newConfig, compatibleConfigSet.ToothPartLoadedFromThisConfig);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(toothPart.PartType) != null)
            {
                //config for the part type found
                toothPartToReturn = tooth.ImplantConfigSetup.GetConfig(toothPart.PartType).LoadImplantPartFromCompatibleImplantConfig(scene, toothPart.PartType, newConfig, toothPart);
            }
            else
            {
                //no config for the part type
                toothPartToReturn = newConfig.LoadImplantPart(scene, toothPart.PartType);
            }

            // If nothing could be loaded, the existing part and the setup stay unchanged and null
            // is returned.
            if (toothPartToReturn != null)
            {
                //remove old support if the tooth part is not the abutment support
                if (toothPart.PartType != ToothPartType.WelnodorGingivaSTLTi)
                {
                    // When the replaced part is the WelnodorGingivaSTLTi support itself, it is
                    // kept. Its mesh is overwritten below instead of the part being removed.
                    RemoveOldSupport(tooth, scene);
                }

                //replace implant config and get returned incompatible implant config setups
                List<ImplantConfigSet> incompatibleConfigs = tooth.ImplantConfigSetup.ReplaceConfigAndReturnIncompatibleConfigs(new ImplantConfigSet(newConfig, toothPart));

                //copy the mesh of the loaded part to the existing part
                ReplaceMeshForToothPart(tooth, toothPartToReturn);

                //remove the loaded toothPart from scene, its mesh was copied to the existing part
                scene.RemoveObject(toothPartToReturn, true);

                //remove incompatible configs and load support
                RemoveIncompatibleConfigsAndLoadSupportForTopmost(incompatibleConfigs, tooth, scene);

                //check if the config for this part type is still there
                if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Count > 0 && tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any(c => c.ToothPartLoadedFromThisConfig.PartType == toothPart.PartType))
                {
                    //update all tooth parts above
                    ImplantConfigSet topMostConfigSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == toothPart.PartType);
                    // Single requires exactly one set for this part type. The code treats index +
                    // 1 as the part directly above it.
                    int indexOfConfigSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.IndexOf(topMostConfigSet);
                    if (indexOfConfigSet < tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Count - 1)
                    {
                        // The part above is re-replaced with its own config so it is reloaded
                        // against the new base. That call recurses in turn, so every level up to
                        // the top is refreshed, and each level removes and reloads the support
                        // again.
                        ReplaceConfigAndUpdateToothPart(tooth.ImplantConfigSetup.CurrentImplantConfigSetup[indexOfConfigSet + 1].ImplantConfig, tooth.ImplantConfigSetup.CurrentImplantConfigSetup[indexOfConfigSet + 1].ToothPartLoadedFromThisConfig, tooth, scene);
                    }
                }
            }
            return toothPartToReturn;
        }

        /// <summary>
        /// Returns true if the selected library entry and all its sub entries are found in accessible libraries and identical to the selection of (all) teethToCheck (e.g. stocked by the customer)
        /// </summary>
        /// <param name="configToCheck">The configuration that needs to be checked</param>
        /// <param name="teethToCheck">Teeth to check. If "null" is passed all teeth of all reference designators are checked</param>
        /// <param name="haltOnFirstProblem">Set to "true" in order to let this method exit early when it detects the first problem</param>
        /// <param name="out_configNotAvailable">"true" for each implant config which isn't available any more in any accessible library</param>
        /// <param name="out_configSignatureChanged">"true" if the configurations are different (even if config is available in a second library, e.g. stocked by the customer)</param>
        /// <param name="out_partsChanged">Contains all "teethToCheck" which have corrupted tooth parts</param>
        /// <param name="out_partsWithChangedPartInfo">Contains all tooth parts whose library part info differs from the one on disk</param>
        /// <returns>True if (all) "teethToCheck" and "configToCheck" are available, not corrupted and exactly identical to the available entries in the corresponding accessible libraries</returns>
        public bool IsLibraryAvailableAndOfIntegrity(ImplantConfig configToCheck, IEnumerable<Tooth> teethToCheck, bool haltOnFirstProblem, out bool? out_configNotAvailable, out bool? out_configSignatureChanged, out List<ToothPart> out_partsChanged, out List<ToothPart> out_partsWithChangedPartInfo)
        {
            // All outs are assigned up front so every return path leaves them defined. The flags
            // stay null, not false, when no problem was found, so callers should test them with ==
            // true.
            out_configNotAvailable = null;
            out_configSignatureChanged = null;
            out_partsChanged = new List<ToothPart>();
            out_partsWithChangedPartInfo = new List<ToothPart>();

            // A Premanufactured config may be checked without teeth. Any other library type
            // returns false for null or empty teeth, with all outs left null or empty.
            if (configToCheck == null || (configToCheck.SelectedLibraryEntry.LibraryType != ImplantLibraryType.Premanufactured && (teethToCheck == null || !teethToCheck.Any())))
            {
                return false;
            }

            try
            {
                // Only here can out_configNotAvailable become true. The method returns
                // immediately, so nothing else is checked.
                ImplantConfig sameConfig = DentalData.ImplantLibrary.FindAvailableImplantConfig(configToCheck, false);
                if (sameConfig == null)
                {
                    out_configNotAvailable = true;
                    return false;
                }

                //Check selection for the entire implant configuration
                if (!sameConfig.ConfigurationEquals(configToCheck, true))
                {
                    // Without haltOnFirstProblem, checking continues so that all part problems are
                    // still collected.
                    out_configSignatureChanged = true;
                    if (haltOnFirstProblem)
                    {
                        return false;
                    }
                }

                //Check selections for all relevant teeth
                List<ToothPart> teethToCheckParts = new List<ToothPart>();
                if (teethToCheck != null)
                {
                    foreach (Tooth tooth in teethToCheck)
                    {
                        IEnumerable<ToothPart> correspondingToothParts = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Where(configSet => ReferenceEquals(configSet.ImplantConfig, configToCheck) && configSet.ToothPartLoadedFromThisConfig != null).Select(configSet => configSet.ToothPartLoadedFromThisConfig);
                        if (correspondingToothParts.Any())
                        {
                            teethToCheckParts.AddRange(correspondingToothParts);
                        }
                    }
                }
                else
                {
                    // Reached only for Premanufactured configs, because of the guard above. The
                    // parts checked are those of anchor pins whose FixationConfig is this exact
                    // config instance.
                    teethToCheckParts.AddRange(ImplantPlanningHelper.AnchorPins.Where(ap => ReferenceEquals(ap.FixationConfig, configToCheck)).Select(c => c.ImplantConfigSetForThisPart.ToothPartLoadedFromThisConfig));
                }

                // A part can be gathered more than once, for example when a tooth is listed twice.
                // Distinct, using ToothPart's default equality, makes each part be checked and
                // reported once.
                List<ToothPart> teethToCheckPartsWithoutDuplicates = teethToCheckParts.Distinct().ToList();
                foreach (ToothPart toothPart in teethToCheckPartsWithoutDuplicates)
                {
                    // The expected file is the config's library directory plus the mesh file name
                    // for this part's type.
                    string pathOfTeethToCheckParts = Path.Combine(configToCheck.SelectedLibraryEntry.FullDirectoryName, configToCheck.GetFilenameOfTheMeshUsedFor(toothPart.PartType));

                    //Check if part is available
                    if (!Config.ApplicationSettings.LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref pathOfTeethToCheckParts, toothPart.Jaw, signalizeFileNotFounds: true)
                        || !toothPart.HashFromFileOnLoad_IsStillEqualTo(pathOfTeethToCheckParts))
                    {
                        // A part counts as changed if its path cannot be translated into the
                        // current installation or the file's hash differs from the one taken on
                        // load. The && short-circuit means the hash is only compared on a
                        // translated path. continue skips the part-info check for a part whose
                        // mesh already failed.
                        out_partsChanged.Add(toothPart);
                        if (haltOnFirstProblem)
                        {
                            return false;
                        }
                        continue;
                    }
                    //Check if part info is equal
                    string partInfoFilePath = pathOfTeethToCheckParts + LibraryPartInfo.FileExtension;
                    // The part info file is the translated mesh path with
                    // LibraryPartInfo.FileExtension appended.
                    bool partInfoExists = File.Exists(partInfoFilePath);
                    bool partInfoLoadedExists = toothPart.LibraryPartInfo != null;
                    // A mismatch is part info on only one side, or on both sides with a differing
                    // hash. When neither side has part info, the part passes.
                    if ((partInfoLoadedExists != partInfoExists) || (partInfoLoadedExists && partInfoExists && !toothPart.LibraryPartInfo.HashOnLoadMatchesFileOnDisk(partInfoFilePath)))
                    {
                        out_partsWithChangedPartInfo.Add(toothPart);
                        if (haltOnFirstProblem)
                        {
                            return false;
                        }
                    }
                }

                // In non-halting mode, problems are only recorded above, so the result has to be
                // derived from the outs here.
                if (out_configNotAvailable == true || out_configSignatureChanged == true || out_partsChanged.Any() || out_partsWithChangedPartInfo.Any())
                {
                    return false;
                }
                return true;
            }
            catch (FileUtils.CacheInvalidException)
            {
                // A CacheInvalidException yields false with the outs holding only what was found
                // before it was thrown.
                return false;
            }
        }

        /// <summary>
        /// Loads all missing ToothParts for the stock abutment from the prosthetics library and adds them to the tooth
        /// </summary>
        /// <param name="config">ImplantConfig from which the additional tooth parts are going to be loaded</param>
        /// <param name="tooth">Tooth where the tooth parts are going to be added</param>
        /// <param name="scene">Scene where the tooth parts are going to be loaded</param>
        /// <returns>ToothParts which are finally loaded and added to this tooth</returns>
        public List<ToothPart> LoadAllMissingPartsFromProstheticLibrary(ImplantConfig config, Tooth tooth, Scene scene)
        {
            // On null input nothing is initialized and an empty list is returned.
            if (config == null || tooth == null || scene == null)
            {
                return new List<ToothPart>();
            }

            InitializeImplantConfigsAndSetup(tooth);

            List<ToothPart> toothPartsToReturn = new List<ToothPart>();

            // Extra parts are loaded only for Manufactured configs that define a
            // WelnodorGingivaSTLTi mesh. The removal method below uses the same condition.
            if (!String.IsNullOrWhiteSpace(config.GetFilenameOfTheMeshUsedFor(ToothPartType.WelnodorGingivaSTLTi)) && config.SelectedLibraryEntry.LibraryType == ImplantLibraryType.Manufactured)
            {
                foreach (ToothPartType implantTypeFromConfigToBeLoaded in ToothPartTypeCollection.ImplantPartsToLoadFromLibrary)
                {
                    // Only types missing from the tooth are loaded, so calling this again adds
                    // nothing twice.
                    if (!tooth.Parts.Any(p => p.PartType == implantTypeFromConfigToBeLoaded))
                    {
                        //load the missing part from the first compatible implantConfigSet
                        foreach (ImplantConfigSet implantConfigSet in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                        {
                            // Sets are tried in setup order. If loading from a compatible set
                            // returns null, the next compatible set is tried, and break happens
                            // only after a successful load.
                            if (ImplantLibraryFilter.SelectedIsCompatible(implantConfigSet.ImplantConfig, config, isAbutment: true))
                            {
                                //compatible to implantConfigSet found
                                ToothPart toothPartLikeTheNeeded = implantTypeFromConfigToBeLoaded == ToothPartType.Support ? tooth[ToothPartType.CustomAbutment] : implantConfigSet.ToothPartLoadedFromThisConfig;
                                // A Support part is loaded using the tooth's CustomAbutment part.
                                // Every other type uses the part of the compatible set.
                                ToothPart toothPart = implantConfigSet.ImplantConfig.LoadImplantPartFromCompatibleImplantConfig(scene, implantTypeFromConfigToBeLoaded, config, toothPartLikeTheNeeded);
                                if (toothPart != null)
                                {
                                    //save config signature in mesh data
                                    toothPart.SetMeshData_String(MESH_DATA_KEYWORD_IMPLANT_CONFIG, config.CAMDescriptorForSelected);

                                    //add toothpart, but don't add the implantConfigSet to the tooth
                                    tooth.AddPart(toothPart);
                                    // These parts are added to the tooth without an
                                    // ImplantConfigSet, so setup-based removal paths do not see
                                    // them. The method below removes them by type.
                                    toothPartsToReturn.Add(toothPart);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return toothPartsToReturn;
        }

        /// <summary>
        /// Removes all additionally from the prosthetics library loaded ToothParts for the stock abutment from the tooth
        /// </summary>
        /// <param name="config">ImplantConfig from which the loaded tooth parts are going to be removed</param>
        /// <param name="tooth">Tooth where the tooth parts are removed from</param>
        /// <param name="scene">Scene where from the tooth parts are going to be removed</param>
        public void RemoveAllAdditionallyLoadedPartsFromProstheticLibrary(ImplantConfig config, Tooth tooth, Scene scene)
        {
            // A null config also passes this test, so then all matching types are removed
            // regardless of the library condition.
            if (config == null || (!String.IsNullOrWhiteSpace(config.GetFilenameOfTheMeshUsedFor(ToothPartType.WelnodorGingivaSTLTi)) && config.SelectedLibraryEntry.LibraryType == ImplantLibraryType.Manufactured))
            {
                foreach (ToothPartType implantTypeFromConfigLoadedFromLibrary in ToothPartTypeCollection.ImplantPartsToLoadFromLibrary)
                {
                    ToothPart toothPart = tooth.GetPartByType(implantTypeFromConfigLoadedFromLibrary);
                    // CustomAbutment and the types in
                    // LoadAbutmentSupportForPlannedImplantsModifiedPartsBeforeAccept are kept on
                    // the tooth.
                    if (toothPart != null && implantTypeFromConfigLoadedFromLibrary != ToothPartType.CustomAbutment && !ToothPartTypeCollection.LoadAbutmentSupportForPlannedImplantsModifiedPartsBeforeAccept.Contains(implantTypeFromConfigLoadedFromLibrary))
                    {
                        // Any sets referring to this part type are removed before the part, so the
                        // setup never points at a part that is no longer on the tooth.
                        tooth.ImplantConfigSetup.CurrentImplantConfigSetup.RemoveAll(c => c.ToothPartLoadedFromThisConfig.PartType == implantTypeFromConfigLoadedFromLibrary);
                        tooth.RemovePart(toothPart);
                        //dispose manually, since this will not happen in GCViewerObject
                        _objectsToDisposeManually.Add(toothPart);
                        //remove toothpart from here
                        scene.RemoveObject(toothPart, false);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the mesh of the tooth part with the mesh of the passed tooth part
        /// </summary>
        /// <param name="tooth">Tooth where the tooth part is updated</param>
        /// <param name="toothPartToCopyMeshFrom">Tooth part which contains an updated mesh that should be copied to another version of the same tooth part in the "tooth"</param>
        private void ReplaceMeshForToothPart(Tooth tooth, ToothPart toothPartToCopyMeshFrom)
        {
            // The target is looked up by part type, not by reference, so the first part of that
            // type on the tooth is the one overwritten.
            ToothPart toothPartToUpdate = tooth.GetPartByType(toothPartToCopyMeshFrom.PartType);
            if (toothPartToUpdate != null)
            {
                toothPartToUpdate.CopyMeshFrom(toothPartToCopyMeshFrom);
                toothPartToUpdate.FileName = toothPartToCopyMeshFrom.FileName;

                // This runs after the mesh copy, so the accelerators are built from the new
                // geometry.
                toothPartToUpdate.InitMeshAccelerators();

                toothPartToUpdate.AxisOcclusal = toothPartToCopyMeshFrom.AxisOcclusal;

                // The part info is cloned because the source part is removed from the scene
                // straight after this copy.
                toothPartToUpdate.LibraryPartInfo = toothPartToCopyMeshFrom.LibraryPartInfo == null ? null : (LibraryPartInfo)toothPartToCopyMeshFrom.LibraryPartInfo.Clone();
            }
        }

        /// <summary>
        /// Removes incompatible implant configs and all tooth parts of them and load new support
        /// </summary>
        /// <param name="incompatibleConfigs">ImplantConfigSets which should be removed due to incompatibilities</param>
        /// <param name="tooth">Tooth where the incompatible configs and all tooth parts of them and new support is removed/loaded</param>
        /// <param name="scene">Scene where the tooth parts of all relevant configs are removed and new support is loaded</param>
        private void RemoveIncompatibleConfigsAndLoadSupportForTopmost(List<ImplantConfigSet> incompatibleConfigs, Tooth tooth, Scene scene)
        {
            foreach (ImplantConfigSet incompatibleConfigSet in incompatibleConfigs)
            {
                //remove incompatible tooth part
                tooth.RemovePart(incompatibleConfigSet.ToothPartLoadedFromThisConfig);
                //dispose manually, since this will not happen in GCViewerObject
                _objectsToDisposeManually.Add(incompatibleConfigSet.ToothPartLoadedFromThisConfig);
                //remove toothpart from here
                scene.RemoveObject(incompatibleConfigSet.ToothPartLoadedFromThisConfig, false);

                // The incompatible sets returned here are not removed in turn; only the list
                // passed in is processed.
                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(incompatibleConfigSet);
            }

            // This always runs, even for an empty list, so callers also rely on it for the support
            // reload and for updating tooth.ImplantConfig.
            AddAbutmentSupportIfAvailable(tooth, scene);
        }

        /// <summary>
        /// Inits the ImplantConfigSetup of the tooth if not set yet
        /// </summary>
        /// <param name="tooth">Tooth whose ImplantConfigSetup is initialized if not set yet</param>
        private void InitializeImplantConfigsAndSetup(Tooth tooth)
        {
            if (tooth.ImplantConfigSetup == null)
            {
                tooth.ImplantConfigSetup = new ImplantConfigSetup();
            }
        }

        /// <summary>
        /// Removes the old support of the tooth
        /// </summary>
        /// <param name="tooth">Tooth where the old support is removed</param>
        /// <param name="scene">Scene where the old support is removed from</param>
        private void RemoveOldSupport(Tooth tooth, Scene scene)
        {
            // Only the first support kind found is removed, in the order stock abutment support,
            // abutment support, logo, fixation support. Each branch's Single requires exactly one
            // set of that part type. The incompatible sets returned by the removal are ignored.
            if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.StockAbutmentSupport) != null)
            {
                //if there is a stock abutment support, remove that one;
                ImplantConfigSet implantConfigSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.StockAbutmentSupport);
                //remove support
                tooth.RemovePart(implantConfigSet.ToothPartLoadedFromThisConfig);
                //dispose manually, since this will not happen in GCViewerObject
                _objectsToDisposeManually.Add(implantConfigSet.ToothPartLoadedFromThisConfig);
                //remove toothpart from here
                scene.RemoveObject(implantConfigSet.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(implantConfigSet);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.WelnodorGingivaSTLTi) != null)
            {
                //if there is an abutment support, remove that one;
                ImplantConfigSet implantConfigSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.WelnodorGingivaSTLTi);
                //remove support
                tooth.RemovePart(implantConfigSet.ToothPartLoadedFromThisConfig);
                //dispose manually, since this will not happen in GCViewerObject
                _objectsToDisposeManually.Add(implantConfigSet.ToothPartLoadedFromThisConfig);
                //remove toothpart from here
                scene.RemoveObject(implantConfigSet.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(implantConfigSet);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.Logo) != null)
            {
                //if there is a LogoSupport, remove that one;
                ImplantConfigSet implantConfigSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.Logo);
                //remove support
                tooth.RemovePart(implantConfigSet.ToothPartLoadedFromThisConfig);
                //dispose manually, since this will not happen in GCViewerObject
                _objectsToDisposeManually.Add(implantConfigSet.ToothPartLoadedFromThisConfig);
                //remove toothpart from here
                scene.RemoveObject(implantConfigSet.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(implantConfigSet);
            }
            else if (tooth.ImplantConfigSetup.GetConfig(ToothPartType.FixationSupport) != null)
            {
                //if there is a fixation support, remove that one;
                ImplantConfigSet implantConfigSet = tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Single(c => c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.FixationSupport);
                //remove support
                tooth.RemovePart(implantConfigSet.ToothPartLoadedFromThisConfig);
                //dispose manually, since this will not happen in GCViewerObject
                _objectsToDisposeManually.Add(implantConfigSet.ToothPartLoadedFromThisConfig);
                //remove toothpart from here
                scene.RemoveObject(implantConfigSet.ToothPartLoadedFromThisConfig, false);

                tooth.ImplantConfigSetup.RemoveConfigAndReturnIncompatibleConfigs(implantConfigSet);
            }

        }

        /// <summary>
        /// Checks the setup for an abutment support and adds the support of the topmost config if the setup has none yet
        /// </summary>
        /// <param name="tooth">Tooth whose implantconfig setup gets checked for an abutment support</param>
        /// <param name="scene">Scene where the support is added</param>
        public void AddAbutmentSupportIfAvailable(Tooth tooth, Scene scene)
        {
            //check the topmost part to add the support in the right place or not
            if (tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Any())
            {
                // Unlike the mutators, this public method does not initialize the setup, so
                // tooth.ImplantConfigSetup must be non-null. The support file the topmost config
                // provides picks the kind: WelnodorGingivaSTLTi first, then stock abutment support,
                // then fixation support.
                if (!tooth.ImplantConfigSetup.IsAbutmentSupportPartOfSetup)
                {
                    //add the support provided by the topmost config
                    if (!String.IsNullOrEmpty(tooth.ImplantConfigSetup.TopMost.ImplantConfig.GetFilenameOfTheMeshUsedFor(ToothPartType.WelnodorGingivaSTLTi)))
                    {
                        try
                        {
                            // The nested add ends in
                            // RemoveIncompatibleConfigsAndLoadSupportForTopmost and so re-enters
                            // this method. Only the checks above stop that from repeating.
                            AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.WelnodorGingivaSTLTi, tooth, scene);
                        }
                        catch (FileUtils.CacheInvalidException exc)
                        {
                            // On a stale cache, the exception's ValidConfig is used for one retry.
                            // Exceptions thrown by the retry propagate to the caller.
                            if (exc.ValidConfig != null)
                            {
                                AddImplantConfigToToothAndSceneAndCheckSetup(exc.ValidConfig as ImplantConfig, ToothPartType.WelnodorGingivaSTLTi, tooth, scene);
                            }
                        }
                    }
                    else if (!String.IsNullOrEmpty(tooth.ImplantConfigSetup.TopMost.ImplantConfig.SelectedStockAbutmentSupportFileName))
                    {
                        try
                        {
                            AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.StockAbutmentSupport, tooth, scene);
                        }
                        catch (FileUtils.CacheInvalidException exc)
                        {
                            if (exc.ValidConfig != null)
                            {
                                AddImplantConfigToToothAndSceneAndCheckSetup(exc.ValidConfig as ImplantConfig, ToothPartType.StockAbutmentSupport, tooth, scene);
                            }
                        }
                    }
                    else if (!String.IsNullOrEmpty(tooth.ImplantConfigSetup.TopMost.ImplantConfig.SelectedFixationSupportFilename))
                    {
                        try
                        {
                            AddImplantConfigToToothAndSceneAndCheckSetup(tooth.ImplantConfigSetup.TopMost.ImplantConfig, ToothPartType.FixationSupport, tooth, scene);
                        }
                        catch (FileUtils.CacheInvalidException exc)
                        {
                            if (exc.ValidConfig != null)
                            {
                                AddImplantConfigToToothAndSceneAndCheckSetup(exc.ValidConfig as ImplantConfig, ToothPartType.FixationSupport, tooth, scene);
                            }
                        }
                    }
                }
            }

            //set tooth's config to the one of topmost
            if (tooth.ImplantConfigSetup.TopMost != null)
            {
                // When the setup has no topmost set, the tooth keeps its previous ImplantConfig.
                tooth.ImplantConfig = tooth.ImplantConfigSetup.TopMost.ImplantConfig;
            }
        }

        [Obsolete("AddAbutmentSupportToMUAbutmentIfAvailableInProstheticsLibrary(...) is deprecated, DO NOT USE AT THE MOMENT.")]
        private void AddAbutmentSupportToMUAbutmentIfAvailableInProstheticsLibrary(Tooth tooth, Scene scene)
        {
            ImplantConfig stockAbutmentConfig = tooth.ImplantConfigs.StockAbutmentConfig;
            if (stockAbutmentConfig != null)
            {
                ImplantConfig compatibleSupportConfig = FindLibraryWithCompatibleAbutmentSupport(stockAbutmentConfig, ImplantLibrary.ProstheticEntries);
                if (compatibleSupportConfig != null)
                {
                    AddImplantConfigToToothAndSceneAndCheckSetup(compatibleSupportConfig, ToothPartType.WelnodorGingivaSTLTi, tooth, scene);
                }
            }
        }

        [Obsolete("FindLibraryWithCompatibleAbutmentSupport(...) is deprecated, DO NOT USE AT THE MOMENT.")]
        private ImplantConfig FindLibraryWithCompatibleAbutmentSupport(ImplantConfig configToFindSupportFor, IEnumerable<ImplantLibraryEntry> libraries)
        {
            ImplantConfig matchingConfig = null;

            IEnumerable<IImplantLibraryEntry> supportCompatibleEntries = ImplantLibraryFilter.CompatibleFilter(configToFindSupportFor, libraries);
            if (supportCompatibleEntries.Any())
            {
                foreach (IImplantLibraryEntry libraryEntry in supportCompatibleEntries)
                {
                    ImplantLibraryEntry supportCompatibleLib = libraryEntry as ImplantLibraryEntry;
                    if (((IImplantLibraryEntry)supportCompatibleLib).IsOrContainsEntryWithRequiredParts(ToothPartType.WelnodorGingivaSTLTi))
                    {
                        foreach (IImplantLibraryEntry typeEntry in ImplantLibraryFilter.CompatibleFilter(configToFindSupportFor, supportCompatibleLib.TypeEntries))
                        {
                            ImplantTypeConfig supportCompatibleType = typeEntry as ImplantTypeConfig;
                            if (supportCompatibleType != null && ((IImplantLibraryEntry)supportCompatibleType).IsOrContainsEntryWithRequiredParts(ToothPartType.WelnodorGingivaSTLTi))
                            {
                                foreach (IImplantLibraryEntry subtypeEntry in ImplantLibraryFilter.CompatibleFilter(configToFindSupportFor, supportCompatibleType.SubtypeEntries))
                                {
                                    ImplantSubtypeConfig supportCompatibleSubtype = subtypeEntry as ImplantSubtypeConfig;
                                    if (supportCompatibleSubtype != null && ((IImplantLibraryEntry)supportCompatibleSubtype).IsOrContainsEntryWithRequiredParts(ToothPartType.WelnodorGingivaSTLTi))
                                    {
                                        matchingConfig = new ImplantConfig();
                                        matchingConfig.SetSelectedRecursive(subtypeEntry);
                                        // The first compatible subtype ends the search either way.
                                        // The subtype is selected if it holds the
                                        // WelnodorGingivaSTLTi part; otherwise its type entry is
                                        // selected.
                                        return matchingConfig;
                                    }
                                    else
                                    {
                                        matchingConfig = new ImplantConfig();
                                        matchingConfig.SetSelectedRecursive(typeEntry);
                                        return matchingConfig;
                                    }
                                }
                            }
                            else
                            {
                                // A compatible type without the required part makes the whole
                                // library entry the selection.
                                matchingConfig = new ImplantConfig();
                                matchingConfig.SetSelectedRecursive(libraryEntry);
                                return matchingConfig;
                            }
                        }
                    }
                }
            }
            return matchingConfig;
        }
    }
}
