/*
 * Saves, restores and compares per-tooth construction parameter values, and derives slider and
 * on/off settings from the parameters of a set of teeth. A backup maps each tooth to a map from
 * parameter to value, with null marking a parameter the tooth did not have. Restore writes those
 * values back, and the comparison reports whether any of them differ now.
 * ConfigureValueSliderFromParam merges the teeth's ranges, common value and step size into one
 * slider, then sets its auto-complete context from the teeth's materials. The remaining methods
 * reduce a numeric parameter across teeth to a boolean, reading positive as on and negative as
 * off.
 */
using DentalConfig.MathUtils;
using DentalData;
using DentalGUIHelper;
using DentalProcessors.Models.Interface;
using EnumerableExtensions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DentalHelperLib;

internal class ConstructionParamService : IConstructionParamService
{
    // ---- create backups ----

    public DentalHelperLib.ConstructionParamBackupModel CreateConstructionParamBackup(IEnumerable<Tooth> teeth, IEnumerable<ConstructionParam> paramsToBackup)
    {
        if (teeth is null) throw new ArgumentNullException(nameof(teeth));
        if (paramsToBackup is null) throw new ArgumentNullException(nameof(paramsToBackup));

        return new ConstructionParamBackupModel(
            teeth.ToImmutableDictionary(
                t => t,
                t => CreateConstructionParamBackupForTooth(t, paramsToBackup)
            )
        );
    }

    public DentalHelperLib.ConstructionParamSingleToothBackupModel CreateConstructionParamBackupForTooth(Tooth tooth, IEnumerable<ConstructionParam> paramsToBackup)
    {
        if (tooth is null) throw new ArgumentNullException(nameof(tooth));
        if (paramsToBackup is null) throw new ArgumentNullException(nameof(paramsToBackup));

        // A parameter missing on the tooth is stored as null, so later comparisons can tell "was
        // absent" apart from any number.
        return new ConstructionParamSingleToothBackupModel(
            paramsToBackup.ToImmutableDictionary(
                param => param,
                param => tooth.ConstructionParameters.ContainsKey(param) ?
                    tooth.GetConstructionParam(param) :
                    (double?)null
            )
        );
    }

    public DentalHelperLib.ConstructionParamBackupModel CreateConstructionParamBackup(IIProcessor processor)
    {
        if (processor is null) throw new ArgumentNullException(nameof(processor));

        // Only the parameters the processor reports as modified are saved, and only for the
        // processor's applicable teeth.
        return CreateConstructionParamBackup(processor.ApplicableTeeth, processor.GetModifiedConstructionParameters());
    }

    // ---- restore from backups ----

    public void RestoreConstructionParamBackup(DentalHelperLib.ConstructionParamBackupModel backup)
    {
        if (backup == null)
        {
            return;
        }

        // Values go back onto the same tooth objects used as keys; teeth that are not in the
        // backup are left untouched.
        backup.Values.ForEach(kvp =>
        {
            RestoreConstructionParamBackupForTooth(kvp.Key, kvp.Value);
        });
    }

    public void RestoreConstructionParamBackupForTooth(Tooth tooth, DentalHelperLib.ConstructionParamSingleToothBackupModel backup)
    {
        if (tooth is null) throw new ArgumentNullException(nameof(tooth));

        if (backup == null)
        {
            return;
        }

        backup.Values.ForEach(kvp =>
        {
            tooth.SetConstructionParam(kvp.Key, kvp.Value);
        });
    }

    // ---- compare with backups ----

    public bool AreParametersChangedSinceBackup(DentalHelperLib.ConstructionParamBackupModel backup)
    {
        if (backup == null)
        {
            return false;
        }

        // True as soon as one tooth differs; an empty or null backup counts as unchanged.
        return backup.Values.Any(kvp =>
        {
            return AreParametersChangedSinceBackup(kvp.Key, kvp.Value);
        });
    }

    public bool AreParametersChangedSinceBackup(Tooth tooth, DentalHelperLib.ConstructionParamSingleToothBackupModel backup)
    {
        if (tooth is null) throw new ArgumentNullException(nameof(tooth));

        if (backup == null)
        {
            return false;
        }

        // Changed means the value was set at backup time and the parameter is now absent, or it
        // was absent and now exists, or both exist and are not almost equal; e.g. backed up 0.5
        // and now 0.7 is a change, while null that is still absent is not.
        return backup.Values.Any(kvp =>
        {
            return (!tooth.ConstructionParameters.ContainsKey(kvp.Key) && kvp.Value != null) ||
                   (tooth.ConstructionParameters.ContainsKey(kvp.Key) &&
                    (kvp.Value == null || !tooth.GetConstructionParam(kvp.Key).IsAlmostEqual(kvp.Value.Value)));
        });
    }

