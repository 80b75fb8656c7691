/*
 * Translates, decorates and shows WinForms context menus, and reads tooth data back out of menu
 * item tags. GetToolStripCollectionParent and GetToolStripTeeth climb from a nested item
 * collection to the collection above it through the first item's Owner or OwnerItem.
 * TranslateToolstrip walks a collection and recurses into drop-downs. For each item it sets the
 * translated text, then chooses an icon bitmap and pads, colors and frames it, keeping results in
 * a static cache that every call shares. ShowWithApplyStyleIconsAndTextTranslations shows a strip
 * and then applies full styling through ApplyStyleIconsAndTextTranslations, showing it again if
 * the new size would move its anchored edge. AddFilterTextBox inserts a text box that hides menu
 * items whose text, and whose descendants' text, does not match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// All members are static, and the only shared state is the processed-icon cache and its pixel
    /// counter declared further down.
    /// </summary>
    public class ToolStripHelper
    {


        /// <summary>
        /// Returns the containing clollection in the Parent.GetSubMenu(iSub). If recursively is true it returns 
        /// the last element in the chain if the root element is not of type that is returned by aContextItems.GetSubMenu(iSub)
        /// </summary>
        public static ToolStripItemCollection GetToolStripCollectionParent(ToolStripItemCollection c, bool recursively)
        {
            // The parent is found through the first item, so a null or empty collection has no way
            // up and gives null.
            if(c==null || c.Count==0)
            {
                return null;
            }

            
            // In recursive mode the one-level lookup is repeated until it returns null, and the
            // last non-null result is returned. A collection that is already the root therefore
            // gives null, not itself. Example: a third-level drop-down climbs to the second level,
            // then to the root strip's items, then gets null and stops with the root items.
            if(recursively)
            {
                ToolStripItemCollection parent=GetToolStripCollectionParent(c,false);
                if(parent==null)
                {
                    return null;
                }

                while(true)
                {
                    ToolStripItemCollection next=GetToolStripCollectionParent(parent,false);
                    if(next==null)
                    {
                        break;
                    }

                    parent = next;
                }

                return parent;
            }
            else
            {
                // Only the first item is inspected, so every item in c is assumed to share the
                // same owner.
                ToolStripItem item = c[0];
                if (item != null)
                {
                    // When c is not the collection of the item's owner, that owner's Items is the
                    // answer directly.
                    if (item.Owner != null && item.Owner.Items != c)
                    {
                        return item.Owner.Items;
                    }
                    else
                        if (item.OwnerItem != null)
                        {
                            return item.OwnerItem.Owner.Items;
                        }
                }

                return null;
            }

        }

        /// <summary>
        /// Call the routine with reverseUpToRootContainer=true to get menu translated back to the root contextmenu
        /// </summary>
        public static List<Tooth> GetToolStripTeeth(ToolStripItemCollection c, bool reverseUpToRootContainer, Dictionary<ObjectPartInfo, ToolStripItemCollection> out_tooth_parts, ref bool internalObjectsInContextMenu)
        {
            // Null or empty input gives null rather than an empty list, so callers must handle
            // both results.
            if(c==null || c.Count==0)
            {
                return null;
            }


            List<Tooth> set_teeth = new List<Tooth>();

            // In reverse mode the call first recurses to the root collection, so teeth come only
            // from the root's own items and never from the collection passed in.
            if (reverseUpToRootContainer)
            {
                ToolStripItem item = c[0];
                if (item != null)
                {
                    if (item.Owner != null && item.Owner.Items != c)
                    {
                        return GetToolStripTeeth(item.Owner.Items, reverseUpToRootContainer,out_tooth_parts,ref internalObjectsInContextMenu);
                    }
                    else
                        if (item.OwnerItem != null)
                        {
                            return GetToolStripTeeth(item.OwnerItem.Owner.Items, reverseUpToRootContainer, out_tooth_parts, ref internalObjectsInContextMenu);
                        }
                }
            }



            // Only the direct items of this collection are read, and nested drop-downs are not
            // searched. A Tag can be an ObjectPartInfo wrapping an object, or a ViewerObject
            // directly. Either form that holds something other than a ToothPart sets the ref flag.
            foreach (ToolStripItem item in c)
            {
                ToothPart tp = null;
                ObjectPartInfo opi = null;

                if(item.Tag is ObjectPartInfo)
                {
                    opi = (ObjectPartInfo)item.Tag;
                    if(opi.obj!=null)
                    {
                        tp=opi.obj as ToothPart;
                        if(tp==null)
                        {
                            // The flag is only ever set to true here and is never reset, so the
                            // caller must start it at false.
                            internalObjectsInContextMenu = true;
                        }
                    }
                }
                else
                    if(item.Tag!=null && item.Tag is ViewerObject)
                    {
                        if (item.Tag is ToothPart)
                        {
                            tp = (ToothPart)item.Tag;
                            // A ToothPart tag gets a fresh wrapper, so that it can serve as a key
                            // in the output dictionary like the ObjectPartInfo tags.
                            opi=new ObjectPartInfo(tp);
                        }
                        else
                        {
                            internalObjectsInContextMenu = true;
                        }
                    }


                if (tp != null)
                {

                    // The first collection seen for a part wins. A menu item maps to its own
                    // drop-down items, and any other item maps to the collection it sits in.
                    if (opi!=null && out_tooth_parts!=null && !out_tooth_parts.ContainsKey(opi))
                    {
                        if (item is ToolStripMenuItem)
                        {
                            out_tooth_parts[opi]=((ToolStripMenuItem)item).DropDownItems;
                        }
                        else
                        {
                            out_tooth_parts[opi]=c;
                        }
                    }

                    // List.Contains keeps each tooth once, in the order it was first met across
                    // the items.
                    foreach (Tooth t in tp.Teeth)
                    {
                        if (!set_teeth.Contains(t))
                        {
                            set_teeth.Add(t);
                        }
                    }
                }
            }

            return set_teeth;

        }

        /// <summary>
        /// Maps a source bitmap to its processed copy. The key is the source bitmap alone, so the
        /// first processed result is reused for every later item with that source, whatever its
        /// name or DPI. Lock this dictionary around every access.
        /// </summary>
        static Dictionary<Bitmap, Bitmap> _TranslateToolstripBitmapCache=new Dictionary<Bitmap, Bitmap>();
        /// <summary>
        /// A running count of pixels in the cached bitmaps, used only in the trace message. The
        /// shown code only ever adds to it.
        /// </summary>
        static long _TranslateToolstripBitmapCachePixelSizeAll = 0;

        /// <summary>
        /// Call Translate on all names of toolstrip items in given collection.
        /// </summary>
        public static void TranslateToolstrip(ToolStripItemCollection c, DpiScale? dpiScaleOfScreen, List<string> ParentMenuItemNames=null, bool setImageOnly = false, bool applyFont=true)
        {
            // MenuItemHeight serves as the target icon width in pixels. Narrower icons are padded
            // toward it further down.
            int iconSizeFixingAdditionalValue = ApplicationSettings.MenuItemHeight;

            if (dpiScaleOfScreen.HasValue)
            {
                double useDpiScaleY = dpiScaleOfScreen.Value.DpiScaleY;

                if (useDpiScaleY > 0)
                {
                    // A value above 50 is taken as a DPI and turned into a factor. Example: 144 /
                    // 96 = 1.5, so a MenuItemHeight of 24 becomes 36. Values of 50 or less are
                    // used as factors already.
                    if (useDpiScaleY > 50)
                    {
                        useDpiScaleY /= 96.0;
                    }


                    iconSizeFixingAdditionalValue = (int)Math.Round(iconSizeFixingAdditionalValue * (useDpiScaleY));
                }
            }

            foreach (ToolStripItem item in c)
            {
                // These four names skip everything below, including the recursion into their
                // drop-downs, so their whole subtree stays untranslated and unstyled.
                if (item.Name != null)
                {
                    string itemName = item.Name;

                    if (itemName == "Backup.Backup")
                    {
                        // Only this item is skipped: it is left untranslated and unstyled, and
                        // the later items in the collection are still handled.
                        continue;
                    }
                    else
                    if (itemName == "Features")
                    {
                        // Same skip as the item above.
                        continue;
                    }
                    else
                    if (itemName.StartsWith("IMesh."))
                    {
                        // Any name with this prefix is skipped, together with its subtree.
                        continue;
                    }
                    else
                    if (itemName == "GeometricalProperties")
                    {
                        // Same skip for this name.
                        continue;
                    }

                }

                if (item is ToolStripMenuItem)
                {
                    ToolStripMenuItem tmenu = item as ToolStripMenuItem;

                    if (tmenu != null)
                    {
                        if (tmenu.HasDropDownItems)
                        {
                            tmenu.DropDown.DropShadowEnabled = false;
                            // Layout is suspended while the children are handled, or while the
                            // handler is attached in postponed mode, and it is resumed right
                            // after.
                            tmenu.DropDown.SuspendLayout();
                            // A fresh list per submenu, so sibling submenus do not share or grow
                            // one another's parent-name chain.
                            var childParentNames = new List<string>();
                            if (ParentMenuItemNames != null)
                            {
                                childParentNames.AddRange(ParentMenuItemNames);
                            }
                            childParentNames.Add(item.Name);

                            // In postponed mode the children are translated on the first
                            // DropDownOpening instead of now. The one-element array is captured by
                            // the lambda so the work runs once. The handler itself stays attached
                            // and returns early on later openings.
                            if (ApplicationSettings.MenuItemDropdownPostponeTranslationAndStyle)
                            {
                                bool[] doneOnceFlag = new bool[1];
                                tmenu.DropDownOpening += (sender, e) =>
                                {
                                    if (doneOnceFlag[0])
                                    {
                                        return;
                                    }

                                    doneOnceFlag[0] = true;

                                    TranslateToolstrip(tmenu.DropDownItems, dpiScaleOfScreen, childParentNames, setImageOnly, applyFont);
                                };
                            }
                            else
                            {
                                TranslateToolstrip(tmenu.DropDownItems, dpiScaleOfScreen, childParentNames, setImageOnly, applyFont);
                            }

                            tmenu.DropDown.ResumeLayout();
                        }
                    }
                }


                // SaveToFile for a confidential or one of the listed file types: when
                // BuildNumberDay and CustomerID are both 0, a fixed label is shown. Otherwise the
                // item is hidden. Either way, continue skips translation and icons for it.
                if (item.Name == "SaveToFile")
                {
                    ObjectPartInfo info = item.Tag as ObjectPartInfo;
                    if (info != null && info.ViewerObject != null && info.ViewerObject.FileName != null)
                    {
                        if
                        (
                            info.ViewerObject.FileName.ToLowerInvariant().EndsWith(".sdfa")
                            ||
                            info.ViewerObject.FileName.ToLowerInvariant().EndsWith(".drmsdfa")
                            ||
                            info.ViewerObject.FileName.ToLowerInvariant().EndsWith(".csdfa")
                            ||
                            info.ViewerObject.IsConfidential
                        )
                        {
                            if (BuildInfo.BuildNumberDay == 0 && ApplicationSettingsProviderCAD.CustomerID == 0)
                            {
                                item.Text = "SaveToFile(IsConfidential-InternalBuild)";
                                item.ToolTipText = "SaveToFile(IsConfidential-InternalBuild)";

                            }
                            else
                            {
                                item.Text = "";
                                item.Visible = false;
                            }

                            continue;
                        }
                    }
                }




                // Text boxes, such as the filter box, and ObjectName items keep their text and
                // image untouched.
                if (!(item is ToolStripTextBox) && item.Name != "ObjectName")
                {
                    // An unnamed item takes its display text as its name. Translation and icon
                    // lookup then use that text, and the item keeps the new name.
                    if (item.Name == "")
                    {
                        item.Name = item.Text;
                    }

                    string itemNameWithoutPlural = null;
                    bool handled = false;

                    // LineThickness items get their text from TranslateLineThickness and fall back
                    // to the shared "LineThicknessChild" icon. The handled flag keeps
                    // TranslatePluralName from overwriting that text.
                    if (item.Name.StartsWith("LineThickness."))
                    {
                        TranslateLineThickness(item.Name, item);
                        itemNameWithoutPlural = "LineThicknessChild";
                        handled = true;
                    }

                    if (item.Name != null)
                    {
                        if (item.Name.EndsWith(".Plural"))
                        {
                            // ".Plural" is 7 characters, so "Tooth.Plural" gives "Tooth". The
                            // singular name is then used as a translation candidate and as an icon
                            // fallback.
                            itemNameWithoutPlural = item.Name.Substring(0, item.Name.Length - 7);
                        }
                    }

                    // With setImageOnly, or for the object-name variants, the text is left as it
                    // is and only the image is handled.
                    if (!setImageOnly
                    &&
                        item.Name != "ObjectNameDropDown"
                        &&
                        item.Name != "ObjectNameInDropDown"
                        &&
                        item.Name != "ObjectNameWithToolTip"
                        &&
                        !handled
                    )
                    {
                        TranslatePluralName(itemNameWithoutPlural, item.Name, item);
                    }


                    // Icon lookup order: the full name first, then the singular name. If there is
                    // no singular name, the marker suffix is stripped from the item's Name and the
                    // lookup is retried. Last of all, the item's existing image is used.
                    Bitmap useImage = ConfigBase.Icon.GetBitmap(item.Name, true, dpiScaleOfScreen);

                    if (useImage == null && itemNameWithoutPlural != null)
                    {
                        useImage = ConfigBase.Icon.GetBitmap(itemNameWithoutPlural, true, dpiScaleOfScreen);
                    }
                    else
                    if (useImage == null && item.Name.Contains("_ToolStripHelperTranslateTextInsteadOfName"))
                    {
                        // This rename of item.Name is permanent and happens after the text was
                        // translated above.
                        item.Name = item.Name.Replace("_ToolStripHelperTranslateTextInsteadOfName", "");
                        useImage = ConfigBase.Icon.GetBitmap(item.Name, true, dpiScaleOfScreen);
                    }

                    if (useImage == null && item.Image != null)
                    {
                        // An existing image that is not a Bitmap casts to null, and the item's
                        // image is then cleared at the assignment below.
                        useImage = item.Image as Bitmap;
                    }

                    if (useImage != null)
                    {
                        Bitmap srcImg = useImage;

                        Bitmap resultPostProcessBitmap = null;
                        // A cache hit replaces all of the padding, coloring and framing below with
                        // the stored result.
                        if (ApplicationSettings.MenuItemImageUseCache)
                        {
                            lock (_TranslateToolstripBitmapCache)
                            {
                                _TranslateToolstripBitmapCache.TryGetValue(srcImg, out resultPostProcessBitmap);
                            }
                        }


                        if (resultPostProcessBitmap != null)
                        {
                            useImage = resultPostProcessBitmap;
                        }
                        else
                        {
                            resultPostProcessBitmap = useImage;

                            if (useImage != null && iconSizeFixingAdditionalValue > 0)
                            {
                                // Padding only grows an icon toward the target width and never
                                // shrinks it. Example: target 36 and width 24 give 12, and the
                                // shift halves it to 6, which goes in the first margin argument.
                                // Odd values round down, so 13 also gives 6.
                                int pixelsToAdd = Math.Max(iconSizeFixingAdditionalValue, useImage.Width) - useImage.Width;

                                if (pixelsToAdd > 0)
                                {
                                    useImage = ConfigBase.Icon.AddMarginToIcon(useImage, pixelsToAdd >> 1, 0, 0, 0);
                                }
                            }

                            // An optional first tint with the configured MenuIconColor, applied
                            // before any frame color.
                            if (useImage != null && ApplicationSettings.ColorizeMenuIcons)
                            {
                                useImage = ConfigBase.Icon.ColorizeIcon(useImage, ColorParams.GetColorFromXamlOrConfig("MenuIconColor"));
                            }

                            if (useImage != null && ApplicationSettings.MenuIconFrameColorCount > 0)
                            {
                                // The frame color depends on the icon type, which is the singular
                                // name when there is one. Items that differ only by ".Plural"
                                // therefore share a color. GetValueOrDefault gives the default
                                // Color when no color is returned.
                                var iconType = itemNameWithoutPlural ?? item.Name;

                                var frameColor = ColorParams.GetIconColor(iconType,
                                    ApplicationSettings.MenuIconFrameColorCount, 
                                    ApplicationSettings.MenuColorsDarkThemeTargetContrast, 
                                    SolverenToolStripRenderer.Instance.ColorTable.ToolStripDropDownBackground).GetValueOrDefault();

                                if (ApplicationSettings.ColorizeMenuIconFrames)
                                {
                                    useImage = ConfigBase.Icon.AddFrameToIcon(useImage, ApplicationSettings.MenuIconFrameWidth, frameColor,
                                        ApplicationSettings.InvertIconsInMenu);
                                }
                                // Inside this branch the icon is always recolored or colorized
                                // with the frame color, whether or not a frame was drawn.
                                if (ApplicationSettings.RecolorMenuIcons)
                                {
                                    useImage = ConfigBase.Icon.RecolorIcon(useImage, frameColor);
                                }
                                else
                                {
                                    useImage = ConfigBase.Icon.ColorizeIcon(useImage, frameColor);
                                }
                            }

                            // The processed bitmap is stored under the source bitmap. The pixel
                            // total and trace record how much the cache holds.
                            if (ApplicationSettings.MenuItemImageUseCache && useImage != null)
                            {
                                lock (_TranslateToolstripBitmapCache)
                                {
                                    _TranslateToolstripBitmapCache[srcImg] = useImage;

                                    _TranslateToolstripBitmapCachePixelSizeAll += useImage.Width * useImage.Height;
                                    
                                    Trace.WriteLine("TranslateToolstripBitmapCache(PixelSizeAll=" + _TranslateToolstripBitmapCachePixelSizeAll.ToString() +
                                        " increased by w=" + useImage.Width.ToString() + " h=" + useImage.Height.ToString() +
                                        " for " + item.Name + " for dpiScale=" + (dpiScaleOfScreen.HasValue ? dpiScaleOfScreen.Value.DpiScaleX.ToString() : "0") +
                                        ")");
                                }
                            }
                        }
                    }

                    // Without scaling the prepared bitmap is drawn at its own padded size. When
                    // useImage is null, this also clears any image the item had.
                    item.ImageScaling = ToolStripItemImageScaling.None;
                    item.Image = useImage;

                    if (ApplicationSettings.MenuItemCenterText)
                    {
                        item.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
                        item.TextImageRelation = TextImageRelation.ImageBeforeText;
                    }

                    if(applyFont)
                    {
                        // Fonts are applied to this item alone, because the recursion above
                        // already covers the drop-down children.
                        SolverenToolStripRenderer.Instance.ApplyFontNonRecursive(item, dpiScaleOfScreen, ParentMenuItemNames);
                    }
                }

            }


        }

        /// <summary>
        /// Sets the text of a WinForms ToolStripItem or the Header of a WPF MenuItem. It tries a
        /// direct translation of the full name first. Without one, the part after the first '.'
        /// must parse as a positive integer. Example: "LineThickness.3" gives "3", which is
        /// formatted into "LineThicknessSetToValue". It returns false for other item types, for a
        /// zero or non-numeric suffix, and for a failed lookup.
        /// </summary>
        public static bool TranslateLineThickness(string menuName, object menu)
        {
            string translation = "";
            if (ConfigBase.Translation.TryTranslate(menuName, ref translation))
            {
                var toolstripItem = menu as ToolStripItem;
                if (toolstripItem != null)
                {
                    toolstripItem.Text = translation;
                    return true;
                }

                var wpfMenu = menu as System.Windows.Controls.MenuItem;
                if (wpfMenu != null)
                {
                    wpfMenu.Header = translation;
                    return true;
                }
            }
            else
            {
                // With no '.', IndexOf gives -1, so the whole name is parsed.
                var thicknessValue = menuName.Substring(menuName.IndexOf('.') + 1);
                if (int.TryParse(thicknessValue, out int i) && i > 0)
                {
                    var toolstripItem = menu as ToolStripItem;
                    if (toolstripItem != null)
                    {
                        toolstripItem.Text = ConfigBase.Translation.StringFormat("LineThicknessSetToValue", thicknessValue);
                        return true;
                    }

                    var wpfMenu = menu as System.Windows.Controls.MenuItem;
                    if (wpfMenu != null)
                    {
                        wpfMenu.Header = ConfigBase.Translation.StringFormat("LineThicknessSetToValue", thicknessValue);
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Sets the text of a WinForms item or the header of a WPF menu item from its name. A blank
        /// menuName falls back to the current text or header. The singular name, when given,
        /// decides which marker rules apply. A name ending in "_ToolStripHelperDontTranslate" is
        /// left unchanged. One ending in "_ToolStripHelperTranslateTextInsteadOfName" translates
        /// the current text rather than the name.
        /// </summary>
        public static void TranslatePluralName(string nameWithoutPlural, string menuName, object menu)
        {
            var toolstripItem = menu as ToolStripItem;
            if(toolstripItem != null && string.IsNullOrWhiteSpace(menuName))
            {
                menuName = toolstripItem.Text;
            }
            else
            {
                var wpfMenu = menu as System.Windows.Controls.MenuItem;
                if (wpfMenu != null && string.IsNullOrWhiteSpace(menuName))
                {
                    menuName = wpfMenu.Header.ToString();
                }
            }

            var useMenuName = !string.IsNullOrWhiteSpace(nameWithoutPlural) ? nameWithoutPlural : menuName;
            // Blank names and the do-not-translate marker fall through and change nothing.
            if (string.IsNullOrWhiteSpace(useMenuName) || useMenuName.EndsWith("_ToolStripHelperDontTranslate"))
            {
            }
            else
            if (useMenuName.EndsWith("_ToolStripHelperTranslateTextInsteadOfName"))
            {
                var toolstripItem1 = menu as ToolStripItem;
                if (toolstripItem1 != null && !string.IsNullOrWhiteSpace(toolstripItem1.Text))
                {
                    toolstripItem1.Text = ConfigBase.Translation[toolstripItem1.Text];
                    return;
                }

                var wpfMenu1 = menu as System.Windows.Controls.MenuItem;
                if (wpfMenu1 != null && !string.IsNullOrWhiteSpace(wpfMenu1.Header.ToString()))
                {
                    wpfMenu1.Header = ConfigBase.Translation[wpfMenu1.Header.ToString()];
                    return;
                }
            }
            else
            {
                // The plain case. With a singular name, the candidates are the full name, then the
                // singular name, with the full name again as the last entry. Without one, the full
                // name is looked up directly.
                string setMenuName = menuName;

                var toolstripItem2 = menu as ToolStripItem;
                if (toolstripItem2 != null)
                {
                    if (!string.IsNullOrWhiteSpace(nameWithoutPlural))
                    {
                        toolstripItem2.Text = ConfigBase.Translation.GetBestTranslationOrLast(new[]
                        {
                            setMenuName, nameWithoutPlural, setMenuName
                        });
                    }
                    else
                    {
                        toolstripItem2.Text = ConfigBase.Translation[setMenuName];
                    }
                    return;
                }


                var wpfMenu2 = menu as System.Windows.Controls.MenuItem;
                if (wpfMenu2 != null)
                {

                    if (!string.IsNullOrWhiteSpace(nameWithoutPlural))
                    {
                        wpfMenu2.Header = ConfigBase.Translation.GetBestTranslationOrLast(new[]
                        {
                            setMenuName, nameWithoutPlural, setMenuName
                        });
                    }
                    else
                    {
                        wpfMenu2.Header = ConfigBase.Translation[setMenuName];
                    }
                }
            }
        }


        /// <summary>
        /// Call Translate on all names of toolstrip items in given collection.
        /// 
        /// DpiScaleOfScreen is calculated internally based on showPointOnScreen.
        /// </summary>
        public static void TranslateToolstrip(ToolStripItemCollection c, System.Drawing.Point? showPointOnScreen=default(System.Drawing.Point?), bool setImageOnly = false)
        {
            // A DPI scale is used only when MenuScaleByDpi is on and the app is per-monitor DPI
            // aware. The screen comes from the given point, or from the current mouse position.
            // Otherwise the scale stays null and icons are padded to the unscaled MenuItemHeight.
            DpiScale? dpiScale = null;
            WPFScreen screen=null;
            if (ApplicationSettings.MenuScaleByDpi)
            {
                if (((ApplicationSettingsProviderBase)ApplicationSettings).IsDPIAwarePerMonitor.GetValueOrDefault(false))
                {
                    if (showPointOnScreen.HasValue)
                    {
                        screen = WPFScreen.GetScreenFrom(showPointOnScreen.Value);
                    }
                    else
                    {
                        screen = WPFScreen.GetScreenFrom(System.Windows.Forms.Control.MousePosition);
                    }
                }
            }

            if (screen != null)
            {
                dpiScale = screen.DpiScaleFactor;
            }

            ToolStripHelper.TranslateToolstrip(c, dpiScale, null, setImageOnly);
        }

        /// <summary>
        /// A cheap pass before Show that turns off drop shadows on the strip and every nested
        /// drop-down, without translating or loading icons.
        /// </summary>
        public static void ApplyMinimalStylingBeforeShow(ContextMenuStrip cmStrip)
        {
            if (cmStrip == null)
            {
                return;
            }

            cmStrip.DropShadowEnabled = false;

            ApplyMinimalStylingBeforeShowRecursive(cmStrip.Items);
        }

        private static void ApplyMinimalStylingBeforeShowRecursive(ToolStripItemCollection itemCollection)
        {
            if (itemCollection == null)
            {
                return;
            }

            foreach (var item in itemCollection)
            {
                var menuItem = item as ToolStripMenuItem;

                // Only items that already have drop-down items are visited, so submenus filled
                // later are not reached.
                if (menuItem != null && menuItem.HasDropDownItems)
                {
                    menuItem.DropDown.DropShadowEnabled = false;

                    ApplyMinimalStylingBeforeShowRecursive(menuItem.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Has the shape of a before-show callback. It only applies minimal styling, and the ref
        /// point comes back unchanged.
        /// </summary>
        public static void OnContextMenuImmediatlyBeforeShowApplyMinimalStyling(
            object sender, ContextMenuStrip contextMenu, ref System.Drawing.Point in_out_point_where_it_will_be_shown)
        {
            if (contextMenu == null)
            {
                return;
            }

            ApplyMinimalStylingBeforeShow(contextMenu);
        }

        /// <summary>
        /// Order matters here. Minimal styling and Show come first, then the full translation and
        /// icon pass, which can change the strip's size. The size is measured before and after so
        /// the strip can be shown again when the change would move its anchored edge.
        /// </summary>
        public static void ShowWithApplyStyleIconsAndTextTranslations(
            ContextMenuStrip cmStrip, 
            System.Drawing.Point showPointOnScreen,
            ToolStripDropDownDirection toolStripDropDownDirection = ToolStripDropDownDirection.Default,
            bool performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu = true,
            bool makeScrollableByMouseWheel = false)
        {
            cmStrip.ShowItemToolTips = true;

            ApplyMinimalStylingBeforeShow(cmStrip);

            cmStrip.Show(showPointOnScreen, toolStripDropDownDirection);

            int originalWidth = cmStrip.Width;
            int originalHeight = cmStrip.Height;

            ApplyStyleIconsAndTextTranslations(cmStrip, performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu, showPointOnScreen,
                makeScrollableByMouseWheel);

            int secondTryHeight = cmStrip.Height;
            int secondTryWidth = cmStrip.Width;

            if (originalWidth != secondTryWidth || originalHeight != secondTryHeight)
            {
                // Default is resolved here to Left or Right by RightToLeft, both for the check
                // below and for a second Show.
                if (toolStripDropDownDirection == ToolStripDropDownDirection.Default)
                {
                    toolStripDropDownDirection = cmStrip.RightToLeft == RightToLeft.Yes
                        ? ToolStripDropDownDirection.Left
                        : ToolStripDropDownDirection.Right;
                }

                // Left-opening directions keep the right edge at the point, so a width change
                // moves the strip. Above directions keep the bottom edge there, so a height change
                // does. Example: AboveRight with height going from 200 to 260 is shown again;
                // Right with only a width change is not.
                bool reshow = (originalWidth != secondTryWidth && (
                        toolStripDropDownDirection == ToolStripDropDownDirection.AboveLeft ||
                        toolStripDropDownDirection == ToolStripDropDownDirection.Left ||
                        toolStripDropDownDirection == ToolStripDropDownDirection.BelowLeft
                    ))

                    ||

                    (originalHeight != secondTryHeight && (
                        toolStripDropDownDirection == ToolStripDropDownDirection.AboveLeft ||
                        toolStripDropDownDirection == ToolStripDropDownDirection.AboveRight
                    ));

                if (reshow)
                {
                    cmStrip.Show(showPointOnScreen, toolStripDropDownDirection);
                }
            }
        }

        /// <summary>
        /// Adds the filter box, sets the renderer and translates every item with fonts. The DPI
        /// comes from the show point's screen or, without a point, from the WPF main window's
        /// screen. Layout stays suspended throughout. It is resumed with a full layout pass only
        /// when performLayout... is true, and otherwise without one.
        /// </summary>
        public static void ApplyStyleIconsAndTextTranslations(
            ContextMenuStrip cmStrip,
            bool performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu,
            System.Drawing.Point? showPointOnScreen = null,
            bool makeScrollableByMouseWheel = false)
        {
            using (new BenchmarkToken("ToolStripHelper_ApplyStyleIconsAndTextTranslations"))
            {
                // The filter box is inserted before translation. TranslateToolstrip leaves
                // ToolStripTextBox items untouched, so the box keeps its settings.
                AddFilterTextBox(cmStrip.Items);

                cmStrip.Renderer = SolverenToolStripRenderer.Instance;
                cmStrip.DropShadowEnabled = false;
                cmStrip.SuspendLayout();

                if (makeScrollableByMouseWheel)
                {
                    // Removing before adding keeps repeated calls from attaching the wheel handler
                    // more than once.
                    cmStrip.MouseWheel -= CmStrip_MouseWheel;
                    cmStrip.MouseWheel += CmStrip_MouseWheel;
                }

                DpiScale? dpiScale = null;
                bool scaleByDpi = ApplicationSettings.MenuScaleByDpi
                    && ((ApplicationSettingsProviderBase)ApplicationSettings).IsDPIAwarePerMonitor.GetValueOrDefault(false);

                if (!showPointOnScreen.HasValue
                    && scaleByDpi
                    && SolverenSystemHelper.DpiAdvancedWindowsOperatingSystemFunctionalsSupported
                    && System.Windows.Application.Current != null
                    && System.Windows.Application.Current.MainWindow != null)
                {
                    WPFScreen mainWindowScreen = WPFScreen.GetScreenFrom(System.Windows.Application.Current.MainWindow);
                    if (mainWindowScreen != null)
                    {
                        dpiScale = mainWindowScreen.DpiScaleFactor;
                    }
                }

                // An explicit show point overrides the main-window screen, because this check runs
                // after that one.
                if (showPointOnScreen.HasValue && scaleByDpi)
                {
                    WPFScreen pointScreen = WPFScreen.GetScreenFrom(showPointOnScreen.Value);
                    if (pointScreen != null)
                    {
                        dpiScale = pointScreen.DpiScaleFactor;
                    }
                }

                TranslateToolstrip(cmStrip.Items, dpiScale, null, false, true);

                if (performLayoutAndSizingNowWhichIsOnlyRequiredWhenItIsShownManuallyWithoutViewerShowContextMenu)
                {
                    using (new BenchmarkToken("ToolStripHelper_ApplyStyleIconsAndTextTranslations_ApplyLayoutOnContextMenu"))
                    {
                        cmStrip.ResumeLayout(true);
                        cmStrip.CanOverflow = false;
                        // This replaces the ShowItemToolTips value set earlier. Tooltips stay on
                        // only when an "ObjectNameWithToolTip" item exists.
                        cmStrip.ShowItemToolTips = cmStrip.Items.ContainsKey("ObjectNameWithToolTip");

                        using (new BenchmarkToken("ToolStripHelper_ApplyStyleIconsAndTextTranslations_ApplyLayoutOnContextMenu_SolverenToolStripRenderer"))
                        {
                            SolverenToolStripRenderer.Instance.ApplyLayoutOnContextMenu(cmStrip.Items, 10, showPointOnScreen);
                        }

                        // Switching AutoSize off and on makes the strip size itself again to the
                        // translated and padded items.
                        cmStrip.AutoSize = false;
                        cmStrip.AutoSize = true;
                        // Returning here skips the ResumeLayout(false) below, since layout was
                        // already resumed with a pass.
                        return;
                    }
                }

                cmStrip.ResumeLayout(false);
            }
        }

        static void CmStrip_MouseWheel(object sender, MouseEventArgs e)
        {
            DentalBaseDotNet.ContextMenuWheelHandler.OnMouseWheel(sender, e);
        }

        /// <summary>
        /// Does nothing unless ShowMenuItemFilter is set. Filtering compares upper-cased text, and
        /// only ToolStripMenuItems change visibility, so separators and the box itself are never
        /// hidden. An empty filter matches every text, so all menu items show again.
        /// </summary>
        public static void AddFilterTextBox(ToolStripItemCollection items)
        {
            if(!ApplicationSettings.ShowMenuItemFilter)
            {
                return;
            }

            ToolStripTextBox filter = new ToolStripTextBox();

            filter.BorderStyle = BorderStyle.FixedSingle;
            filter.Size = new System.Drawing.Size(250, 40);

            filter.TextChanged += (sender, e) =>
            {
                var filterText = filter.Text.ToUpper();
                foreach (var it in items)
                {
                    var item = it as ToolStripMenuItem;
                    if (item != null)
                    {
                        bool valueFoundInItemName = item.Text.ToUpper().Contains(filterText);
                        // A top-level match is passed down as parentIsMatch, so every descendant
                        // of a matching item stays visible.
                        bool valueFoundInAnyChild = MenuItemHasChildWithName(item, valueFoundInItemName, filterText);
                        item.Visible = valueFoundInItemName || valueFoundInAnyChild;
                    }
                }
            };

            // Index 0 puts the box above every existing item in the collection the lambda
            // captured.
            items.Insert(0, filter);
        }

        /// <summary>
        /// Sets the visibility of each child menu item and reports whether the subtree should keep
        /// its parent visible. A child shows when its own text matches, a descendant matches or an
        /// ancestor matched. Example: with filter "IMP" and parent "Implant" matching, every child
        /// shows. Without a parent match, only matching branches stay visible.
        /// </summary>
        static bool MenuItemHasChildWithName(ToolStripMenuItem menuItem, bool parentIsMatch, string name)
        {
            if (menuItem == null)
            {
                return false;
            }

            bool valueFoundInAnyChild = false;
            foreach (var child in menuItem.DropDownItems)
            {
                var childItem = child as ToolStripMenuItem;
                if (childItem != null)
                {
                    bool valueFoundInItemName = childItem.Text.ToUpper().Contains(name);
                    bool valueFoundInAnyChildChild = MenuItemHasChildWithName(childItem, valueFoundInItemName || parentIsMatch, name);
                    childItem.Visible = valueFoundInItemName || valueFoundInAnyChildChild || parentIsMatch;
                    // When parentIsMatch is true, any child menu item makes the result true, even
                    // if none of the children match.
                    valueFoundInAnyChild = valueFoundInAnyChild || valueFoundInItemName || valueFoundInAnyChildChild || parentIsMatch;
                }
            }
            return valueFoundInAnyChild;
        }

        /// <summary>
        /// Depth-first and parent-before-children. Direct children that are menu items or buttons
        /// are yielded, but from deeper levels only menu items come through the filter below.
        /// Example: A with [B menu holding (C button, D menu), E button] yields B, D, E. Separators
        /// and other item types are never yielded.
        /// </summary>
        public static IEnumerable<ToolStripItem> GetAllToolStripMenuItemChildren(ToolStripMenuItem item)
        {
            if (item.HasDropDownItems)
            {
                for (int i=0;i < item.DropDownItems.Count;i++)
                {
                    var child = item.DropDownItems[i];

                    if(child != null)
                    {
                        if (child is ToolStripMenuItem)
                        {
                            yield return (ToolStripMenuItem)child;
                        }
                        else if(child is ToolStripButton)
                        {
                            yield return (ToolStripButton)child;
                        }
                    }

                    if(child is ToolStripMenuItem)
                    {
                        foreach (var subChild in GetAllToolStripMenuItemChildren((ToolStripMenuItem)child))
                        {
                            if (subChild is ToolStripMenuItem)
                            {
                                yield return (ToolStripMenuItem)subChild;
                            }
                        }
                    }
                }
            }
        }
    }
}
