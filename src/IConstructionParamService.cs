using System.Collections.Generic;
using DentalData;
using DentalGUIHelper;
using DentalProcessors.Models.Interface;

namespace DentalHelperLib;

/// <summary>
/// Reads and applies construction parameters across sets of teeth, and backs them up, restores them
/// and compares them.
/// </summary>
public interface IConstructionParamService
    {
    /// <summary>
    /// Configure a value slider based on the values of a given construction parameter 
    /// </summary>
    /// <param name="teeth"></param>
    /// <param name="c"></param>
    /// <param name="vs"></param>
    /// <param name="Processor"></param>
    /// <param name="raiseEventChanged"></param>
    void ConfigureValueSliderFromParam(List<Tooth>       teeth, ConstructionParam c, IValueSlider vs,
                                       IIProcessor Processor, bool                 raiseEventChanged = false);

    /// <summary>
    /// Returns the combined enabled state of a construction parameter for any given tooth.
    /// This is used to determine if a parameter should be enabled in the UI for any of the selected teeth.
    /// </summary>
    /// <param name="teeth"></param>
    /// <param name="param"></param>
    /// <param name="defaultValueFromSetting">Value of false is returned if one tooth has this param disabled and one
    ///     tooth has it explicit disabled; In a setting based dialog e.g. this parameter is set to false</param>
    /// <returns></returns>
    bool CombinedEnabledParameterForAnyTeeth(List<Tooth>       teeth, ConstructionParam param,
                                             bool              defaultValueFromSetting);

    /// <summary>
    /// Returns the combined enabled state of a construction parameter for any given tooth.
    /// This is used to determine if a parameter should be enabled in the UI for any of the selected teeth.
    /// </summary>
    /// <param name="teeth"></param>
    /// <param name="param"></param>
    /// <param name="defaultValueFromSetting">Value of false is returned if one tooth has this param disabled and one
    ///     tooth has it explicit disabled; In a setting based dialog e.g. this parameter is set to false</param>
    /// <returns></returns>
    bool CombinedEnabledParameterForAllTeeth(List<Tooth> teeth, ConstructionParam param,
                                             bool        defaultValueFromSetting);

    ConstructionParamBackupModel CreateConstructionParamBackup(IIProcessor processor);

    /// <summary>
    /// A single-tooth backup pairs with RestoreConstructionParamBackupForTooth and the Tooth
    /// overload of AreParametersChangedSinceBackup.
    /// </summary>
    ConstructionParamSingleToothBackupModel CreateConstructionParamBackupForTooth(
        Tooth                            tooth,
        IEnumerable<ConstructionParam> paramsToBackup);

    ConstructionParamBackupModel CreateConstructionParamBackup(IEnumerable<Tooth>     teeth,
                                                               IEnumerable<ConstructionParam> paramsToBackup);

    /// <summary>
    /// The whole-set backup model is restored here; single-tooth models go through
    /// RestoreConstructionParamBackupForTooth.
    /// </summary>
    void RestoreConstructionParamBackup(ConstructionParamBackupModel backupMayBeNull);

    /// <summary>
    /// The backup parameter is declared nullable, so implementations must handle a missing backup.
    /// </summary>
    void RestoreConstructionParamBackupForTooth(              Tooth                                                tooth,
                                                ConstructionParamSingleToothBackupModel? backupMayBeNull);

    /// <summary>
    /// Use a backup made by CreateConstructionParamBackup; the per-tooth check takes the
    /// single-tooth model.
    /// </summary>
    bool AreParametersChangedSinceBackup(ConstructionParamBackupModel backupMayBeNull);

    bool AreParametersChangedSinceBackup(Tooth tooth, ConstructionParamSingleToothBackupModel backupMayBeNull);
    }