    // ---- processor configuration related ----

    public void ConfigureValueSliderFromParam(List<Tooth> teeth, ConstructionParam c, IValueSlider vs, IIProcessor processor, bool raiseEventChanged = false)
    {
        // An empty list cannot supply a range or a common value, so it is rejected before any
        // slider property is touched.
        if (teeth.Count == 0)
        {
            throw new Exception("Cannot configure ValueSlider from empty tooth list!");
        }

        if (processor != null)
        {
            // The processor may map the generic parameter to a derived one; all later lookups,
            // including the auto-complete context, use the derived name.
            c = processor.DerivedProcessorConstructionParamName(c);
        }

        // The range is the overlap of the per-tooth ranges: teeth allowing 0.3–1.0 and 0.5–1.2
        // give a slider from 0.5 to 1.0.
        double minValue = IProcessor.GetHighestParameterMinimumForTeeth(teeth, c);
        double maxValue = IProcessor.GetLowestParameterMaximumForTeeth(teeth, c);
        var commonParam = IProcessor.GetCommonParameterForTeeth(teeth, c);
        var stepLimit = IProcessor.GetLowestParameterStepSizeForTeeth(teeth, c);

        // The default value is taken from the stored original parameters only when this setting is
        // on; with no common stored value it is cleared to null.
        if (DentalData.Config.ApplicationSettings.ProcessorControlSliderInitializeAlsoTheDefaultValuePropertyFromOriginallyLoadedParameters)
        {
            var oldParam = IProcessor.GetCommonOldStoredConstructionParamFromHiddenStorageForTeeth(teeth, c);
            if (oldParam != null)
            {
                vs.DefaultValue = oldParam;
            }
            else
            {
                vs.DefaultValue = null;
            }
        }

        vs.ConfigureSlider(minValue, maxValue, commonParam, raiseEventChanged: raiseEventChanged, stepLimit: stepLimit);

        // When there is no dependency property, restrict by minValue, maxValue and common parameter:
        if (!UIHelper.HasDependencyPropertyBinding(vs as System.Windows.DependencyObject, System.Windows.UIElement.IsEnabledProperty))
        {
            if (commonParam.HasValue && double.IsNaN(commonParam.Value))
            {
                // mixed
                vs.IsEnabled = false;
            }

            // An empty or inverted range, such as 0.5 to 0.5, disables the slider and returns
            // before the auto-complete context is set.
            if (teeth.Count == 0 || minValue >= maxValue)
            {
                // E.g. no more find data or not enabled
                vs.IsEnabled = false;
                return;
            }
            else
            {
                vs.IsEnabled = !(commonParam.HasValue && double.IsNaN(commonParam.Value));
            }
        }

        SetMaterialDependentAutoCompleteContext(teeth, c, vs, processor);
    }

    private void SetMaterialDependentAutoCompleteContext(List<Tooth> teeth, ConstructionParam c, IValueSlider vs, DentalProcessors.Models.Interface.IIProcessor Processor)
    {
        // Crown-like types whose material is left out of the auto-complete context whenever the
        // teeth also include some other type.
        List<ReconstructionType> ignoredTypes = new List<ReconstructionType>()
        {
            ReconstructionType.CROWN,
            ReconstructionType.SPLITCROWN,
            ReconstructionType.SUPERCROWN,
            ReconstructionType.INLAY,
            ReconstructionType.ONLAY
        };

        // When every tooth is of an ignored type, their materials are used after all, so the
        // material list is not left empty.
        var onlyIgnored = teeth.All(t => ignoredTypes.Contains(t.ReconstructionType));
        var uniqueMaterials = new List<string>();

        foreach (var tooth in teeth)
        {
            // When there are ignored elements in the combination, we should not accept them for the parameters
            // I.e. when we have only ignored types, then accept the material, otherwhise not.
            if (!onlyIgnored && ignoredTypes.Contains(tooth.ReconstructionType))
            {
                continue;
            }

            var materialName = GetMaterialName(tooth, c, Processor);
            if (string.IsNullOrEmpty(materialName))
            {
                materialName = "undefined";
            }
            materialName = materialName.ToLowerInvariant();
            if (!uniqueMaterials.Contains(materialName))
            {
                uniqueMaterials.Add(materialName);
            }
        }

        // For example, two counted teeth with materials "Zirconia" and "" give the parameter name
        // followed by "_zirconia_undefined"; materials are matched without regard to case and kept
        // in tooth order.
        var autoCompleteContext = c.ToString();
        if (uniqueMaterials.Count > 0 && vs.AutoCompleteContextIsMaterialDependent)
        {
            autoCompleteContext += "_" + string.Join("_", uniqueMaterials.ToArray());
        }

        vs.AutoCompleteContext = autoCompleteContext;
    }

