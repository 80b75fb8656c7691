/*
 * Drives a panel that asks whether the result of a processor step is acceptable. It offers four
 * choices: end the processor, undo and end, hide the panel, or undo and hide the panel. Texts,
 * icons and the persisted visibility are all keyed by the processor's runtime type name, with
 * generic fallbacks for texts and icons. Visibility is stored on each tooth part as a list of
 * tooth numbers. RestoreShowPanelFromMetadata reads that list during construction, and
 * StoreShowPanelToMetadata writes it back when called from outside. Outside a wizard no metadata
 * is touched, and the restore simply hides the panel.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DentalHelperLib
{
    public class SatisfiedOrSelectOptionsViewModel : ViewModel
    {
        /// <summary>
        /// Supplies the processor, the wizard flag and the Terminated flag that two of the commands
        /// set.
        /// </summary>
        private IProcessorControl _processorControl;
        private bool _showPanel;
        private ICommand _SatisfiedCommand;
        private ICommand _NotSatisfiedUndoAndContinueCommand;
        private ICommand _NotSatisfiedStayCommand;
        private ICommand _NotSatisfiedStayAndUndoCommand;
        /// <summary>
        /// Public fields filled once by InitText and exposed through get-only properties. They are
        /// fields because TryTranslate writes them through ref, which a property cannot accept.
        /// </summary>
        public string _InfoText;
        public string _SatisfiedText;
        public string _NotSatisfiedUndoAndContinueText;
        public string _NotSatisfiedStayText;
        public string _NotSatisfiedStayAndUndoText;
        /// <summary>
        /// Filled once by InitIcons, each with a generic fallback when no icon specific to the
        /// processor type exists.
        /// </summary>
        public BitmapSource _SatisfiedIcon;
        public BitmapSource _NotSatisfiedUndoAndContinueIcon;
        public BitmapSource _NotSatisfiedStayIcon;
        public BitmapSource _NotSatisfiedStayAndUndoIcon;

        public SatisfiedOrSelectOptionsViewModel(IProcessorControl pc)
        {
            _processorControl = pc;

            // InitText and InitIcons read _processorControl.Processor without a null check, so pc
            // and its Processor must both be non-null here.
            InitCommands();
            InitText();
            InitIcons();
            
            // If no Processor is present or no parts are found, ShowPanel keeps its default of
            // false.
            RestoreShowPanelFromMetadata();
        }

        /// <summary>
        /// Visibility of the question panel. StoreShowPanelToMetadata reads it to decide whether to
        /// add or remove the processor's teeth in each part's stored list.
        /// </summary>
        public bool ShowPanel
        {
            get
            {
                return this._showPanel;
            }

            set
            {
                SetProperty(ref _showPanel, value);
            }
        }

        private void RestoreShowPanelFromMetadata()
        {
            if (_processorControl != null && _processorControl.Processor != null)
            {
                if (_processorControl.IsInsideWizard == false)
                {
                    ShowPanel = false;
                    return;
                }

                // The panel shows if any part has stored at least one tooth number that is also
                // among the processor's ApplicableTeeth. For example, stored [11, 12] with
                // applicable teeth 12 and 13 intersect in {12}, so ShowPanel becomes true. Stored
                // [21] alone gives false.
                List<ToothPart> toothParts = _processorControl.Processor.GetAllPartsToModify(false);

                if (toothParts.Count > 0)
                {
                    ShowPanel = toothParts.Any(tp =>
                    {
                        // The key joins the processor type name with a fixed suffix, so each
                        // processor type keeps its own list on the same part.
                        List<int> storedForTeethNumbers = tp.GetMeshData_IntArray(_processorControl.Processor.GetType().Name + ".SatisfiedOrSelectOptionsViewModelWasActive");

                        // A part that has no list, or an empty one, does not count as shown.
                        if (storedForTeethNumbers == null || storedForTeethNumbers.Count == 0)
                        {
                            return false;
                        }

                        return storedForTeethNumbers.Intersect(_processorControl.Processor.ApplicableTeeth.Select(t => t.ToothNumber)).Any();
                    });
                }
            }
        }

        /// <summary>
        /// Updates the list on every part returned by GetAllPartsToModify(false). Only the current
        /// processor's applicable tooth numbers are added or removed, so entries for other teeth
        /// survive.
        /// </summary>
        public void StoreShowPanelToMetadata()
        {
            if (_processorControl != null && _processorControl.Processor != null)
            {
                if (_processorControl.IsInsideWizard == false)
                {
                    return;
                }

                foreach (ToothPart tp in _processorControl.Processor.GetAllPartsToModify(false))
                {
                    IEnumerable<int> applicableTeethNumbers = _processorControl.Processor.ApplicableTeeth.Select(t => t.ToothNumber);

                    List<int> storedForTeethNumbers = tp.GetMeshData_IntArray(_processorControl.Processor.GetType().Name + ".SatisfiedOrSelectOptionsViewModelWasActive");

                    // When shown, a part without a list gets exactly the applicable numbers.
                    // Otherwise those numbers are appended and de-duplicated: stored [11] with
                    // applicable 11 and 12 becomes [11, 12].
                    if (ShowPanel)
                    {
                        if (storedForTeethNumbers == null)
                        {
                            tp.SetMeshData_IntArray(_processorControl.Processor.GetType().Name + ".SatisfiedOrSelectOptionsViewModelWasActive", applicableTeethNumbers);
                        }
                        else
                        {
                            IEnumerable<int> newTeethArray = storedForTeethNumbers.Concat(applicableTeethNumbers);
                            newTeethArray = newTeethArray.Distinct();
                            tp.SetMeshData_IntArray(_processorControl.Processor.GetType().Name + ".SatisfiedOrSelectOptionsViewModelWasActive", newTeethArray);
                        }

                        // In this branch Refresh and Backup_StoreData run for every part, even
                        // when the list did not change.
                        tp.Refresh(true, true, true, true);
                        tp.Backup_StoreData(true);
                    }
                    else
                    {
                        // When hidden, only the applicable numbers are removed: stored [11, 12,
                        // 21] with applicable 11 and 12 leaves [21]. A part with no list is
                        // neither written nor refreshed.
                        if (storedForTeethNumbers != null)
                        {
                            IEnumerable<int> newTeethArray = storedForTeethNumbers.Where(t => applicableTeethNumbers.Contains(t) == false);
                           
                            tp.SetMeshData_IntArray(_processorControl.Processor.GetType().Name + ".SatisfiedOrSelectOptionsViewModelWasActive", newTeethArray);
                            tp.Refresh(true, true, true, true);
                            tp.Backup_StoreData(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The four commands differ in two ways: whether Processor.UndoAction runs first, and
        /// whether the control is marked Terminated or only the panel is hidden so work continues.
        /// Each lambda reads _processorControl.Processor at execution time, not at creation.
        /// </summary>
        private void InitCommands()
        {
            SatisfiedCommand = new RelayCommand(o => 
            { 
                _processorControl.Terminated = true;
            });

            NotSatisfiedStayCommand = new RelayCommand(o => 
            {
                ShowPanel = false;
            });

            NotSatisfiedStayAndUndoCommand = new RelayCommand(o => 
            {
                _processorControl.Processor.UndoAction();
                ShowPanel = false;
            });

            NotSatisfiedUndoAndContinueCommand = new RelayCommand(o => 
            {
                
                // The undo is requested before Terminated is set, so it happens while the
                // processor is still in use.
                _processorControl.Processor.UndoAction();
                _processorControl.Terminated = true;
            });
        }

        /// <summary>
        /// Settable through SetProperty, but InitCommands assigns this and the other three commands
        /// once during construction.
        /// </summary>
        public ICommand SatisfiedCommand
        {
            get
            {
                return _SatisfiedCommand;
            }

            set
            {
                SetProperty(ref _SatisfiedCommand, value);
            }
        }

        public ICommand NotSatisfiedUndoAndContinueCommand
        {
            get
            {
                return _NotSatisfiedUndoAndContinueCommand;
            }

            set
            {
                SetProperty(ref _NotSatisfiedUndoAndContinueCommand, value);
            }
        }

        public ICommand NotSatisfiedStayCommand
        {
            get
            {
                return _NotSatisfiedStayCommand;
            }

            set
            {
                SetProperty(ref _NotSatisfiedStayCommand, value);
            }
        }

        public ICommand NotSatisfiedStayAndUndoCommand
        {
            get
            {
                return _NotSatisfiedStayAndUndoCommand;
            }

            set
            {
                SetProperty(ref _NotSatisfiedStayAndUndoCommand, value);
            }
        }

        /// <summary>
        /// Each text first tries a key specific to the processor type, such as
        /// AreYouSatisfiedControl.&lt;TypeName&gt;.Info. If TryTranslate reports failure, it falls
        /// back to the shared entry without the type name, for example AreYouSatisfiedControl.Info.
        /// </summary>
        private void InitText()
        {
            if (ConfigBase.Translation.TryTranslate("AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".Info", ref _InfoText) == false)
            {
                _InfoText = ConfigBase.Translation["AreYouSatisfiedControl.Info"];
            }

            if (ConfigBase.Translation.TryTranslate("AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".YesContinue", ref _SatisfiedText) == false)
            {
                _SatisfiedText = ConfigBase.Translation["AreYouSatisfiedControl.YesContinue"];
            }

            if (ConfigBase.Translation.TryTranslate("AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".NoUndoAndContinue", ref _NotSatisfiedUndoAndContinueText) == false)
            {
                _NotSatisfiedUndoAndContinueText = ConfigBase.Translation["AreYouSatisfiedControl.NoUndoAndContinue"];
            }

            if (ConfigBase.Translation.TryTranslate("AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".NoCorrect", ref _NotSatisfiedStayText) == false)
            {
                _NotSatisfiedStayText = ConfigBase.Translation["AreYouSatisfiedControl.NoCorrect"];
            }

            if (ConfigBase.Translation.TryTranslate("AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".NoUndoAndStay", ref _NotSatisfiedStayAndUndoText) == false)
            {
                _NotSatisfiedStayAndUndoText = ConfigBase.Translation["AreYouSatisfiedControl.NoUndoAndStay"];
            }
        }

        /// <summary>
        /// The get-only text properties return whatever InitText stored in the matching public
        /// fields.
        /// </summary>
        public string InfoText
        {
            get
            {
                return _InfoText;
            }
        }

        public string SatisfiedText
        {
            get
            {
                return _SatisfiedText;
            }
        }

        public string NotSatisfiedUndoAndContinueText
        {
            get
            {
                return _NotSatisfiedUndoAndContinueText;
            }
        }

        public string NotSatisfiedStayText
        {
            get
            {
                return _NotSatisfiedStayText;
            }
        }

        public string NotSatisfiedStayAndUndoText
        {
            get
            {
                return _NotSatisfiedStayAndUndoText;
            }
        }

        /// <summary>
        /// Uses the same type-specific lookup as InitText, with a _16x16 suffix. A missing icon is
        /// detected by a null result from the indexer and then replaced by a fixed generic icon.
        /// </summary>
        private void InitIcons()
        {
            _SatisfiedIcon = ConfigBase.Icon["AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".YesContinue_16x16"];

            if (_SatisfiedIcon == null)
            {
                _SatisfiedIcon = ConfigBase.Icon["AcceptIcon_16x16"];
            }

            _NotSatisfiedUndoAndContinueIcon = ConfigBase.Icon["AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".NoUndoAndContinue_16x16"];

            if (_NotSatisfiedUndoAndContinueIcon == null)
            {
                _NotSatisfiedUndoAndContinueIcon = ConfigBase.Icon["Undo_16x16"];
            }

            _NotSatisfiedStayIcon = ConfigBase.Icon["AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".NoCorrect_16x16"];

            if (_NotSatisfiedStayIcon == null)
            {
                _NotSatisfiedStayIcon = ConfigBase.Icon["ActionButton.Tools.Icon_16x16"];
            }

            _NotSatisfiedStayAndUndoIcon = ConfigBase.Icon["AreYouSatisfiedControl." + _processorControl.Processor.GetType().Name + ".NoUndoAndStay_16x16"];

            if (_NotSatisfiedStayAndUndoIcon == null)
            {
                _NotSatisfiedStayAndUndoIcon = ConfigBase.Icon["Cancel.Icon_16x16"];
            }
        }

        /// <summary>
        /// The icon properties are get-only and return the values InitIcons assigned.
        /// </summary>
        public BitmapSource SatisfiedIcon
        {
            get
            {
                return _SatisfiedIcon;
            }
        }

        public BitmapSource NotSatisfiedUndoAndContinueIcon
        {
            get
            {
                return _NotSatisfiedUndoAndContinueIcon;
            }
        }

        public BitmapSource NotSatisfiedStayIcon
        {
            get
            {
                return _NotSatisfiedStayIcon;
            }
        }

        public BitmapSource NotSatisfiedStayAndUndoIcon
        {
            get
            {
                return _NotSatisfiedStayAndUndoIcon;
            }
        }
    }
}
