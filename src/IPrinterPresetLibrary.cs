/*
 * Declares a printer preset library that raises property change notifications. It exposes active
 * printer presets, material presets, and selection and modification state. It also has methods to
 * find presets, bind to a processor and push a material preset into construction parameters.
 */
using DentalData;
using DentalData.PrinterPresetXML;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DentalHelperLib
{
    /// <summary>
    /// Represents an interface for a printer preset library, providing structured access to active and available preset options
    /// </summary>
    public interface IPrinterPresetLibrary : INotifyPropertyChanged
    {
        ObservableCollection<PrinterPreset> ActivePrinterPresets { get; set; }
        bool IsActive { get; }
        PrinterPreset SelectedPrinterPreset { get; set; }
        bool IsSelectedPresetCustomPreset { get; }
        bool PresetsAreModifiable { get; set; }
        bool IsSelectedPresetModified { get; }
        List<MaterialPreset> MaterialParameterPresets { get; }
        MaterialPreset SelectedMaterialPreset { get; set; }
        bool AutoSavePresetOnShutdown { get; set; }
        bool CanModifyAutoSaveBehavior { get; }
        string UserLibraryPath { get; }

        IJaw Jaw { get; }
        MaterialPreset ActiveMaterialPreset { get; }

        #region Methods

        void FindPresets();

        /// <summary>
        /// applyValuesFromPreset chooses whether preset values are applied while binding to the
        /// processor.
        /// </summary>
        void InitializePrinterPresetControl(IProcessor processor_, bool applyValuesFromPreset);

        /// <summary>
        /// Receives the previous material preset along with a flag for updating stored backups.
        /// </summary>
        void UpdateConstructionParameterFromPreset(bool updateStoredBackups, MaterialPreset previousPreset);
        
        #endregion
        IProcessor ActiveProcessor { get; }
    }
}