    /// <summary>
    /// Chooses the material a parameter belongs to from its name after processor derivation: names
    /// containing "Overpress" use the overpress material, names containing "Abutment" or
    /// "Emergence" use the abutment material, and all others use the main material.
    /// </summary>
    private string GetMaterialName(Tooth tooth, ConstructionParam c, DentalProcessors.Models.Interface.IIProcessor processor)
    {
        if (processor != null)
        {
            c = processor.DerivedProcessorConstructionParamName(c);
        }

        var paramName = c.ToString();
        if (paramName.Contains("Overpress"))
        {
            return tooth.MaterialNameOverpress;
        }
        else if (paramName.Contains("Abutment") || paramName.Contains("Emergence"))
        {
            return tooth.MaterialAbutment;
        }
        else
        {
            return tooth.MaterialName;
        }
    }

    /// <summary>
    /// True when any tooth turns the parameter on: a positive value, or zero or unset while
    /// defaultValueFromSetting is true. For example, values [unset, -1] give false with default
    /// false and true with default true. An empty list gives false.
    /// </summary>
    public bool CombinedEnabledParameterForAnyTeeth(List<Tooth> teeth, ConstructionParam param, bool defaultValueFromSetting)
    {
        foreach (var tooth in teeth)
        {
            var paramVal = tooth.GetConstructionParamIfSet(param);
            if (paramVal != null)
            {
                if (paramVal.Value > 0)
                {
                    return true;
                }
                else if (paramVal.Value == 0 && defaultValueFromSetting)
                {
                    return true;
                }
            }
            else if (defaultValueFromSetting)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// False when any tooth turns the parameter off: a negative value, or zero or unset while
    /// defaultValueFromSetting is false. For example, [2, 0] with default false fails at the second
    /// tooth. An empty list gives true.
    /// </summary>
    public bool CombinedEnabledParameterForAllTeeth(List<Tooth> teeth, ConstructionParam param, bool defaultValueFromSetting)
    {
        foreach (var tooth in teeth)
        {
            var paramVal = tooth.GetConstructionParamIfSet(param);
            if (paramVal != null)
            {
                if (paramVal.Value < 0)
                {
                    return false;
                }
                else if (paramVal.Value == 0 && !defaultValueFromSetting)
                {
                    return false;
                }
            }
            else if (!defaultValueFromSetting)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only the first tooth whose value is set and not NaN decides: negative gives false, zero
    /// gives defaultValue, positive gives true. For example, [unset, NaN, -1, 2] gives false. With
    /// no such tooth, defaultValue is returned.
    /// </summary>
    public bool GetCombinedParameterForAllTeeth(IEnumerable<Tooth> teeth, ConstructionParam param, bool defaultValue)
    {
        foreach (var tooth in teeth)
        {
            var paramVal = tooth.GetConstructionParamIfSet(param);
            if (paramVal != null && !double.IsNaN(paramVal.Value))
            {
                var val = paramVal.Value;
                if (val < 0)
                {
                    return false;
                }
                else if (val == 0)
                {
                    return defaultValue;
                }
                else if (val > 0)
                {
                    return true;
                }
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// The first tooth with any set value decides. NaN, the mixed marker, gives null, and other
    /// values are read as in GetCombinedParameterForAllTeeth. For example, [unset, NaN, 1] gives
    /// null.
    /// </summary>
    public bool? GetCombinedNullableParameterForAllTeeth(IEnumerable<Tooth> teeth, ConstructionParam param, bool? defaultValue)
    {
        foreach (var tooth in teeth)
        {
            var paramVal = tooth.GetConstructionParamIfSet(param);
            if (paramVal != null)
            {
                if (double.IsNaN(paramVal.Value))
                {
                    return null;
                }
                else
                {
                    var val = paramVal.Value;
                    if (val < 0)
                    {
                        return false;
                    }
                    else if (val == 0)
                    {
                        return defaultValue;
                    }
                    else if (val > 0)
                    {
                        return true;
                    }
                }
            }
        }
        return defaultValue;
    }
}

/// <summary>
/// The backed-up values of one tooth; a null value means the parameter was absent when the backup
/// was taken.
/// </summary>
public record ConstructionParamSingleToothBackupModel(IReadOnlyDictionary<ConstructionParam, double?> Values);
