/*
 * Builds the processor entries of a 3D scene's right-click menu for teeth, and turns mouse-up
 * clicks in that scene into tooth selection and hide, show or transparency actions. Assigning
 * Scene and Jaw subscribes the manager to their events. While the scene builds a menu it calls
 * OnContextMenu, which adds headlines and calls CreateToothProcessorContextMenu; that method asks
 * each default processor for its applicable teeth and priority, either directly or prefetched,
 * possibly in parallel, through PrefetchProcessorPriorities. Each resulting item's Tag holds
 * ProcessorArgs, which OnContextMenuClicked hands to the ProcessorLauncher. The two mouse-up
 * handlers share the ignore-click counters, the last clicked lower and upper teeth used as anchors
 * for shift range selection, and a stack of weak references used by HideObject and
 * ShowLastHiddenObject.
 */
using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalData.Database;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DentalData.Compatibility;
using DentalBaseDotNet.Geometry;
using DentalData.GalaSoftMVVM;
using DentalServices;
using DentalData.IsolatingExceptionsDomainIntegration;
using System.Windows.Controls.Primitives;
using DentalBaseDotNet.Collection;
using DentalData.Mesh;
using DentalData.LinqHelpers;
using DentalConfigControl;
using DentalBaseDotNet.ViewerSceneMedia;
using DentalData.Processing;
using System.Windows.Threading;
using DentalBaseDotNet.GUI;
using System.Windows.Forms;

namespace DentalHelperLib
{
    /// <summary>
    /// Holds per-instance state tied to one scene and one jaw at a time; replacing either through
    /// its property moves the event subscriptions with it.
    /// </summary>
    public class ProcessorContextMenuManager
    {
        /// <summary>
        /// Called by SwitchToExpertModeForMoreOptionsAndShowContextMenu; while null, that menu item
        /// does nothing when clicked.
        /// </summary>
        public Action SwitchToExpertModeAndShowContextMenu { get; set; }

        /// <summary>
        /// When true, CreateToothProcessorContextMenu appends a switch-to-expert-mode item at the
        /// end of the menu; when false it may instead append a hint about constructed parts.
        /// </summary>
        public bool AllowToSwitchToExpertModeFromContextMenu;

        /// <summary>
        /// When true, the processor loop in CreateToothProcessorContextMenu adds no processor
        /// items, but the unregistered-parts hint and the trailing item or hint are still added.
        /// </summary>
        public bool DisableAllContextMenuProcessors { get; set; }

        /// <summary>
        /// Scene and Jaw are assigned through their properties so their setters attach the event
        /// handlers; the two processor lists are stored by reference, so later changes the caller
        /// makes to them show up in new menus.
        /// </summary>
        public ProcessorContextMenuManager(Scene scene, Jaw jaw, List<IProcessor> defaultMenuProcessors, List<IProcessor> connectorMenuProcessors, ProcessorLauncher ProcessorLauncher)
        {
            Scene = scene;
            _ProcessorLauncher = ProcessorLauncher;
            m_defaultMenuProcessors = defaultMenuProcessors;
            m_connectorMenuProcessors = connectorMenuProcessors;
            Jaw = jaw;
        }

        /// <summary>
        /// Backing field; assign through Scene so the handlers are moved from the old scene to the
        /// new one.
        /// </summary>
        Scene _scene = null;
        public Scene Scene
        {
            get
            {
                return _scene;
            }
            set
            {
                // Detaches every handler from the previous scene first, so a replaced scene no
                // longer drives menus or selection here.
                if (_scene != null)
                {
                    _scene.GetContextMenuStripContent -= OnContextMenu;
                    _scene.OnContextMenuImmediatlyBeforeShow -= ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling;
                    _scene.OnContextMenuBeforePerformLayout -= scene_OnCreateContextMenuTranslateAndApplySkinAndLayout;
                    _scene.OnMouseUpObject -= scene_OnMouseUpObject;
                    _scene.MouseUp -= scene_OnMouseUpObject;
                }
                // The hidden-object stack refers to objects of the old scene; passing false drops
                // those entries without making the objects visible again.
                if (_scene != value)
                {
                    ClearLastHiddenObjectList(false);
                }
                _scene = value;
                if (_scene != null)
                {
                    _scene.GetContextMenuStripContent += OnContextMenu;
                    _scene.OnContextMenuImmediatlyBeforeShow += ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling;
                    _scene.OnContextMenuBeforePerformLayout += scene_OnCreateContextMenuTranslateAndApplySkinAndLayout;
                    // Each handler is removed before it is added, so it stays attached only once
                    // even if it is already on this scene. MouseUp gets the WinForms overload that
                    // handles clicks with nothing under the cursor; OnMouseUpObject gets the
                    // ViewerMouseEventArgs overload that handles clicks on objects.
                    _scene.OnMouseUpObject -= scene_OnMouseUpObject;
                    _scene.OnMouseUpObject += scene_OnMouseUpObject;
                    _scene.MouseUp -= scene_OnMouseUpObject;
                    _scene.MouseUp += scene_OnMouseUpObject;
                }
            }
        }

        List<IProcessor> m_defaultMenuProcessors;
        List<IProcessor> m_connectorMenuProcessors;

        Jaw m_Jaw = null;
        /// <summary>
        /// The setter moves the disable-selection handler to the new jaw and forgets the last
        /// clicked teeth.
        /// </summary>
        public Jaw Jaw
        {
            get { return m_Jaw; }
            set
            {
                if (m_Jaw != null)
                {
                    m_Jaw.OnDisableToothSelectionChanged -= m_Jaw_OnDisableToothSelectionChanged;
                }
                m_Jaw = value;
                if (m_Jaw != null)
                {
                    m_Jaw.OnDisableToothSelectionChanged -= m_Jaw_OnDisableToothSelectionChanged;
                    m_Jaw.OnDisableToothSelectionChanged += m_Jaw_OnDisableToothSelectionChanged;
                }
                // The shift range anchors belong to the old jaw; keeping them would make a shift
                // click search for them in a different tooth list.
                m_LastSelectedToothClickLower = null;
                m_LastSelectedToothClickUpper = null;
            }
        }
        public List<IProcessor> DefaultMenuProcessors
        { get { return m_defaultMenuProcessors; } set { m_defaultMenuProcessors = value; } }
        public List<IProcessor> ConnectorMenuProcessors
        { get { return m_connectorMenuProcessors; } set { m_connectorMenuProcessors = value; } }

        /// <summary>
        /// When true, OnContextMenu returns after raising its menu events and removing viewer
        /// entries, before it adds any headline or processor item.
        /// </summary>
        bool m_DisableProcessorMenu = false;
        public bool DisableProcessorMenu { get { return m_DisableProcessorMenu; } set { m_DisableProcessorMenu = value; } }

        #region EventIfUserChangedMenu 
        /// <summary>
        /// OnRootMenu fires for a root menu with no tooth parts gathered from it;
        /// OnSelectedTootMenu fires in every other case that gets this far, just before viewer
        /// entries are removed.
        /// </summary>
        public event RootMenuEventHandler OnRootMenu;
        public event RootMenuEventHandler OnSelectedTootMenu;

        /// <summary>
        /// Receives a private copy of the processor list and the sorted teeth and may remove
        /// entries; it is only raised when HideProcessorsInContextMenuThatWouldBeForbiddenToLaunch
        /// is on.
        /// </summary>
        public event ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicableHandler ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicable;

