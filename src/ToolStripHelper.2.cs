/*
 * Prepares WinForms tool strips and context menus for display by translating item texts, attaching
 * scaled, framed and coloured icons, applying fonts and layout, and optionally inserting a text
 * filter box. ShowWithApplyStyleIconsAndTextTranslations shows a menu and then runs
 * ApplyStyleIconsAndTextTranslations. That method picks a DPI scale for the target screen, hands
 * the items to the recursive TranslateToolstrip, and the menu is shown again if its size changed.
 * Processed icon bitmaps are shared across calls in a static, lock-guarded cache keyed by the
 * source bitmap. Separate helpers walk item collections up to their outermost owner and gather the
 * teeth referenced by item tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Windows;
using DentalData;
using DentalConfig;
using DentalBaseDotNet;
using DentalConfig.Utils;
using static DentalData.Config;
using static DentalConfig.ConfigBase;
using Point = System.Drawing.Point;

namespace DentalHelperLib
{
    public class ToolStripHelper
    {
        /// <summary>
        /// Finds the item collection one level out from c by looking only at its first item. With
        /// recursively set, it repeats that step until no further parent exists and returns the
        /// outermost collection, or null when c is already top-level. Null or empty input yields
        /// null.
        /// </summary>
        public static ToolStripItemCollection GetToolStripCollectionParent(ToolStripItemCollection c, bool recursively)
        {
            if (c == null || c.Count == 0)
                return null;

            if (recursively)
            {
                // The first step is taken separately so that a top-level c returns null rather
                // than itself.
                ToolStripItemCollection parentCollection = GetToolStripCollectionParent(c, false);
                if (parentCollection == null)
                    return null;
                // Climbs one level per pass and stops when the owner chain ends.
                while (true)
                {
                    ToolStripItemCollection nextOuterParentCollection = GetToolStripCollectionParent(parentCollection, false);
                    if (nextOuterParentCollection == null)
                        break;
                    parentCollection = nextOuterParentCollection;
                }
                return parentCollection;
            }
            else
            {
                // Only the first item is inspected, since the items of one collection share their
                // owner.
                var toolStripMenuItem = c[0];
                if (toolStripMenuItem != null)
                {
                    // An Owner.Items that differs from c means c is not the owner's main
                    // collection, so the owner's main collection is the next level out. When they
                    // are equal, the step falls through to OwnerItem.
                    if (toolStripMenuItem.Owner is not null && toolStripMenuItem.Owner.Items != c)
                        return toolStripMenuItem.Owner.Items;
                    // For the items of a drop-down, OwnerItem is the menu item that opened it, and
                    // its Owner.Items is the collection holding that menu item, one level out.
                    if (toolStripMenuItem.OwnerItem != null)
                        return toolStripMenuItem.OwnerItem.Owner.Items;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the distinct teeth of every ToothPart tagged on the items of c, either directly
        /// or through an ObjectPartInfo wrapper, in order of first appearance. Returns null for
        /// null or empty c, and an empty list when no item carries a tooth part.
        /// internalObjectsInContextMenu is only ever set to true here, when a tag holds a non-tooth
        /// object, so the caller must initialise it. Drop-downs are not descended.
        /// </summary>
        public static List<Tooth> GetToolStripTeeth(ToolStripItemCollection c, bool reverseUpToRootContainer, Dictionary<ObjectPartInfo, ToolStripItemCollection> out_tooth_parts, ref bool internalObjectsInContextMenu)
        {
            if (c == null || c.Count == 0)
                return null;

            List<Tooth> result = new List<Tooth>();
            // When reverseUpToRootContainer is set, the method restarts on the next outer
            // collection whenever it finds one. The scan, the flag and out_tooth_parts therefore
            // all come from the outermost collection only.
            if (reverseUpToRootContainer)
            {
                var toolStripMenuItem = c[0];
                if (toolStripMenuItem != null)
                {
                    if (toolStripMenuItem.Owner is not null && toolStripMenuItem.Owner.Items != c)
                        return GetToolStripTeeth(toolStripMenuItem.Owner.Items, reverseUpToRootContainer, out_tooth_parts, ref internalObjectsInContextMenu);
                    if (toolStripMenuItem.OwnerItem != null)
                        return GetToolStripTeeth(toolStripMenuItem.OwnerItem.Owner.Items, reverseUpToRootContainer, out_tooth_parts, ref internalObjectsInContextMenu);
                }
            }

            foreach (ToolStripItem i in c)
            {
                ToothPart tp = null;
                ObjectPartInfo toi = null;
                // An ObjectPartInfo tag counts only when its obj is a ToothPart; any other
                // non-null obj marks the menu as holding internal objects.
                if (i.Tag is ObjectPartInfo)
                {
                    toi = (ObjectPartInfo)i.Tag;
                    if (toi.obj is not null)
                    {
                        tp = toi.obj as ToothPart;
                        if (tp is null)
                            internalObjectsInContextMenu = true;
                    }
                }
                else if (i.Tag is not null and ViewerObject)
                {
                    // A bare ToothPart tag is wrapped in a new ObjectPartInfo so that
                    // out_tooth_parts always has the same key type.
                    if (i.Tag is ToothPart)
                    {
                        tp = (ToothPart)i.Tag;
                        toi = new ObjectPartInfo(tp);
                    }
                    else
                    {
                        internalObjectsInContextMenu = true;
                    }
                }

                if (tp is not null)
                {
                    // The first entry seen for a key wins, and later items with an equal key do
                    // not overwrite it. A menu item maps to its own drop-down items, and any other
                    // item maps to the collection being scanned.
                    if (toi != null && out_tooth_parts is not null && !out_tooth_parts.ContainsKey(toi))
                    {
                        if (i is ToolStripMenuItem)
                        {
                            out_tooth_parts[toi] = ((ToolStripMenuItem)i).DropDownItems;
                        }
                        else
                        {
                            out_tooth_parts[toi] = c;
                        }
                    }
                    // List.Contains keeps the result free of duplicates when several parts share a
                    // tooth; for example, parts for teeth {11,12} and {12,13} give 11, 12, 13.
                    foreach (var ti in tp.Teeth)
                        if (!result.Contains(ti))
                            result.Add(ti);
                }
            }
            return result;
        }

        /// <summary>
        /// Reduces a string to a uint from the first four bytes of its CRC32 hash, in machine byte
        /// order. Null or empty strings give 0, as does any exception from the conversion, such as
        /// a hash shorter than four bytes. GetIconColor uses the value to pick a frame colour
        /// index.
        /// </summary>
        public static uint GetStringHashForColorIndices(string s)
        {
            if (s == null || s.Length == 0)
            {
                return 0;

            }
            var crc32 = new DentalConfig.Utils.CRC32();
            byte[] hash = crc32.ComputeHash(s);
            try
            {
                return BitConverter.ToUInt32(hash, 0);
            }
            catch
            {
            }
            return 0;
        }
        /// <summary>
        /// Maps an original icon bitmap instance to its margined and coloured version so that
        /// repeated menus reuse the work. Access is guarded by locking on the dictionary itself.
        /// </summary>
        private static Dictionary<Bitmap, Bitmap> _TranslateToolstripBitmapCache = new Dictionary<Bitmap, Bitmap>();
        /// <summary>
        /// Running total of width*height over the bitmaps stored in the cache, written to the trace
        /// output as entries are added.
        /// </summary>
        private static long _TranslateToolstripBitmapCachePixelSizeAll = 0;

        /// <summary>
        /// Translates and styles every item of c and descends into drop-downs. It sets the text
        /// from the translation table, attaches an icon widened to the menu height and coloured
        /// according to settings, and applies the renderer's font. ParentMenuItemNames carries the
        /// names of enclosing menu items down the recursion and is handed to the font step.
        /// setImageOnly leaves texts untouched, and applyFont false skips the font step.
        /// </summary>
        public static void TranslateToolstrip(ToolStripItemCollection c, DpiScale? dpiScaleOfScreen, List<string> ParentMenuItemNames = null, bool setImageOnly = false, bool applyFont = true)
        {
            int menuHeight = ApplicationSettings.MenuItemHeight;
            if (dpiScaleOfScreen.HasValue)
            {
                if (dpiScaleOfScreen.Value.DpiScaleY > 0)
                {
                    // DpiScaleY values above 50 are treated as a raw DPI and divided by 96, and
                    // smaller ones as a ready factor. For example, 144 gives 1.5 and turns a
                    // configured height of 24 into 36, while 1.25 turns 24 into 30. A null or
                    // non-positive scale leaves the configured height.
                    var dpiScale = (dpiScaleOfScreen.Value.DpiScaleY > 50) ? (dpiScaleOfScreen.Value.DpiScaleY / 96.0) : dpiScaleOfScreen.Value.DpiScaleY;
                    menuHeight = (int)Math.Round(menuHeight * dpiScale);
                }
            }
            foreach (ToolStripItem toolStripItemLoopVariable in c)
            {

                var toolStripItem = toolStripItemLoopVariable;
                if (toolStripItem.Name is not null)
                {
                    // Items with these names are skipped entirely: no translation, icon or font,
                    // and no recursion into their drop-downs.
                    switch (toolStripItem.Name ?? "")
                    {
                        case "Backup.Backup":
                        case "Features":
                        case var itemName when itemName.StartsWith("IMesh."):
                        case "GeometricalProperties":
                            {
                                #region "Do Not Translate"

                                // do not translate "Backup"
                                // do not translate "Features"
                                // do not translate "IMesh.xxx"
                                // do not translate "GeometricalProperties" because Translations are done above with custom code to show differnet values as well
                                continue;
                                #endregion
                            }
                    }
                }

                if (toolStripItem is ToolStripMenuItem)
                {
                    var tmenu = toolStripItem as ToolStripMenuItem;
                    if (tmenu != null)
                    {
                        // Drop shadows are disabled on every drop-down reached. Layout is
                        // suspended while its children are processed, so sizes are not recomputed
                        // after each item.
                        if (tmenu.HasDropDownItems)
                        {
                            tmenu.DropDown.DropShadowEnabled = false;
                            tmenu.DropDown.SuspendLayout(); // resumed after the drop-down items have been handled

                            // A fresh list per child menu keeps sibling branches from sharing the
                            // parent-name chain; for example, parents [File] and item Export give
                            // [File, Export] for Export's children.
                            List<string> childParentNames = new List<string>();
                            if (ParentMenuItemNames != null)
                                childParentNames.AddRange(ParentMenuItemNames);
                            childParentNames.Add(toolStripItem.Name);
                            // With postponement, children are styled when the drop-down first
                            // opens. The one-element array lets the handler record that it already
                            // ran, so later openings do nothing. That work then happens outside
                            // the Suspend/ResumeLayout pair around this block.
                            if (ApplicationSettings.MenuItemDropdownPostponeTranslationAndStyle)
                            {
                                bool[] doneOnceFlag = new bool[] { false };
                                tmenu.DropDownOpening += delegate (object sender, EventArgs e)
                                {
                                    if (doneOnceFlag[0])
                                        return;
                                    doneOnceFlag[0] = true;
                                    TranslateToolstrip(tmenu.DropDownItems, dpiScaleOfScreen, childParentNames, setImageOnly, applyFont);
                                };
                            }
                            else
                            {
                                TranslateToolstrip(tmenu.DropDownItems, dpiScaleOfScreen, childParentNames, setImageOnly, applyFont);
                            }
                            tmenu.DropDown.ResumeLayout(); // was suspended before the drop-down items were handled
                        }
                    }
                }

                // A SaveToFile item whose tag points to a viewer object with one of these file
                // extensions (compared in lower case), or one flagged confidential, is either
                // relabelled or hidden. In both cases it skips all further processing.
                if (toolStripItem.Name == "SaveToFile")
                {
                    // hide (or modify name?) saving if menu is attached to IsConfidential data (but then it is pointless to do elsewhere for Custom non internal builds)
                    ObjectPartInfo opi = toolStripItem.Tag as ObjectPartInfo;
                    if (opi != null && opi.ViewerObject != null && opi.ViewerObject.FileName != null && 
                        (opi.ViewerObject.FileName.ToLowerInvariant().EndsWith(".sdfa")
                        || opi.ViewerObject.FileName.ToLowerInvariant().EndsWith(".drmsdfa")
                        || opi.ViewerObject.FileName.ToLowerInvariant().EndsWith(".csdfa")
                        || opi.ViewerObject.IsConfidential))
                    {
                        // Both values zero selects the labelled variant; any other build number or
                        // customer hides the item and empties its text.
                        if (BuildInfo.BuildNumberDay == 0 && ApplicationSettingsProviderCAD.CustomerID == 0)
                        {
                            // internal build - show "SaveToFile - IsConfidential" for the eyes of the assembler
                            toolStripItem.Text = "SaveToFile(IsConfidential-InternalBuild)";
                            toolStripItem.ToolTipText = "SaveToFile(IsConfidential-InternalBuild)";
                            continue;
                        }
                        else
                        {
                            toolStripItem.Text = "";
                            toolStripItem.Visible = false;
                            continue;
                        }
                    }
                }

                // Text boxes, such as the filter box, and the ObjectName item keep their text and
                // get no icon or font.
                if (!(toolStripItem is ToolStripTextBox || toolStripItem.Name == "ObjectName"))
                {
                    // An unnamed item takes its text as its name, so the translation and icon
                    // lookups below use the text as key.
                    if (toolStripItem.Name == "")
                        toolStripItem.Name = toolStripItem.Text;
                    // LineThickness.N items use an explicit translation of the full name when one
                    // exists. Otherwise a positive integer suffix is formatted, so LineThickness.3
                    // gives the LineThicknessSetToValue text with 3. Both cases skip the icon and
                    // font steps, and a zero, negative or non-numeric suffix falls through to
                    // normal handling.
                    if (toolStripItem.Name.StartsWith("LineThickness."))
                    {
                        string lt = "";
                        if (Translation.TryTranslate(toolStripItem.Name, ref lt))
                        {
                            toolStripItem.Text = lt;
                            continue;
                        }
                        string thicknessValue = toolStripItem.Name.Substring(toolStripItem.Name.IndexOf(".") + 1);
                        if (Int32.TryParse(thicknessValue, out Int32 iVal) && iVal > 0)
                        {
                            toolStripItem.Text = Translation.StringFormat("LineThicknessSetToValue", thicknessValue);
                            continue;
                        }
                    }

                    // A name ending in .Plural yields its base name, so Delete.Plural gives
                    // Delete. The base name serves as a second key for translation, icon and frame
                    // colour.
                    string pluralName = null;
                    if (toolStripItem.Name != null && toolStripItem.Name.EndsWith(".Plural"))
                    {
                        pluralName = toolStripItem.Name.Substring(0, toolStripItem.Name.Length - ".Plural".Length);
                    }

                    if (!setImageOnly)
                    {
                        // Names ending in _ToolStripHelperDontTranslate keep their text. Names
                        // ending in _ToolStripHelperTranslateTextInsteadOfName translate the
                        // current text rather than the name.
                        string translateParentStringNameNotevaluated = (!string.IsNullOrWhiteSpace(pluralName)) ? pluralName : toolStripItem.Name;
                        if (!string.IsNullOrWhiteSpace(translateParentStringNameNotevaluated) && !translateParentStringNameNotevaluated.EndsWith("_ToolStripHelperDontTranslate"))
                        {
                            if (translateParentStringNameNotevaluated.EndsWith("_ToolStripHelperTranslateTextInsteadOfName"))
                            {
                                // translated text already in text property
                                if (!string.IsNullOrWhiteSpace(toolStripItem.Text))
                                {
                                    toolStripItem.Text = Translation[toolStripItem.Text]; // but this will save this texts in the Transate.txt, so to cleanup items with different Name are added with "_TranslateTextInsteadOfName" to avoid saving them again
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(pluralName))
                            {
                                // Plural items pass the candidate keys to GetBestTranslationOrLast
                                // in the order full name, base name, full name.
                                var trNames = new string[] { toolStripItem.Name, pluralName, toolStripItem.Name };
                                toolStripItem.Text = Translation.GetBestTranslationOrLast(trNames);
                            }
                            else
                                toolStripItem.Text = Translation[toolStripItem.Name];
                        }
                    }
                    // Icons are looked up by item name, then by plural base name, then taken from
                    // the image already on the item.
                    Bitmap img = ConfigBase.Icon.GetBitmap(toolStripItem.Name, true, dpiScaleOfScreen);

                    if (img == null && pluralName != null)
                    {
                        img = ConfigBase.Icon.GetBitmap(pluralName, true, dpiScaleOfScreen);
                    }
                    if (img == null && toolStripItem.Image != null)
                    {
                        img = toolStripItem.Image as Bitmap;
                    }

                    if (img is not null)
                    {
                        Bitmap orgImg = img;
                        Bitmap cachedImage = null;
                        // The cache is read by source bitmap instance. A hit means the bitmap was
                        // already margined and coloured, so it is used as is.
                        if (ApplicationSettings.MenuItemImageUseCache)
                        {
                            bool lockTaken = false;
                            try
                            {
                                System.Threading.Monitor.Enter(_TranslateToolstripBitmapCache, ref lockTaken);
                                _TranslateToolstripBitmapCache.TryGetValue(orgImg, out cachedImage);
                            }
                            finally
                            {
                                if (lockTaken)
                                    System.Threading.Monitor.Exit(_TranslateToolstripBitmapCache);
                            }
                        }
                        if (cachedImage is not null)
                            img = cachedImage; // this image was already modified, use it
                        else
                        {
                            cachedImage = img;

                            // Half the shortfall between menu height and icon width is passed as
                            // the first margin argument. For example, height 32 and width 16 give
                            // 8, while an icon at least as wide as the menu height gets no margin.
                            if (img != null && menuHeight > 0)
                            {
                                // add under- and overlapping h (height) and 0 (width) to bitmap resource (tab icons and others are different)
                                int lneed = (Math.Max(menuHeight, img.Width) - img.Width) / 2;
                                if (lneed > 0)
                                    img = ConfigBase.Icon.AddMarginToIcon(img, lneed, 0, 0, 0);
                            }

                            // Colouring steps stack in this order: the global menu icon colour,
                            // then an optional frame, then a recolour or colourise with the
                            // per-name frame colour.
                            if (img != null && ApplicationSettings.ColorizeMenuIcons)
                                img = ConfigBase.Icon.ColorizeIcon(img, ColorParams.GetColorFromXamlOrConfig("MenuIconColor"));

                            if (img != null && ApplicationSettings.MenuIconFrameColorCount > 0)
                            {
                                // The frame colour comes from the plural base name when there is
                                // one, and a null colour becomes the default Color.
                                var frameColor = GetIconColor(pluralName is not null ? pluralName : toolStripItem.Name) is { } iconColor ? iconColor : default;

                                // add framing
                                if (ApplicationSettings.ColorizeMenuIconFrames)
                                    img = ConfigBase.Icon.AddFrameToIcon(img, ApplicationSettings.MenuIconFrameWidth, frameColor, ApplicationSettings.InvertIconsInMenu);

                                if (ApplicationSettings.RecolorMenuIcons)
                                    img = ConfigBase.Icon.RecolorIcon(img, frameColor);
                                else
                                    img = ConfigBase.Icon.ColorizeIcon(img, frameColor);
                            }
                            // The store takes the lock on its own. The processed image is filed
                            // under the original bitmap, and its pixel count is added to the
                            // running total.
                            if (ApplicationSettings.MenuItemImageUseCache && img != null)
                            {
                                bool lockTaken = false;
                                try
                                {
                                    System.Threading.Monitor.Enter(_TranslateToolstripBitmapCache, ref lockTaken);
                                    _TranslateToolstripBitmapCache[orgImg] = img;
                                    _TranslateToolstripBitmapCachePixelSizeAll += img.Width * img.Height;
                                    System.Diagnostics.Trace.WriteLine("TranslateToolstripBitmapCache(PixelSizeAll=" + _TranslateToolstripBitmapCachePixelSizeAll.ToString() + " increased by w=" + img.Width.ToString() + " h=" + img.Height.ToString() + " for " + toolStripItem.Name + " for dpiScale=" + (dpiScaleOfScreen.HasValue ? dpiScaleOfScreen.Value.DpiScaleX.ToString() : "0") + ")");
                                }
                                finally
                                {
                                    if (lockTaken)
                                        System.Threading.Monitor.Exit(_TranslateToolstripBitmapCache);
                                }
                            }
                        }
                    }
                    // Scaling is turned off so the bitmap, already sized for the menu height, is
                    // drawn at its pixel size. A null img clears any existing image.
                    toolStripItem.ImageScaling = ToolStripItemImageScaling.None;

                    toolStripItem.Image = img;
                    if (ApplicationSettings.MenuItemCenterText)
                    {
                        toolStripItem.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
                        toolStripItem.TextImageRelation = TextImageRelation.ImageAboveText;
                    }
                    // The font step gets this level's ParentMenuItemNames, not the child list
                    // built above.
                    if(applyFont)
                        SolverenToolStripRenderer.Instance.ApplyFontNonRecursive(toolStripItem, dpiScaleOfScreen, ParentMenuItemNames);
                }
            }
        }

        /// <summary>
        /// Returns the frame colour for a name, or null when the frame colour count is zero. With a
        /// count of one, the fixed entry 0 is used. Otherwise the name's hash modulo the count
        /// picks a default entry, so hash 10 with count 4 gives IconBackgroundMultiColor.2, and the
        /// colour is then looked up under the name itself with that entry as default.
        /// </summary>
        public static Color? GetIconColor(string cname)
        {
            if (ApplicationSettings.MenuIconFrameColorCount > 0)
            {
                System.Drawing.Color frameColor;
                if (ApplicationSettings.MenuIconFrameColorCount == 1)
                {
                    frameColor = ColorParams.GetColorFromXamlOrConfig("IconBackgroundMultiColor.0");
                }
                else
                {
                    var menuIconFrameName = "IconBackgroundMultiColor." + (GetStringHashForColorIndices(cname) % ApplicationSettings.MenuIconFrameColorCount).ToString();
                    // default HTML color color template for icon frame
                    var htmlColorDefault = ColorParams.GetColorFromXamlOrConfig(menuIconFrameName);
                    // read THE HTML color for the icon frame for the specific cname and store it into dictionary
                    frameColor = ColorParams.GetColorFromXamlOrConfig(cname, htmlColorDefault);
                }

                // A target contrast above 1.0 adjusts the colour's luminance against the drop-down
                // background of the shared renderer's colour table.
                if (ApplicationSettings.MenuColorsDarkThemeTargetContrast > 1.0)
                    frameColor = ColorUtil.GetLuminanceAdjustedColorForBackground(SolverenToolStripRenderer.Instance.ColorTable.ToolStripDropDownBackground, frameColor, ApplicationSettings.MenuColorsDarkThemeTargetContrast);

                return frameColor;
            }
            return default;
        }

        /// <summary>
        /// Derives the DPI scale from the screen under showPointOnScreen, or under the mouse when
        /// no point is given, then translates with fonts applied. Without menu DPI scaling or
        /// per-monitor DPI awareness, the scale stays null and menu heights are used unscaled.
        /// </summary>
        public static void TranslateToolstrip(ToolStripItemCollection c, Point? showPointOnScreen = null, bool setImageOnly = false)
        {
            DpiScale? dpiScaleOfScreen;
            dpiScaleOfScreen = null;
            DentalConfig.Utils.WPFScreen screen = null;
            if (DentalData.Config.ApplicationSettings.MenuScaleByDpi && ((DentalConfig.ApplicationSettingsProviderBase)DentalData.Config.ApplicationSettings).IsDPIAwarePerMonitor == true)
            {

                if (showPointOnScreen != null)
                {
                    screen = DentalConfig.Utils.WPFScreen.GetScreenFrom((Point)showPointOnScreen);
                }
                else
                {
                    screen = DentalConfig.Utils.WPFScreen.GetScreenFrom(Control.MousePosition);
                }
            }
            // screen stays null when scaling is off or when GetScreenFrom finds no screen.
            if (screen != null)
            {
                dpiScaleOfScreen = screen.DpiScaleFactor;
            }

            TranslateToolstrip(c, dpiScaleOfScreen, null, setImageOnly);
        }

        /// <summary>
        /// Turns off drop shadows on the menu and on every nested drop-down reached through menu
        /// items; a null menu is ignored.
        /// </summary>
        public static void ApplyMinimalStylingBeforeShow(ContextMenuStrip cmStrip)
        {
            if (cmStrip == null)
                return;
            cmStrip.DropShadowEnabled = false;
            ApplyMinimalStylingBeforeShowRecursive(cmStrip.Items);
        }

        /// <summary>
        /// Recurses only through ToolStripMenuItems that have drop-down items.
        /// </summary>
        private static void ApplyMinimalStylingBeforeShowRecursive(ToolStripItemCollection itemCollection)
        {
            if (itemCollection == null)
                return;

            foreach (var tsi in itemCollection)
            {
                ToolStripMenuItem menuItem = tsi as ToolStripMenuItem;
                if (menuItem != null && menuItem.HasDropDownItems)
                {
                    menuItem.DropDown.DropShadowEnabled = false;
                    ApplyMinimalStylingBeforeShowRecursive(menuItem.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Only disables drop shadows; the sender and the point are left as given.
        /// </summary>
        public static void OnContextMenuImmediatlyBeforeShowApplyMinimalStyling(object sender, ContextMenuStrip contextMenu, ref Point in_out_point_where_it_will_be_shown)
        {
            if (contextMenu == null)
                return;
            ApplyMinimalStylingBeforeShow(contextMenu);
        }

        /// <summary>
        /// Shows the menu first and styles it afterwards, since translation and icons can change
        /// its size. ShowItemToolTips is enabled here, but the layout step in
        /// ApplyStyleIconsAndTextTranslations turns it off again when the layout flag is set.
        /// </summary>
        public static void ShowWithApplyStyleIconsAndTextTranslations(ContextMenuStrip cmStrip, Point showPointOnScreen, ToolStripDropDownDirection toolStripDropDownDirection = ToolStripDropDownDirection.Default
            , bool performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu = true
            , bool makeScrollableByMouseWheel = false)
        {
            cmStrip.ShowItemToolTips = true;
            ApplyMinimalStylingBeforeShow(cmStrip);
            cmStrip.Show(showPointOnScreen, toolStripDropDownDirection);
            var originalWidth = cmStrip.Width;
            var originalHeight = cmStrip.Height;
            ApplyStyleIconsAndTextTranslations(cmStrip, performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu, showPointOnScreen, makeScrollableByMouseWheel);
            var secondTryHeight = cmStrip.Height;
            var secondTryWidth = cmStrip.Width;
            // Only directions anchored by the right edge react to width changes, and only Above
            // directions react to height changes. For example, a Left menu widening from 200 to
            // 260 is shown again, while a Right one keeps its top-left at the point and is not.
            if (originalWidth != secondTryWidth || originalHeight != secondTryHeight)
            {
                // layout has changed, show again to be visible completetly
                if (toolStripDropDownDirection == ToolStripDropDownDirection.Default)
                {
                    // Default is resolved to Left or Right from RightToLeft so that the check
                    // below can tell which edge is anchored.
                    toolStripDropDownDirection = (cmStrip.RightToLeft == RightToLeft.Yes) ? ToolStripDropDownDirection.Left : ToolStripDropDownDirection.Right;
                }
                if ((originalWidth != secondTryWidth && (toolStripDropDownDirection == ToolStripDropDownDirection.AboveLeft || toolStripDropDownDirection == ToolStripDropDownDirection.Left || toolStripDropDownDirection == ToolStripDropDownDirection.BelowLeft))
                    || (originalHeight != secondTryHeight && (toolStripDropDownDirection == ToolStripDropDownDirection.AboveLeft || toolStripDropDownDirection == ToolStripDropDownDirection.AboveRight)))
                {
                    cmStrip.Show(showPointOnScreen, toolStripDropDownDirection);
                }
            }
        }

        /// <summary>
        /// Inserts the filter box, sets the shared renderer, picks the DPI scale of the target
        /// screen and translates all items. It then either performs layout and sizing now or only
        /// resumes layout. Layout stays suspended across translation so that item changes do not
        /// each trigger a relayout.
        /// </summary>
        public static void ApplyStyleIconsAndTextTranslations(ContextMenuStrip cmStrip, bool performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu, Point? showPointOnScreen = null
            , bool makeScrollableByMouseWheel = false)
        {
            using var _pf = new BenchmarkToken("ToolStripHelper_ApplyStyleIconsAndTextTranslations");
            AddFilterTextBox(cmStrip.Items);
            cmStrip.Renderer = SolverenToolStripRenderer.Instance;
            cmStrip.DropShadowEnabled = false;
            cmStrip.SuspendLayout(); // is Resumed in performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu
            if (makeScrollableByMouseWheel)
            {
                // Removing before adding keeps a single wheel handler when the same menu is styled
                // more than once.
                cmStrip.MouseWheel -= CmStrip_MouseWheel;
                cmStrip.MouseWheel += CmStrip_MouseWheel;
            }
            DpiScale? dpiScaleOfScreen;
            dpiScaleOfScreen = null;
            // DPI-based scaling happens only with menu DPI scaling enabled and per-monitor DPI
            // awareness; otherwise dpiScaleOfScreen stays null.
            var doBoundsCorrectionByScaleFactor = (DentalData.Config.ApplicationSettings.MenuScaleByDpi && DentalData.Config.ApplicationSettings.IsDPIAwarePerMonitor == true); // while show point is given we can try to scale

            // when you show the menu manually you do not have a ShowPoint on Screen yet so take the main window to determin the screen it is on
            if (showPointOnScreen == null && doBoundsCorrectionByScaleFactor && DentalConfig.SolverenSystemHelper.DpiAdvancedWindowsOperatingSystemFunctionalsSupported && System.Windows.Application.Current is not null && System.Windows.Application.Current.MainWindow is not null)
            {
                // Without a point, the screen holding the WPF main window supplies the scale. This
                // happens only when the advanced OS DPI functions are supported and a main window
                // exists.
                WPFScreen selectedMonitorScreen = DentalConfig.Utils.WPFScreen.GetScreenFrom(System.Windows.Application.Current.MainWindow);
                if (selectedMonitorScreen != null)
                    dpiScaleOfScreen = selectedMonitorScreen.DpiScaleFactor;
            }
            // if not at a specified point using right current mouse position unmanaged
            if (showPointOnScreen != null && doBoundsCorrectionByScaleFactor)
            {
                // A given point's screen supplies the scale. The two branches are exclusive
                // because one requires a null point and the other a non-null one.
                WPFScreen screen = DentalConfig.Utils.WPFScreen.GetScreenFrom(showPointOnScreen.Value);
                if (screen != null)
                    dpiScaleOfScreen = screen.DpiScaleFactor;
            }

            // ParentMenuItemNames starts as null at the top level.
            TranslateToolstrip(cmStrip.Items, dpiScaleOfScreen);
            if (performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu)
            {
                using var _pl = new BenchmarkToken("ToolStripHelper_ApplyStyleIconsAndTextTranslations_ApplyLayoutOnContextMenu");
                // ResumeLayout(true) lays out immediately, so the renderer's layout pass below
                // works on current item sizes.
                cmStrip.ResumeLayout(true); // was started  in performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu

                // With overflow disabled, all items stay in the menu itself rather than moving to
                // an overflow area.
                cmStrip.CanOverflow = false;
                cmStrip.ShowItemToolTips = false;
                using (var _pr = new BenchmarkToken("ToolStripHelper_ApplyStyleIconsAndTextTranslations_ApplyLayoutOnContextMenu_SolverenToolStripRenderer"))
                {
                    SolverenToolStripRenderer.Instance.ApplyLayoutOnContextMenu(cmStrip.Items, 10, showPointOnScreen);
                }

                // Toggling AutoSize off and on makes the strip recompute its size from the new
                // item layout.
                cmStrip.AutoSize = false;
                cmStrip.AutoSize = true; // this calls to calucate at some point the Piont Screen Bounds where it shoudl be shown (after calling Show())
            }
            else
            {
                // Without immediate layout, pending layout is resumed but not performed and is
                // left to the normal show path.
                cmStrip.ResumeLayout(false); // was started  in performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu
            }
        }

        /// <summary>
        /// Forwards wheel events to ContextMenuWheelHandler and is attached only when scrolling by
        /// wheel was requested.
        /// </summary>
        private static void CmStrip_MouseWheel(object sender, MouseEventArgs e)
        {
            // allow scrolling of context menu
            ContextMenuWheelHandler.OnMouseWheel(sender, e);
        }

        /// <summary>
        /// Inserts a text box at the top of items that hides top-level menu items whose text, and
        /// the text of every descendant, lacks the typed text, compared in upper case. Does nothing
        /// when the filter setting is off, and each call inserts another box. An empty filter
        /// matches every item, so clearing the box shows all menu items again.
        /// </summary>
        public static void AddFilterTextBox(ToolStripItemCollection items)
        {
            if (!ApplicationSettings.ShowMenuItemFilter)
                return;
            var filter = new ToolStripTextBox();
            filter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            filter.Size = new System.Drawing.Size(250, 40);
            filter.TextChanged += delegate (object sender, EventArgs e)
            {
                // The handler reads the captured items collection on each change, so items added
                // later are filtered too. Non-menu items, such as separators and the box itself,
                // keep their visibility.
                string filterText = filter.Text.ToUpper();
                foreach (var it in items)
                {
                    var item = it as ToolStripMenuItem;
                    if (item != null)
                    {
                        bool valueFoundInItemName = (item.Text.ToUpper().Contains(filterText));

                        // recursive check if any item below matches
                        bool valueFoundInAnyChild = MenuItemHasChildWithName(item, valueFoundInItemName, filterText);
                        // A top-level item stays visible when it or any descendant matches. Its
                        // own match is passed down so that its whole subtree shows.
                        item.Visible = valueFoundInItemName || valueFoundInAnyChild;
                    }
                }
            };
            items.Insert(0, filter);
        }

        /// <summary>
        /// Sets visibility on every ToolStripMenuItem below menuItem and returns whether any was
        /// left visible. A child is shown when it matches, when a descendant matches, or when an
        /// ancestor matched. For example, filtering COPY under a non-matching Edit shows Copy and
        /// returns true, so Edit stays visible. A menu with no menu-item children returns false
        /// even when parentIsMatch is true.
        /// </summary>
        private static bool MenuItemHasChildWithName(ToolStripMenuItem menuItem, bool parentIsMatch, string name)
        {
            if (menuItem == null)
                return false;
            bool valueFoundInAnyChild = false;
            foreach (var child in menuItem.DropDownItems)
            {
                var childItem = child as ToolStripMenuItem;
                if (childItem != null)
                {
                    // RECURSION!!! PUAH!
                    bool valueFoundInItemName = childItem.Text.ToUpper().Contains(name);
                    bool valueFoundInAnyChildChild = MenuItemHasChildWithName(childItem, valueFoundInItemName || parentIsMatch, name);

                    // show this matching item only if parent is not already visible
                    childItem.Visible = valueFoundInItemName || valueFoundInAnyChildChild || parentIsMatch;

                    // Evaluates as (found | own match) || descendant match || parentIsMatch, so
                    // once true it stays true across the remaining siblings.
                    valueFoundInAnyChild = valueFoundInAnyChild | valueFoundInItemName || valueFoundInAnyChildChild || parentIsMatch;
                }
            }
            return valueFoundInAnyChild;
        }
    }
}
