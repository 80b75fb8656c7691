/*
 * Chooses and applies per-part render effect presets for the tooth parts of a jaw. A static draw
 * mode, a smile-design draw mode and an enable flag drive it, and all members share them.
 * SetTruSmile and SetDrawModes change that state and then call RefreshTruSmile, which applies
 * settings to a part at once or, from another thread, queues the part until a viewer's next frame
 * or until running async tasks end. ApplyTruSmile builds a description key for a part, resolves a
 * RenderEffectSettings preset through the GetRenderEffectSettings overloads (tooth colour effect
 * names, merged-part sources, span restoration rules, then a file search by part type, material
 * folder and tooth colour) and attaches it, while ApplySmileDesignDrawMode and the mouth-shading
 * helpers take over for smile-design parts. A counted disposable lock suspends all of this for a
 * while, and the current jaw and scene are held only through weak references.
 */
using DentalBaseDotNet;
using DentalBaseDotNetCSharp;
using DentalConfig;
using DentalConfig.RenderEffectSettings;
using DentalConfig.Utils;
using DentalData;
using welnodor.Maintenance;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Threading;

namespace DentalHelperLib
{
    public partial class RenderEffectProvider
    {
        /// <summary>
        /// File extension appended when the part-type lookup builds a preset file name.
        /// </summary>
        private const string extension = ".renderEffect";
        /// <summary>
        /// Suffix marking a reduced preset variant; it is tried before the full file when
        /// TruSmileLite is set, and RenderEffectFileNameInfo strips it off.
        /// </summary>
        public static readonly string litePostfix = "_lite";
        /// <summary>
        /// Separator between part type and tooth colour in preset file names, e.g.
        /// CrownAnatomic_colorA2.
        /// </summary>
        public static readonly string colorTag = "_color";

        /// <summary>
        /// A public static delegate, not an event, so assigning it replaces any earlier handler.
        /// ClearTruSmile and ApplyTruSmile call it first and stop when it sets handled to true.
        /// </summary>
        public static RenderEffectProviderCustomRenderEffectHandlerEvent? OnCustomRenderEffectHandler = null;

        public delegate void RenderEffectDrawModeChangedHandler(RenderEffectDrawMode mode);

        /// <summary>
        /// Raised with true when the first temporary lock is taken or when SetTruSmile changes the
        /// effective enabled state, and with false when the last lock is released.
        /// </summary>
        [field: NonSerialized]
        public static event RenderEffectProviderTemporaryDisabledEventHandler? OnRenderEffectProviderTemporaryDisabled ;

        /// <summary>
        /// Count of live TruSmileTemporaryDisabledLock instances; any value above zero makes
        /// TruSmileTemporaryDisabled true and halts queued refreshes.
        /// </summary>
        private static InterlockedInteger _TruSmileTemporaryDisabledLockNumber = new InterlockedInteger();

        /// <summary>
        /// Disposable scope that suspends the effects while it lives. Locks nest: only the first
        /// one taken and the last one released refresh the jaw and raise the event. With two nested
        /// locks the counter goes 0→1 (refresh), 1→2 (nothing), 2→1 (nothing), 1→0 (refresh).
        /// Constructed with a null jaw, the instance holds no lock and Dispose only clears its
        /// fields.
        /// </summary>
        [Serializable]
        public class TruSmileTemporaryDisabledLock : IDisposable
        {
            /// <summary>
            /// Set only when this instance incremented the counter, so Dispose decrements at most
            /// once even if it is called repeatedly.
            /// </summary>
            [NonSerialized]
            private bool hasLock = false;

            [NonSerialized]
            private Jaw _jaw = null;

            [NonSerialized]
            private Scene _scene = null;

            public TruSmileTemporaryDisabledLock(Jaw jaw, Scene scene)
            {
                if (jaw != null)
                {
                    _jaw = jaw;
                    _scene = scene;
                    this.hasLock = true;
                    // Read before incrementing, so only the 0→1 step triggers the refresh and the
                    // event.
                    bool wasDisabledPreviously = _TruSmileTemporaryDisabledLockNumber > 0;
                    _TruSmileTemporaryDisabledLockNumber++;

                    if (!wasDisabledPreviously)
                    {
                        // Forced and immediate: TruSmileEnabled now reads false, so every part
                        // that passes RefreshTruSmile's guards falls through to ClearTruSmile,
                        // even when called off the UI thread.
                        RefreshTruSmile(jaw, true, true);
                        if (OnRenderEffectProviderTemporaryDisabled != null)
                            OnRenderEffectProviderTemporaryDisabled(_jaw, _scene, true);
                    }
                }
            }

            public void Dispose()
            {
                if (this.hasLock)
                {
                    this.hasLock = false;
                    _TruSmileTemporaryDisabledLockNumber--;
                    if (_TruSmileTemporaryDisabledLockNumber <= 0)
                    {
                        // The refresh now sees TruSmileTemporaryDisabled as false and reapplies
                        // effects according to the stored modes.
                        RefreshTruSmile(_jaw, true, true);
                        if (OnRenderEffectProviderTemporaryDisabled != null)
                            OnRenderEffectProviderTemporaryDisabled(_jaw, _scene, false);
                    }
                }

                // Cleared whether or not a lock was held, so the instance no longer refers to the
                // jaw or scene.
                _jaw = null;
                _scene = null;

            }
        }


        /// <summary>
        /// True while at least one TruSmileTemporaryDisabledLock is undisposed.
        /// </summary>
        public static bool TruSmileTemporaryDisabled
        {
            get
            {
                return _TruSmileTemporaryDisabledLockNumber > 0;
            }
        }

        /// <summary>
        /// Raw enable flag written by SetTruSmile and SetDrawModes; most readers go through
        /// TruSmileEnabled, which also honours support and temporary locks.
        /// </summary>
        private static bool _truSmileEnabled = false;

        /// <summary>
        /// All three conditions must hold; a stored true with one lock alive still reads false.
        /// </summary>
        public static bool TruSmileEnabled
        {
            get
            {
                return _truSmileEnabled && TruSmileSupported && !TruSmileTemporaryDisabled;
            }
        }

        /// <summary>
        /// Stored smile-design mode; the SmileDesignDrawMode property reports Off over it while
        /// unsupported or temporarily disabled, without losing the stored value.
        /// </summary>
        private static SmileDesignDrawMode _SmileDesignDrawMode = SmileDesignDrawMode.Off;

        private static bool _showScanOutline = false;

        /// <summary>
        /// Stored render mode; the DrawMode getter maps it to the effective value.
        /// </summary>
        private static RenderEffectDrawMode _DrawMode = RenderEffectDrawMode.Default;

        /// <summary>
        /// Raised at the end of every SetDrawModes call that finds a jaw.
        /// </summary>
        public static event RenderEffectDrawModeChangedHandler? RenderEffectDrawModeChanged;

        /// <summary>
        /// Copies the delegate into a local first, so a handler unsubscribing on another thread
        /// between the null check and the call cannot leave a null to invoke.
        /// </summary>
        private static void RaiseRenderEffectDrawModeChanged(RenderEffectDrawMode mode)
        {
            RenderEffectDrawModeChangedHandler? handler = RenderEffectDrawModeChanged;
            if (handler != null)
            {
                handler(mode);
            }
        }

        /// <summary>
        /// Resolves a named colour. A string starting with '#' is parsed as an HTML colour such as
        /// "#FF8000"; any other name is looked up in the jaw's smile-design colour map first and
        /// then in Config.ColorParams. Null or empty input gives null, which callers combine with
        /// ?? to fall back to a part's own colour.
        /// </summary>
        public static System.Drawing.Color? GetSmileDesignColor(string s, Jaw jaw)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            if (s[0] == '#')
                return System.Drawing.ColorTranslator.FromHtml(s);

            if (jaw != null && jaw.smileDesignSettings != null && jaw.smileDesignSettings.colors != null && jaw.smileDesignSettings.colors.ContainsKey(s))
                return jaw.smileDesignSettings.colors[s];
            return Config.ColorParams.GetColor(s);
        }



        /// <summary>
        /// Whether or not teeth shall be drawn as Teeth or outline (Smile design replacement)
        /// </summary>
        public static SmileDesignDrawMode SmileDesignDrawMode
        {
            get
            {
                // The stored mode is kept, so it comes back once support returns or the temporary
                // lock is released.
                if (!TruSmileSupported || TruSmileTemporaryDisabled)
                {
                    return SmileDesignDrawMode.Off;
                }

                return _SmileDesignDrawMode;
            }
            set
            {
                // Goes through SetSmileDesignDrawMode without forcing, so assigning the current
                // value does nothing and raises no event.
                SetSmileDesignDrawMode(value, false);
            }
        }

        public static bool ShowScanOutline
        {
            get
            {
                if (!TruSmileSupported || TruSmileTemporaryDisabled)
                {
                    return false;
                }
                return _showScanOutline;
            }
            set
            {
                // Compares against the getter, so while unsupported or temporarily disabled the
                // getter's false is the baseline: assigning false is then ignored even if the
                // stored flag is true.
                if (value == ShowScanOutline)
                    return;

                _showScanOutline = value;
                UpdateSituScanView(value);
            }
        }

        /// <summary>
        /// Sets Outline on every part of type Scan reached through Jaw.AllPartsOfTypes;
        /// SetDrawModes passes true only for the ScanOutline mode.
        /// </summary>
        public static void UpdateSituScanView(bool showOutline)
        {
            foreach (ToothPart part in Jaw.AllPartsOfTypes(ToothPartType.Scan))
            {
                part.Outline = showOutline;
            }
        }

        /// <summary>
        /// Updates Smile Design Mode (Sets mode even if already set)
        /// </summary>
        /// <param name="value"></param>
        /// <param name="forceReapply">Forces reset (due to undo mechanisms)</param>
        public static void SetSmileDesignDrawMode(SmileDesignDrawMode value, bool forceReapply)
        {
            // Without forceReapply an unchanged mode returns here and OnSmileDesignDrawModeUpdated
            // is not raised.
            if (_SmileDesignDrawMode == value && !forceReapply)
                return;

            // Passes the current effective DrawMode, so the render mode is kept while only the
            // smile-design mode changes.
            SetDrawModes(DrawMode, value);

            if (OnSmileDesignDrawModeUpdated != null)
            {
                OnSmileDesignDrawModeUpdated(value);
            }
        }

        /// <summary>
        /// Updates smile Design Mode (Sets mode even if already set)
        /// </summary>
        public static void ReapplySmileDesignDrawMode()
        {
            SetSmileDesignDrawMode(_SmileDesignDrawMode, true);
        }

        public static RenderEffectDrawMode DrawMode
        {
            get
            {
                // Uses the raw flag, not TruSmileEnabled, so a temporary lock does not change the
                // reported mode.
                if (!_truSmileEnabled || !TruSmileSupported)
                {
                    return RenderEffectDrawMode.Off;
                }

                // A stored Off reads as Off while smile design is active and as Default otherwise;
                // e.g. stored Off with smile design Outline gives Off.
                if (_DrawMode == RenderEffectDrawMode.Off)
                    return _SmileDesignDrawMode != SmileDesignDrawMode.Off ? RenderEffectDrawMode.Off : RenderEffectDrawMode.Default;

                return _DrawMode;
            }
            set
            {
                // Assigning a render mode always switches smile design to Off.
                SetDrawModes(value, SmileDesignDrawMode.Off);
            }
        }

        public static RenderEffectDrawMode GetTruSmileDefaultDrawModeOnStart()
        {
            RenderEffectDrawMode drawMode;
            // A failed parse leaves drawMode at the enum's zero value. That value then goes through
            // the same allowed check, and anything not allowed falls back to Default.
            Enum.TryParse(Config.ApplicationSettings.TruSmileDefaultDrawModeOnStart, out drawMode);

            if(!GetAllowedRenderEffectDrawModes(false).Contains(drawMode))
            {
                return RenderEffectDrawMode.Default;
            }

            return drawMode;
        }