        public void SwitchToExpertModeForMoreOptionsAndShowContextMenu(object sender, EventArgs e)
        {
            if (SwitchToExpertModeAndShowContextMenu != null)
                SwitchToExpertModeAndShowContextMenu();
        }
        ProcessorLauncher _ProcessorLauncher;
        /// <summary>
        /// Processor items get a ProcessorArgs Tag in CreateToothProcessorContextMenu; the sender
        /// must be such a ToolStripItem, or the cast throws.
        /// </summary>
        public void OnContextMenuClicked(object sender, EventArgs e)
        {
            ProcessorArgs processorArgs = (ProcessorArgs)((ToolStripItem)sender).Tag;
            // With no launcher there is nothing that could run the processor, so a click throws
            // instead of silently doing nothing.
            if (_ProcessorLauncher == null)
                throw new NullReferenceException("ProcessorLauncher");
            _ProcessorLauncher.LaunchProcessor(this, processorArgs);
        }
        #region ContextMenu
        // this function has to be used from within the createContextMenu event
        //
        // this is not thread save. better run in main thread
        public static void RemoveUndesiredViewerEntries(ToolStripItemCollection m)
        {
            // In expert mode, or with internal commands enabled, every entry is kept. Otherwise
            // items named ExpertMenu, MeshInformation or VisualizeThicknessOrDistances are removed
            // from this level only; nested drop-downs are not searched. Matches are collected
            // first, because removing from the collection while iterating it with foreach would
            // break the enumeration.
            using (new BenchmarkToken("ProcessorContextMenuManager.RemoveUndesiredViewerEntries(m=" + (m == null ? "null" : m.ToString()) + ")"))
            {
                if (ApplicationSettings.ShowExpertMenu)
                    return;
                if (ApplicationSettings.ActivateInternalUnsupportedCommands)
                    return;

                List<ToolStripItem> itemsToRemove = new List<ToolStripItem>();
                foreach (ToolStripItem item in m)
                {
                    if (item.Name == "ExpertMenu")
                        itemsToRemove.Add(item);
                    if (item.Name == "MeshInformation")
                        itemsToRemove.Add(item);
                    if (item.Name == "VisualizeThicknessOrDistances")
                        itemsToRemove.Add(item);
                }
                foreach (ToolStripItem item in itemsToRemove)
                {
                    m.Remove(item);
                }
            }
        }
        /// <summary>
        /// Called by the scene for every item collection it builds, for the root menu and for
        /// submenus alike. A collection with no parent strip counts as the root menu. Tooth parts
        /// found in the menu decide between the project menu, the clicked-teeth menu and the
        /// selected-teeth menu, and the processor items are added at the end.
        /// </summary>
        void OnContextMenu(ToolStripItemCollection m, ObjectPartInfo p)
        {
            using (new BenchmarkToken("ProcessorContextMenuManager.OnContextMenu(ToolStripItemCollection=" + (m == null ? "null" : m.ToString()) + ", ObjectPartInfo=" + (p == null ? "null" : p.ToString()) + ")"))
            {
                bool isRootMenu = false;
                using (new BenchmarkToken("isRootMenu = ToolStripHelper.GetToolStripCollectionParent"))
                {
                    isRootMenu = (ToolStripHelper.GetToolStripCollectionParent(m) == null);
                }

                List<ObjectPartInfo> ps = new List<ObjectPartInfo>();
                Dictionary<ObjectPartInfo, ToolStripItemCollection> allItems = new Dictionary<ObjectPartInfo, ToolStripItemCollection>();

                bool CancelTeethSelection = false;
                using (new BenchmarkToken("ToolStripHelper.GetToolStripTeeth"))
                {
                    // Fills allItems with the part infos found in the menu, each mapped to its
                    // item collection, and may set CancelTeethSelection.
                    ToolStripHelper.GetToolStripTeeth(m, true, allItems, ref CancelTeethSelection);
                }

                Tooth tBelongsToThisContextMenu = null;
                // A submenu whose owner strip is tagged with a Tooth belongs to that single tooth;
                // this is used further down to narrow the candidate teeth to it.
                if (m.Count > 0 && m[0].Owner != null)
                {
                    tBelongsToThisContextMenu = (m[0].Owner).Tag as Tooth;
                }

                // don't allow processors for anything but toothparts for now. maybe jaw too one day.
                if (p != null && p.ViewerObject != null && !(p.ViewerObject is ToothPart))
                    return;
                // CancelTeethSelection only stops the menu while the setting that shows internal
                // viewer objects is on.
                if (ApplicationSettings.ShowViewerInternalObjectsForDebugging)
                {
                    if (CancelTeethSelection)
                    {
                        return;
                    }
                }

                HashSet<ViewerObject> gatheredViewerObjects = new HashSet<ViewerObject>();
                foreach (ObjectPartInfo item in allItems.Keys)
                {
                    ps.Add(item);
                    gatheredViewerObjects.Add(item.obj);
                }
                // With no clicked part and all gathered parts on a single viewer object, the menu
                // is left unchanged.
                if (p == null && gatheredViewerObjects.Count == 1)
                {
                    return;
                }

                // Submenus only get processor items when they contain tooth parts.
                if (isRootMenu == false && ps.Count == 0)
                {
                    return; // nothing to do in other than root menus without models    
                }

                if (isRootMenu && ps.Count == 0)
                {
                    if (OnRootMenu != null)
                        OnRootMenu(this, new RootMenuEventArgs(m));
                }
                else
                {
                    if (OnSelectedTootMenu != null)
                        OnSelectedTootMenu(this, new RootMenuEventArgs(m));
                    RemoveUndesiredViewerEntries(m);
                }

                // Turns true when a clicked part that is not a whole implant has a tooth that is
                // already selected. In that case the menu works on the jaw's whole selection.
                // Example: teeth 11, 12 and 21 are selected and the user right-clicks the crown of
                // 12, so processors get all three teeth. If 12 was not selected, the selection is
                // cleared and only the clicked parts' teeth are used.
                bool IfModelSelectedTeethAreRelevant = false;
                List<Tooth> selectedTeethIfAny = new List<Tooth>();
                if (ps != null && ps.Count > 0)
                {
                    foreach (ObjectPartInfo subp in ps)
                    {
                        if (subp != null && subp.ViewerObject != null && subp.ViewerObject is ToothPart)
                        {
                            // Collects the distinct teeth of all clicked tooth parts, in the order
                            // found; duplicates from parts that share a tooth are skipped.
                            ToothPart part = subp.ViewerObject as ToothPart;
                            foreach (Tooth tooth in part.Teeth)
                            {
                                if (!selectedTeethIfAny.Contains(tooth))
                                    selectedTeethIfAny.Add(tooth);

                                // Implant parts add their teeth to the candidates but never make
                                // the existing selection relevant.
                                if (part.PartType != ToothPartType.WholeImplant)
                                if (tooth.Selected)
                                {
                                    IfModelSelectedTeethAreRelevant = true;
                                }
                            }
                        }
                    }
                }

                if (DisableProcessorMenu)
                    return;

                // Stays true only if every gathered tooth part covers the same set of teeth as the
                // first one. Example: two parts both on tooth 11 keep it true; a part on 11 and a
                // bridge on 11 and 12 differ in count and set it false.
                bool processorsApplyToAllClickedTeeth = true;

                if (ps.Count > 1)
                {
                    ViewerObject firstObj = (ToothPart)ps.First().ViewerObject;
                    if (firstObj is ToothPart)
                    {
                        List<Tooth> firstTeeth = (firstObj as ToothPart).Teeth;
                        for (int i = 0; i < ps.Count; i++)
                        {
                            ViewerObject nextObj = ps[i].ViewerObject;
                            if (nextObj is ToothPart)
                            {
                                List<Tooth> sndTeeth = (nextObj as ToothPart).Teeth;
                                if (sndTeeth.Count != firstTeeth.Count)
                                {
                                    processorsApplyToAllClickedTeeth = false;
                                    break;
                                }
                                foreach (Tooth someTooth in firstTeeth)
                                {
                                    if (!sndTeeth.Contains(someTooth))
                                    {
                                        processorsApplyToAllClickedTeeth = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Null leaves the headline labels at their default margin; a value sets equal top
                // and bottom padding.
                int? MenuItemHeightToolStripHeaderTopBottomPadding = ApplicationSettings.MenuItemHeightToolStripHeaderTopBottomPadding;

                List<Tooth> applicableTeethForAtLeastOneProcessor;
                // No clicked parts means a project menu: the selection is cleared and all teeth of
                // the jaw become candidates, with a project headline, or a no-project headline
                // when the jaw has no teeth.
                if (ps.Count == 0)
                {
                    Jaw.UnselectAllTeeth();
                    applicableTeethForAtLeastOneProcessor = Jaw.Teeth;
                    if (applicableTeethForAtLeastOneProcessor.Count == 0)
                    {
                        ToolStripLabel headline = new ToolStripLabel("NoProjectLoaded");
                        headline.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                        headline.Tag = "MenuHeadline";
                        if (MenuItemHeightToolStripHeaderTopBottomPadding != null)
                            headline.Margin = new Padding(0, MenuItemHeightToolStripHeaderTopBottomPadding.Value, 0,
                                                           MenuItemHeightToolStripHeaderTopBottomPadding.Value);
                        m.Insert(0, headline);
                    }
                    else
                    {
                        ToolStripItem item = new ToolStripLabel(ConfigBase.Translation["ProjectMenu"] + " " + Jaw.ProjectName);
                        item.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                        item.Tag = "MenuHeadline";
                        if (MenuItemHeightToolStripHeaderTopBottomPadding != null)
                            item.Margin = new Padding(0, MenuItemHeightToolStripHeaderTopBottomPadding.Value, 0,
                                                       MenuItemHeightToolStripHeaderTopBottomPadding.Value);
                        m.Insert(0, item);
                    }
                }
                else if (IfModelSelectedTeethAreRelevant == false)
                {
                    Jaw.UnselectAllTeeth();
                    applicableTeethForAtLeastOneProcessor = selectedTeethIfAny;
                }
                else
                { // select all selected teeth
                    applicableTeethForAtLeastOneProcessor = Jaw.SelectedTeeth;
                    string feature;
                    if (applicableTeethForAtLeastOneProcessor.Count == 1)
                        feature = ConfigBase.Translation["Tooth"];
                    else
                        feature = ConfigBase.Translation["Teeth"];
                    feature = feature + " " + ConfigBase.Translation["selected"];
                    ToolStripItem item = new ToolStripLabel(applicableTeethForAtLeastOneProcessor.Count.ToString() + " " + feature);
                    item.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                    item.Tag = "MenuHeadline";
                    if (MenuItemHeightToolStripHeaderTopBottomPadding != null)
                        item.Margin = new Padding(0, MenuItemHeightToolStripHeaderTopBottomPadding.Value, 0,
                                                   MenuItemHeightToolStripHeaderTopBottomPadding.Value);
                    m.Insert(0, item);

                }

                // For several clicked parts on the same teeth in the root menu, a label listing
                // the tooth numbers goes on top. It starts with the multi-die label when the first
                // tooth is a multi-die. Inserting at 0 puts it above any headline inserted before.
                if (ps.Count > 1 & isRootMenu & processorsApplyToAllClickedTeeth)
                {
                    string toothNumbers = null;
                    if (selectedTeethIfAny.Count > 0 && selectedTeethIfAny[0].IsMultidie)
                        toothNumbers = ConfigBase.Translation["MultiDie"] + ": ";
                    else
                        toothNumbers = ConfigBase.Translation["Tooth"] + " ";
                    if (selectedTeethIfAny.Count > 0)
                        toothNumbers = toothNumbers + ToothList.ToothNumbersForDisplay(selectedTeethIfAny, true) + " ";
                    ToolStripLabel toothListLabel = new ToolStripLabel(toothNumbers);
                    toothListLabel.Tag = "MenuHeadline";
                    if (MenuItemHeightToolStripHeaderTopBottomPadding != null)
                        toothListLabel.Margin = new Padding(0, MenuItemHeightToolStripHeaderTopBottomPadding.Value, 0,
                                                        MenuItemHeightToolStripHeaderTopBottomPadding.Value);
                    m.Insert(0, toothListLabel);
                }

                // In a submenu owned by one tooth, the candidates shrink to that tooth if it is
                // among them, and the tooth is stored in the part info's Tag when that Tag is
                // still empty.
                if (tBelongsToThisContextMenu != null)
                {
                    if (applicableTeethForAtLeastOneProcessor != null && applicableTeethForAtLeastOneProcessor.Contains(tBelongsToThisContextMenu))
                    {
                        applicableTeethForAtLeastOneProcessor.Clear();
                        applicableTeethForAtLeastOneProcessor.Add(tBelongsToThisContextMenu);

                        if (p != null && p.Tag == null)
                            p.Tag = tBelongsToThisContextMenu;
                    }
                }

                // Processor items go into the root menu only when all clicked parts share their
                // teeth, and into submenus only when they do not, so parts on different teeth get
                // their items in their own submenus. Root menus insert at index 1, after the first
                // item; submenus insert at the top.
                if (isRootMenu == processorsApplyToAllClickedTeeth)
                {
                    CreateToothProcessorContextMenu(m, applicableTeethForAtLeastOneProcessor, p, isRootMenu ? 1 : 0);
                }
                // The filter box is added after all other items have been inserted.
                ToolStripHelper.AddFilterTextBox(m);
            }
        }

        /// <summary>
        /// Clears the jaw's selection and redraws the scene of the jaw's first part, if it has one.
        /// </summary>
        void unselectAllTeeth_Click(object sender, EventArgs e)
        {
            if (m_Jaw != null)
            {
                m_Jaw.UnselectAllTeeth();
                Scene scene = m_Jaw.SceneOfFirstPart;
                if (scene != null)
                    scene.EnforceDrawNow();
            }
        }
        /// <summary>
        /// Passes no part info and no index, so the items are appended at the end of m.
        /// </summary>
        public int CreateToothProcessorContextMenu(ToolStripItemCollection m, List<Tooth> clickedTeeth)
        {
            return CreateToothProcessorContextMenu(m, clickedTeeth, null, null);
        }
        public int CreateToothProcessorContextMenu(ToolStripItemCollection m, List<Tooth> clickedTeeth, ObjectPartInfo partInfo)
        {
            using (new BenchmarkToken("ProcessorContextMenuManager.CreateToothProcessorContextMenu(ToolStripItemCollection=" + (m == null ? "null" : m.ToString()) + ", clickedTeeth=" + (clickedTeeth == null ? "null" : clickedTeeth.Count.ToString()) + ", ObjectPartInfo=" + (partInfo == null ? "null" : partInfo.ToString()) + ")"))
            {
                return CreateToothProcessorContextMenu(m, clickedTeeth, partInfo, null);
            }
        }
        /// <summary>
        /// The constructor does all the work, so one instance can be built per processor on any
        /// thread. Priority stays null when the processor is skipped because Smile Design is open
        /// or when it throws, and CreateToothProcessorContextMenu then leaves that processor out.
        /// </summary>
        public class PrefetchProcessorPrioritiesMultithreadedResult
        {
            public int? Priority;
            public List<Tooth> ApplicableTeeth;
            public IProcessor Processor;
            public PrefetchProcessorPrioritiesMultithreadedResult(IProcessor proc, List<Tooth> teeth, ObjectPartInfo StartLocationInfoOrNull, bool isSmileDesignOpen)
            {
                int prio = -1;

                // StartLocationInfo is set on the shared processor instance only for the call and
                // reset afterwards; the reset sits after the catch, so it also happens when the
                // call throws.
                proc.StartLocationInfo = StartLocationInfoOrNull;
                Processor = proc;
                try
                {
                    if (isSmileDesignOpen && !ProcessorIsCompatibleWithSmileDesignOpen.IsDefinedForProcessor(proc.GetType()))
                    {
                        ApplicableTeeth = new List<Tooth>();
                        prio = -1;
                    }
                    else
                    {
                        ApplicableTeeth = proc.GetApplicableTeeth(teeth, out prio);
                        // Processors flagged ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable
                        // keep their teeth only for exactly one tooth or a priority above 0.
                        // Example: 3 teeth at priority 0 are cleared; 1 tooth at priority 0 is
                        // kept; 3 teeth at priority 5 are kept.
                        if (proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == true)
                            if (ApplicableTeeth != null)
                                if (ApplicableTeeth.Count != 1 && prio <= 0)
                                    ApplicableTeeth.Clear();
                        Priority = prio;
                    }
                }
                catch (Exception abc)
                {
                    // The exception is reported, not rethrown, so one failing processor does not
                    // stop the others from being evaluated.
                    ErrorReporting.HandleException(new Exception("PrefetchProcessorPrioritiesCrashed(ProcType=" + proc.GetType()?.ToString() + ")", abc), false);
                }

                proc.StartLocationInfo = null;
            }
        }

        /// <summary>
        /// A null Smile Design flag is read once up front, so every result is computed against the
        /// same value. Parallel runs need both the argument and the setting to allow them. The
        /// caller finds results by processor reference, not by position, so the order of the
        /// parallel output does not matter there.
        /// </summary>
        public static List<PrefetchProcessorPrioritiesMultithreadedResult> PrefetchProcessorPriorities(List<IProcessor> candidates, List<Tooth> teeth, ObjectPartInfo StartLocationInfoOrNull, bool? IsSmileDesignOpenOrNull, bool allowMultiThreading)
        {
            if (IsSmileDesignOpenOrNull == null)
                IsSmileDesignOpenOrNull = IProcessorControl.IsSmileDesignOpen;

            List<ProcessorContextMenuManager.PrefetchProcessorPrioritiesMultithreadedResult> res = new List<PrefetchProcessorPrioritiesMultithreadedResult>();

            if (allowMultiThreading == false ||
                ApplicationSettings.PrefetchProcessorPrioritiesAllowMultiThreaded == false)
            {
                foreach (IProcessor proc in candidates)
                {
                    PrefetchProcessorPrioritiesMultithreadedResult ret = new PrefetchProcessorPrioritiesMultithreadedResult(proc, teeth, StartLocationInfoOrNull, IsSmileDesignOpenOrNull.Value);
                    res.Add(ret);
                }
            }
            else
            {
                List<PrefetchProcessorPrioritiesMultithreadedResult> parallelResult = IProcessor.RunFunctionOnObjects(candidates, proc => new PrefetchProcessorPrioritiesMultithreadedResult(proc, teeth, StartLocationInfoOrNull, IsSmileDesignOpenOrNull.Value));
                // A null parallel result leaves the list empty, and the menu builder then skips
                // every processor because none can be found.
                if (parallelResult != null)
                    res.AddRange(parallelResult);
            }
            return res;
        }

        /// <summary>
        /// Returns how many non-advanced processor items were inserted into m; items in the
        /// advanced submenu are not counted. A null tooth list returns 0 before m is touched.
        /// </summary>
        public int CreateToothProcessorContextMenu(ToolStripItemCollection m, List<Tooth> clickedTeeth, ObjectPartInfo partInfo, int? ContextMenuIndex)
        {
            if (clickedTeeth == null)
                return 0;

            using (new BenchmarkToken("ProcessorContextMenuManager.CreateToothProcessorContextMenu(ToolStripItemCollection=" + (m == null ? "null" : m.ToString()) + ", clickedTeeth=" + (clickedTeeth == null ? "null" : clickedTeeth.Count.ToString()) + ", ObjectPartInfo=" + (partInfo == null ? "null" : partInfo.ToString()) + ", ContextMenuIndex=" + (ContextMenuIndex == null ? "null" : ContextMenuIndex.Value.ToString() + ")")))
            {
                // The insert position is clamped. Null or an index at or beyond Count appends at
                // the end, and a negative index becomes 0. Example with m.Count 5: index 1 gives
                // 1, index 7 gives 5, index -2 gives 0.
                int ContextMenuInsertPos = m.Count;
                if (ContextMenuIndex != null)
                {
                    if (ContextMenuIndex < m.Count)
                    {
                        if (ContextMenuIndex >= 0)
                        {
                            ContextMenuInsertPos = ContextMenuIndex.Value;
                        }
                        else
                        {
                            ContextMenuInsertPos = 0;
                        }
                    }
                }
                // Works on a copy, so the caller's list keeps its order; teeth are ordered by
                // their extended tooth number.
                List<Tooth> SortedTeeth = new List<Tooth>(clickedTeeth);
                SortedTeeth.Sort((t1, t2) => ToothSorter.TOOTH_NUMBER_TO_EXTENDED(t1.ToothNumber) - ToothSorter.TOOTH_NUMBER_TO_EXTENDED(t2.ToothNumber));

                int processorContextMenuItemsCount = 0;
                int maxPrio = int.MinValue;
                ToolStripMenuItem prioItem = null;
                ToolStripMenuItem advancedMenu = null;

                // This is the same list as DefaultMenuProcessors unless the removal event is used,
                // which gets a copy so its removals never change the configured list.
                List<IProcessor> allMenuProcessors = this.m_defaultMenuProcessors;
                if (ApplicationSettings.HideProcessorsInContextMenuThatWouldBeForbiddenToLaunch && this.ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicable != null)
                {
                    allMenuProcessors = new List<IProcessor>(allMenuProcessors);

                    this.ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicable(allMenuProcessors, SortedTeeth);
                }

                bool isSmileDesignOpen = IProcessorControl.IsSmileDesignOpen;

                List<PrefetchProcessorPrioritiesMultithreadedResult> multithreadedPriorityResults = null;
                // Prefetching only happens under the same Smile Design condition the loop uses
                // below, so no work is done for processors the loop would skip anyway.
                if (ApplicationSettings.ProcessorContextMenuMultiThreading)
                {
                    if (!ApplicationSettings.SmileDesignDisableAllContextMenuProcessors || !isSmileDesignOpen)
                    {
                        using (new BenchmarkToken("PrefetchProcessorPriorities(ProcCount=" + allMenuProcessors.Count + ")"))
                        {
                            multithreadedPriorityResults = PrefetchProcessorPriorities(allMenuProcessors, SortedTeeth, partInfo, isSmileDesignOpen, ApplicationSettings.ProcessorContextMenuMultiThreading);
                        }
                    }
                }

                foreach (IProcessor proc in allMenuProcessors)
                {
                    if (!isSmileDesignOpen || !ApplicationSettings.SmileDesignDisableAllContextMenuProcessors)
                    {
                        if (!DisableAllContextMenuProcessors)
                        {
                            int prio = 0;
                            // Any exception while one processor is evaluated or its item is built
                            // skips that processor only; the loop goes on with the next one.
                            try
                            {
                                int nApplicableTeethCount = 0;

                                if (multithreadedPriorityResults != null)
                                {
                                    // Looked up by reference for each processor; a missing result,
                                    // no tooth list or no priority skips the processor.
                                    PrefetchProcessorPrioritiesMultithreadedResult res = multithreadedPriorityResults.FirstOrDefault(fetchRes => fetchRes.Processor == proc);
                                    if (res == null)
                                        continue;
                                    if (res.ApplicableTeeth == null)
                                        continue;
                                    if (res.Priority.HasValue == false)
                                        continue;
                                    nApplicableTeethCount = res.ApplicableTeeth.Count;
                                    prio = res.Priority.Value;
                                }
                                else
                                {
                                    // Sequential path: the same evaluation the prefetch
                                    // constructor does, including the single-tooth or
                                    // high-priority rule, but run on this thread.
                                    proc.StartLocationInfo = partInfo;
                                    List<Tooth> teethConcerningThisProcessor = proc.GetApplicableTeeth(SortedTeeth, out prio);
                                    if (teethConcerningThisProcessor != null)
                                        nApplicableTeethCount = teethConcerningThisProcessor.Count;
                                    if (proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == true)
                                        if (teethConcerningThisProcessor != null)
                                            if (teethConcerningThisProcessor.Count != 1 && prio <= 0)
                                                nApplicableTeethCount = 0;
                                    proc.StartLocationInfo = null;
                                }

                                // Processors with no applicable tooth get no entry.
                                if (nApplicableTeethCount < 1)
                                    continue;
                                if (proc.ShowOnlyIfHighPriority)
                                {
                                    // ShowOnlyIfHighPriority processors need a priority above 0.
                                    if (prio <= 0)
                                        continue;
                                }
                                // Checked here as well because the sequential path does not filter
                                // for Smile Design.
                                if (isSmileDesignOpen && !ProcessorIsCompatibleWithSmileDesignOpen.IsDefinedForProcessor(proc.GetType()))
                                {
                                    continue;
                                }

                                // The item text and name are the processor's full type name plus
                                // ".MenuEntry", or that key plus ".Plural". The plural is chosen
                                // for more than one applicable tooth, or when only the plural key
                                // has a translation; && binds tighter than ||. Example: 2 teeth
                                // always use the plural; 1 tooth with both keys translated uses
                                // the singular.
                                string MenuStringIdentifier = proc.GetType().ToString();

                                MenuStringIdentifier += ".MenuEntry";
                                string dummy = "";
                                if (nApplicableTeethCount > 1 || !ConfigBase.Translation.TryTranslate(MenuStringIdentifier, out dummy) && ConfigBase.Translation.TryTranslate(MenuStringIdentifier + ".Plural", out dummy))
                                    MenuStringIdentifier = MenuStringIdentifier + ".Plural";

                                ToolStripMenuItem mi = new ToolStripMenuItem(MenuStringIdentifier, null, OnContextMenuClicked, MenuStringIdentifier);
                                mi.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadline;
                                // The args carry all sorted clicked teeth, not only the ones this
                                // processor reported as applicable.
                                mi.Tag = new ProcessorArgs(proc.GetType(), SortedTeeth, partInfo);

                                // Advanced processors go into one submenu that is created on first
                                // use, so it only appears when at least one advanced processor
                                // qualifies.
                                if (proc.IsAdvanced)
                                {
                                    if (advancedMenu == null)
                                    {
                                        advancedMenu = new ToolStripMenuItem("AdvancedProcessors");
                                        advancedMenu.Click += advancedMenu_Click;
                                        advancedMenu.Name = "AdvancedProcessors"; // avoid that every context menu processor create grows its own submenu
                                    }
                                    advancedMenu.DropDownItems.Add(mi);
                                }
                                else
                                {
                                    // Tracks the highest non-zero priority among non-advanced
                                    // items. Strict > lets the first processor win a tie. Example:
                                    // priorities 0, 3, 5, 5 make the first 5 bold.
                                    if (prio > maxPrio && prio != 0)
                                    {
                                        prioItem = mi;
                                        maxPrio = prio;
                                    }

                                    // Items are placed one after another from the insert position,
                                    // in the order of the processor list.
                                    m.Insert(ContextMenuInsertPos + processorContextMenuItemsCount, mi);

                                    processorContextMenuItemsCount++;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                if (prioItem != null)
                {
                    prioItem.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                }

                // A separator goes after the block unless one is already there or the block ends
                // the menu, then one goes before it unless the block starts the menu or follows a
                // separator. The trailing one comes first because inserting the leading one shifts
                // every later index by one.
                if (processorContextMenuItemsCount > 0)
                {
                    int index = ContextMenuInsertPos + processorContextMenuItemsCount;
                    if (index < m.Count)
                    {
                        if (!(m[index] is ToolStripSeparator))
                            m.Insert(index, new ToolStripSeparator());
                    }
                    if (ContextMenuInsertPos > 0)
                    {
                        if (!(m[ContextMenuInsertPos - 1] is ToolStripSeparator))
                            m.Insert(ContextMenuInsertPos, new ToolStripSeparator());
                    }
                }
                // Placed at the insert position plus the item count; this index is not adjusted
                // for a leading separator inserted just above.
                if (advancedMenu != null)
                {
                    m.Insert(ContextMenuInsertPos + processorContextMenuItemsCount, advancedMenu);
                }
                // A part with a non-null IsUnregistered has a known registration state. The hint
                // is only shown when such parts exist and at least one is unregistered. The break
                // leaves only the loop over one tooth's parts.
                if (clickedTeeth != null && clickedTeeth.Count > 0)
                {
                    bool isUnregisteredItemsFound = false;
                    bool isRegisteredItemsFound = false;

                    foreach (Tooth t in clickedTeeth)
                    {
                        foreach (ToothPart part in t.Parts)
                        {
                            if (part.IsUnregistered != null)
                            {
                                isRegisteredItemsFound = true;
                                if (part.IsUnregistered == true)
                                {
                                    isUnregisteredItemsFound = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (isRegisteredItemsFound)
                    {
                        if (isUnregisteredItemsFound)
                        {
                            ToolStripLabel prioItem2 = new ToolStripLabel();
                            prioItem2.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadline;
                            prioItem2.Tag = "DescriptionText";
                            prioItem2.Text = ConfigBase.Translation["GroupSelectorUnregisteredPartsExist"];
                            // Inserted at the start of the processor block, so the hint sits above
                            // the processor items.
                            m.Insert(ContextMenuInsertPos, prioItem2);
                        }
                    }
                }

                // Either the expert-mode item or, when no switch is allowed, one hint about
                // constructed parts is appended at the very end; the hint is added once even if
                // several clicked teeth have merged parts.
                if (AllowToSwitchToExpertModeFromContextMenu)
                {
                    ToolStripMenuItem switchMenuItem = new ToolStripMenuItem("SwitchToExpertModeForMoreOptions", null, SwitchToExpertModeForMoreOptionsAndShowContextMenu, "SwitchToExpertModeForMoreOptions");
                    switchMenuItem.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadline;
                    m.Add(switchMenuItem);
                }
                else
                {
                    if (clickedTeeth != null)
                    {
                        foreach (Tooth tooth in clickedTeeth)
                        {
                            if (tooth.GetAllPartsByType(ToothPartTypeCollection.MergedParts).Count > 0)
                            {
                                ToolStripLabel dscr = new ToolStripLabel(ConfigBase.Translation["UseDeleteConstructedPartsForMoreOptions"]);
                                dscr.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadline;
                                dscr.Tag = "DescriptionText";
                                m.Add(dscr);

                                break;
                            }
                        }
                    }
                }
                return processorContextMenuItemsCount;
            }
        }

        void advancedMenu_Click(object sender, EventArgs e)
        {
            // advanced click do nothing yet it is just a submenu
        }
        /// <summary>
        /// Takes over the menu layout: setting the ref flag tells the scene that layout has been
        /// done, after style, icons and text are applied for the given show point. For a null menu
        /// the flag is left untouched.
        /// </summary>
        void scene_OnCreateContextMenuTranslateAndApplySkinAndLayout(object sender, ContextMenuStrip contextMenu, ref System.Drawing.Point in_out_point_where_it_will_be_shown, ref bool performLayoutHasBeenDoneByAnEventHandler)
        {
            if (contextMenu == null)
                return;
            performLayoutHasBeenDoneByAnEventHandler = true;
            ToolStripHelper.ApplyStyleIconsAndTextTranslations(contextMenu, true, in_out_point_where_it_will_be_shown, false);
        }
        #endregion
        #endregion ActivateToothSelectByRightMouseClickNotifyIfUserChangedSelectionRequest


        #region ToothSelectionIgnoreNextClickEvents
        /// <summary>
        /// Raised before a click changes the selection; a handler can set cancel to stop it. Clicks
        /// on empty space pass a null part.
        /// </summary>
        public event ToothSelectionAllowedCheckEventHandler ToothSelectionAllowedCheck;

        /// <summary>
        /// ToothSelectionIgnoreNextClickEvents raises Invoked at once and queues the Received
        /// increment at Input priority. Until that queued callback runs, Invoked is greater than
        /// Received and both mouse-up handlers return early. Example: one call gives 1 against 0
        /// and clicks are ignored; once the dispatcher runs the callback it is 1 against 1 and
        /// clicks count again. It must be called on the UI thread, because VerifyAccess throws
        /// otherwise.
        /// </summary>
        int _ToothSelectionIgnoreNextClickEventsInvoked = 0;
        int _ToothSelectionIgnoreNextClickEventsRecieved = 0;
        public void ToothSelectionIgnoreNextClickEvents()
        {
            System.Windows.Application.Current.Dispatcher.VerifyAccess();
            _ToothSelectionIgnoreNextClickEventsInvoked++;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate()
            {
                _ToothSelectionIgnoreNextClickEventsRecieved++;
            });
        }
        #endregion ToothSelectionIgnoreNextClickEvents

        /// <summary>
        /// The last clicked tooth of each arch, used as the anchor for shift range selection; both
        /// are reset when Jaw changes.
        /// </summary>
        Tooth m_LastSelectedToothClickLower = null;
        Tooth m_LastSelectedToothClickUpper = null;

        /// <summary>
        /// Handles releases over empty background, when nothing is under the cursor and the scene
        /// is not in mouse-view mode. Ctrl with the hide button hides the first tooth part hit by
        /// the mouse ray, and Ctrl+Shift shows the last hidden object. A left click with Shift
        /// selects or clears all teeth, and a plain left click clears the selection.
        /// </summary>
        void scene_OnMouseUpObject(object sender, System.Windows.Forms.MouseEventArgs argsMayBeNull)
        {
            if (Jaw == null || Scene == null || Scene.IsMouseViewIsActivated || Scene.ObjectsUnderCursorCount > 0)
                return;
            if (_ToothSelectionIgnoreNextClickEventsRecieved < _ToothSelectionIgnoreNextClickEventsInvoked)
                return;

            if (argsMayBeNull == null)
                return;

            bool shiftPressed = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
            bool ctrlPressed = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);

            if (ApplicationSettings.ShowHideObjectsWithMouseButtonClicks)
            {
                MouseButtons ShowHideObjectsWithMouseButtonClicksUsed = ApplicationSettings.ShowHideObjectsWithMouseButtonClicksUseMiddle ? MouseButtons.Middle : MouseButtons.Right;
                // Only Ctrl with the configured hide button counts, and only while the left button
                // is not held.
                if (ctrlPressed && argsMayBeNull.Button == ShowHideObjectsWithMouseButtonClicksUsed && (System.Windows.Forms.Control.MouseButtons & MouseButtons.Left) == 0)
                {
                    // For the right button, a mouse-view time later than the recorded press time
                    // means the release belongs to a view interaction, so nothing is hidden or
                    // shown.
                    if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                        if (Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(false, true))
                            return;
                    if (!shiftPressed)
                    {
                        // For the right button, a press is used only once: its time must be newer
                        // than the last hide or show, so the same release is not acted on twice.
                        // The middle button skips that check.
                        if ((ShowHideObjectsWithMouseButtonClicksUsed != MouseButtons.Right || Scene.GetLastMouseDownMilliseconds(false, true) > ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue) && Scene.ObjectsUnderCursorCount == 0)
                        {
                            Ray mouseRay = Scene.MouseRay;
                            if (mouseRay.isValid)
                            {
                                // Tries the ray hits in the order returned; the first tooth part
                                // that HideObject accepts is hidden and the handler stops.
                                List<ObjectPartInfo> hits = Scene.castRay(mouseRay, false, false, true, 0.0, double.MaxValue);
                                if (hits != null && hits.Count > 0)
                                {
                                    foreach (ObjectPartInfo hit in hits)
                                    {
                                        ToothPart hitPart = hit.ViewerObject as ToothPart;
                                        if (hitPart != null && HideObject(hitPart, true))
                                        {
                                            if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                                                ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false, true);
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Ctrl+Shift restores the most recently hidden object and records the
                        // press time, so this press is not used again.
                        ShowLastHiddenObject(true);
                        if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                            ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false, true);
                    }
                }
            }

            if (Jaw.ToothSelectionDisabled)
                return;
            // Selection is only changed by the left button with no other button held.
            if (argsMayBeNull.Button != MouseButtons.Left)
                return;
            if (Scene.ObjectsUnderCursorCount > 0)
                return;
            if ((System.Windows.Forms.Control.MouseButtons & ~MouseButtons.Left) != 0)
                return;

            // For a plain click, a mouse-view time later than the last left press means the user
            // moved the view, so the selection is kept.
            if (!shiftPressed && !ctrlPressed)
                if (Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(true, false))
                    return;

            if (ToothSelectionAllowedCheck != null)
            {
                bool cancel = false;
                ToothSelectionAllowedCheck(null, ctrlPressed, shiftPressed, ref cancel);
                if (cancel)
                    return;
            }

            // A Ctrl left click on empty space is passed to ToothSelectionAllowedCheck but leaves
            // the selection unchanged.
            if (ctrlPressed)
                return;

            if (shiftPressed)
            {
                // Shift toggles the whole jaw. All returns true for a jaw with no teeth, so that
                // case ends in UnselectAllTeeth.
                if (Jaw.Teeth.All(t => t.Selected))
                {
                    Jaw.UnselectAllTeeth();
                    return;
                }
                Jaw.SelectAllTeeth();
                return;
            }
            Jaw.UnselectAllTeeth();
        }

        /// <summary>
        /// Handles releases on scene objects. Non-left buttons, or events already marked as
        /// handled, go to hide, show and transparency. Left clicks on tooth parts of this scene
        /// toggle tooth selection, with Shift range selection between the previous and the new
        /// clicked tooth of each arch.
        /// </summary>
        void scene_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (Jaw == null)
                return;
            if (Scene == null)
                return;
            if (_ToothSelectionIgnoreNextClickEventsRecieved < _ToothSelectionIgnoreNextClickEventsInvoked)
                return;

            if (argsMayBeNull == null)
                return;

            bool shiftPressed = ((argsMayBeNull.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
            bool ctrlPressed = ((argsMayBeNull.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);

            // Every non-left release, and every already handled release, ends at the return below,
            // whether or not a hide, show or transparency action happened.
            if (argsMayBeNull.MouseEventArgs.Button != System.Windows.Forms.MouseButtons.Left || argsMayBeNull.IgnoreFurtherEvents)
            {
                MouseButtons ShowHideObjectsWithMouseButtonClicksUsed = ApplicationSettings.ShowHideObjectsWithMouseButtonClicksUseMiddle ? MouseButtons.Middle : MouseButtons.Right;
                if (argsMayBeNull.MouseEventArgs.Button == ShowHideObjectsWithMouseButtonClicksUsed && ((System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) == 0))
                {
                    if (ApplicationSettings.ShowHideObjectsWithMouseButtonClicks)
                    {
                        if (ctrlPressed)
                        {
                            if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                                if (Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(false, true))
                                    return;
                            if (!shiftPressed)
                            {
                                // Ctrl alone hides the clicked object and Ctrl+Shift shows the
                                // last hidden one; either marks the event handled so later
                                // handlers skip it.
                                ViewerObject o = argsMayBeNull.ObjectPartInfo.obj;
                                if (HideObject(o, true))
                                {
                                    if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                                        ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false, true);
                                    argsMayBeNull.IgnoreFurtherEvents = true;
                                }
                            }
                            else
                            {
                                if (ShowLastHiddenObject(true) != null)
                                {
                                    if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                                        ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false, true);
                                    argsMayBeNull.IgnoreFurtherEvents = true;
                                }
                            }
                        }
                        else
                        {
                            // Shift alone toggles transparency. A visible object below full
                            // opacity, or a stippled scan, is made opaque; otherwise it becomes
                            // transparent with ShortcutToggleOpacity or stippling. Each
                            // notification is shown while its counter is positive, and each
                            // showing lowers the counter by one, so only a limited number of hints
                            // appear.
                            if (shiftPressed)
                            {
                                ViewerObject o = argsMayBeNull.ObjectPartInfo.obj;
                                DicomScan dScan = argsMayBeNull.ObjectPartInfo.obj as DicomScan;
                                bool objectIsShown = o != null && !o.IsDisposedViewerObject && o.Visible;
                                bool scanIsShown = dScan != null && !dScan.IsDisposedViewerObject && dScan.Visible;
                                // A hidden or disposed object is left alone and the press time is
                                // not recorded.
                                if (!objectIsShown && !scanIsShown)
                                    return;

                                if ((objectIsShown && o.Opacity < 1.0) || (scanIsShown && dScan.StippleAlpha))
                                {
                                    if (ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowOpaqueNotificationCount > 0)
                                    {
                                        ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowOpaqueNotificationCount--;
                                        DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation.StringFormat("ShowHideObjectsByMouseNotificationMakeOpaque", ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString), "HotkeyTip", System.Windows.MessageBoxImage.Information, false);
                                    }
                                    if (objectIsShown)
                                        o.Opacity = 1.0;
                                    if (scanIsShown)
                                    {
                                        dScan.StippleAlpha = false;
                                        dScan.RaiseOnVisibilityChanged();
                                    }
                                    argsMayBeNull.IgnoreFurtherEvents = true;
                                }
                                else
                                {
                                    if (ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowTransparentNotificationCount > 0)
                                    {
                                        ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowTransparentNotificationCount--;
                                        DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation.StringFormat("ShowHideObjectsByMouseNotificationMakeTransparent", ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString), "HotkeyTip", System.Windows.MessageBoxImage.Information, false);
                                    }
                                    if (objectIsShown)
                                        o.Opacity = ApplicationSettings.ShortcutToggleOpacity;
                                    if (scanIsShown)
                                    {
                                        dScan.StippleAlpha = true;
                                        dScan.RaiseOnVisibilityChanged();
                                    }
                                    argsMayBeNull.IgnoreFurtherEvents = true;
                                }

                                if (objectIsShown)
                                    o.Viewer.EnforceDrawNow();
                                if (ShowHideObjectsWithMouseButtonClicksUsed == MouseButtons.Right)
                                    ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false, true);
                            }
                        }
                    }
                }
                return;
            }

            if (Jaw.ToothSelectionDisabled)
                return;

            if ((System.Windows.Forms.Control.MouseButtons & ~System.Windows.Forms.MouseButtons.Left) != 0)
                return;
            // Only objects that belong to this manager's scene can change the selection.
            if (argsMayBeNull.ViewerObject == null || argsMayBeNull.ViewerObject.Viewer != Scene)
                return;
            if (Scene.IsMouseViewIsActivated)
                return;

            // Snapshot of the selection before the click, compared further down to tell whether
            // the plain click changed anything.
            var selectionBeforeList = Jaw.SelectedTeeth;

            if (!shiftPressed && !ctrlPressed)
                if (Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(true, false))
                    return;

            ToothPart part = argsMayBeNull.ObjectPartInfo.obj as ToothPart;
            if (part == null)
                return;


            // Crownpan spheres, markers, freeformable parts and parts that belong to both arches
            // never select teeth.
            if (part.PartType == ToothPartType.CrownpanSpheres)
                return;
            if (ToothPartTypeCollection.Marker.Contains(part.PartType))
                return;

            if (part.FreeformingAllowed == true)
                return;

            if ((part.IsUpper ?? false) == true && (part.IsLower ?? false) == true)
                return;

            if (ToothSelectionAllowedCheck != null)
            {
                bool cancel = false;
                ToothSelectionAllowedCheck(part, ctrlPressed, shiftPressed, ref cancel);
                if (cancel)
                    return;
            }

            // While freeform buttons are active, a tooth that has any freeformable part cancels
            // the whole click.
            bool FreeformButtonsAreActivated = (Scene.FreeformButtons != mouseButtonStateMask.None);
            List<Tooth> toothList = new List<Tooth>();
            foreach (Tooth t in part.Teeth)
            {
                if (FreeformButtonsAreActivated)
                {
                    bool tPartIsFreeFormingAllowed = false;
                    foreach (ToothPart tPart in t.Parts)
                    {
                        if (tPart.FreeformingAllowed == true)
                        {
                            tPartIsFreeFormingAllowed = true;
                            break;
                        }
                    }
                    if (tPartIsFreeFormingAllowed)
                        return;
                }

                // For a multi-tooth part that is none of the merged, scan, connecting, Rapidform
                // or two further numeric part types, a tooth is skipped when it has its own
                // visible, non-empty, single-tooth part that takes mouse clicks. So the click
                // selects only the teeth that cannot be clicked one by one.
                if (part.Teeth.Count > 1 && !ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(part.PartType) &&
                    part.PartType != ToothPartType.MergedNatTeeth && part.PartType != ToothPartType.MergedOppTeeth && part.PartType != ToothPartType.WaxUp &&
                    !ToothPartTypeCollection.ScanDataOfJaw.Contains(part.PartType)
                    && !ToothPartTypeCollection.ConnectingParts.Contains(part.PartType) && part.PartType != ToothPartType.Rapidform &&
                    (int)part.PartType != 251 && (int)part.PartType != 253)
                {
                    bool shouldContinueWith_Foreach_Toothpart = false;
                    foreach (ToothPart tPart in t.Parts)
                    {
                        if (tPart.Visible && tPart.VertexCount > 0 && tPart.Teeth.Count == 1 && tPart.IsMouseCollider != MouseColliderState.Off)
                        {
                            shouldContinueWith_Foreach_Toothpart = true;
                            break;
                        }
                    }
                    if (shouldContinueWith_Foreach_Toothpart)
                        continue;
                }
                toothList.Add(t);
            }

            // No tooth left to toggle, so selection and the last part info stay as they are.
            if (toothList.Count == 0)
                return;

            try
            {
                // Sorting along the jaw makes the last tooth in the list the new shift anchor for
                // its arch.
                ToothSorter.SortTeethAlongJaw(toothList);

                // A plain click first deselects every tooth outside the clicked set.
                if (!ctrlPressed && !shiftPressed)
                {
                    foreach (Tooth t in Jaw.Teeth)
                        if (!toothList.Contains(t))
                            t.Selected = false;
                }

                // The anchors are saved before the loop below overwrites them, so the shift range
                // runs from the old anchor to the new one.
                Tooth tCurrentInThisLoopSelectedToothLower = m_LastSelectedToothClickLower;
                Tooth tCurrentInThisLoopSelectedToothUpper = m_LastSelectedToothClickUpper;
                {

                    // The clicked teeth are flipped as a group. If they all share one state that
                    // state is inverted; a mixed group counts as unselected and becomes all
                    // selected. Example: 11 selected and 12 not gives both selected; both selected
                    // gives both unselected.
                    bool? SelectionStateAfter = null;
                    bool? CurrentListSelected = toothList[0].Selected;
                    foreach (Tooth t in toothList)
                    {
                        if (CurrentListSelected != t.Selected)
                        {
                            CurrentListSelected = null;
                            break;
                        }
                    }

                    if (CurrentListSelected == null)
                        CurrentListSelected = false;

                    foreach (Tooth t in toothList)
                    {
                        if (t != null)
                        {
                            if (SelectionStateAfter == null)
                            {
                                if (CurrentListSelected == null)
                                    CurrentListSelected = t.Selected;

                                t.Selected = !CurrentListSelected.Value;
                                SelectionStateAfter = t.Selected;
                            }
                            else
                                t.Selected = SelectionStateAfter.Value;

                            // A tooth with an unknown arch becomes the anchor for both arches.
                            if (t.IsLower ?? true)
                                m_LastSelectedToothClickLower = t;
                            if (t.IsUpper ?? true)
                                m_LastSelectedToothClickUpper = t;
                            argsMayBeNull.IgnoreFurtherEvents = true;
                        }
                    }

                    if (!shiftPressed && !ctrlPressed)
                    {
                        // True when the clicked set differs from the selection before the click in
                        // count or in any member.
                        bool isDifferentSelection = (selectionBeforeList.Count != toothList.Count) ||
                            (selectionBeforeList.Any(iA => !toothList.Contains(iA)) ||
                             toothList.Any(iB => !selectionBeforeList.Contains(iB)));

                        if (CurrentListSelected == false)
                        {
                            foreach (Tooth t in Jaw.Teeth)
                            {
                                if (!toothList.Contains(t))
                                    if (!isDifferentSelection)
                                        t.Selected = false;
                            }
                        }
                    }
                    // Shift range: for each arch whose anchor moved, teeth between the old and the
                    // new anchor in sorted order get the new state, from the lower index up to but
                    // not including the higher one, and clicked teeth are skipped. Example: old
                    // anchor at index 2 and click at 6 set indices 2 to 5; reversed, indices 2 to
                    // 5 are set, so the old anchor at 6 is not changed again.
                    if (shiftPressed)
                    {
                        if (SelectionStateAfter != null)
                        {
                            for (int iLowerUpper = 0; iLowerUpper <= 1; iLowerUpper++)
                            {
                                Tooth tSelectedBefore = (iLowerUpper == 0) ? tCurrentInThisLoopSelectedToothLower : tCurrentInThisLoopSelectedToothUpper;
                                Tooth tSelectedAfter = (iLowerUpper == 0) ? m_LastSelectedToothClickLower : m_LastSelectedToothClickUpper;
                                if (tSelectedBefore != tSelectedAfter)
                                    if (tSelectedBefore != null)
                                        if (tSelectedAfter != null)
                                        {
                                            List<Tooth> teethInJaw = Jaw.TeethOfSameJaw(iLowerUpper == 1);
                                            ToothSorter.SortTeethAlongJaw(teethInJaw);
                                            int tSelectedBeforeIndex = teethInJaw.IndexOf(tSelectedBefore);
                                            int tSelectedAfterIndex = teethInJaw.IndexOf(tSelectedAfter);

                                            if (tSelectedBeforeIndex >= 0)
                                                if (tSelectedAfterIndex >= 0)
                                                    if (tSelectedBeforeIndex != tSelectedAfterIndex)
                                                    {
                                                        if (tSelectedBeforeIndex < tSelectedAfterIndex)
                                                        {
                                                            for (int i = tSelectedBeforeIndex; i < tSelectedAfterIndex; i++)
                                                            {
                                                                if (!toothList.Contains(teethInJaw[i]))
                                                                    teethInJaw[i].Selected = !CurrentListSelected.Value;
                                                            }
                                                        }
                                                        else if (tSelectedAfterIndex < tSelectedBeforeIndex)
                                                        {
                                                            for (int i = tSelectedAfterIndex; i < tSelectedBeforeIndex; i++)
                                                            {

                                                                if (!toothList.Contains(teethInJaw[i]))
                                                                    teethInJaw[i].Selected = !CurrentListSelected.Value;
                                                            }
                                                        }
                                                    }
                                        }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try block, so the last clicked part info is recorded
                // whether or not the selection changed.
                Jaw.SelectedTeethPartInfoLast = argsMayBeNull.ObjectPartInfo;
            }
        }
        /// <summary>
        /// Forwards the jaw's disable-selection notification to listeners of this manager.
        /// </summary>
        public event EventHandler OnDisableToothSelectionChanged;
        /// <summary>
        /// Mirrors the jaw's disabled state into the scene's selection display, then forwards the
        /// event with the original sender; the event is forwarded even when no scene or jaw is set.
        /// </summary>
        void m_Jaw_OnDisableToothSelectionChanged(object sender, EventArgs e)
        {
            if (Scene != null)
            {
                if (Jaw != null)
                {
                    if (Jaw.ToothSelectionDisabled)
                    {
                        Scene.VisualizeSelectedDisabled = true;
                    }
                    else
                    {
                        Scene.VisualizeSelectedDisabled = false;
                    }
                }
            }
            if (OnDisableToothSelectionChanged != null)
                OnDisableToothSelectionChanged(sender, e);
        }
        /// <summary>
        /// Switches off the touch-screen button states on the main scene and on the scene of each
        /// secondary view that has one.
        /// </summary>
        public void TouchScreenResetToggleButtons()
        {
            if (Scene != null)
                Scene.SetTouchScreenButtonStateAllOff();
            foreach (SecondarySceneViewControl vM in SecondarySceneViewControl.SecondarySceneViewControls)
            {
                if (vM != null)
                {
                    if (vM.SceneSecondary != null)
                    {
                        vM.SceneSecondary.SetTouchScreenButtonStateAllOff();
                    }
                }
            }
        }

        /// <summary>
        /// Press time of the last right-button hide or show; a later release with the same press
        /// time is ignored.
        /// </summary>
        UInt64 ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = 0;

        /// <summary>
        /// Weak references, so hidden objects are not kept alive here; entries are restored most
        /// recent first.
        /// </summary>
        Stack<WeakReference<ViewerObject>> lastHiddenStack = new Stack<WeakReference<ViewerObject>>();

        /// <summary>
        /// set it hidden
        /// </summary>
        public bool HideObject(ViewerObject tp, bool enforceDraw)
        {
            if (tp == null || tp.IsDisposedViewerObject || tp.Visible == false)
                return false;
            if (!(tp is ToothPart) && string.IsNullOrWhiteSpace(tp.VisibilityGroupName))
                return false;
            if (ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowNotificationCount > 0)
            {
                ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowNotificationCount--;
                DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation.StringFormat("ShowHideObjectsByMouseNotificationHide", ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString), "HotkeyTip", System.Windows.MessageBoxImage.Information, false);
            }
            tp.Visible = false;

            lastHiddenStack.Push(new WeakReference<ViewerObject>(tp));

            if (enforceDraw)
                tp.Viewer.EnforceDrawNow();

            return true;
        }

        /// <summary>
        /// With true, every entry is popped and restored without a redraw per object, and a single
        /// redraw follows at the end. With false the entries are dropped and the objects stay
        /// hidden.
        /// </summary>
        public void ClearLastHiddenObjectList(bool makeAllVisible)
        {
            if (lastHiddenStack == null || lastHiddenStack.Count == 0)
                return;

            ViewerObject lastClickedObj = null;

            if (makeAllVisible)
            {
                while (lastHiddenStack.Count > 0)
                {
                    ViewerObject currentResult = ShowLastHiddenObject(false);
                    if (currentResult != null)
                    {
                        lastClickedObj = currentResult;
                    }
                }

                if (lastClickedObj != null)
                    lastClickedObj.Viewer.EnforceDrawNow();
            }
            else
                lastHiddenStack.Clear();
        }
        /// <summary>
        /// Pops the newest entry. Collected, disposed or already visible targets are discarded and
        /// the next entry is tried recursively, until a usable one is found or the stack is empty.
        /// </summary>
        public ViewerObject ShowLastHiddenObject(bool enforceDrawAfterShow)
        {
            if (lastHiddenStack.Count == 0)
                return null;
            WeakReference<ViewerObject> refToLastHidden = lastHiddenStack.Pop();
            ViewerObject lastHidden = null;
            if (!refToLastHidden.TryGetTarget(out lastHidden) || lastHidden == null || lastHidden.IsDisposedViewerObject || lastHidden.Visible == true)
                return ShowLastHiddenObject(enforceDrawAfterShow);

            try
            {
                lastHidden.Visible = true;
                // An object that is visible but almost fully transparent would still look hidden,
                // so its opacity is raised to at least 0.01.
                if (lastHidden.Opacity < 0.01)
                {
                    lastHidden.Opacity = 0.01;
                }
                // Exceptions while showing are swallowed; the entry has already been popped, so it
                // is not tried again.
                if (enforceDrawAfterShow)
                    lastHidden.Viewer.EnforceDrawNow();
            }
            catch
            {
            }
            return tp;
        }
    }
}
