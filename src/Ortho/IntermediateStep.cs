/*
 * Represents one tooth-setup step. It records a world matrix for each ToothPart, can write those
 * matrices back onto the parts, and supplies names, timestamps and a tooltip for display.
 * AddOrUpdateObjectPosition is the only writer of the private position map. The two indexers,
 * ToothParts, the jaw checks and RestorePositions all read from that same map. Display text is
 * looked up in the translation table from the keyword in Name, unless a non-blank UserDefinedName
 * overrides it.
 */
using DentalBaseDotNet;
using DentalData;
using DentalServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DentalHelperLib.Ortho
{
    public class IntermediateStep : INotifyPropertyChanged
    {
        /// <summary>
        /// These are translation keys for step names. OriginalNameForDisplay translates whatever
        /// key is in Name, and falls back to DefaultStepNameKeyword when Name is blank.
        /// </summary>
        public static readonly string InitialStepNameKeyword = "OrthoStepNameInitialSetup";
        public static readonly string DefaultStepNameKeyword = "OrthoStepNameUndefined";
        public static readonly string ImportedFilesStepNameKeyword = "OrthoStepNameImportedFiles";
        public static readonly string OrthoFiposGeneratorStepNameKeyword = "OrthoFiposGeneratorStepName";
        public static readonly string OrthoFiposGeneratorIgnoringRestorativesStepNameKeyword = "OrthoFiposGeneratorIgnoringRestorativesStepName";

        private string _name;
        private string _userDefinedName;
        /// <summary>
        /// These flags are nullable. Every check in this class treats null as false, so a step with
        /// no value counts as neither initial setup nor read-only.
        /// </summary>
        public bool? IsInitialSetup;
        public bool? IsReadOnly;
        private DateTime? _CreationTime;
        private DateTime? _LastModifiedTime;

        public IReadOnlyList<InterdentalDistance> InterdentalDistances { get; set; } = new List<InterdentalDistance>();
        public IReadOnlyList<ConstraintInfo> Constraints { get; set; } = new List<ConstraintInfo>();
        public string FiPosRequestId { get; set; } = string.Empty;
        public string PatientId { get; set; } = string.Empty;
        /// <summary>
        /// Maps each tooth part to its recorded world matrix. AddOrUpdateObjectPosition is the only
        /// method that writes to it; every position reader and RestorePositions read from it.
        /// </summary>
        Dictionary<ToothPart, Matrix4> _object2PositionMapping = new Dictionary<ToothPart, Matrix4>();

        #region Constructor
        /// <summary>
        /// Creation is stamped in UTC, and the display code later converts it with ToLocalTime.
        /// LastModifiedTime starts at DateTime.MinValue, which the tooltip prints as "?". Guid is a
        /// new GUID with its hyphens removed.
        /// </summary>
        public IntermediateStep()
        {
            CreationTime = DateTime.UtcNow;
            LastModifiedTime = DateTime.MinValue;
            Guid = System.Guid.NewGuid().ToString().Replace("-", "");
            Name = null;
        }
        #endregion

        #region Properties

        /// <summary>
        /// A step is ready for planning only when it has a FiPos request id and is not the initial
        /// setup. A null IsInitialSetup counts as not initial.
        /// </summary>
        public bool IsReadyForPlanning => FiPosRequestId.IsNotNullNorEmpty() && !IsInitialSetup.GetValueOrDefault(false);

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                this.RaisePropertyChangedForCurrentProperty();
            }
        }

        /// <summary>
        /// Display name: the user specified name if set, otherwise the translated step name keyword.
        /// </summary>
        public string NameForDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDefinedName))
                    return UserDefinedName; // Prefer user specified name, always
                return OriginalNameForDisplay;
            }
        }
        /// <summary>
        /// Returns the translated name while ignoring UserDefinedName, so the tooltip can show the
        /// step's own name next to a user rename.
        /// </summary>
        private string OriginalNameForDisplay
        {
            get
            {
                if(!string.IsNullOrWhiteSpace(_name))
                {
                    return DentalConfig.ConfigBase.Translation[_name];
                }
                return DentalConfig.ConfigBase.Translation[DefaultStepNameKeyword];
            }
        }

        /// <summary>
        /// User specified name, if any.
        /// </summary>
        public string UserDefinedName
        {
            get
            {
                return _userDefinedName;
            }
            set
            {
                if (value == _userDefinedName) return;
                _userDefinedName = value;
                this.RaisePropertyChangedForCurrentProperty();
            }
        }

        public string DaliVersion { get; set; }
        public int? MinStageCount { get; set; }

        /// <summary>
        /// True when there is a DaliVersion, a non-zero MinStageCount (null counts as 0), or at
        /// least one constraint or interdental distance.
        /// </summary>
        public bool HasDetailsToDisplay => DaliVersion.IsNotNullNorEmpty() || MinStageCount.GetValueOrDefault() != 0 || Constraints.Count > 0 || InterdentalDistances.Count > 0;

        public string ToolTipForDisplay
        {
            get
            {
                string tt;
                // Initial or read-only steps use a format with the creation time only, plus
                // DaliVersion when it is set. Editable steps show both creation and modification
                // times. A null or MinValue time prints as "?", so a new step shows "?" for
                // modified.
                if (IsInitialSetup.GetValueOrDefault(false) || IsReadOnly.GetValueOrDefault(false))
                {
                    string created = (CreationTime != null && CreationTime.Value > DateTime.MinValue)
                        ? CreationTime.Value.ToLocalTime().ToString()
                        : "?";
                    if (DaliVersion.IsNullOrEmpty())
                    {
                        tt = DentalConfig.ConfigBase.Translation.StringFormat("OrthoToothSetupIntermediateStepToolTipReadOnly", OriginalNameForDisplay, created);
                    }
                    else
                    {
                        tt = DentalConfig.ConfigBase.Translation.StringFormat("OrthoToothSetupIntermediateStepToolTipReadOnlyWithDaliVersion", OriginalNameForDisplay, created, DaliVersion);
                    }
                }
                else
                {
                    string created = (CreationTime != null && CreationTime.Value > DateTime.MinValue)
                        ? CreationTime.Value.ToLocalTime().ToString()
                        : "?";
                    string modified = (LastModifiedTime != null && LastModifiedTime.Value > DateTime.MinValue)
                        ? LastModifiedTime.Value.ToLocalTime().ToString()
                        : "?";
                    tt = DentalConfig.ConfigBase.Translation.StringFormat("OrthoToothSetupIntermediateStepToolTip", OriginalNameForDisplay, created, modified);
                }
                // Extra lines are appended after the main text: first the shortened file origin
                // when one is set, then the user-defined name when it is not blank.
                if (this.FileOrigin.IsNotNullNorEmpty())
                {
                    tt += "\n" + DentalConfig.ConfigBase.Translation.StringFormat("OrthoStepFileOrigin", this.FileOriginForDisplay);
                }
                if (!string.IsNullOrWhiteSpace(_userDefinedName))
                {
                    tt += "\n" + DentalConfig.ConfigBase.Translation.StringFormat("OrthoToothSetupIntermediateStepToolTipUserDefinedName", this.UserDefinedName);
                }
                return tt;
            }
        }

        /// <summary>
        /// Contains the full path to the used file on disk that was used to import the set-up.
        /// Will be <c>null</c> if no file has been imported.
        /// </summary>
        public string FileOrigin { get; set; }

        /// <summary>
        /// User-friendly version of <see cref="FileOrigin"/>.
        /// </summary>
        public string FileOriginForDisplay
        {
            get
            {
                // Keeps the last numOfElements path segments and adds an ellipsis prefix only if
                // the text actually got shorter. On Windows, C:\cases\p1\setup.stl with 2 becomes
                // ...\p1\setup.stl, while p1\setup.stl is returned unchanged.
                string ShortenPathToNElements(string path, int numOfElements)
                {
                    char separator = System.IO.Path.DirectorySeparatorChar;
                    var arr = path.Split(separator).TakeLast(numOfElements);
                    string newPath = string.Join(separator.ToString(), arr);
                    if (newPath.Length < path.Length)
                        return $"...{separator}{newPath}";
                    return newPath;
                }
                if (!FileOrigin.IsNullOrEmpty())
                    return ShortenPathToNElements(FileOrigin, 2);
                return string.Empty;
            }
        }

        /// <summary>
        /// Stores the matrix for a part, replacing any earlier one, so the last call for each part
        /// wins. Nothing moves until RestorePositions runs.
        /// </summary>
        public void AddOrUpdateObjectPosition(ToothPart tp, Matrix4 location)
        {
            if (!_object2PositionMapping.ContainsKey(tp))
            {
                _object2PositionMapping.Add(tp, location);
            }
            else
            {
                _object2PositionMapping[tp] = location;
            }
        }

        /// <summary>
        /// Writes each stored matrix to its part's MatrixToWorld. With a null list this covers
        /// every recorded part; otherwise only the listed ones. Listed parts with no recorded
        /// matrix are left unchanged. For a part with a Tooth, its mesial and occlusal axes are
        /// then recomputed from that tooth's metadata.
        /// </summary>
        public void RestorePositions(List<ToothPart> forThesePartsOnly = null)
        {
            foreach (var tpMap in _object2PositionMapping)
            {
                if (forThesePartsOnly == null || forThesePartsOnly.Contains(tpMap.Key))
                {
                    var tp = tpMap.Key;
                    tp.MatrixToWorld = tpMap.Value;
                    if (tp.Tooth != null)
                    {
                        tp.UpdateMesialAndOcclusalAxisFromMetaData(tp.Tooth);
                    }
                }
            }
        }

        public DateTime? CreationTime
        {
            get => _CreationTime;
            set
            {
                if (_CreationTime != value)
                {
                    _CreationTime = value;
                    this.RaisePropertyChangedForCurrentProperty();
                }
            }
        }
        public DateTime? LastModifiedTime
        {
            get => _LastModifiedTime;
            set
            {
                if (_LastModifiedTime != value)
                {
                    _LastModifiedTime = value;
                    this.RaisePropertyChangedForCurrentProperty();
                }
            }
        }

        public string Guid { get; set; }
        #endregion

        #region PublicAccessor
        public IEnumerable<ToothPart> ToothParts
        {
            get
            {
                return _object2PositionMapping.Keys;
            }
        }
        /// <summary>
        /// Parts with no recorded matrix read as Matrix4.Identity, so a missing entry cannot be
        /// told apart from a stored identity matrix.
        /// </summary>
        public Matrix4 this[ToothPart tp]
        {
            get
            {
                if (!_object2PositionMapping.ContainsKey(tp))
                    return Matrix4.Identity;
                return _object2PositionMapping[tp];
            }
        }
        /// <summary>
        /// Returns the first recorded part whose Tooth has this number, skipping parts without a
        /// Tooth. No match yields a default pair with a null key, which is reported as
        /// Matrix4.Identity.
        /// </summary>
        public Matrix4 this[int toothNumber]
        {
            get
            {
                var kvp = _object2PositionMapping.FirstOrDefault(part => part.Key.Tooth?.ToothNumber == toothNumber);
                if (kvp.Key == null)
                    return Matrix4.Identity;
                return kvp.Value;
            }
        }

        /// <summary>
        /// True for an empty map, and false once any part's IsUpper is false or null. IsLowerOnly
        /// applies the same rule to IsLower, so an empty step counts as both.
        /// </summary>
        public bool IsUpperOnly
        {
            get
            {
                foreach (ToothPart tp in this._object2PositionMapping.Keys)
                {
                    if (!tp.IsUpper.GetValueOrDefault())
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsLowerOnly
        {
            get
            {
                foreach (ToothPart tp in this._object2PositionMapping.Keys)
                {
                    if (!tp.IsLower.GetValueOrDefault())
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion
        #region RaiseProperties
        protected virtual void RaisePropertyChangedForCurrentProperty([CallerMemberName] string propertyName = "")
        {
            this.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// The handler is copied once, so all notifications reach the same subscribers. A non-blank
        /// name also raises NameForDisplay and ToolTipForDisplay, because both are computed from
        /// other properties and have no setters of their own.
        /// </summary>
        protected virtual void RaisePropertyChanged(string name)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
                if (!string.IsNullOrWhiteSpace(name))
                {
                    handler(this, new PropertyChangedEventArgs(nameof(NameForDisplay)));
                    handler(this, new PropertyChangedEventArgs(nameof(ToolTipForDisplay)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