        /// <summary>
        /// Same parse-and-fallback rules as GetTruSmileDefaultDrawModeOnStart, reading
        /// TruSmileDefaultDrawModeOnFirstActivate instead.
        /// </summary>
        public static RenderEffectDrawMode GetTruSmileDefaultDrawModeOnFirstActivate()
        {
            RenderEffectDrawMode drawMode;
            Enum.TryParse(Config.ApplicationSettings.TruSmileDefaultDrawModeOnFirstActivate, out drawMode);

            if (!GetAllowedRenderEffectDrawModes(false).Contains(drawMode))
            {
                return RenderEffectDrawMode.Default;
            }

            return drawMode;
        }

        /// <summary>
        /// Builds the list of draw modes that the settings permit, in the order
        /// ListUtils.GetEnumValuesWithNames yields, except that IgnoreMaterials is moved right
        /// after Default. isSmileDesignOpen controls the AllNatural check: null demands both
        /// AllNatural settings, false only TruSmileAllowAllNatural, true both.
        /// </summary>
        public static List<RenderEffectDrawMode> GetAllowedRenderEffectDrawModes(bool includeOff, bool? isSmileDesignOpen = null )
        {
            List<RenderEffectDrawMode> allowedModes = new List<RenderEffectDrawMode>();

            foreach (var value in ListUtils.GetEnumValuesWithNames<RenderEffectDrawMode>())
            {
                if (!includeOff && value.Key == RenderEffectDrawMode.Off)
                {
                    continue;
                }

                // AllPlaster needs TruSmileAllowAllPlaster and an existing Fullanatomy plaster
                // preset; see IsAllPlasterModeAvailable.
                if (value.Key == RenderEffectDrawMode.AllPlaster && !IsAllPlasterModeAvailable)
                {
                    continue;
                }
                if ((value.Key == RenderEffectDrawMode.AllCeramic || value.Key == RenderEffectDrawMode.AllCeramicWithScans ) && !Config.ApplicationSettings.TruSmileAllowAllCeramic)
                {
                    continue;
                }

                // With no smile-design state given, AllNatural is checked as strictly as when
                // smile design is open.
                if (!isSmileDesignOpen.HasValue)
                {
                    if (value.Key == RenderEffectDrawMode.AllNatural && (!Config.ApplicationSettings.TruSmileAllowAllNatural || !Config.ApplicationSettings.TruSmileAllowAllNaturalInSmileDesign))
                    {
                        continue;
                    }
                }
                else
                {
                    if (value.Key == RenderEffectDrawMode.AllNatural && (!Config.ApplicationSettings.TruSmileAllowAllNatural || ((isSmileDesignOpen.Value) && !Config.ApplicationSettings.TruSmileAllowAllNaturalInSmileDesign)))
                    {
                        continue;
                    }
                }

                if (value.Key == RenderEffectDrawMode.AllDistinguished && !Config.ApplicationSettings.TruSmileAllowAllDistinguished)
                {
                    continue;
                }

                if (value.Key == RenderEffectDrawMode.IgnoreMaterials && !Config.ApplicationSettings.TruSmileAllowIgnoreMaterials)
                {
                    continue;
                }

                allowedModes.Add(value.Key);
            }

            // Default is never filtered out, so IndexOf finds it. Example: for the order Off,
            // Default, AllNatural, IgnoreMaterials with includeOff true, Default is at index 1;
            // IgnoreMaterials is removed and reinserted at index 2, giving Off, Default,
            // IgnoreMaterials, AllNatural.
            if (allowedModes.Contains(RenderEffectDrawMode.IgnoreMaterials))
            {
                int defPos = allowedModes.IndexOf(RenderEffectDrawMode.Default);
                allowedModes.Remove(RenderEffectDrawMode.IgnoreMaterials);
                allowedModes.Insert(defPos + 1, RenderEffectDrawMode.IgnoreMaterials);
            }

            return allowedModes;
        }

        /// <summary>
        /// Evaluated on every read; each read runs the part-type lookup and may load a preset file.
        /// </summary>
        public static bool IsAllPlasterModeAvailable
        {
            get 
            {
                if (!Config.ApplicationSettings.TruSmileAllowAllPlaster)
                {
                    return false;
                }
                // Positional arguments in order: no teeth, not a split bridge, no material, no
                // tooth colour, no milling request, AllPlaster draw mode; under AllPlaster the
                // lookup searches only RenderEffectsDir itself for the plain part-type file.
                RenderEffectSettings tset = GetRenderEffectSettings(ToothPartType.Fullanatomy, null, false, null, null, null,
                    RenderEffectDrawMode.AllPlaster);

                return tset != null;
            }
        }

        /// <summary>
        /// Central mode switch for the current Jaw and its Scene. It records the previous effective
        /// modes, sets the all-ceramic scans setting, enables or refreshes the effects for a
        /// non-Off render mode, derives the raw enable flag from the pair of modes, refreshes the
        /// smile-design parts and the scan outline, and ends by raising
        /// RenderEffectDrawModeChanged. It does nothing when no jaw is set.
        /// </summary>
        public static void SetDrawModes(RenderEffectDrawMode truSmileMode, SmileDesignDrawMode smileDesignMode)
        {
            Jaw jaw = Jaw;

            if (jaw == null)
            {
                return;
            }

            // Captured before any field changes, so a real change of the effective mode can be
            // detected later.
            RenderEffectDrawMode lastDrawMode = DrawMode;
            SmileDesignDrawMode lastSmileDesignMode = _SmileDesignDrawMode;
            // Stored early, so SetTruSmile and RefreshTruSmile below already see the new
            // smile-design mode.
            _SmileDesignDrawMode = smileDesignMode;

            bool drawModesChanged = false;

            // Stays Off unless a non-Off render mode is newly applied; it is the value handed to
            // RenderEffectDrawModeChanged.
            RenderEffectDrawMode drawModeCausingRaised = RenderEffectDrawMode.Off;

            // Written on every call: true only while AllCeramicWithScans is selected, so picking
            // any other mode resets it to false.
            if (truSmileMode == RenderEffectDrawMode.AllCeramicWithScans)
            {
                Config.ApplicationSettings.TruSmileAllowAllCeramicIncludeScans = true;
            }
            else
            {
                Config.ApplicationSettings.TruSmileAllowAllCeramicIncludeScans = false;
            }

            // An unsupported system takes this path whatever mode was asked for.
            if (truSmileMode == RenderEffectDrawMode.Off || !TruSmileSupported) // off
            {
                // While smile design is on, the effects stay enabled for its parts.
                if (smileDesignMode == SmileDesignDrawMode.Off)
                {
                    // if both modes are off, we switch off trusmile
                    SetTruSmile(Scene, jaw, false);
                }

                _DrawMode = truSmileMode;

                // After SetTruSmile(false) the raw flag is false, so the logging and
                // drawModesChanged happen here only when smile design keeps the effects alive.
                if (_truSmileEnabled)
                {
                    drawModesChanged = true;
                    ErrorReporting.AddMetaData("TruSmileDrawMode", "Off");
                    ErrorReporting.AddSessionEvent("TruSmileDrawMode(Off)");
                    ExoAppInfo.StatisticsLogUsage("TruSmile.DrawMode.Off");
                }
            }
            else
            {
                // Re-applies when the stored mode differs or the effects are off; repeating the
                // same mode while enabled changes nothing in this branch.
                if (_DrawMode != truSmileMode || !_truSmileEnabled)
                {
                    _DrawMode = truSmileMode;

                    ErrorReporting.AddMetaData("TruSmileDrawMode", _DrawMode.ToString());

                    ExoAppInfo.StatisticsLogUsage("TruSmile.DrawMode." + _DrawMode.ToString());

                    // SetTruSmile both enables the effects and refreshes every part; when they are
                    // already enabled, a forced refresh rebuilds the settings for the new mode.
                    if (!_truSmileEnabled)
                    {
                        SetTruSmile(Scene, jaw, true);
                    }
                    else
                    {
                        RefreshTruSmile(jaw, true);
                    }
                    drawModesChanged = true;

                    // Session events are recorded only for a real change to a mode other than Off
                    // or Default.
                    if (_DrawMode != lastDrawMode)
                    {
                        if (_DrawMode != RenderEffectDrawMode.Off && _DrawMode != RenderEffectDrawMode.Default)
                        {
                            ErrorReporting.AddSessionEvent("TruSmileDrawMode(" + _DrawMode.ToString() + ")");
                        }
                    }                   

                    drawModeCausingRaised = _DrawMode;
                }
            }

            // Entered when either mode changed; switching smile design from Off to Outline with
            // the render mode unchanged still enters through the first condition.
            if (lastSmileDesignMode != smileDesignMode || drawModesChanged)
            {
                _SmileDesignDrawMode = smileDesignMode;

                switch (_SmileDesignDrawMode)
                {
                    // Smile design Off disables the effects only when the render mode is Off too;
                    // any other smile-design mode forces the raw flag on, since smile-design
                    // drawing runs through the same refresh path.
                    case SmileDesignDrawMode.Off:
                        {
                            if (_DrawMode == RenderEffectDrawMode.Off)
                            {
                                _truSmileEnabled = false;
                            }
                            break;
                        }
                    default:
                        {
                            _truSmileEnabled = true;
                            break;
                        }
                }

                // Hooks the jaw's part-change events, so later edits to parts get queued for
                // refresh.
                if (TruSmileEnabled)
                {
                    UpdatePartChangedEventHandlers(jaw);
                }
                foreach (var trustype in jaw.AllPartsOfTypes(ToothPartTypeCollection.TruSmileSmileDesignPartsWithMouthShading))
                {
                    //If change from trusmile or other to SD, we need to set opacity and color anew
                    if (lastSmileDesignMode == SmileDesignDrawMode.Off
                        && smileDesignMode != SmileDesignDrawMode.Off)
                    {
                        // Opacity is saved and restored because SetColorAndOpacityByType resets
                        // colour and opacity together, and only the colour is reset when entering
                        // smile design.
                        var opa = trustype.Opacity;
                        trustype.SetColorAndOpacityByType();
                        trustype.Opacity = opa;
                    }

                    // Forced, so each part rebuilds its settings for the new mode pair.
                    RefreshTruSmile(trustype, true);
                }
                
                // Scans are outlined only in ScanOutline mode; every other mode clears their
                // outline.
                UpdateSituScanView(_SmileDesignDrawMode == SmileDesignDrawMode.ScanOutline);

                if(lastSmileDesignMode != smileDesignMode)
                    ErrorReporting.AddSessionEvent("SmileDesignDrawMode(" + _SmileDesignDrawMode.ToString() + ")");
            }

            // Raised on every call that got past the jaw check, carrying Off when no render mode
            // was newly applied.
            RaiseRenderEffectDrawModeChanged(drawModeCausingRaised);
        }


        /// <summary>
        /// True only when TruSmileAllowSpecialModesToIgnoreTextures is set and the mode is not Off,
        /// Default or IgnoreMaterials; ApplyTruSmile then keeps effects on textured scan parts
        /// instead of removing them.
        /// </summary>
        public static bool DrawModeOverrulesScanTextures(RenderEffectDrawMode mode)
        {
            if (Config.ApplicationSettings.TruSmileAllowSpecialModesToIgnoreTextures && mode != RenderEffectDrawMode.Off && mode != RenderEffectDrawMode.Default && mode != RenderEffectDrawMode.IgnoreMaterials )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputes colours for the smile-design parts, then mouth shading for the wider set that
        /// includes shading parts, both with the current SmileDesignDrawMode.
        /// </summary>
        public static void UpdateSmileDesignEffectSettings(DentalData.Jaw jaw)
        {
            if (jaw == null)
            {
                return;
            }

            foreach (var tp in jaw.AllPartsOfType(ToothPartTypeCollection.TruSmileSmileDesignParts))
            {
                UpdateSmileDesignColors(tp);
            }
            foreach (var tp in jaw.AllPartsOfType(ToothPartTypeCollection.TruSmileSmileDesignPartsWithMouthShading))
            {
                ApplySmileDesignMouthShading(tp, SmileDesignDrawMode);
            }
        }

        /// <summary>
        /// Colours only, for all smile-design parts of the jaw; the per-part overload it calls also
        /// reapplies mouth shading.
        /// </summary>
        private static void UpdateSmileDesignColors(DentalData.Jaw jaw)
        {
            if (jaw == null)
            {
                return;
            }

            foreach (DentalData.ToothPart tp in jaw.AllPartsOfType(ToothPartTypeCollection.TruSmileSmileDesignParts))
            {
                UpdateSmileDesignColors(tp);                
            }
        }

        /// <summary>
        /// Scales the HSV brightness of the specular colour by shininess capped at 1 and keeps hue
        /// and saturation; brightness 0.8 with shininess 0.25 gives 0.2, while any shininess of 1
        /// or more leaves the colour unchanged.
        /// </summary>
        private static System.Drawing.Color SmileDesignDarkenTeeth(System.Drawing.Color specular, double shininess)
        {
            double hue, saturation, brightness;
            ColorUtil.ColorToHSV(specular.ToWPFColor(), out hue, out saturation, out brightness);
            Debug.Assert(shininess >= 0 && shininess <= 1);
            brightness *= Math.Min(1, shininess);
            return ColorUtil.ToWinformsColor(ColorUtil.ColorFromHSV(hue, saturation, brightness));
        }

        /// <summary>
        /// Writes material colours for a part whose effect is already SmileDesign or
        /// SmileDesignTooth, and only in the WholeTheeth or ClippedTeeth modes; a null
        /// smileDesignDrawMode means the current property. Parts with other effects only get their
        /// mouth shading refreshed.
        /// </summary>
        public static void UpdateSmileDesignColors(ToothPart tp, SmileDesignDrawMode? smileDesignDrawMode = null)
        {
            if (!smileDesignDrawMode.HasValue)
            {
                smileDesignDrawMode = SmileDesignDrawMode;
            }

            if (tp != null 
                && (smileDesignDrawMode == SmileDesignDrawMode.ClippedTeeth || smileDesignDrawMode == SmileDesignDrawMode.WholeTheeth) 
                && tp.RenderEffectName == "SmileDesign")
            {
                // Self-Colored area of smile design
                var diffuse = GetSmileDesignColor("SmileDesignPickedToothColorDifference", tp.Jaw) ?? tp.ColorDiffuse;
                // Each colour falls back to the part's own current colour when neither the
                // smile-design settings nor the config name one.
                var ambient = GetSmileDesignColor("SmileDesignColorAmbient", tp.Jaw) ?? tp.ColorAmbient;
                var emission = GetSmileDesignColor("SmileDesignPickedToothColorBase", tp.Jaw) ?? tp.ColorEmissive;
                var specular = GetSmileDesignColor("SmileDesignColorSpecular", tp.Jaw) ?? tp.ColorSpecular;
                // Shininess comes from the jaw's smile-design settings when present, else from the
                // configured default.
                var shininess = tp.Jaw?.smileDesignSettings?.Shininess ?? Config.ApplicationSettings.SmileDesignShininessDefault;
                // Specular is darkened by four times the shininess, and the shader then gets the
                // inverted value; shininess 0.1 scales specular brightness to 40% and passes 0.9.
                specular = SmileDesignDarkenTeeth(specular, 4 * shininess);
                shininess = 1.0 - shininess; 
                tp.SetRenderEffectParameter("diffuse", diffuse);
                tp.SetRenderEffectParameter("ambient", ambient);
                tp.SetRenderEffectParameter("emission", emission);
                tp.SetRenderEffectParameter("specular", specular);
                tp.SetRenderEffectParameter("shininess", shininess);
            }

            if (tp != null 
                && (smileDesignDrawMode == SmileDesignDrawMode.ClippedTeeth || smileDesignDrawMode == SmileDesignDrawMode.WholeTheeth)
                && tp.RenderEffectName == "SmileDesignTooth")
            {
                // Self-colored wax (Where we draw the tooth we are designing)

                var oldColor = GetSmileDesignColor("OldToothColor", tp.Jaw);
                // The old and new tooth colours are written only when found; a missing one leaves
                // its shader parameter as it was.
                var newColor = GetSmileDesignColor("NewToothColor", tp.Jaw);

                if (oldColor != null)
                {
                    tp.SetRenderEffectParameter("tooth_color_old", oldColor.Value);
                }
                if (newColor != null)
                {
                    tp.SetRenderEffectParameter("tooth_color_new", newColor.Value);
                }

                if (tp.Jaw != null && tp.Jaw.smileDesignSettings != null)
                {
                    if (tp.Jaw.smileDesignSettings.Calibration != null)
                    {
                        // The calibration is applied only when get yields an effect object for the
                        // part.
                        var   mat = DentalBaseDotNet.RenderEffectSmileDesignTooth.get(tp);
                        if (mat != null)
                        {
                            mat.apply_calibration(tp.Jaw.smileDesignSettings.Calibration.Value);
                        }
                    }
                }
            }

            // Mouth shading uses the current SmileDesignDrawMode property, not the mode argument.
            ApplySmileDesignMouthShading(tp, SmileDesignDrawMode);
        }

        /// <summary>
        /// Under AllPlaster every part type listed in TruSmileAllPlasterModeParts is looked up as
        /// Fullanatomy, so all such parts share one plaster preset; other modes and types pass
        /// through unchanged. A null drawMode means the current DrawMode.
        /// </summary>
        private static ToothPartType GetAjustedToothPartTypeDependingOnDrawMode(ToothPartType tpt, RenderEffectDrawMode? drawMode)
        {
            if (!drawMode.HasValue)
            {
                drawMode = DrawMode;
            }
            if (drawMode.Value == RenderEffectDrawMode.AllPlaster && ToothPartTypeCollection.TruSmileAllPlasterModeParts.Contains(tpt))
            {
                return ToothPartType.Fullanatomy;
            }
            return tpt;
        }
                
        /// <summary>
        /// Tries to find renderEffect filename that matches the given render effect name.
        /// </summary>
        /// <param name="ToothColorRenderEffectName">The item to be mapped.</param>
        /// <returns>The mapped value, or null if no mapping could be found.</returns>
        public static string FindRenderEffectFileNameByToothColorRenderEffectName(string ToothColorRenderEffectName)
        {
            if (string.IsNullOrEmpty(ToothColorRenderEffectName))
            {
                return null;
            }

            var source = ToothColorRenderEffectName;

            // The cache lock is held while RenderEffectFileNames fills for the first time, so that
            // list's own lock is taken inside this one.
            lock(m_GetRenderEffectSettingsSearchCache)
            {                
                string filename;
                // Misses are cached too: a name with no match is stored with a null value, so
                // later calls return null without scanning again.
                if (!m_GetRenderEffectSettingsSearchCache.TryGetValue(source, out filename))
                {
                    // Start with a simple exact matching
                    foreach (string fileName in RenderEffectProvider.RenderEffectFileNames)
                    {
                        // Compares the file name without its extension, ignoring case, so
                        // "Enamel_colorA2" matches "enamel_colora2.renderEffect".
                        if (Path.GetFileNameWithoutExtension(fileName).Equals(ToothColorRenderEffectName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            filename = fileName;
                            break;
                        }
                    }

                    if (string.IsNullOrEmpty(filename))
                    {
                        // Try a partial match
                        foreach (string fileName in RenderEffectProvider.RenderEffectFileNames)
                        {
                            // Suffix fallback: "colorA2" matches "Enamel_colorA2.renderEffect";
                            // with several candidates the file list order decides which one is
                            // found.
                            if (Path.GetFileNameWithoutExtension(fileName).EndsWith(ToothColorRenderEffectName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                filename = fileName;
                                break;
                            }
                        }
                    }

                    m_GetRenderEffectSettingsSearchCache[source] = filename;
                }
                return filename;
            }
        }


        /// <summary>
        /// Returns the material name followed by one entry per suffix that ends it, with that
        /// ending removed, ignoring case; "ZirconiaHT" with suffixes {"HT", "Glass"} gives
        /// ["ZirconiaHT", "Zirconia"]. This order is the folder search order of the part-type
        /// lookup.
        /// </summary>
        public static List<string> GetPossibleMaterialFolderNames(string materialName, IEnumerable<string> suffixesToTrim)
        {
            List<string> possibleFolders = new List<string>();
            possibleFolders.Add(materialName);

            foreach (string suffix in suffixesToTrim)
            {
                int i = materialName.LastIndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                // LastIndexOf plus the length test accept only a match at the very end;
                // "HTZirconia" with suffix "HT" is not trimmed.
                if (i > -1 && materialName.Length - i == suffix.Length)
                {
                    possibleFolders.Add(materialName.Substring(0, i));
                }
            }
            return possibleFolders;
        }

        public static List<string> GetPossibleMaterialFolderNames(string materialName)
        {
            // The standard and OEM suffix lists are joined and de-duplicated, so the same suffix
            // does not add the same folder twice.
            var suffixesToTrim = Config.ApplicationSettings.RenderEffectMaterialNameFolderIgnoredSuffixes
                .Concat(Config.ApplicationSettings.RenderEffectMaterialNameFolderIgnoredSuffixesOEM)
                .Distinct();
            return GetPossibleMaterialFolderNames(materialName, suffixesToTrim);
        }

        /// <summary>
        /// Finds settings for a merged part through the parts it was merged from: anatomic and
        /// gingiva-anatomic sources first, then reduced ones, and the first source with a preset
        /// wins. If none matches and the part belongs to a tooth, that tooth's single-tooth
        /// anatomic and then reduced parts are tried. Any result gets the int parameter
        /// bottom_as_backside set to 1; null when nothing is found.
        /// </summary>
        private static DentalConfig.RenderEffectSettings.RenderEffectSettings GetRenderEffectSettingsForMergedPart(ToothPart tp, List<int> teeth, string material, string toothColor, bool requestMillingMaterialColors)
        {
            ToothPartTypeCollection sourcePartTypes = ToothPartTypeCollection.AnatomicParts;
            sourcePartTypes.Add(ToothPartType.GingivaAnatomic);
            var sourceToothParts = tp.MergedPartSourceToothParts.Where(x => sourcePartTypes.Contains(x.PartType)).ToList();
            sourceToothParts.AddRange(tp.MergedPartSourceToothParts.Where(x => ToothPartTypeCollection.ReducedParts.Contains(x.PartType)));

            DentalConfig.RenderEffectSettings.RenderEffectSettings result = null;

            foreach (ToothPart sourcePart in sourceToothParts)
            {
                // The colour comes from the source part's own selection, with a missing one turned
                // into an empty string.
                string sourceToothColor = sourcePart.GetToothColorSelectionOrPredefinition(true);
                // prevent unnecessary rebuild of materials - when no color is set use no color for all parts
                if (string.IsNullOrEmpty(sourceToothColor))
                {
                    sourceToothColor = "";
                }
                
                // Goes through the full ToothPart lookup, so the source part's own rules (colour
                // effect names, span restorations) apply.
                result = GetRenderEffectSettings(sourcePart, teeth, material, sourceToothColor, requestMillingMaterialColors);
                if (result != null)
                    break;
            }

            if (result == null && tp.Tooth != null)
            {
                // support single Tooth Projects (subgingival graphic mode) - try it with single teeth from tooth / needed on scans
                List<ToothPart> sourceToothPartsMergedEnvelope
                    = tp.Tooth.GetPartsOfTypes(ToothPartTypeCollection.AnatomicParts)
                        .Where(x => x.Teeth.Count == 1).ToList();
                // Only parts covering exactly one tooth qualify, and reduced parts come after the
                // anatomic ones, so anatomic presets take precedence.
                sourceToothPartsMergedEnvelope.AddRange(
                    tp.Tooth.GetPartsOfTypes(ToothPartTypeCollection.ReducedParts)
                        .Where(x => x.Teeth.Count == 1));

                foreach (ToothPart sourcePart in sourceToothPartsMergedEnvelope)
                {
                    string sourceToothColor = sourcePart.GetToothColorSelectionOrPredefinition(true);
                    // prevent unnecessary rebuild of materials - when no color is set use no color for all parts
                    if (string.IsNullOrEmpty(sourceToothColor))
                    {
                        sourceToothColor = "";
                    }

                    result = GetRenderEffectSettings(sourcePart, teeth, material, toothColor, requestMillingMaterialColors);
                    if (result != null)
                        break;
                }
            }

            //NOTE: Supporting Backsides / Bottoms for Single Tooth Projects (subGingivalGraphic Mode)
            //a cleaner solution would be that shattered parts have a concept of frontside/backside, but IMHO that can only be done by a rewrite of the whole teeth segmentation code and its a Risky change
            //this requires that all cases and visualisation effects which are in the singletooth candidate part join parts which are supposed to have a bottomside are be included in an Exception list in TruSmile
            if (result == null)
            {
                return null;
            }
            // IntParameters may be null on a loaded preset, so a list is created before adding.
            result.IntParameters = result.IntParameters ?? new List<DentalConfig.IntParameter>();
            result.IntParameters.Add(new DentalConfig.IntParameter() { ShortName = "bottom_as_backside", TypedValue = 1 });


            return result;
        }

        /// <summary>
        /// Returns the RenderEffectSettings for given data and context, caching
        /// the information if loading is needed.
        /// </summary>
        public static DentalConfig.RenderEffectSettings.RenderEffectSettings GetRenderEffectSettings(ToothPart tp,
            List<int> teeth,
            string material,
            string toothColor,
            bool? requestMillingMaterialColors = null, RenderEffectDrawMode? drawMode = null, SmileDesignDrawMode? smileDesignDrawMode = null)
        {
            if (!drawMode.HasValue)
            {
                drawMode = DrawMode;
            }

            if (!smileDesignDrawMode.HasValue)
            {
                smileDesignDrawMode = SmileDesignDrawMode;
            }

            // A part of a type used by the colour selection tool that has a tooth colour effect
            // name loads that named effect directly and skips the part-type search; under
            // AllPlaster this step is skipped.
            if (!string.IsNullOrEmpty(tp.ToothColorRenderEffectName) && 
                drawMode != RenderEffectDrawMode.AllPlaster && // tooth color render effect won't be overwritten by drawMode, but AllPlasterEffect not stack with it, we'll return null later and display this hack!
                ToothPartTypeCollection.PartsThatAreUsedForColorSelectionTool.Contains(tp.PartType))
            {
                // With TruSmileLite the _lite variant is tried first, e.g. "A2_lite" before "A2".
                if (Config.ApplicationSettings.TruSmileLite)
                {
                    string fileNameLite = FindRenderEffectFileNameByToothColorRenderEffectName(tp.ToothColorRenderEffectName + litePostfix);
                    if (!string.IsNullOrEmpty(fileNameLite))
                    {
                        // Cached file names are relative to RenderEffectsDir, so concatenation
                        // rebuilds the full path.
                        return DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(Config.ApplicationSettings.RenderEffectsDir + fileNameLite);
                    }
                }
                string fileName = FindRenderEffectFileNameByToothColorRenderEffectName(tp.ToothColorRenderEffectName);
                if (!string.IsNullOrEmpty(fileName))
                {
                    return DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(Config.ApplicationSettings.RenderEffectsDir + fileName);
                }
            }
            // When no named effect file was found, the part-type rules below apply.
            ToothPartType isPartType = tp.PartType;

            isPartType = GetAjustedToothPartTypeDependingOnDrawMode(isPartType, drawMode);

            // Merged anatomic and gingiva wax-up parts of a tooth can take their source parts'
            // settings instead of using their own type.
            if (Config.ApplicationSettings.UseTruSmileSettingsOfSourcePartForSingleToothMergedParts)
            {
                if (isPartType == ToothPartType.MergedAnatomic || isPartType == ToothPartType.GingivaWaxup)
                {
                    if (tp.Tooth != null)
                    {
                        var setting = GetRenderEffectSettingsForMergedPart(tp, teeth, material, toothColor,
                            Config.ApplicationSettings.UseTruSmileSettingsOfSourcePartForSingleToothMergedPartsButAlwaysMaterialSpecific);

                        // Support for separate cutting channels on merged parts - TruSmile effect of respective source parts need to be replaced in that case
                        if (tp.IsScrewRetainedOrHasSuperStructureScrewHoleCutByMergeParts && setting != null)
                        {
                            // When screw holes are cut into the merged part, a borrowed TSD,
                            // TSD_Lite or Enamel effect is replaced by the preset for the merged
                            // part's own type.
                            if (setting.RenderEffectName == "TSD" || setting.RenderEffectName == "TSD_Lite" || setting.RenderEffectName == "Enamel")
                            {
                                setting = GetRenderEffectSettings(tp.PartType, teeth, tp.IsSplitBridge, material, toothColor, requestMillingMaterialColors, drawMode, smileDesignDrawMode);
                            }
                        }

                        return setting;
                    }
                }
            }

            // The part type is read again from the part; the part-type overload at the end applies
            // the draw-mode adjustment again.
            var isPartTypeOrig = tp.PartType;
            isPartType = isPartTypeOrig;
            // True when any tooth the part covers is a span restoration.
            var isToothRestored = tp.Teeth.Any(t => t.ReconstructionType == ReconstructionType.SpanRestoration);

            if (isToothRestored)
            {
                // Pontics on span restorations can be forced to the anatomic crown preset, without
                // material.
                if (Config.ApplicationSettings.TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPontics  &&
                    isPartTypeOrig == ToothPartType.PonticAnatomic)
                {
                    isPartType = ToothPartType.CrownAnatomic;
                    material = null;
                    requestMillingMaterialColors = null;
                }
                // Bridge types on span restorations can drop the material, so only
                // RenderEffectsDir itself is searched for them.
                if (Config.ApplicationSettings.TruSmileAlwaysIgnoreMaterialForBridgesOnPartialFrameWork  )
                {
                    switch (isPartTypeOrig)
                    {
                        case ToothPartType.SplitBridge:
                        case ToothPartType.BridgeWaxup:
                        case ToothPartType.BridgeAnatomic:
                            material = null;
                            requestMillingMaterialColors = null;
                            break;
                    }
                }
            }

            // The merged-pontic setting is nullable: when it is unset, the general pontic setting
            // decides. If it resolves to true, a merged anatomic part on a span restoration uses
            // the crown preset without material.
            if (Config.ApplicationSettings.TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPonticsForMergedPontics ?? Config.ApplicationSettings.TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPontics)
            {
                if (isPartTypeOrig == ToothPartType.MergedAnatomic && isToothRestored)
                {
                    isPartType = ToothPartType.CrownAnatomic;
                    material = null;
                    requestMillingMaterialColors = null;
                }
            }
            else
            {
                // Only an explicit false reaches this rule: a merged part covering a span tooth
                // that has no PonticGingivaAnatomic part is looked up as MergedWaxup with milling
                // colours requested, so only the material folders are searched when a material is
                // set.
                if (Config.ApplicationSettings.TruSmileAlwaysUseAnatomicCrownEffectForPartialFrameWorkPonticsForMergedPontics == false
                    && isPartTypeOrig == ToothPartType.MergedAnatomic)
                {
                    bool isMerge = tp.Teeth.Any(t => t.ReconstructionType == ReconstructionType.SpanRestoration && t[ToothPartType.PonticGingivaAnatomic] == null);

                    if (isMerge)
                    {
                        isPartType = ToothPartType.MergedWaxup;
                        requestMillingMaterialColors = true;
                    }
                }
            }


            



            // Mock-up areas over anatomic wax-ups can use the crown preset without material.
            if (Config.ApplicationSettings.TruSmileAlwaysUseAnatomicCrownEffectForMockupToothAnatomicWaxup && isPartType == ToothPartType.MockUpToothArea)
            {
                bool isAnatomicWaxup = tp.Teeth.Any(t => t.ReconstructionType == ReconstructionType.AnatomicWaxup);
                if (isAnatomicWaxup)
                {
                    isPartType = ToothPartType.CrownAnatomic;
                    material = null;
                    requestMillingMaterialColors = null;
                }
            }
            // The split-bridge state goes along, so the lookup can return null for bridges drawn
            // as metal.
            return GetRenderEffectSettings(isPartType, teeth, tp.IsSplitBridge, material, toothColor, requestMillingMaterialColors, drawMode, smileDesignDrawMode);     
        }


        /// <summary>
        /// Lazily filled list of preset file names relative to RenderEffectsDir; the list is also
        /// the lock object used while filling it.
        /// </summary>
        private static List<string> m_RenderEffectFileNames = new List<string>();
        /// <summary>
        /// Maps a colour effect name to the file name found, or to null; locked on itself.
        /// </summary>
        private static Dictionary<string, string> m_GetRenderEffectSettingsSearchCache = new Dictionary<string, string>();
                

        /// <summary>
        /// Splits a preset file name into its parts. "Enamel_colorA2_lite.renderEffect" gives
        /// IsLiteEffect true, NameWithColor "Enamel_colorA2", ToothColorName "A2" and Name
        /// "Enamel"; "Dentin.renderEffect" gives Name and NameWithColor "Dentin" and no colour.
        /// </summary>
        public class RenderEffectFileNameInfo 
        {
            public RenderEffectFileNameInfo() { }
            public RenderEffectFileNameInfo(string renderEffectFileName)
            {
                if (string.IsNullOrEmpty(renderEffectFileName))
                {
                    throw new ArgumentException("RenderEffect file name can't be null or empty");
                }

                renderEffectFileName = Path.GetFileNameWithoutExtension(renderEffectFileName);

                // The last "_lite" occurrence is removed wherever it sits, ignoring case, not only
                // at the end.
                int litePostFixIndex = renderEffectFileName.LastIndexOf(litePostfix, StringComparison.OrdinalIgnoreCase);
                if (litePostFixIndex >= 0)
                {
                    IsLiteEffect = true;
                    renderEffectFileName = renderEffectFileName.Remove(litePostFixIndex, litePostfix.Length);
                }

                NameWithColor = renderEffectFileName;

                // Also the last "_color" occurrence; everything after it becomes the colour name.
                int colorTagPostFixIndex = renderEffectFileName.LastIndexOf(colorTag, StringComparison.OrdinalIgnoreCase);
                if (colorTagPostFixIndex >= 0)
                {
                    ToothColorName = renderEffectFileName.Substring(colorTagPostFixIndex + colorTag.Length);
                    this.Name = renderEffectFileName.Substring(0, colorTagPostFixIndex);
                }
                else
                {
                    Name = renderEffectFileName; 
                }                
            }

            public string Name { get; set; }
            public string NameWithColor { get; set; }
            public string ToothColorName { get; set; }
            public bool IsLiteEffect { get; set; }
        }

        /// <summary>
        /// Fills the list on first read from the *.renderEffect files in RenderEffectsDir. While
        /// the folder yields no files the count stays zero, so every read scans again; an empty
        /// RenderEffectsDir setting gives an empty list, and Directory.GetFiles throws if the
        /// folder does not exist.
        /// </summary>
        public static List<string> RenderEffectFileNames
        {
            get
            {
                lock (m_RenderEffectFileNames)
                {
                    if (m_RenderEffectFileNames.Count == 0)
                    {
                        // Prefill files
                        string path = Config.ApplicationSettings.RenderEffectsDir;
                        if (!string.IsNullOrEmpty(path))
                        {
                            var files = Directory.GetFiles(path, @"*.renderEffect");
                            for (int index = 0; index < files.Length; index++)
                            {
                                // Replace removes the folder prefix, so entries read like
                                // "Enamel.renderEffect" when the setting ends with a separator.
                                m_RenderEffectFileNames.Add(files[index].Replace(path, ""));
                            }
                        }
                    }
                    return m_RenderEffectFileNames;
                }
            }
        }

        /// <summary>
        /// Returns the RenderEffectSettings for given data and context, using an empty scene color.
        /// </summary>
        public static DentalConfig.RenderEffectSettings.RenderEffectSettings GetRenderEffectSettings(ToothPart tp, List<int> teeth, string material)
        {
            return GetRenderEffectSettings(tp, teeth, material, null);
        }

        public static DentalConfig.RenderEffectSettings.RenderEffectSettings GetRenderEffectSettings(ToothPart tp, List<int> teeth)
        {
            // Same as passing no material and no tooth colour.
            return GetRenderEffectSettings(tp, teeth, (string)null);
        }

        /// <summary>
        /// Weak references let the scene and jaw be collected while they are set here; the getters
        /// then return null.
        /// </summary>
        private static WeakReferenceT<Scene> m_SceneRef = null;

        public static Scene Scene
        {
            get { return m_SceneRef != null ? m_SceneRef.Target : null; }
        }

        private static WeakReferenceT<Jaw> m_JawRef = null;

        public static Jaw Jaw
        {
            get { return m_JawRef != null ? m_JawRef.Target : null; }
        }

        /// <summary>
        /// Applies the part overload to every viewer object; objects that are not a ToothPart
        /// become null through the cast and are skipped.
        /// </summary>
        public static void SetOutline(Scene scene, bool onOff = true)
        {
            if (scene == null)
            {
                return;
            }

            foreach (ViewerObject viewerObject in scene.ViewerObjects)
            {
                SetOutline(viewerObject as ToothPart, onOff);
            }
        }

        /// <summary>
        /// Smile-design parts and the listed restoration types take the outline; other types are
        /// left unchanged.
        /// </summary>
        public static void SetOutline(ToothPart part, bool onOff = true)
        {
            if (part == null)
            {
                return;
            }
            if (ToothPartTypeCollection.TruSmileSmileDesignParts.Contains(part.PartType))
            {
                part.Outline = onOff;
            }
            else
            {
                switch (part.PartType)
                {
                    case ToothPartType.Crown:
                    case ToothPartType.CrownAnatomic:
                    case ToothPartType.BridgeAnatomic:
                    case ToothPartType.PonticAnatomic:
                    case ToothPartType.SplitBridge:
                    case ToothPartType.CrownWaxup:
                    case ToothPartType.Mockup:
                        part.Outline = onOff;
                        break;
                    default:
                        // No way to outline this ...
                        break;
                }
            }
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per event however often this runs,
        /// so a part change is not queued twice.
        /// </summary>
        private static void UpdatePartChangedEventHandlers(Jaw jaw)
        {
            jaw.OnToothPartChangedInAnyThread -= jaw_OnToothPartChanged;
            jaw.OnToothPartChangedInAnyThread += jaw_OnToothPartChanged;
            jaw.OnToothPartChanged -= jaw_OnToothPartChanged;
            jaw.OnToothPartChanged += jaw_OnToothPartChanged;
        }

        /// <summary>
        /// Public static field; while it is false every enabling path forces the effects off and
        /// the mode getters report Off.
        /// </summary>
        public static bool TruSmileSupported = false;
        /// <summary>
        /// Set once per process run, so the first-enable statistics and session event are logged
        /// once.
        /// </summary>
        private static bool _TruSmileEnabledOnce = false;

        /// <summary>
        /// Activate reconstructions and texture usage according to scene settings
        /// </summary>
        public static void SetTruSmile(Scene scene, Jaw jaw, bool onOff)
        {
            // Effective state before the change, compared at the end to decide whether to raise
            // the event.
            bool wasEnabled = TruSmileEnabled;

            if (!TruSmileSupported)
            {
                onOff = false;
            }

            // Unhooks the previously stored jaw before its reference is replaced, so it stops
            // adding parts to the queue.
            Jaw previousJaw = RenderEffectProvider.Jaw;

            if (previousJaw != null)
            {
                previousJaw.OnToothPartChangedInAnyThread -= jaw_OnToothPartChanged;
                previousJaw.OnToothPartChanged -= jaw_OnToothPartChanged;
            }

            // Stored even when the effects end up off, so later calls see the new jaw and scene,
            // or none.
            m_JawRef = jaw != null ? new WeakReferenceT<Jaw>(jaw) : null;
            m_SceneRef = scene != null ? new WeakReferenceT<Scene>(scene) : null;

            // The effects need a jaw, a scene and confirmed shader support; an unknown
            // HasShaderSupport counts as none.
            if (jaw == null || scene == null || !scene.HasShaderSupport.GetValueOrDefault(false))
            {
                onOff = false;
            }

            using (new HourGlassHolder())
            {
                // Drawing is suppressed while the parts switch effects; a null scene gives a null
                // lock, which using accepts.
                using (scene != null ? scene.GetSuppressDrawLock() : null)
                {
                    _truSmileEnabled = onOff;

                    if (TruSmileEnabled)
                    {
                        UpdatePartChangedEventHandlers(jaw);
                    }

                    // Not forced: parts whose description key is unchanged keep their settings,
                    // others are rebuilt or cleared.
                    RefreshTruSmile(jaw, false);

                    if (wasEnabled != TruSmileEnabled)
                    {
                        if (OnRenderEffectProviderTemporaryDisabled != null)
                            OnRenderEffectProviderTemporaryDisabled(jaw, scene, true);
                    }
                }

                // Draws immediately, after the suppress lock has been released.
                if (scene != null)
                {
                    scene.EnforceDrawNow();
                }

                if (TruSmileEnabled && !_TruSmileEnabledOnce)
                {
                    _TruSmileEnabledOnce = true;
                    ErrorReporting.AddMetaData("TruSmileEnabledOnce","true");
                    ErrorReporting.AddSessionEvent("TruSmileEnabledFirstTime");

                    ExoAppInfo.StatisticsLogUsage("TruSmile");
                }

                // Once the effects were enabled at any time, the current state is written to the
                // error metadata on every later call.
                if (_TruSmileEnabledOnce)
                {
                    ErrorReporting.AddMetaData("TruSmileEnabled", TruSmileEnabled ? "true" : "false");
                }
            }
        }

        /// <summary>
        /// Part-change handler. It ignores disposed parts and works only while no temporary lock
        /// exists. Added parts are queued with a forced update, parts with an unknown change type
        /// without one, and removals (WasAdded false) are dropped.
        /// </summary>
        private static void jaw_OnToothPartChanged(object sender, ChangedEventArgs e)
        {
            if (e != null && e.Part != null && !e.Part.IsDisposedViewerObject && !TruSmileTemporaryDisabled)
            {
                if (!e.WasAdded.HasValue || e.WasAdded.Value == true)
                {
                    EnqueueRefreshTruSmileOnNextFrameForParts(new List<ToothPart>(new ToothPart[] { e.Part }), e.WasAdded == true);
                }
            }
        }

        /// <summary>
        /// Queue of parts waiting for a refresh, each with a force flag; weak references let a
        /// queued part be collected. Guarded by locking the list itself.
        /// </summary>
        private static List<KeyValuePair<WeakReferenceT<ToothPart>, bool?>> m_PendingRefreshTruSmile = new List<KeyValuePair<WeakReferenceT<ToothPart>, bool?>>();
        /// <summary>
        /// Viewers that were hooked to drain the queue; guarded by locking the list itself.
        /// </summary>
        private static List<Viewer> m_PendingRefreshTruSmileInViewers = new List<Viewer>();

        /// <summary>
        /// Adds parts to the queue and makes each part's viewer drain it on its next frame. Nothing
        /// is queued while a temporary lock exists, and parts holding a render effect lock or
        /// having no viewer are skipped. A part already queued keeps one entry whose flag only
        /// upgrades: false then true becomes true, but true then false stays true.
        /// </summary>
        public static void EnqueueRefreshTruSmileOnNextFrameForParts(List<ToothPart> parts, bool forceUpdateOfValueSettings)
        {
            if (parts == null || parts.Count == 0)
            {
                return;
            }

            if (_TruSmileTemporaryDisabledLockNumber > 0)
            {
                return;
            }

            List<Viewer> pendingViewers = new List<Viewer>(); // remove lock on Viewer threads
            lock (m_PendingRefreshTruSmile)
            {
                foreach (var Part in parts)
                {
                    if (Part != null && !Part.IsDisposedViewerObject && !Part.IsRenderEffectDisabledLockAcquired)
                    {
                        Viewer viewer = Part.Viewer;
                        if (viewer != null)
                        {
                            if (!pendingViewers.Contains(viewer))
                            {
                                pendingViewers.Add(viewer);
                            }

                            // Linear search comparing the weak target with the part; a collected
                            // entry never matches.
                            int existingTruSmilePartIndex = m_PendingRefreshTruSmile.FindIndex((kv) => kv.Key.Target == Part);

                            if (existingTruSmilePartIndex >= 0)
                            {
                                if (forceUpdateOfValueSettings)
                                {
                                    if (m_PendingRefreshTruSmile[existingTruSmilePartIndex].Value != true)
                                    {
                                        m_PendingRefreshTruSmile[existingTruSmilePartIndex] =
                                            new KeyValuePair<WeakReferenceT<ToothPart>, bool?>(
                                                new WeakReferenceT<ToothPart>(Part), forceUpdateOfValueSettings);
                                    }
                                }
                            }
                            else
                            {
                                m_PendingRefreshTruSmile.Add(new KeyValuePair<WeakReferenceT<ToothPart>, bool?>(
                                    new WeakReferenceT<ToothPart>(Part), forceUpdateOfValueSettings));
                            }
                        }
                    }
                }
            }

            if (pendingViewers.Count > 0)
            {
                foreach (Viewer viewer in pendingViewers)
                {
                    if (viewer != null)
                    {
                        if (viewer.InvokeRequired)
                        {
                            viewer.BeginInvoke(new Action(() =>
                            {
                                // By the time the posted call runs the viewer may not be ready, so
                                // only initialized viewers are hooked.
                                if(viewer.IsInitialized)
                                {
                                    // Remove-then-add keeps a single OnBeginFrame subscription per
                                    // viewer.
                                    viewer.OnBeginFrame -= viewer_OnBeginFrame;
                                    viewer.OnBeginFrame += viewer_OnBeginFrame;
                                    lock(m_PendingRefreshTruSmileInViewers)
                                    {
                                        if (!m_PendingRefreshTruSmileInViewers.Contains(viewer))
                                        {
                                            m_PendingRefreshTruSmileInViewers.Add(viewer);
                                        }
                                    }
                                }
                            })); //BeginInvoke in order to wait for lock held in viewer's own thread
                        }
                        else
                        {
                            viewer.OnBeginFrame -= viewer_OnBeginFrame;
                            viewer.OnBeginFrame += viewer_OnBeginFrame;
                            lock (m_PendingRefreshTruSmileInViewers)
                            {
                                if (!m_PendingRefreshTruSmileInViewers.Contains(viewer))
                                {
                                    m_PendingRefreshTruSmileInViewers.Add(viewer);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs at the start of each frame of a hooked viewer. A temporary lock or a deferred drain
        /// keeps the subscription for the next frame; once FinishPendingTruSmileUpdates returns
        /// true or false, the handler leaves this viewer.
        /// </summary>
        private static void viewer_OnBeginFrame(Viewer viewer)
        {
            if (_TruSmileTemporaryDisabledLockNumber > 0)
            {
                return;
            }

            // Null means the drain was deferred; true or false means the queue was handled or was
            // empty.
            var finishedUpdates = FinishPendingTruSmileUpdates();
            if (finishedUpdates != null)
            {
                // remove a single event from a single viewer...
                viewer.OnBeginFrame -= viewer_OnBeginFrame;
                lock (m_PendingRefreshTruSmileInViewers)
                {
                    if (m_PendingRefreshTruSmileInViewers.Contains(viewer))
                    {
                        m_PendingRefreshTruSmileInViewers.Remove(viewer);
                    }
                }
            }
        }

        /// <summary>
        /// Drains the queue. Returns null when deferred because a temporary lock exists or async
        /// tasks are still running, true when there were entries (applied, or dropped because the
        /// effects are off), and false when the queue was empty.
        /// </summary>
        public static bool? FinishPendingTruSmileUpdates()
        {
            if (_TruSmileTemporaryDisabledLockNumber > 0)
            {
                return null;
            }

            if (AsyncAwaitHelperBase.TotalAsyncTasksRunning > 0)
            {
                return null;
            }

            // Count is read without the lock as a quick test; the drain itself runs under it.
            if (m_PendingRefreshTruSmile.Count > 0)
            {
                // With the effects off, the queued entries are dropped without any refresh.
                if (!TruSmileEnabled || TruSmileTemporaryDisabled)
                {
                    lock (m_PendingRefreshTruSmile)
                    {
                        m_PendingRefreshTruSmile.Clear();
                    }
                }
                else
                {
                    Scene scene = null;
                    using (new HourGlassHolder())
                    {
                        lock (m_PendingRefreshTruSmile)
                        {
                            foreach (KeyValuePair<WeakReferenceT<ToothPart>, bool?> kv in m_PendingRefreshTruSmile)
                            {
                                ToothPart p = kv.Key.Target;
                                if (p != null && !p.IsDisposedViewerObject)
                                {
                                    bool? changed = kv.Value;
                                    // A null flag, from an unknown change type, counts as not
                                    // forced.
                                    bool forceUpdateOfValueSettings = changed == true;
                                    RefreshTruSmile(p, forceUpdateOfValueSettings);
                                    // Only the last processed part's scene is kept; that scene is
                                    // asked to redraw after the lock is released.
                                    scene = p.Scene;
                                }
                            }
                            m_PendingRefreshTruSmile.Clear();
                        }
                    }

                    if (scene != null)
                    {
                        scene.EnforceDrawSoon();
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Never bypasses the thread check, so calls from another thread are queued.
        /// </summary>
        public static void RefreshTruSmile(ToothPart tp, bool forceUpdateOfValueSettings)
        {
            RefreshTruSmile(tp, forceUpdateOfValueSettings, false);
        }

        /// <summary>
        /// Apply reconstructions onto every scene part
        /// </summary>
        public static void RefreshTruSmile(ToothPart tp, bool forceUpdateOfValueSettings, bool forceNowEvenIfOtherThreadWhichMightLeadToDeadlocks)
        {
            if (tp == null || tp.IsDisposedViewerObject)
            {
                return;
            }

            if (tp.PartType == ToothPartType.MergePointWitness)
            {
                // merge point witness is a debug tool only, don't modify render effect
                return;
            }

            // A part holding its render effect lock is left untouched.
            if (tp.IsRenderEffectDisabledLockAcquired)
            {
                return;
            }

            Scene scene = tp.Scene;
            if (scene == null)
            {
                return;
            }

            // In implant planning mode the listed part types keep their current effect.
            if (Config.ApplicationSettings.ImplantPlanningMode && ToothPartTypeCollection.ImplantplanningPartsToIgnoreInTruSmileRenderEffectUpdate .Contains(tp.PartType))
            {
                return;
            }

            // Applies when the effects are on and either a render mode is active or smile design
            // is active for a part type with mouth shading; every other case clears the part's
            // effect.
            if (TruSmileEnabled)
            {
                if (DrawMode != RenderEffectDrawMode.Off || (SmileDesignDrawMode != SmileDesignDrawMode.Off && ToothPartTypeCollection.TruSmileSmileDesignPartsWithMouthShading.Contains(tp.PartType)))
                {
                    if (!forceNowEvenIfOtherThreadWhichMightLeadToDeadlocks)
                    {
                        // Off the scene's thread the part is queued and a redraw requested, so the
                        // next frame applies it on the right thread; forceNow skips this and
                        // applies on the calling thread.
                        if (scene.InvokeRequired)
                        {
                            EnqueueRefreshTruSmileOnNextFrameForParts(new List<ToothPart>(new ToothPart[] { tp }), forceUpdateOfValueSettings);
                            scene.EnforceDrawSoon();
                            return;
                        }
                    }

                    // Handed to the part's own ApplyTruSmile without a forced redraw.
                    tp.ApplyTruSmile(forceUpdateOfValueSettings, false);                   
                    return;
                }
            }

            tp.ClearTruSmile();
        }

        public static void RefreshTruSmile(Jaw jaw, bool forceUpdateOfValueSettings)
        {
            RefreshTruSmile(jaw, forceUpdateOfValueSettings, false);
        }

        /// <summary>
        /// Refreshes every part of the jaw on its dispatcher thread. Off that thread, unless
        /// forced, the call reposts itself at Render priority through the non-forced overload and
        /// returns; an exception while checking or posting makes it return silently.
        /// </summary>
        public static void RefreshTruSmile(Jaw jaw, bool forceUpdateOfValueSettings, bool forceNowEvenIfOtherThreadWhichMightLeadToDeadlocks)
        {
            if (jaw == null)
            {
                return;
            }
            if (jaw.AllParts == null)
            {
                // can't determine ui thread ...
                return;
            }

            try
            {
                if (!forceNowEvenIfOtherThreadWhichMightLeadToDeadlocks && !jaw.Dispatcher.CheckAccess())
                {
                    jaw.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RefreshTruSmile(jaw, forceUpdateOfValueSettings);
                    }), DispatcherPriority.Render);
                    return;
                }
            }
            catch
            {
                return;
            }

            // Parts are refreshed in AllParts order under an hourglass, and then the first part's
            // scene is asked to redraw once.
            using (new HourGlassHolder())
            {
                foreach (ToothPart tp in jaw.AllParts)
                {
                    RefreshTruSmile(tp, forceUpdateOfValueSettings, forceNowEvenIfOtherThreadWhichMightLeadToDeadlocks);
                }

                // anything rendered?
                if (jaw.AllParts.Count > 0)
                {
                    jaw.AllParts[0].Scene.EnforceDrawSoon();
                }

            }
        }

        /// <summary>
        /// Removes the effect from a part unless a custom handler reports it handled. Split bridges
        /// drawn as metal get the Metal effect instead of none. The part's update and texture
        /// handlers are detached and its description key cleared, so the next ApplyTruSmile cannot
        /// skip the rebuild.
        /// </summary>
        public static void ClearTruSmile(ToothPart tp)
        {
            if(OnCustomRenderEffectHandler != null)
            {
                bool handled = false;
                OnCustomRenderEffectHandler(tp, RenderEffectProviderCustomRenderEffectHandlerMode.ClearTruSmile, false, ref handled);
                if(handled)
                { 
                    return;
                }
            }

            // Read before the effect is replaced; the update event fires only if an effect was
            // active.
            bool changeFlagSet = tp.RenderEffectEnabled;

            if (tp.IsSplitBridge && Config.ApplicationSettings.BridgeSplitVisualizeAsMetalWithoutTruSmile)
            {
                tp.SetRenderEffect("Metal");
            }
            else
            {
                tp.SetRenderEffect(null);
            }

            tp.OnTruSmileUpdateNeeded -= tp_OnTruSmileUpdateNeeded;

            tp.OnTextureChannelConfigurationChanged -= tp_OnTextureChannelConfigurationChanged;

            tp.RenderEffect_ExternalDescription = null;

            if (changeFlagSet && OnRenderEffectProviderUpdatedPart != null)
            {
                OnRenderEffectProviderUpdatedPart(tp);
            }            
        }

        /// <summary>
        /// Raised by ClearTruSmile when an effect was removed, and at the end of each ApplyTruSmile
        /// that ran to its end.
        /// </summary>
        [field: NonSerialized]
        public static event RenderEffectProviderUpdatedPartEventHandler OnRenderEffectProviderUpdatedPart;

        /// <summary>
        /// Raised by SetSmileDesignDrawMode after both modes are applied.
        /// </summary>
        [field: NonSerialized]
        public static event RenderEffectProviderUpdatedSmileDesignDrawModeHandler OnSmileDesignDrawModeUpdated;

        /// <summary>
        /// Resolves and attaches the effect for one part. A description key made of part type,
        /// tooth numbers, material and colour lets an unforced call skip a part that already shows
        /// that combination. Smile-design parts are drawn by ApplySmileDesignDrawMode; parts with
        /// an active 2D scan texture or vertex colouring lose their effect instead, unless the draw
        /// mode overrules textures. Otherwise the settings are looked up and attached, handlers
        /// hooked and implant colours adjusted, and a failed lookup clears an earlier effect.
        /// </summary>
        public static void ApplyTruSmile(ToothPart tp, bool forceUpdateOfValueSettings, bool forceRedraw)
        {
            if (tp == null)
            {
                return;
            }

            if (tp.IsRenderEffectDisabledLockAcquired)
            {
                return;
            }

            // With the effects off, only parts that have an effect get cleared.
            if (!TruSmileEnabled)
            {               
                if (tp.RenderEffectEnabled)
                {
                    tp.ClearTruSmile();
                }
                return;
            }

            if (OnCustomRenderEffectHandler != null)
            {
                bool handled = false;
                OnCustomRenderEffectHandler(tp, RenderEffectProviderCustomRenderEffectHandlerMode.UpdateTruSmile, forceRedraw, ref handled);
                if (handled)
                {
                    return;
                }
            }

            string toothColor = tp.GetToothColorSelectionOrPredefinition(true, DrawMode == RenderEffectDrawMode.IgnoreMaterials);
            // A missing colour becomes an empty string, so the key and the lookups treat it the
            // same way.
            if (string.IsNullOrEmpty(toothColor))
            {
                toothColor = "";
            }

            var targetToothColor = toothColor;
            // An explicit render effect material wins; the part's material is examined only when
            // none is set.
            var targetToothMaterial = tp.RenderEffectMaterial;

            if (string.IsNullOrEmpty(targetToothMaterial))
            {
                targetToothMaterial = tp.Material;
                if (!string.IsNullOrWhiteSpace(targetToothMaterial))
                {
                    if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign && Config.ApplicationSettings.WaxupBottomAllowOnBarDesignRenderEffectForceAnatomicIfSameAsBar
                        && ToothPartTypeCollection.WaxupsAnatomicFirstIncludingMerged.Contains(tp.PartType) && tp.Tooth != null)
                    {
                        // On bar design we cure the wax, so the tp isn't enough information to translate this case into an anatomic render settings on its own, 
                        // so we'll do this here, when material is anatomic we just replace the rendered effect settings and gather the rendered parts information from the bar
                        var barWax = tp.Tooth[ToothPartType.BarAbutmentWaxupAprioriBottom];
                        // When the bar wax-up of the tooth has the same material, the material is
                        // dropped so the preset without material is used.
                        if (barWax != null && barWax.Material == targetToothMaterial)
                        {
                            targetToothMaterial = null;
                        }
                    }


                    string parsedToothColor = "";
                    // A colour embedded in the material string is split off; it becomes the target
                    // colour only when the part has none.
                    DentalProjectImporter.TryParseColorFromMaterialAndStripFromMaterial(ref targetToothMaterial, ref parsedToothColor);
                    if (string.IsNullOrWhiteSpace(targetToothColor) && !string.IsNullOrWhiteSpace(parsedToothColor))
                    {
                        targetToothColor = parsedToothColor;
                    }
                }
            }

            var toothNumbers = tp.Teeth.Select(t => t.ToothNumber).ToList();
            // Tooth numbers are appended without separators: teeth 11 and 12, part CrownAnatomic,
            // material Zirconia and colour A2 give "TruSmile_CrownAnatomic_1112_Zirconia_A2".
            var toothNumbersSb = new StringBuilder(1000);
            for (int i = 0; i < toothNumbers.Count; i++)
            {
                toothNumbersSb.Append(toothNumbers[i]);
            }

            string renderEffectExternalDescription = "TruSmile_" + tp.PartType.ToString() + "_" + toothNumbersSb.ToString() + "_" + targetToothMaterial + "_" + targetToothColor;

            // Unforced calls return early when the part already shows an effect under an identical
            // key.
            if (!forceUpdateOfValueSettings)
            {
                if (tp.RenderEffectEnabled)
                {
                    var currentSetting = tp.RenderEffect_ExternalDescription;
                    if (currentSetting != null && currentSetting == renderEffectExternalDescription)
                    {
                        return; // already displaying correct render effect settings - nothing to do
                    }
                }
            }

            // Called with the current mode for every part; parts that are not smile-design parts
            // only get mouth shading there and return false.
            if (!ApplySmileDesignDrawMode(tp, SmileDesignDrawMode))
            {
                // Smile Design Drawmode has it's own renderEffects, no trusmile needed!
                // needed for changes of trusmile settings, after changing the smileDesignDrawMode with smileDesign open
                using (new HourGlassHolder())
                {
                    bool partHasTexture = false;

                    ITexture tx = tp.GetTexture(0);
                    // Only texture channel 0 counts, and only when it is enabled and
                    // two-dimensional.
                    partHasTexture = tx != null && tp.IsTextureEnabled(0) && tx.Dimension == 2;


                    if (ToothPartTypeCollection.PartsPossiblyWithTogglableScanTextures.Contains(tp.PartType))
                    {
                        // When the draw mode overrules textures, the texture listeners are
                        // detached and the effect is applied over the texture.
                        if (DrawModeOverrulesScanTextures(DrawMode))
                        {
                            tp.OnTextureChannelConfigurationChanged -= tp_OnTextureChannelConfigurationChanged;

                            // Listen again if texture later on changes, when we run into a weird state and go out again?
                            tp.OnTruSmileUpdateNeeded -= tp_OnTruSmileUpdateNeeded;
                        }
                        else
                        {
                            if (partHasTexture)
                            {
                                tp.OnTextureChannelConfigurationChanged -= tp_OnTextureChannelConfigurationChanged;
                                // Listening to texture changes refreshes the part when its texture
                                // setup changes again.
                                tp.OnTextureChannelConfigurationChanged += tp_OnTextureChannelConfigurationChanged;
                                // Listen again if texture later on changes, when we run into a weird state and go out again?
                                tp.OnTruSmileUpdateNeeded -= tp_OnTruSmileUpdateNeeded;
                                tp.OnTruSmileUpdateNeeded += tp_OnTruSmileUpdateNeeded;

                                // We don't want to render wax or anatomic teeth with trusmile effects if there are textures enabled
                                // this would lead to weird results or might destroy the texture
                                tp.SetRenderEffect(null);
                                // This marker is not a TruSmile_ key, so a later unforced call
                                // does not skip the part, and a failed lookup leaves the marker in
                                // place.
                                tp.RenderEffect_ExternalDescription = "DisabledForTexture2DReasons";
                                return;
                            }
                            else
                            {
                                if (tp.HasVertexColoringLike2DTexture && tp.UseVertexColoring) // implant planning colors
                                {
                                    // We don't want to render wax or anatomic teeth with trusmile effects if there are implant planning colors enabled for vertex coloring like textures
                                    tp.SetRenderEffect(null);
                                    tp.RenderEffect_ExternalDescription = "DisabledForTexture2DReasons";
                                    return;
                                }
                            }
                        }
                    }

                    

                    var tpt = tp.PartType;
                    // Single-tooth anatomic parts whose reconstruction type will not stay anatomic
                    // are looked up without material.
                    if (tp.Teeth != null && tp.Teeth.Count == 1 && ToothPartTypeCollection.AnatomicParts.Contains(tpt))
                    {
                        var rt = tp.Teeth[0].ReconstructionType;
                        if (ReconstructionTypeCollection.WillNotStayAnatomic.Contains(rt))
                        {
                            targetToothMaterial = null;
                        }
                    }

                    // Goes through the ToothPart overload with the current draw modes.
                    DentalConfig.RenderEffectSettings.RenderEffectSettings settings = GetRenderEffectSettings(tp, toothNumbers, targetToothMaterial, targetToothColor);
                    if (settings != null)
                    {
                        tp.OnTextureChannelConfigurationChanged -= tp_OnTextureChannelConfigurationChanged;
                        tp.OnTextureChannelConfigurationChanged += tp_OnTextureChannelConfigurationChanged;
                        // Listen again if texture later on changes, when we run into a weird state and go out again?
                        tp.OnTruSmileUpdateNeeded -= tp_OnTruSmileUpdateNeeded;
                        tp.OnTruSmileUpdateNeeded += tp_OnTruSmileUpdateNeeded;

                        // forceRedraw is passed on to the settings helper.
                        RenderEffectSettingsHelper.SetRenderEffectSettings(tp, settings, forceRedraw);

                        if (tp.PartType == ToothPartType.Implant)
                        {
                            // Special handling of Implants
                            var mtlColor = settings.ColorParameters.FirstOrDefault(x => x.ShortName == "dull_material_color")?.TypedValue; 
                            
                            System.Drawing.Color? materialColor;
                            // A non-empty reference colour picked in implant planning replaces the
                            // preset's material_color.
                            if (tp.Tooth.ImplantConfigs != null &&
                                tp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null &&
                                !tp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedReferenceColor.IsEmpty)
                            {
                                materialColor = tp.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedReferenceColor;
                            }
                            else
                            {
                                materialColor = settings.ColorParameters.FirstOrDefault(x => x.ShortName == "material_color")?.TypedValue;
                            }
                            
                            if (materialColor != null)
                            {
                                tp.SetRenderEffectParameter("material_color", materialColor.Value);
                            }

                            // A dull material colour in the preset also switches the dull shading
                            // on.
                            if (mtlColor != null)
                            {
                                tp.SetRenderEffectParameter("dull_material_color", mtlColor.Value);
                                tp.SetRenderEffectParameter("enable_dull", 1);
                            }
                        }
                        // Written last, so the key marks only parts whose settings were actually
                        // applied.
                        tp.RenderEffect_ExternalDescription = renderEffectExternalDescription;
                    }
                    else
                    {
                        // Only effects this provider set are cleared; markers such as
                        // DisabledForTexture2DReasons stay.
                        if (tp.RenderEffect_ExternalDescription != null && tp.RenderEffect_ExternalDescription.StartsWith("TruSmile_"))
                        {
                            ClearTruSmile(tp);
                        }
                    }
                }
            }

            // Reached by the smile-design and the regular path alike, but not by the texture early
            // returns.
            ApplySmileDesignMouthShading(tp, SmileDesignDrawMode);

            if (OnRenderEffectProviderUpdatedPart != null)
            {
                OnRenderEffectProviderUpdatedPart(tp);
            }
        }

        /// <summary>
        /// Writes the mouth-shading shader parameters for shading-set parts whose effect is
        /// SmileDesign or Gingiva. Gingiva parts also get the smile-design gingiva colours while
        /// smile design is on. Shading is switched off unless settings exist, shading is enabled on
        /// the jaw, the world-to-mouth matrix is not the identity and the mode is WholeTheeth or
        /// ClippedTeeth.
        /// </summary>
        public static void ApplySmileDesignMouthShading(ToothPart tp, SmileDesignDrawMode sdDrawMode)
        {
            if (tp == null
                || !ToothPartTypeCollection.TruSmileSmileDesignPartsWithMouthShading.Contains(tp.PartType)
                || (tp.RenderEffectName != "SmileDesign" && tp.RenderEffectName != "Gingiva"))
            {
                return;
            }

            var smileDesignSettings = tp?.Jaw?.smileDesignSettings;

            DentalData.Jaw.SmileDesignSettings.MouthShadingSettings settings = smileDesignSettings?.mouthShadingSettings;

            if (settings != null && sdDrawMode != SmileDesignDrawMode.Off && tp.RenderEffectName == "Gingiva")
                UpdateSmileDesignGingivaColors(tp);

            // Each failing condition writes mouthShadingEnabled = 0, so an earlier shading state
            // cannot linger.
            if (settings == null
                || tp.Jaw == null
                || tp.Jaw.smileDesignSettings == null
                || !(tp.Jaw.smileDesignSettings.IsMouthShadingEnabled ?? false)
                || settings.FromWorldToMouthSpace.isIdentity
                || (sdDrawMode != SmileDesignDrawMode.ClippedTeeth && sdDrawMode != SmileDesignDrawMode.WholeTheeth))
            {
                tp.SetRenderEffectParameter("mouthShadingEnabled", 0);
                return;
            }

            // The enable flag is set only after all parameters are written.
            tp.SetRenderEffectParameter("mouthShadingMatrixToMouth", settings.FromWorldToMouthSpace);

            tp.SetRenderEffectParameter("mouthShadingStart", settings.StartOffset);
            tp.SetRenderEffectParameter("mouthShadingFalloffDistance", settings.FalloffDistance);
            tp.SetRenderEffectParameter("mouthShadingMaxDarkening", settings.MaxDarkening);

            tp.SetRenderEffectParameter("mouthShadingAmbient", settings.AmbientColor);
            
            tp.SetRenderEffectParameter("mouthShadingEnabled", 1);
        }

        /// <summary>
        /// Copies only the picked gingiva colours present in the jaw's colour map, so missing keys
        /// leave their parameters unchanged; the gingiva specular is written only when the shading
        /// settings hold a double.
        /// </summary>
        private static void UpdateSmileDesignGingivaColors(ToothPart tp)
        {
            var smileDesignSettings = tp?.Jaw?.smileDesignSettings;
            if (smileDesignSettings == null)
                return;
            var colors = smileDesignSettings.colors;
            if (colors == null)
                return;

            System.Drawing.Color value;
            if (colors.TryGetValue("SmileDesignPickedGingivaColorConcave", out value))
            {
                tp.SetRenderEffectParameter("color_concave", value);
            }
            if (colors.TryGetValue("SmileDesignPickedGingivaColorConvex", out value))
            {
                tp.SetRenderEffectParameter("color_convex", value);
            }
            if (colors.TryGetValue("SmileDesignPickedGingivaColorMain", out value))
            {
                tp.SetRenderEffectParameter("color_sss", value);
            }
            if (colors.TryGetValue("SmileDesignPickedGingivaColorDiffuse", out value))
            {
                tp.SetRenderEffectParameter("color_diffuse", value);
            }
            if (tp.Jaw?.smileDesignSettings?.mouthShadingSettings?.GingivaSpecular is double specular)
                tp.SetRenderEffectParameter("specular", specular);

            tp.SetRenderEffectParameter("gingiva_use_old_coloring", UseRenderEffectGingivaSmileDesignBackwardsCompatibleColors(tp.Jaw) ? 1 : 0);
        }

        /// <summary>
        /// False when smile design was never started on the jaw; otherwise the stored flag, with an
        /// unset flag meaning true.
        /// </summary>
        private static bool UseRenderEffectGingivaSmileDesignBackwardsCompatibleColors(Jaw jaw)
        {
            if (!(jaw?.SmileDesignWasStartedOnce ?? false))
                return false;
            var useRenderEffectGingivaBackwardsCompatibleColors = jaw?.smileDesignSettings.UseRenderEffectGingivaBackwardsCompatibleColors;
            return useRenderEffectGingivaBackwardsCompatibleColors ?? true;
        }

        /// <summary>
        /// Applies the smile-design look to a part and returns whether it did: true for the outline
        /// and tooth modes, false for Off and for parts outside TruSmileSmileDesignParts, which
        /// only get mouth shading. Opacity is saved first because SetColorAndOpacityByType resets
        /// it. An unknown mode throws ArgumentOutOfRangeException.
        /// </summary>
        public static bool ApplySmileDesignDrawMode(ToothPart tp, SmileDesignDrawMode sdDrawMode)
        {

            if (!ToothPartTypeCollection.TruSmileSmileDesignParts.Contains(tp.PartType))
            {
                ApplySmileDesignMouthShading(tp, sdDrawMode);
                return false;
            }

            double opa = tp.Opacity;

            switch (sdDrawMode)
            {
                case SmileDesignDrawMode.Off:
                    {
                        tp.Outline = false;
                        tp.SetColorAndOpacityByType(); // restore original color

                        // Only the preview marker is cleared; keys set by the normal lookup stay.
                        if (tp.RenderEffect_ExternalDescription == "TruSmile_SmileDesignPreview")
                        {
                            tp.RenderEffect_ExternalDescription = null;
                        }
                        tp.Opacity = opa;

                        return false;
                    }

                case SmileDesignDrawMode.Outline:
                case SmileDesignDrawMode.ScanOutline:
                    {
                        tp.SetColorAndOpacityByType();
                        tp.Opacity = opa;

                        // This marker is cleared when outlining; the preview marker set by the
                        // tooth modes is left as it is.
                        if (tp.RenderEffect_ExternalDescription == "TruSmile_SmileDesignOutline")
                        {
                            tp.RenderEffect_ExternalDescription = null;
                        }

                        tp.Outline = true;

                        // true makes ApplyTruSmile skip the preset lookup, so the part keeps its
                        // current effect under the outline.
                        return true;
                    }

                case SmileDesignDrawMode.WholeTheeth:
                case SmileDesignDrawMode.ClippedTeeth:
                    {
                        tp.Outline = false;
                        // The existing effect is removed before the smile-design preset is
                        // attached.
                        tp.ClearTruSmile();
                        if (Config.ApplicationSettings.SmileDesignSupportSmileDesignToothEffect)
                        {
                            // Loaded from disk on every call.
                            var settings = DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(Config.ApplicationSettings.RenderEffectsDir + "SmileDesign.renderEffect");
                            if (settings != null)
                            {
                                RenderEffectSettingsHelper.SetRenderEffectSettings(tp, settings, false);

                                var mat = DentalBaseDotNet.RenderEffectSmileDesignTooth.get(tp);
                                if (mat != null)
                                {
                                    // Wires the part and its mesial and distal neighbours into the
                                    // effect; for each neighbour a part of the same type is
                                    // preferred, else any smile-design part of that tooth.
                                    mat.own_mesh_object = tp;

                                    var t = tp.Tooth;

                                    var mesial = t.MesialNeighbor;
                                    if (mesial != null)
                                    {
                                        mat.mesial_neighbor = mesial[tp.PartType] ?? mesial.GetPartByType(ToothPartTypeCollection.TruSmileSmileDesignParts);
                                    }
                                    var distal = t.DistalNeighbor;
                                    if (distal != null)
                                    {
                                        mat.distal_neighbor = distal[tp.PartType] ?? distal.GetPartByType(ToothPartTypeCollection.TruSmileSmileDesignParts);
                                    }
                                }
                            }
                        }
                        else
                        {
                            tp.SetRenderEffect("SmileDesign");
                        }
                        // The preview marker is what the Off case recognizes and clears.
                        tp.RenderEffect_ExternalDescription = "TruSmile_SmileDesignPreview";
                        // Colours are set with the current SmileDesignDrawMode property.
                        RenderEffectProvider.UpdateSmileDesignColors(tp);

                        // The cervical clip follows the stored _SmileDesignDrawMode field: 1 for
                        // ClippedTeeth, 0 otherwise.
                        if (_SmileDesignDrawMode == SmileDesignDrawMode.ClippedTeeth)
                            tp.SetRenderEffectParameter("clip_at_cervical", 1);
                        else
                            tp.SetRenderEffectParameter("clip_at_cervical", 0);
                        return true;
                    }
                default:
                    throw new ArgumentOutOfRangeException("wrong trusmile enum parameter");
            }
        }

        /// <summary>
        /// Objects that are not a ToothPart become null, and RefreshTruSmile ignores null.
        /// </summary>
        private static void tp_OnTruSmileUpdateNeeded(ViewerObject obj)
        {
            var partObject = obj as ToothPart;
            RefreshTruSmile(partObject, false);
        }

        /// <summary>
        /// Reacts only while the effects are on, and only to a valid texture of dimension 2 or more
        /// on a part; the forced refresh lets ApplyTruSmile check the texture state again. While
        /// async tasks run, the part is queued instead.
        /// </summary>
        private static void tp_OnTextureChannelConfigurationChanged(ViewerObject objThatChanged, int textureChannelId, int textureDimensionIfKnown, bool validTextureAvailable, bool onOff)
        {
            if (!TruSmileEnabled)
            {
                return;
            }

            if (objThatChanged == null || objThatChanged.IsDisposedViewerObject)
            {
                return;
            }

            ToothPart tp = objThatChanged as ToothPart;
            if (tp == null)
            {
                return;
            }

            if (textureDimensionIfKnown >= 2 && validTextureAvailable)
            {
                if (AsyncAwaitHelperBase.TotalAsyncTasksRunning > 0)
                {
                    EnqueueRefreshTruSmileOnNextFrameForParts(new List<ToothPart>(new ToothPart[] { tp }), true);
                    return;
                }

                RefreshTruSmile(tp, true);
            }
        }

        /// <summary>
        /// Drains the queue when async work ends, since FinishPendingTruSmileUpdates defers while
        /// tasks are running.
        /// </summary>
        private static void AsyncTasksFinishedHandler(object sender, EventArgs e)
        {
            if (m_PendingRefreshTruSmile.Count > 0)
            {
                Trace.WriteLine("Trusmile update after async...");
                FinishPendingTruSmileUpdates();
            }
        }

        /// <summary>
        /// Hooks the static async-finished event; remove-then-add keeps a single subscription
        /// however many instances are created, and the hook exists only after an instance has been
        /// constructed.
        /// </summary>
        public RenderEffectProvider()
        {
            AsyncAwaitHelperBase.AsyncTasksFinished -= AsyncTasksFinishedHandler;
            AsyncAwaitHelperBase.AsyncTasksFinished += AsyncTasksFinishedHandler;
        }

        /// <summary>
        /// Snapshots effect settings per ViewerObjectID for saving; null when saving is off, the
        /// scene has no objects or none are live. Dictionary.Add throws if two objects share an ID.
        /// </summary>
        public static Dictionary<int, DentalConfig.RenderEffectSettings.RenderEffectSettings> GetRenderEffectSettingsForSerialization(Scene scene)
        {
            Dictionary<int, DentalConfig.RenderEffectSettings.RenderEffectSettings> result = null;
            if (Config.ApplicationSettings.SaveSceneWithRenderEffectSettings && scene != null && scene.ViewerObjects != null)
            {
                foreach (ViewerObject vo in scene.ViewerObjects)
                {
                    if (vo != null && !vo.IsDisposedViewerObject)
                    {
                        if (result == null)
                        {
                            result = new Dictionary<int, DentalConfig.RenderEffectSettings.RenderEffectSettings>();
                        }

                        result.Add(vo.ViewerObjectID, RenderEffectSettingsHelper.GetRenderEffectSettings(vo));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Restores saved settings by ViewerObjectID with a forced redraw; objects without a saved
        /// entry keep their current settings.
        /// </summary>
        public static void SetRenderEffectSettingsFromSceneFile(SceneFile sf)
        {
            if (Config.ApplicationSettings.LoadSceneWithRenderEffectSettings && sf.SceneRenderEffectSettings != null && sf.SceneRenderEffectSettings.Count > 0 && sf._scene != null && sf._scene.ViewerObjects != null)
            {
                foreach (ViewerObject vo in sf._scene.ViewerObjects)
                {
                    if (sf.SceneRenderEffectSettings.ContainsKey(vo.ViewerObjectID))
                    {
                        RenderEffectSettingsHelper.SetRenderEffectSettings(vo, sf.SceneRenderEffectSettings[vo.ViewerObjectID], true);
                    }
                }
            }
        }

    
        /// <summary>
        /// The part-type lookup that the ToothPart overloads hand on to. Unset draw modes are the
        /// current ones. The part type is first adjusted to the draw mode (under AllPlaster the
        /// plaster-mode parts take the Fullanatomy preset); AllPlaster and IgnoreMaterials use no
        /// material, and AllPlaster no tooth colour either. A split bridge that is shown as metal
        /// without TruSmile gets no preset, and smile-design parts drawn as whole or clipped teeth
        /// get the SmileDesign preset (as ApplySmileDesignDrawMode). Otherwise looks for the preset
        /// file "&lt;part type&gt;[_color&lt;tooth color&gt;][_lite].renderEffect", first in the folders
        /// that GetPossibleMaterialFolderNames gives for the material, then in RenderEffectsDir
        /// itself, unless milling material colours are requested for a material (then only its
        /// folders). Null when no such file exists.
        /// </summary>
        public static DentalConfig.RenderEffectSettings.RenderEffectSettings GetRenderEffectSettings(ToothPartType tpt,
            List<int> teeth,
            bool isSplitBridge,
            string material,
            string toothColor,
            bool? requestMillingMaterialColors,
            RenderEffectDrawMode? drawMode,
            SmileDesignDrawMode? smileDesignDrawMode = null)
        {
            if (!drawMode.HasValue)
                drawMode = DrawMode;
            if (!smileDesignDrawMode.HasValue)
                smileDesignDrawMode = SmileDesignDrawMode;
            tpt = GetAjustedToothPartTypeDependingOnDrawMode(tpt, drawMode);
            // Material is dropped under AllPlaster and IgnoreMaterials, and colour too under
            // AllPlaster, so plaster presets come only from the plain part-type file in
            // RenderEffectsDir.
            if (drawMode == RenderEffectDrawMode.AllPlaster || drawMode == RenderEffectDrawMode.IgnoreMaterials)
            {
                material = null;
                requestMillingMaterialColors = null;
            }
            if (drawMode == RenderEffectDrawMode.AllPlaster)
                toothColor = null;
            if (isSplitBridge && Config.ApplicationSettings.BridgeSplitVisualizeAsMetalWithoutTruSmile)
                return null;

            string dir = Config.ApplicationSettings.RenderEffectsDir;
            if (string.IsNullOrEmpty(dir))
                return null;

            // Checked after the part type was adjusted to the draw mode.
            if ((smileDesignDrawMode == SmileDesignDrawMode.WholeTheeth || smileDesignDrawMode == SmileDesignDrawMode.ClippedTeeth)
                && Config.ApplicationSettings.SmileDesignSupportSmileDesignToothEffect && ToothPartTypeCollection.TruSmileSmileDesignParts.Contains(tpt))
            {
                string smileDesign = Path.Combine(dir, "SmileDesign" + extension);
                return File.Exists(smileDesign) ? DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(smileDesign) : null;
            }

            // Folder order: the material folders from GetPossibleMaterialFolderNames, then the
            // root (empty folder) unless milling colours were requested and material folders
            // exist; with no material the root is the only folder.
            var folders = new List<string>();
            if (!string.IsNullOrEmpty(material))
                folders.AddRange(GetPossibleMaterialFolderNames(material));
            if (requestMillingMaterialColors != true || folders.Count == 0)
                folders.Add("");

            // Colour name first, then the plain part type. CrownAnatomic with material ZirconiaHT
            // (suffix HT), colour A2 and lite off tries ZirconiaHT/CrownAnatomic_colorA2,
            // ZirconiaHT/CrownAnatomic, Zirconia/CrownAnatomic_colorA2, Zirconia/CrownAnatomic,
            // then the same two names in the root; the first existing file is loaded.
            var names = new List<string>();
            if (!string.IsNullOrEmpty(toothColor))
                names.Add(tpt.ToString() + colorTag + toothColor);
            names.Add(tpt.ToString());

            foreach (string folder in folders)
            {
                foreach (string name in names)
                {
                    if (Config.ApplicationSettings.TruSmileLite)
                    {
                        // Path.Combine skips the empty folder, so root files resolve as dir plus
                        // name.
                        string lite = Path.Combine(dir, folder, name + litePostfix + extension);
                        if (File.Exists(lite))
                            return DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(lite);
                    }
                    string file = Path.Combine(dir, folder, name + extension);
                    if (File.Exists(file))
                        return DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(file);
                }
            }
            return null;
        }
    }
}
