/*
 * Builds the processor entries of a 3D scene's context menu and handles mouse-up clicks that
 * select teeth or hide, restore and fade objects. Setting Scene and Jaw subscribes the handlers,
 * so the scene then calls OnContextMenu to fill a menu and the mouse-up handlers on each release.
 * OnContextMenu picks the teeth a menu refers to, inserts headlines, and calls
 * CreateToothProcessorContextMenu, which asks each processor for its applicable teeth and
 * priority, either directly or through PrefetchProcessorPriorities. Hidden objects go onto a stack
 * of weak references, so ShowLastHiddenObject can restore them in reverse order. A shared
 * timestamp and two counters stop one press from being handled twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using DentalGUIHelper;
using DentalProcessors;
using static DentalConfig.ConfigBase;

namespace DentalHelperLib
{
	// this class provides the content of the context menu as used in the 3D viewer next to the main views and in the scan view
	// it has no Gui of its own, only a context menu
#pragma warning disable CA1506
	public class ProcessorContextMenuManager
	{
		/// <summary>
		/// When true, CreateToothProcessorContextMenu appends an entry that calls
		/// SwitchToExpertModeAndShowContextMenu. It then leaves out the hint about merged parts.
		/// </summary>
		public bool AllowToSwitchToExpertModeFromContextMenu = false;

		public Action SwitchToExpertModeAndShowContextMenu {get;set;}
		public bool DisableAllContextMenuProcessors {get;set;}

		private Scene _scene;
		private List<IProcessor> m_defaultMenuProcessors = null;
		private List<IProcessor> m_connectorMenuProcessors = null;
		private Jaw m_Jaw = null;
		private bool m_DisableProcessorMenu = false;
		private ProcessorLauncher _ProcessorLauncher;
		/// <summary>
		/// Objects hidden by HideObject, newest on top. Weak references let hidden objects be
		/// collected. ShowLastHiddenObject skips entries whose target is gone.
		/// </summary>
		private Stack<WeakReference<ViewerObject>> lastHiddenStack = new Stack<WeakReference<ViewerObject>>();
		/// <summary>
		/// Last tooth toggled by a click in each jaw. Shift-click range selection starts from it,
		/// and the Jaw setter resets it.
		/// </summary>
		private Tooth m_LastSelectedToothClickLower = null;
		private Tooth m_LastSelectedToothClickUpper = null;
		/// <summary>
		/// Incremented on the calling thread by ToothSelectionIgnoreNextClickEvents; its pair below
		/// is incremented later by a dispatcher callback. While received is lower than invoked,
		/// both mouse-up handlers ignore clicks.
		/// </summary>
		private int _ToothSelectionIgnoreNextClickEventsInvoked = 0;
		private int _ToothSelectionIgnoreNextClickEventsRecieved = 0;

		/// <summary>
		/// Time of the mouse press that last caused a show, hide or fade with the right button.
		/// scene_OnMouseUp compares it with the latest press so that one press is not handled by
		/// both handlers.
		/// </summary>
		private UInt64 ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = 0;

		// create the instance
		public ProcessorContextMenuManager( Scene scene, Jaw jaw, List<IProcessor> defaultMenuProcessors, List<IProcessor> connectorMenuProcessors,
			ProcessorLauncher ProcessorLauncher)
		{
			// Both setters subscribe to events, so the launcher and lists are assigned between
			// them; each setter also resets state tied to the old scene or jaw.
			Scene = scene;
			_ProcessorLauncher = ProcessorLauncher;
			m_defaultMenuProcessors = defaultMenuProcessors;
			m_connectorMenuProcessors = connectorMenuProcessors;
			Jaw = jaw;
		}

		public Scene Scene
		{
			get
			{ 
				return _scene;
			}
			set
			{
				// always detach from the old scene first
				if ( _scene != null )
				{
					// Removing a newly created delegate works because delegate equality compares
					// target and method, not the instance.
					_scene.GetContextMenuStripContent -= OnContextMenu;
					_scene.OnContextMenuImmediatlyBeforeShow -= new OnContextMenuImmediatlyBeforeShowEvent(ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling);
					_scene.OnContextMenuBeforePerformLayout -= new OnContextMenuBeforePerformLayoutEvent(scene_OnCreateContextMenuTranslateAndApplySkinAndLayout);
					_scene.OnMouseUpObject -= new OnMouseUpObjectEvent(scene_OnMouseUpObject);
					_scene.MouseUp -= scene_OnMouseUp;

				}
				// Hidden-object entries refer to objects of the old scene, so switching scenes
				// drops them without making them visible again.
				if(_scene != value) {
					ClearLastHiddenObjectList(false);
				}
				_scene = value;
				if ( _scene != null )
				{
					_scene.GetContextMenuStripContent += OnContextMenu;
					_scene.OnContextMenuImmediatlyBeforeShow += new OnContextMenuImmediatlyBeforeShowEvent(ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling);
					_scene.OnContextMenuBeforePerformLayout += new OnContextMenuBeforePerformLayoutEvent(scene_OnCreateContextMenuTranslateAndApplySkinAndLayout);
					// Removing before adding keeps exactly one subscription even if the same
					// handler was attached elsewhere before.
					_scene.OnMouseUpObject -= new OnMouseUpObjectEvent(scene_OnMouseUpObject);
					_scene.OnMouseUpObject += new OnMouseUpObjectEvent(scene_OnMouseUpObject);
					_scene.MouseUp -= scene_OnMouseUp;
					_scene.MouseUp += scene_OnMouseUp;
				}
			}
		}
		
		/// <summary>
		/// Applies a modified show/hide click to the clicked object: Ctrl hides it, Ctrl+Shift
		/// restores the last hidden object, Shift toggles opacity. The optional flag turns the
		/// see-through pass on or off; null reads it from settings. Setting IgnoreFurtherEvents on
		/// the args tells the caller the click was consumed.
		/// </summary>
		public void HandleShowHideObjectWithMouseButtonClick(ViewerMouseEventArgs argsMayBeNull, bool ctrlPressed, bool shiftPressed, bool? allowCheckShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderParts = null)
		{
			if( argsMayBeNull == null || argsMayBeNull.ObjectPartInfo == null || argsMayBeNull.ObjectPartInfo.ViewerObject == null )
				return;

			if ( argsMayBeNull.IgnoreFurtherEvents )
				return;
			// The show/hide gesture uses the middle or the right button, depending on a setting.
			MouseButtons showHideObjectsWithMouseButtonClicksMouseEventMouseButton = Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksUseMiddle ? MouseButtons.Middle : MouseButtons.Right;
			
			// See-through pass. The ray is cast again to find other parts listed before the
			// clicked part, and each one that qualifies is tried first. The recursive call passes
			// false, so it does not cast again.
			if ( (allowCheckShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderParts ?? Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderParts) &&
				(ctrlPressed || shiftPressed) )
			{
				bool showHideObjectsWithMouseButtonClicksRequireTriangles = Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderPartsRequireTriangles;

				ObjectPartInfo ActivePartInfo = argsMayBeNull.ObjectPartInfo;
				ViewerObject ActivePart = ActivePartInfo?.ViewerObject;
				
				// A NaN distance means the hit did not come from a ray, so there is no ray to
				// re-cast.
				if( ActivePart != null && !Double.IsNaN( argsMayBeNull.ObjectPartInfo.DistanceToRayOriginIfApplicable ) )
				{
					List<ObjectPartInfo> ObjectsBehind = ActivePartInfo.Viewer.castRay(
						ActivePartInfo.RayGlobal, 
						true, 
						false, 
						true, 
						0, // MinIntersectionDistance
						Double.MaxValue, 
						Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderPartsConsiderRenderDepthOffsets);

					foreach( ObjectPartInfo CandidatePartInfo in ObjectsBehind )
					{
						ViewerObject CandidatePart = CandidatePartInfo.ViewerObject;
						if( ActivePart == CandidatePart ) // we have reached the active mouse collider part, it makes no sense to continue beyond that level
							break;
						// A candidate qualifies if it is visible and is a possible mouse collider,
						// or triangles are not required, or it has triangles.
						if( CandidatePart.Visible_Consider_AutoHide_And_DrawStyle &&
							((CandidatePart.IsMouseCollider != MouseColliderState.NeverIsMouseCollider || !showHideObjectsWithMouseButtonClicksRequireTriangles) || CandidatePart.TriangleCount != 0 ) )
						{
							// Parts marked to react only as mouse colliders are skipped when they
							// can never be one.
							if( CandidatePart.IsMouseColliderVisibilityHotkeyBehavior == MouseColliderVisibilityHotkeyBehavior.OnlyIfMouseCollider && CandidatePart.IsMouseCollider == MouseColliderState.NeverIsMouseCollider )
								continue;
							
							ViewerMouseEventArgs NewArguments = new ViewerMouseEventArgs( CandidatePartInfo, argsMayBeNull.MouseEventArgs );
							HandleShowHideObjectWithMouseButtonClick(NewArguments, ctrlPressed, shiftPressed, false);
							// The first candidate that consumes the click wins, and the consumed
							// flag is copied back to the caller's args.
							if( NewArguments.IgnoreFurtherEvents )
							{
								argsMayBeNull.IgnoreFurtherEvents = true;
								return;
							}
						}
					}
				}
			}
			if( ctrlPressed )
			{
				// With the right button, a view-navigation mode used after the last press means
				// the press was a navigation drag, so the release does nothing.
				if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right && Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(false,true,false) )
					return;// it is a cancel click

				if( !shiftPressed )
				{
					ViewerObject HadClickOnVO = argsMayBeNull.ObjectPartInfo.obj;
					if(HideObject( HadClickOnVO, true ))
					{
						if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right )
							ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false,true,false);
						
						argsMayBeNull.IgnoreFurtherEvents = true;
						
					}
				}
				else
				{
					// Ctrl+Shift restores the most recently hidden object that still exists and is
					// hidden. The click counts as consumed only if such an object was found.
					if( ShowLastHiddenObject(true) != null )
					{
						if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right )
							ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false,true,false);
						
						argsMayBeNull.IgnoreFurtherEvents = true;
					}
				}
			}
			else
			if( shiftPressed )
			{
				// A DicomScan is handled through its stipple flag instead of opacity. It is also a
				// ViewerObject, so both validity flags can be true at once.
				ViewerObject HadClickOnVO = argsMayBeNull.ObjectPartInfo.obj;
				DicomScan HadClickOnDicomScan = argsMayBeNull.ObjectPartInfo.obj as DicomScan;
				
				bool isValidViewerObject = HadClickOnVO != null && !HadClickOnVO.IsDisposedViewerObject && HadClickOnVO.Visible;
				bool isValidDicomScan = HadClickOnDicomScan != null && !HadClickOnDicomScan.IsDisposedViewerObject && HadClickOnDicomScan.Visible;
				
				if( !isValidViewerObject && !isValidDicomScan )
					return;
				
				// Any transparency (opacity below 1, or stippling on) is toggled to opaque.
				// Otherwise the object gets the configured toggle opacity or stippling. Each hint
				// notification is shown only while its counter in settings is positive, and every
				// showing decrements that counter.
				if( isValidViewerObject && HadClickOnVO.Opacity < 1.0 ||
					isValidDicomScan && HadClickOnDicomScan.StippleAlpha )
				{
					if( Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowOpaqueNotificationCount > 0 )
					{
						-- Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowOpaqueNotificationCount;
						ExoNotification.Show(Translation.StringFormat("ShowHideObjectsByMouseNotificationMakeOpaque", Config.ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString), "HotkeyTip", System.Windows.MessageBoxImage.Information, false);
					}
					
					if (isValidViewerObject)
					{
						HadClickOnVO.Opacity = 1.0;
					}
					if (isValidDicomScan)
					{
						HadClickOnDicomScan.StippleAlpha = false;
						HadClickOnDicomScan.RaiseOnVisibilityChanged();
					}
					
					argsMayBeNull.IgnoreFurtherEvents = true;
				}
				else
				{
					if( Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowTransparentNotificationCount > 0 )
					{
						-- Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowTransparentNotificationCount;
						ExoNotification.Show(Translation.StringFormat("ShowHideObjectsByMouseNotificationMakeTransparent", Config.ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString), "HotkeyTip", System.Windows.MessageBoxImage.Information, false);
					}
					
					if (isValidViewerObject)
					{
						HadClickOnVO.Opacity = Config.ApplicationSettings.ShortcutToggleOpacity;
					}
					if (isValidDicomScan)
					{
						HadClickOnDicomScan.StippleAlpha = true;
						HadClickOnDicomScan.RaiseOnVisibilityChanged();
					}
					
					argsMayBeNull.IgnoreFurtherEvents = true;
				}
				
				if (isValidViewerObject)
				{
					HadClickOnVO.Viewer.EnforceDrawNow();
				}
				
				if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right )
					ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false,true,false);
			}
		}
		
		/// <summary>
		/// Hides a visible object and records it for undo. Only tooth parts and objects with a
		/// non-blank visibility group can be hidden. Returns false when nothing changed, so callers
		/// can go on to other candidates.
		/// </summary>
		public bool HideObject( ViewerObject tp, bool enforceDraw)
		{
			if(tp == null || tp.IsDisposedViewerObject || tp.Visible == false )
				return false;
			
			if( !(tp is ToothPart) && string.IsNullOrWhiteSpace(tp.VisibilityGroupName) )
				return false;			
			
			// Each hide uses up one of the remaining hint notifications in settings. At zero the
			// hint is no longer shown.
			if(Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowNotificationCount > 0)
			{
				-- Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksShowNotificationCount;
				ExoNotification.Show(Translation.StringFormat("ShowHideObjectsByMouseNotificationHide", Config.ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString), "HotkeyTip", System.Windows.MessageBoxImage.Information, false);
			}

			tp.Visible = false;

			lastHiddenStack.Push( new WeakReference<ViewerObject>( tp ) );
			if( enforceDraw )
				tp.Viewer.EnforceDrawNow();
			return true;
		}
		
		/// <summary>
		/// With makeAllVisible, every recorded object is restored in reverse hiding order and only
		/// one redraw follows, on the last object's viewer. Without it, the records are dropped and
		/// the objects stay hidden.
		/// </summary>
		public void ClearLastHiddenObjectList(bool makeAllVisible)
		{
			if( lastHiddenStack == null || lastHiddenStack.Count == 0 )
				return;

			ViewerObject lastShown = null;
			if( makeAllVisible)
			{
				// ShowLastHiddenObject pops at least one entry per call, so this loop always ends.
				while( lastHiddenStack.Count > 0 )
				{
					ViewerObject currentObj = ShowLastHiddenObject(false);
					if( currentObj != null )
						lastShown = currentObj;
				}
					
				if( lastShown != null )
					lastShown.Viewer.EnforceDrawNow();
			}
			else
				lastHiddenStack.Clear();
		}

		/// <summary>
		/// Pops records until it finds an object that is still alive, not disposed and hidden, then
		/// makes it visible. Returns that object, or null once the stack is empty. Stale records
		/// are discarded by the recursive call, for example two collected entries above a live one
		/// take three pops.
		/// </summary>
		public ViewerObject ShowLastHiddenObject(bool enforceDrawAfterShow)
		{
			if( lastHiddenStack.Count == 0 )
				return null;
			WeakReference<ViewerObject> wr = lastHiddenStack.Pop();
			ViewerObject lastHidden = null;
			if( wr.TryGetTarget(out lastHidden) == false || lastHidden == null || lastHidden.IsDisposedViewerObject || lastHidden.Visible == true)
				return ShowLastHiddenObject(enforceDrawAfterShow);
			try
			{
				lastHidden.Visible = true;
				
				// An object faded to near zero opacity would stay invisible after Visible is set.
				// Raising it to 0.01 keeps it at least faintly drawn.
				if( lastHidden.Opacity < 0.01 ) // make objects that may be transparent visible again
					lastHidden.Opacity = 0.01;
				
				if( enforceDrawAfterShow )
					lastHidden.Viewer.EnforceDrawNow();
			}
			catch
			{}
			
			return lastHidden;
		}


		/// <summary>
		/// Handles mouse releases over empty space, that is with no object under the cursor: the
		/// show/hide gesture picks a tooth part along the mouse ray, and a left click clears or
		/// toggles the whole selection. Releases over objects go to scene_OnMouseUpObject instead.
		/// </summary>
		private void scene_OnMouseUp(object sender, MouseEventArgs argsMayBeNull)
		{
			if( Jaw == null )
				return;
			if( Scene == null )
				return;
			if( Scene.IsMouseViewIsActivated == true)
				return;
			if( Scene.ObjectsUnderCursorCount > 0) // this counter is updated if mouse moves, but sometimes no mouse move event is generated / fired, so I can still rely on this counter?!
				return;
			if( _ToothSelectionIgnoreNextClickEventsRecieved < _ToothSelectionIgnoreNextClickEventsInvoked)
				return;

			if( argsMayBeNull == null )
				return;
			// Modifiers are read from the live keyboard state, because plain MouseEventArgs carry
			// none.
			bool ctrlPressed = (Control.ModifierKeys & Keys.Control) != 0;
			bool shiftPressed = (Control.ModifierKeys & Keys.Shift) != 0;
			
			if( Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicks )
			{
				MouseButtons showHideObjectsWithMouseButtonClicksMouseEventMouseButton = Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksUseMiddle ? MouseButtons.Middle : MouseButtons.Right;
				// The gesture needs Ctrl, the configured button, and the left button not held
				// down.
				if( ctrlPressed && argsMayBeNull.Button == showHideObjectsWithMouseButtonClicksMouseEventMouseButton && (Control.MouseButtons & MouseButtons.Left) == 0 )
				{
					if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right && Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(false,true,false) )
						return;// it is a cancel click
					
					if( !shiftPressed )
					{
						// For the right button, a press already handled by the object handler has
						// a timestamp equal to the stored one, so it is not handled again here.
						if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton != MouseButtons.Right || ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue < Scene.GetLastMouseDownMilliseconds(false,true,false) )
						if( Scene.ObjectsUnderCursorCount == 0 ) // this counter is updated if mouse moves, but sometimes no mouse move event is generated / fired, so I can still rely on this counter?!
						{
							Ray ray = Scene.MouseRay;
							if( ray.isValid)
							{
								// The first tooth part along the ray that qualifies and can be
								// hidden is hidden, and the loop stops. Parts with no collider and
								// no triangles still qualify if their type is in the always-hide
								// collection.
								List<ObjectPartInfo> objs = Scene.castRay(ray, false, !Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderParts, true, 0, Double.MaxValue, Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderPartsConsiderRenderDepthOffsets);
								foreach(ObjectPartInfo opi in objs)
								{
									ToothPart tp = opi.ViewerObject as ToothPart;
									if( tp != null )
									if( tp.IsMouseCollider != MouseColliderState.NeverIsMouseCollider ||
										!Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksConsiderDisabledMouseColliderPartsRequireTriangles ||
										tp.TriangleCount != 0 ||
										ToothPartTypeCollection.ToothPartsToHideOnMouseClickEvenWithMouseColliderNeverAndZeroTriangles.Contains( tp.PartType ) )
										if( HideObject(tp,true) )
										{
											if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right )
												ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false,true,false);
											return;
										}
								}
							}
						}
					}
					else
					{
						// Ctrl+Shift over empty space restores the last hidden object even when
						// none was restored, and still updates the timestamp.
						ShowLastHiddenObject(true);
						
						if( showHideObjectsWithMouseButtonClicksMouseEventMouseButton == MouseButtons.Right )
							ShowHideObjectsWithRightMouseButtonClicks_LastInteractionTimeValue = Scene.GetLastMouseDownMilliseconds(false,true,false);
					}
				}
			}

			if( Jaw.ToothSelectionDisabled )
				return;

			if( argsMayBeNull.Button != MouseButtons.Left)
				return;
			if( Scene.ObjectsUnderCursorCount > 0) // this counter is updated if mouse moves, but sometimes no mouse move event is generated / fired, so I can still rely on this counter?!
			{
				return;
			}
			// Another button held together with the left one is a multi-button press, not a
			// selection click.
			if( (Control.MouseButtons & (~MouseButtons.Left)) != 0) // multi mouse-button tap
				return;
			
			// div. limitations
			if( !ctrlPressed && !shiftPressed && Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(true,false,false) )
				return;// it is a cancel click

			// Subscribers can veto the selection change; the part argument is null because the
			// click hit empty space.
			if( ToothSelectionAllowedCheck != null )
			{
				bool toothSelectionNotAllowed = false;
				ToothSelectionAllowedCheck(null, ctrlPressed,shiftPressed, ref toothSelectionNotAllowed);
				if( toothSelectionNotAllowed )
					return;
			}
			
			if( ctrlPressed == true )
				return;

			// Shift-click into empty space toggles: if every tooth is selected, all are cleared,
			// otherwise all are selected. A plain click clears the selection, and Ctrl leaves it
			// as it is.
			if( shiftPressed == true )
			{
				if( Jaw.Teeth.All( t => t.Selected ) )
				{
					Jaw.UnselectAllTeeth();
					return;
				}
				Jaw.SelectAllTeeth();
				return;
			}

			Jaw.UnselectAllTeeth();
		}


		public Jaw Jaw
		{
			get
			{
				return m_Jaw;
			}
			set
			{
				// The handler moves to the new jaw, and the remembered last-clicked teeth are
				// cleared because they belong to the old one.
				if(m_Jaw != null)
				{
					m_Jaw.OnDisableToothSelectionChanged -= m_Jaw_OnDisableToothSelectionChanged;
				}
				m_Jaw = value;
				if(m_Jaw != null)
				{
					m_Jaw.OnDisableToothSelectionChanged -= m_Jaw_OnDisableToothSelectionChanged;
					m_Jaw.OnDisableToothSelectionChanged += m_Jaw_OnDisableToothSelectionChanged;
				}

				m_LastSelectedToothClickLower = null;
				m_LastSelectedToothClickUpper = null;
			}
		}

		public List<IProcessor> DefaultMenuProcessors
		{
			get
			{
				return m_defaultMenuProcessors;
			}
			set
			{
				m_defaultMenuProcessors = value;
			}
		}

		public List<IProcessor> ConnectorMenuProcessors
		{
			get
			{
				return m_connectorMenuProcessors;
			}
			set
			{
				m_connectorMenuProcessors = value;
			}
		}

		public bool DisableProcessorMenu
		{
			get
			{
				return m_DisableProcessorMenu;
			}
			set
			{
				m_DisableProcessorMenu = value;
			}
		}

		// root node of the context menu
		public event RootMenuEventHandler OnRootMenu;

		// menu created when user clicked onto a tooth
		public event RootMenuEventHandler OnSelectedTootMenu;

		/// <summary>
		/// Lets the host remove processors from a copy of the candidate list before the menu is
		/// built; it is invoked only when the matching setting is on.
		/// </summary>
		public event ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicableHandler ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicable;
		
		public void SwitchToExpertModeForMoreOptionsAndShowContextMenu(object sender, EventArgs e)
		{
			if(SwitchToExpertModeAndShowContextMenu != null)
				SwitchToExpertModeAndShowContextMenu();
		}

		/// <summary>
		/// The clicked menu item's Tag holds the ProcessorArgs set in
		/// CreateToothProcessorContextMenu, and the launcher starts that processor.
		/// </summary>
		public void OnContextMenuClicked(object sender, EventArgs e)
		{
			ProcessorArgs processorArgs = (ProcessorArgs)((ToolStripItem)sender).Tag;
			if( _ProcessorLauncher == null )
				throw new NullReferenceException("ProcessorLauncher");
			_ProcessorLauncher.LaunchProcessor(this, processorArgs);
		}
		
		// remove the processors (if not in expert mode) that are only relevant there
		// --- otherwise the context menu explanation telling this is not comprehencible for newbies ;)
		public static void RemoveUndesiredViewerEntries(ToolStripItemCollection m)
		{
			using (new BenchmarkToken("ProcessorContextMenuManager.RemoveUndesiredViewerEntries(m=" + (m == null ? "null" : m.ToString()) + ")"))
			{
				if ( Config.ApplicationSettings.ShowExpertMenu == true )
					return;
				
				if ( Config.ApplicationSettings.ActivateInternalUnsupportedCommands == true )
					return;

				// Items are gathered first and removed afterwards, because changing a collection
				// while it is being enumerated throws.
				List<ToolStripItem> removableItems = new List<ToolStripItem>();

				foreach(ToolStripItem tsi in m)
				{
					if( tsi.Name == "ExpertMenu" )
						removableItems.Add( tsi );

					if( tsi.Name == "MeshInformation" )
						removableItems.Add( tsi );

					if( tsi.Name == "VisualizeThicknessOrDistances" )
						removableItems.Add( tsi );
				}
				
				foreach(ToolStripItem tsi in removableItems)
					m.Remove(tsi);
			}
		}
		

		// add the processor copy of the parsed context menu at the given position
		private void OnContextMenu(ToolStripItemCollection m, ObjectPartInfo p)
		{
			using (new BenchmarkToken("ProcessorContextMenuManager.OnContextMenu(ToolStripItemCollection=" + (m == null ? "null" : m.ToString()) + ", ObjectPartInfo=" + (p == null ? "null" : p.ToString()) + ")"))
			{
				bool isRootMenu = false;
				using (new BenchmarkToken("isRootMenu = ToolStripHelper.GetToolStripCollectionParent"))
				{
					// A collection without a parent tool strip is the root of the menu.
					isRootMenu = ToolStripHelper.GetToolStripCollectionParent(m,false) == null;
				}
				
				List<ObjectPartInfo> teeth = new List<ObjectPartInfo>();
				Dictionary<ObjectPartInfo, ToolStripItemCollection> processedObjectParts = new Dictionary<ObjectPartInfo, ToolStripItemCollection>();
				bool foundSubjectsInContextMenu = false;
				using (new BenchmarkToken("ToolStripHelper.GetToolStripTeeth"))
				{
					// Collects the object parts the menu items refer to into processedObjectParts.
					// It also sets foundSubjectsInContextMenu when it finds them.
					ToolStripHelper.GetToolStripTeeth(m, true, processedObjectParts, ref foundSubjectsInContextMenu);
				}
				Tooth fromWidgetTooth = null;
				// A menu opened from a tooth widget carries that Tooth in its owner's Tag, and it
				// is used further down to narrow the selection.
				if(m.Count > 0 && m[0].Owner != null)
				{
					Control c = m[0].Owner;
					fromWidgetTooth = c.Tag as Tooth;
				}

				// When a non-tooth object was clicked, processor entries are not added.
				if( p != null && p.ViewerObject != null)
				if( (p.ViewerObject is ToothPart) == false)
					return;						
				
				if( Config.ApplicationSettings.ShowViewerInternalObjectsForDebugging)
				if( foundSubjectsInContextMenu )
					return;

				HashSet<ViewerObject> viewerObjectEnsuranceList = new HashSet<ViewerObject>();
				foreach(var oneInfo in processedObjectParts.Keys)
				{
					teeth.Add(oneInfo);
					viewerObjectEnsuranceList.Add(oneInfo.obj);
				}

				// Without a click location, a menu that refers to a single object gets no
				// processor entries.
				if( (p == null && viewerObjectEnsuranceList.Count == 1 ))
					return;

				if( isRootMenu == false && teeth.Count == 0)
					return;

				// The root menu with no tooth parts raises OnRootMenu. Otherwise
				// OnSelectedTootMenu is raised and expert-only entries are removed.
				if( isRootMenu == true && teeth.Count == 0)
				{
					if(OnRootMenu != null)
						OnRootMenu(this, new RootMenuEventArgs(m));
				}
				else
				{
					if(OnSelectedTootMenu != null)
						OnSelectedTootMenu(this, new RootMenuEventArgs(m));
				
					RemoveUndesiredViewerEntries(m);
				}

				bool relevantClickPointHit = false;
				List<Tooth> cT = new List<Tooth>();
				if( teeth != null && teeth.Count > 0)
				{
					// cT gathers the distinct teeth of all listed parts. relevantClickPointHit
					// becomes true when a non-gingiva part belongs to a tooth that is already
					// selected.
					foreach(ObjectPartInfo opi in teeth)
					{
						if( opi != null && opi.ViewerObject != null)
						{
							if( opi.ViewerObject is ToothPart)
							{
								ToothPart tp = opi.ViewerObject as ToothPart;
								foreach(Tooth t in tp.Teeth)
								{
									if( !cT.Contains(t) )
										cT.Add(t);
									
									if( tp.PartType != ToothPartType.Gingiva )
									{
										if( t.Selected == true )
											relevantClickPointHit = true;
									}
								}
							}
						}
					}
				}

				// Headlines and processor entries are skipped when the processor menu is disabled;
				// the events above still fire.
				if( DisableProcessorMenu )
					return;

				bool isOnlySelectedPartOrParts = true;
				// The parts count as one group only if each has the same number of teeth as the
				// first and contains all of the first part's teeth. For example, parts on teeth
				// {11,12} and {12,11} match, while {11,12} and {11} do not.
				if( teeth.Count > 1) // do this test only if more than one object has been selected, shall skip parts check if the menu is not rendered by clicking somewhere randomly but by clicking on parts... in such case we dont wnat random numbers of teeth parts
				{
					ViewerObject firstVO = (ToothPart)teeth.First().ViewerObject;
					if( firstVO is ToothPart)
					{
						List<Tooth> firstTeeth = ((ToothPart)firstVO).Teeth; // the first tooth only so all others must use the same total amount

						for ( int TeethIndex = 0; TeethIndex < teeth.Count; TeethIndex ++)
						{
							ViewerObject anotherVO = teeth[TeethIndex].ViewerObject;
							if( anotherVO is ToothPart)
							{
								List<Tooth> anotherTeeth = ((ToothPart)anotherVO).Teeth;
								if(anotherTeeth.Count != firstTeeth.Count)
								{
									isOnlySelectedPartOrParts = false;
									break;
								}
								foreach(Tooth t in firstTeeth)
								{
									if( !anotherTeeth.Contains(t) )
									{
										isOnlySelectedPartOrParts = false;
										break;
									}
								}

							}
						}
					}
				}
				
				int? menuItemHeadlineSizeTopBottomPadding = Config.ApplicationSettings.MenuItemHeightToolStripHeaderTopBottomPadding;

				// Three cases: no parts means the whole jaw after clearing the selection; parts on
				// unselected teeth mean those teeth after clearing the selection; otherwise the
				// current selection, under a headline such as "3 Teeth selected".
				List<Tooth> selectedTeeth;
				if ( teeth.Count == 0)
				{
					m_Jaw.UnselectAllTeeth();// those selected teeth (names) are used by some processsors, also the gingiva processor

					selectedTeeth = m_Jaw.Teeth;
				
					// An empty jaw gets a "NoProjectLoaded" headline; otherwise the headline shows
					// the project name.
					if( selectedTeeth.Count == 0)
					{
						ToolStripLabel t3 = new ToolStripLabel("NoProjectLoaded");
						t3.Name = "NoProjectLoaded";
						t3.Tag = new ExoToolStripRenderer.MenuItemHeadlineTag(true);
						
						if (menuItemHeadlineSizeTopBottomPadding.HasValue)
							t3.Margin = new Padding( 0, menuItemHeadlineSizeTopBottomPadding.Value, 0, menuItemHeadlineSizeTopBottomPadding.Value );
						
						m.Insert(0, t3);
					}
					else
					{	
						ToolStripItem tsi = new ToolStripLabel( Translation[ "ProjectMenu" ] + " " + m_Jaw.ProjectName);
						tsi.Name = "ProjectName";
						tsi.Tag = new ExoToolStripRenderer.MenuItemHeadlineTag(true);
						
						if (menuItemHeadlineSizeTopBottomPadding.HasValue)
							tsi.Margin = new Padding( 0, menuItemHeadlineSizeTopBottomPadding.Value, 0, menuItemHeadlineSizeTopBottomPadding.Value );
						
						m.Insert(0, tsi);
					}	
				}
				else if (relevantClickPointHit == false)
				{
					m_Jaw.UnselectAllTeeth();// those selected teeth (names) are used by some processsors, also the gingiva processor

					selectedTeeth = cT;
				}
				else
				{					
					selectedTeeth = m_Jaw.SelectedTeeth;

					string toothTeethSelectedString;
					if(selectedTeeth.Count == 1)
					{
						toothTeethSelectedString = Translation["Tooth"];
					}
					else
					{
						toothTeethSelectedString = Translation["Teeth"];
					}
					toothTeethSelectedString += " "+Translation["selected"];

                    ToolStripItem tsi = new ToolStripLabel( selectedTeeth.Count.ToString() + " " + toothTeethSelectedString );
				
					
					tsi.Tag = new ExoToolStripRenderer.MenuItemHeadlineTag(true);
						
					if (menuItemHeadlineSizeTopBottomPadding.HasValue)
						tsi.Margin = new Padding( 0, menuItemHeadlineSizeTopBottomPadding.Value, 0, menuItemHeadlineSizeTopBottomPadding.Value );
					
					m.Insert(0, tsi);	
				}

				// Items inserted at position 0 later appear above earlier ones, so this tooth-list
				// headline ends up above the selection headline.
				if (isOnlySelectedPartOrParts && isRootMenu && teeth.Count > 1 ) // parts subset headline may appear twice if the menu item is a sepcific teeth and we are in the root menu
				{
					string s2 = null;
					if( cT.Count > 0 && cT[0].IsMultidie)
						s2 = Translation["MultiDie"] + ": ";
					else
						s2 = Translation["Tooth"] + " ";
					if( cT.Count > 0 )
						s2 += ToothList.ToothNumbersForDisplay(cT, true) + " " ;
					

					ToolStripItem tso = new ToolStripLabel(s2);
					tso.Tag = new ExoToolStripRenderer.MenuItemHeadlineTag(false);
					
					if (menuItemHeadlineSizeTopBottomPadding.HasValue)
						tso.Margin = new Padding( 0, menuItemHeadlineSizeTopBottomPadding.Value, 0, menuItemHeadlineSizeTopBottomPadding.Value );
					
					m.Insert(0, tso);					
				}
				
				// When the menu came from a tooth widget whose tooth is among the chosen teeth,
				// the list is cut down to that tooth. The tooth is also stored in the part info's
				// empty Tag.
				if( fromWidgetTooth != null && selectedTeeth != null && selectedTeeth.Contains(fromWidgetTooth) ) // re-set the selected teeth and store which was the tooth initially "under the mouse"
				{
					selectedTeeth.Clear();
					selectedTeeth.Add( fromWidgetTooth );

					if( p != null && p.Tag == null) // speeds up the fdi determination onwards
						p.Tag = fromWidgetTooth;
				}

				// Processor entries are added when both flags are equal: in the root menu when all
				// parts share one tooth group, and in a submenu when they do not. Root menus
				// insert at 1 so the entries come after the top headline.
				if(isRootMenu == isOnlySelectedPartOrParts)
				{
					CreateToothProcessorContextMenu( m, selectedTeeth, p, isRootMenu == true ? 1 : 0 );
				}

				ToolStripHelper.AddFilterTextBox(m);
			}
		}


		private void unselectAllTeeth_Click(object sender, EventArgs e)
		{
			if(m_Jaw != null)
			{
				m_Jaw.UnselectAllTeeth();

				Scene scene = m_Jaw.SceneOfFirstPart;
				if(scene != null )
					scene.EnforceDrawNow();
			}
		}

		public int CreateToothProcessorContextMenu(ToolStripItemCollection m, List<Tooth> clickedTeeth)
		{
			return CreateToothProcessorContextMenu( m, clickedTeeth, null,  null );
		}

		public int CreateToothProcessorContextMenu(ToolStripItemCollection m, List<Tooth> clickedTeeth, ObjectPartInfo partInfo)
		{
			using (new BenchmarkToken("ProcessorContextMenuManager.CreateToothProcessorContextMenu(ToolStripItemCollection=" + (m == null ? "null" : m.ToString()) + ", clickedTeeth=" + (clickedTeeth == null ? "null" : clickedTeeth.Count.ToString()) + ", ObjectPartInfo=" + (partInfo == null ? "null" : partInfo.ToString()) + ")"))
			{
				return CreateToothProcessorContextMenu( m, clickedTeeth, partInfo,  null );
			}
		}
		
		/// <summary>
		/// Inserts one entry per applicable processor at a given position, in candidate order.
		/// Advanced processors go into a single submenu, the highest nonzero priority is drawn
		/// bold, and separators frame the block. Returns how many non-advanced entries were
		/// inserted. A null tooth list inserts nothing and returns 0.
		/// </summary>
		public int CreateToothProcessorContextMenu(ToolStripItemCollection m, List<Tooth> clickedTeeth, ObjectPartInfo partInfo, int? ContextMenuIndex)
		{
			if(clickedTeeth == null)
				return 0;

			using (new BenchmarkToken("ProcessorContextMenuManager.CreateToothProcessorContextMenu(ToolStripItemCollection=" + (m == null ? "null" : m.ToString()) + ", clickedTeeth=" + (clickedTeeth == null ? "null" : clickedTeeth.Count.ToString()) + ", ObjectPartInfo=" + (partInfo == null ? "null" : partInfo.ToString()) + ", ContextMenuIndex=" + (ContextMenuIndex == null ? "null" : (ContextMenuIndex.Value + ")"))))
			{
				// Null or a position past the end appends. A negative value inserts at the start.
				// For example, with 5 items, 1 gives 1, 7 gives 5 and -2 gives 0.
				int index = m.Count;
				
				if( ContextMenuIndex != null )
				if( ContextMenuIndex < m.Count )
				{
					if( ContextMenuIndex < 0 )
						index = 0;
					else
						index = ContextMenuIndex.Value;
				}
				
				List<Tooth> sortedTeethList = new List<Tooth>(clickedTeeth);
				// Teeth are sorted by extended tooth number, so every processor and the launched
				// ProcessorArgs see the same order.
				sortedTeethList.Sort( (Tooth t1, Tooth t2) => 
			                     	{
			                     		return ToothSorter.TOOTH_NUMBER_TO_EXTENDED(t1.ToothNumber) - ToothSorter.TOOTH_NUMBER_TO_EXTENDED( t2.ToothNumber );
			                     	} 
			                    );

				int processorsWithNonZeroPriorityCount = 0;
				int bestMatchPriority = Int32.MinValue;
				
				ToolStripMenuItem strongestPriorityMenuItem = null;
				ToolStripMenuItem advancedMenuItem = null;
				
				List<IProcessor> candidates = m_defaultMenuProcessors;

				if( Config.ApplicationSettings.HideProcessorsInContextMenuThatWouldBeForbiddenToLaunch && ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicable != null )
				{
					// The copy keeps the host's filtering from changing the shared default list.
					candidates = new List<IProcessor>(candidates);
					ProcessorRemoveAllProcessorsThatCouldNotBeLaunchedRightNowEvenIfApplicable.Invoke(candidates, sortedTeethList);
				}
				
				bool smileDesignIsOpen = SmileDesignInterfaceHelper.IsSmileDesignOpen;
				
				List<PrefetchProcessorPrioritiesMultithreadedResult> prefetched = null;
				// Priorities are computed in advance only when multithreading is enabled and
				// processors are not all blocked by the SmileDesign setting.
				if( Config.ApplicationSettings.ProcessorContextMenuMultiThreading )
				if( !Config.ApplicationSettings.SmileDesignDisableAllContextMenuProcessors || !smileDesignIsOpen )
				{
					using (new BenchmarkToken("PrefetchProcessorPriorities(ProcCount=" + candidates.Count + ")"))
					{
						prefetched = PrefetchProcessorPriorities( candidates, sortedTeethList, partInfo, smileDesignIsOpen, Config.ApplicationSettings.ProcessorContextMenuMultiThreading );
					}
				}
				
				foreach(IProcessor proc in candidates)
				{
					if( smileDesignIsOpen == true && Config.ApplicationSettings.SmileDesignDisableAllContextMenuProcessors == true)
						continue;
										
					if( DisableAllContextMenuProcessors )
						continue;
					
					int prio = 0;
					try
					{
						int applicableToothCount = 0;
						if( prefetched == null )
						{
							// The click location is set on the shared processor only while it
							// evaluates and is cleared afterwards, so later calls do not see it.
							proc.StartLocationInfo = partInfo;
							applicableToothCount = proc.GetApplicableTeeth(sortedTeethList, ref prio).Count;
							
							// Such processors count as inapplicable unless exactly one tooth
							// applies or their priority is positive; for example 2 teeth with
							// priority 0 count as 0.
							if( proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == true )
							if( applicableToothCount != 1 && prio <= 0 )
								applicableToothCount = 0;
							
							proc.StartLocationInfo = null;
						}
						else
						{
							var fetchRes = prefetched.FirstOrDefault( (PrefetchProcessorPrioritiesMultithreadedResult fetchRes) => fetchRes.Processor == proc );
							// A prefetched result without a priority means evaluation failed or
							// the processor was blocked, so it is skipped.
							if( fetchRes == null || fetchRes.ApplicableTeeth == null || !fetchRes.Priority.HasValue)
								continue;
							
							applicableToothCount = fetchRes.ApplicableTeeth.Count;
							prio = fetchRes.Priority.Value;
						}

						if(applicableToothCount < 1)
							continue;
						
						if( proc.ShowOnlyIfHighPriority == true )
						if( prio <= 0 )
							continue;
						
						if( smileDesignIsOpen == true )
						if( ProcessorIsCompatibleWithSmileDesignOpen.IsDefinedForProcessor(proc.GetType()) == false)
							continue;

						string procTranslationString = proc.ToNormalizedProcessorTypeString();
						procTranslationString += ".MenuEntry";
						string translatedProcName = "";
						// The translation key is "<type>.MenuEntry", with ".Plural" added when
						// more than one tooth applies. ".Plural" is also added when only the
						// plural key has a translation.
						if( applicableToothCount > 1 || (!Translation.TryTranslate( procTranslationString, ref translatedProcName ) && Translation.TryTranslate(procTranslationString + ".Plural", ref translatedProcName)) )
							procTranslationString += ".Plural";
						
						ToolStripMenuItem tsmi = new ToolStripMenuItem(
							procTranslationString,
							null,
							OnContextMenuClicked,
							procTranslationString
						);
					
						tsmi.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadline;
							
						// OnContextMenuClicked reads this Tag to launch the processor on the
						// sorted teeth.
						tsmi.Tag = new ProcessorArgs(proc.GetType(), sortedTeethList, partInfo);

						if(proc.IsAdvanced)
						{
							if(advancedMenuItem == null)
							{
								advancedMenuItem = new ToolStripMenuItem("AdvancedProcessors");
								advancedMenuItem.Click += new EventHandler(advancedMenu_Click);
								advancedMenuItem.Name = "AdvancedProcessors";
							}
							advancedMenuItem.DropDownItems.Add(tsmi);
						}
						else
						{
							// Strict comparison keeps the first of equal priorities, and priority
							// 0 never becomes bold. For example, priorities 0, 3, 5, 5 make the
							// first 5 bold.
							if( prio > bestMatchPriority && prio != 0 )
							{
								strongestPriorityMenuItem = tsmi;
								bestMatchPriority = prio;
							}
							// Each entry goes right after the previous one, so the block keeps the
							// candidate order starting at index.
							m.Insert(index + processorsWithNonZeroPriorityCount, tsmi);
							++ processorsWithNonZeroPriorityCount;
						}
					}
					catch( Exception )
					{
					}
				}

						
				if(strongestPriorityMenuItem != null)
					strongestPriorityMenuItem.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadlineBold;
				
				if(processorsWithNonZeroPriorityCount > 0)
				{
					// A separator follows the block unless the next item already is one or the
					// block is at the end. Another goes before the block unless it starts at
					// position 0 or follows a separator.
					int seperatorIndex = index + processorsWithNonZeroPriorityCount;
					if(seperatorIndex < m.Count)
					if( !(m[seperatorIndex] is ToolStripSeparator) )
						m.Insert(seperatorIndex, new ToolStripSeparator());
					
					if(index > 0) // never add a separator at pisition zero!
					if( !(m[index-1] is ToolStripSeparator) )
						m.Insert(index, new ToolStripSeparator());
				}
				// When no regular entry was inserted, the advanced submenu lands at index itself.
				if(advancedMenuItem != null)
				{
					m.Insert(index + processorsWithNonZeroPriorityCount, advancedMenuItem);
				}

				if( clickedTeeth != null && clickedTeeth.Count > 0 )
				{
					bool aTeethHadParts = false;
					bool aTeethWithUndeterminedUnregisteredStatus = false;
					// The notice appears when any part of the given teeth is marked unregistered.
					// Parts whose state is unknown (null) are ignored.
					foreach( Tooth t in clickedTeeth )
					{
						foreach( ToothPart tp in t.Parts )
						{
							if( tp.IsUnregistered.HasValue )
							{
								aTeethWithUndeterminedUnregisteredStatus = true;
								if( tp.IsUnregistered.Value == true )
								{
									aTeethHadParts = true;
									break;
								}
							}
						}
					}
					if(aTeethWithUndeterminedUnregisteredStatus == true)
					if(aTeethHadParts == true)
					{
						ToolStripLabel tsl = new ToolStripLabel();
						tsl.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadline;
						tsl.Tag = "DescriptionText";
						tsl.Text = Translation["GroupSelectorUnregisteredPartsExist"];
						
						// Inserted at index, so the notice sits above the processor entries.
						m.Insert(index, tsl );
					}
				}
				
				
				if(AllowToSwitchToExpertModeFromContextMenu == true)
				{
					ToolStripMenuItem mntmUnregister = new ToolStripMenuItem("SwitchToExpertModeForMoreOptions",
					   			null,
					   			SwitchToExpertModeForMoreOptionsAndShowContextMenu,
					   			"SwitchToExpertModeForMoreOptions"
					   	   			);
					mntmUnregister.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadline;
					m.Add(mntmUnregister);
				}
				else
				{
					// Outside expert switching, one hint is appended when any given tooth has
					// merged parts.
					if( clickedTeeth != null)
					foreach(Tooth t in clickedTeeth)
					{ 
						if( t.GetAllPartsByType(ToothPartTypeCollection.MergedParts).Count > 0 )
						{
							ToolStripLabel tsl = new ToolStripLabel(Translation["UseDeleteConstructedPartsForMoreOptions"]);
							tsl.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadline;
							tsl.Tag = "DescriptionText";
							m.Add( tsl );
							
							break;
						}
						
					}
				}
				
				return processorsWithNonZeroPriorityCount;
			}
		}
		
		private void advancedMenu_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Styles, translates and lays out the menu before it is shown. Setting the flag tells the
		/// scene that layout has been done here.
		/// </summary>
		private void scene_OnCreateContextMenuTranslateAndApplySkinAndLayout(object sender, ContextMenuStrip contextMenu, ref Point in_out_point_where_it_will_be_shown, ref bool performLayoutHasBeenDoneByAnEventHandler)
		{
			if( contextMenu == null)
				return;

			performLayoutHasBeenDoneByAnEventHandler = true;
			ToolStripHelper.ApplyStyleIconsAndTextTranslations( contextMenu, true, in_out_point_where_it_will_be_shown, false );
		}
		

		public event ToothSelectionAllowedCheckEventHandler ToothSelectionAllowedCheck;


		/// <summary>
		/// Makes both mouse-up handlers ignore clicks until queued input has been processed. The
		/// invoked counter goes up now, and the received counter goes up once the dispatcher
		/// reaches the queued item at Input priority. VerifyAccess throws if this is called from
		/// another thread.
		/// </summary>
		public void ToothSelectionIgnoreNextClickEvents()
		{
			System.Windows.Application.Current.Dispatcher.VerifyAccess();
			
			_ToothSelectionIgnoreNextClickEventsInvoked ++;
			
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
			                                                                               {
                                                                              				_ToothSelectionIgnoreNextClickEventsRecieved ++;
			                                                                               })
                                                      );
		}

		// get the event instance
		private void scene_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
		{
			if( Jaw == null )
				return;
			if( Scene == null )
				return;

			if( _ToothSelectionIgnoreNextClickEventsRecieved < _ToothSelectionIgnoreNextClickEventsInvoked)
				return;

			if( argsMayBeNull == null)
				return;
			// Modifiers come from the event args here, unlike scene_OnMouseUp, which reads the
			// live keyboard.
			bool ctrlPressed = (argsMayBeNull.ModifierKeys & Keys.Control) != 0;
			bool shiftPressed = (argsMayBeNull.ModifierKeys & Keys.Shift) != 0;
			
			if( argsMayBeNull.MouseEventArgs.Button != MouseButtons.Left || argsMayBeNull.IgnoreFurtherEvents )
			{
				MouseButtons showHideObjectsWithMouseButtonClicksMouseEventMouseButton = Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicksUseMiddle ? MouseButtons.Middle : MouseButtons.Right;
				if( argsMayBeNull.MouseEventArgs.Button == showHideObjectsWithMouseButtonClicksMouseEventMouseButton && ((Control.MouseButtons & MouseButtons.Left) == 0) && Config.ApplicationSettings.ShowHideObjectsWithMouseButtonClicks )
				{
					HandleShowHideObjectWithMouseButtonClick(argsMayBeNull, ctrlPressed, shiftPressed);
				}
	
				return;
			}
			if( Jaw.ToothSelectionDisabled ) // only needed here, because of check down a few lines
				return;
			if( (Control.MouseButtons & (~MouseButtons.Left)) != 0) // multi mouse-button tap
				return;
			// Only objects in this manager's scene can change the selection.
			if( argsMayBeNull.ViewerObject == null || argsMayBeNull.ViewerObject.Viewer != Scene)
				return;
			
			
			if( Scene.IsMouseViewIsActivated == true)
				return;

			// The selection before the click, used later to decide how a plain click treats other
			// teeth.
			List<Tooth> selectionBeforeList = Jaw.SelectedTeeth;

			if( !ctrlPressed && !shiftPressed && Scene.GetLastMouseViewModeTimeInMs() > Scene.GetLastMouseDownMilliseconds(true,false,false) )
				return;// it is a cancel click

			ToothPart tp = argsMayBeNull.ObjectPartInfo.obj as ToothPart;
			if( tp == null )
				return;
			// Clicks on markers, freeformable parts and parts belonging to both jaws do not
			// select.
			if( tp.PartType == ToothPartType.MarkerToothSelectedOverlay || ToothPartTypeCollection.Marker.Contains(tp.PartType) )
				return;
			if( tp.FreeformingAllowed )
				return;
			if(tp.IsUpper == true && tp.IsLower == true)
				return;
			
			if(ToothSelectionAllowedCheck != null)
			{
				bool toothSelectionNotAllowed = false;
				ToothSelectionAllowedCheck(tp, ctrlPressed, shiftPressed, ref toothSelectionNotAllowed);
				if( toothSelectionNotAllowed )
					return;
			}

			// While a freeform button is active, clicking a part that touches any tooth with a
			// freeformable part cancels the whole click.
			bool freeFormButtonIsActive = Scene.FreeformButtons == 0 ? false : true;

			List<Tooth> teeth = new List<Tooth>();
			foreach (Tooth x in tp.Teeth)
			{
				if( freeFormButtonIsActive)
				{
					bool teethLegal = true;
					foreach(ToothPart dt in x.Parts)
					{
						if(dt.FreeformingAllowed == true )
							teethLegal = false;
					}
					if(teethLegal == false)
						return;
				}
				
				// For a part shared by several teeth, other than the listed base, scan, connector,
				// bridge and divider types, a tooth is left out when it has its own visible
				// single-tooth collider part. Such a tooth is selected by clicking that part
				// instead.
				if( tp.Teeth.Count > 1 )
				{
					if(
						!ToothPartTypeCollection.MergedBridgesOrWaxups.Contains( tp.PartType ) &&
						
						tp.PartType != ToothPartType.BaseGingiva &&
						tp.PartType != ToothPartType.BaseLowerJaw &&
						tp.PartType != ToothPartType.BaseUpperJaw &&
						!ToothPartTypeCollection.ScanDataOfJaw.Contains( tp.PartType ) &&
						!ToothPartTypeCollection.ConnectingParts.Contains( tp.PartType ) &&
						tp.PartType != ToothPartType.NailOrCoating &&
						tp.PartType != ToothPartType.GingivaDividerLeft &&
						tp.PartType != ToothPartType.GingivaDividerRight
					)
					{
						bool freeFormVisibleAndMouseCollider = false;
						foreach(ToothPart dt in x.Parts)
						{
							if( (dt.Visible == true && dt.VertexCount > 0 && dt.Teeth.Count == 1 && dt.IsMouseCollider != MouseColliderState.NeverIsMouseCollider) )
							{
								freeFormVisibleAndMouseCollider = true;
								break;
							}
						}
						if(freeFormVisibleAndMouseCollider == true )
							continue;
					}
				}
				teeth.Add(x);
			}

			if(teeth.Count == 0)
				return;
			
		
			try
			{
				ToothSorter.SortTeethAlongJaw( teeth );

				// A plain click first clears every tooth outside the clicked set.
				if( ctrlPressed == false && shiftPressed == false )
				{
					foreach(Tooth tooth in Jaw.Teeth)
					{
						if(!teeth.Contains(tooth))
							tooth.Selected = false;
					}
				}

				Tooth lastSelectedToothClickLower = m_LastSelectedToothClickLower, lastSelectedToothClickUpper = m_LastSelectedToothClickUpper;
				bool? newSelectionInverseStateForAll = null;
				// The clicked teeth share one state, or count as unselected when mixed. Every
				// clicked tooth is then set to the opposite, so one selected and one unselected
				// tooth both become selected.
				bool? selectionStateForAllTeethBeforeClick = teeth[0].Selected;
				foreach(Tooth tooth in teeth)
				{
					if( selectionStateForAllTeethBeforeClick != tooth.Selected )
					{
						selectionStateForAllTeethBeforeClick = null;
						break;
					}
				}
				if( selectionStateForAllTeethBeforeClick == null )
					selectionStateForAllTeethBeforeClick = false;
				
				foreach(Tooth tooth in teeth)
				{
					if(tooth != null)
					{
						if( newSelectionInverseStateForAll == null )
						{
							if( selectionStateForAllTeethBeforeClick == null )
								selectionStateForAllTeethBeforeClick = tooth.Selected;
							tooth.Selected = !selectionStateForAllTeethBeforeClick.Value;
							newSelectionInverseStateForAll = tooth.Selected;
						}
						else
						{
							tooth.Selected = newSelectionInverseStateForAll.Value;
						}
						// The last click per jaw is updated before range selection. The previous
						// values were saved above, so the range can run from the previous click to
						// this one.
						if(tooth.IsLower != false )
							m_LastSelectedToothClickLower = tooth;
						if(tooth.IsUpper != false )
							m_LastSelectedToothClickUpper = tooth;
							
						argsMayBeNull.IgnoreFurtherEvents = true;
					}
				}		
				
				if( ctrlPressed == false && shiftPressed == false )
				{
					// True when the earlier selection differs from the clicked set. When the
					// clicked teeth were unselected and the earlier selection was exactly this
					// set, every other tooth is cleared.
					bool allTeethHaveSameChangedDespiteShift = selectionBeforeList.Count != teeth.Count || selectionBeforeList.Any(iA => teeth.Contains(iA) == false) || teeth.Any(iB => selectionBeforeList.Contains(iB) == false);
					
					if( selectionStateForAllTeethBeforeClick.Value == false )
					foreach(Tooth tooth in Jaw.Teeth)
					{
						if( !teeth.Contains(tooth) )
						if( !allTeethHaveSameChangedDespiteShift)
						{
							tooth.Selected = false;
						}
					}
				}

				if( shiftPressed && newSelectionInverseStateForAll.HasValue)
				{
					// Shift range selection runs once per jaw, 0 for lower and 1 for upper, and
					// only if that jaw had an earlier click on a different tooth.
					for(int lowerToUpper = 0; lowerToUpper < 2; ++lowerToUpper)
					{
						Tooth thisToothClick = lowerToUpper == 0 ? lastSelectedToothClickLower : lastSelectedToothClickUpper;
						Tooth lastSelectedToothClick = lowerToUpper == 0 ? m_LastSelectedToothClickLower : m_LastSelectedToothClickUpper;
						if( thisToothClick != lastSelectedToothClick && thisToothClick != null && lastSelectedToothClick != null )
						{
							List<Tooth> jaw = Jaw.TeethOfSameJaw( lowerToUpper == 1 ? true : false );
							ToothSorter.SortTeethAlongJaw(jaw);
							
							int idx1 = jaw.IndexOf( thisToothClick );
							int idx2 = jaw.IndexOf( lastSelectedToothClick );
							
							// Teeth from the lower index up to, but not including, the higher one
							// get the new state, and clicked teeth are skipped. For example,
							// previous at 2 and new at 5 sets 2, 3 and 4, and tooth 5 was set by
							// the click.
							if(idx1 >= 0 && idx2 >= 0 && idx1 != idx2)
							{
								if(idx1 < idx2)
								{
									for(int toothIndex = idx1; toothIndex < idx2; ++ toothIndex)
									{
										if( teeth.Contains(jaw[toothIndex]) )
											continue;
										jaw[toothIndex].Selected = !selectionStateForAllTeethBeforeClick.Value;
									}
								}
								else if(idx2 < idx1)
								{
									for(int toothIndex = idx2; toothIndex < idx1; ++ toothIndex)
									{
										if( teeth.Contains(jaw[toothIndex]) )
											continue;
										jaw[toothIndex].Selected = !selectionStateForAllTeethBeforeClick.Value;
									}
								}
							}
						}
					}
				}
				
			}
			finally
			{
				// Runs even when the toggling throws, so the jaw always records the part of the
				// last selection click that reached this point.
				Jaw.SelectedTeethPartInfoLast = argsMayBeNull.ObjectPartInfo;
			}
		}

		public event EventHandler OnDisableToothSelectionChanged;
		/// <summary>
		/// Mirrors the jaw's disabled-selection state into the scene's display, then forwards the
		/// event to this manager's own subscribers.
		/// </summary>
		private void m_Jaw_OnDisableToothSelectionChanged(object sender, EventArgs e)
		{
			if(Scene != null && Jaw != null)
			{
				if( Jaw.ToothSelectionDisabled )
				{
					Scene.VisualizeSelectedDisabled = true;
				}
				else
				{
					Scene.VisualizeSelectedDisabled = false;
				}
			}
			if( OnDisableToothSelectionChanged != null )
				OnDisableToothSelectionChanged( sender, e );	
		}

		/// <summary>
		/// Turns off the touch-screen toggle buttons in the main scene and in every secondary scene
		/// view.
		/// </summary>
		public void TouchScreenResetToggleButtons()
		{
			if( Scene != null)
				Scene.SetTouchScreenButtonStateAllOff();
				
			foreach(SecondarySceneViewControl c in SecondarySceneViewControl.SecondarySceneViewControls)
				if(c.SceneSecondary != null)
					c.SceneSecondary.SetTouchScreenButtonStateAllOff();
		}
		
		/// <summary>
		/// Holds one processor's precomputed applicable teeth and priority. Priority stays null
		/// when the processor is blocked by SmileDesign or throws, and
		/// CreateToothProcessorContextMenu skips such results.
		/// </summary>
		public class PrefetchProcessorPrioritiesMultithreadedResult
		{
			public int? Priority;
			public List<Tooth> ApplicableTeeth;
			public IProcessor Processor;
			
			public PrefetchProcessorPrioritiesMultithreadedResult(IProcessor proc, List<Tooth> teeth, ObjectPartInfo StartLocationInfoOrNull, bool isSmileDesignOpen)
			{
				int prio = -1;
				// StartLocationInfo is set for the evaluation and cleared at the end even after an
				// error, so the processor does not keep the click location.
				proc.StartLocationInfo = StartLocationInfoOrNull;
				Processor = proc;
				try
				{
					if(isSmileDesignOpen == true && ProcessorIsCompatibleWithSmileDesignOpen.IsDefinedForProcessor(proc.GetType()) == false)
					{
						ApplicableTeeth = new List<Tooth>();
						prio = -1;
					}
					else
					{
						ApplicableTeeth = proc.GetApplicableTeeth(teeth, ref prio);
							
						// Same rule as in the single-threaded path: with several teeth and a
						// priority of 0 or less, the applicable list is emptied.
						if( proc.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable == true )
						if( ApplicableTeeth != null && ApplicableTeeth.Count != 1 && prio <= 0 )
							ApplicableTeeth.Clear();					
						
						Priority = prio;
					}
				}
				catch( Exception ex)
				{
					ErrorReporting.HandleException(new Exception("PrefetchProcessorPrioritiesCrashed(ProcType=" + proc.GetType()?.ToString() + ")", ex), false);
				}
				proc.StartLocationInfo = null;
			}
		}
		
		/// <summary>
		/// Evaluates every candidate processor either one after another or through
		/// IProcessor.RunFunctionOnObjects. The SmileDesign state is read once up front, so all
		/// evaluations use the same value. Callers find results by processor, so their order is not
		/// relied on.
		/// </summary>
		public static List<PrefetchProcessorPrioritiesMultithreadedResult> PrefetchProcessorPriorities(List<IProcessor> candidates, List<Tooth> teeth, ObjectPartInfo StartLocationInfoOrNull, bool? IsSmileDesignOpenOrNull, bool allowMultiThreading)
		{
			if( IsSmileDesignOpenOrNull == null)
				IsSmileDesignOpenOrNull = SmileDesignInterfaceHelper.IsSmileDesignOpen;

			List<PrefetchProcessorPrioritiesMultithreadedResult> result = new List<PrefetchProcessorPrioritiesMultithreadedResult>();
			if( !allowMultiThreading || !Config.ApplicationSettings.PrefetchProcessorPrioritiesAllowMultiThreaded)
			{
				foreach(IProcessor proc in candidates)
				{
					PrefetchProcessorPrioritiesMultithreadedResult res = new PrefetchProcessorPrioritiesMultithreadedResult( proc, teeth, StartLocationInfoOrNull, IsSmileDesignOpenOrNull.Value);
					result.Add( res );
					
				}
			}
			else
			{
				List<PrefetchProcessorPrioritiesMultithreadedResult> multi = IProcessor.RunFunctionOnObjects( candidates, proc => new PrefetchProcessorPrioritiesMultithreadedResult(proc, teeth, StartLocationInfoOrNull, IsSmileDesignOpenOrNull.Value) );
				
				// A null result from the parallel run leaves the list empty, and every processor
				// is then skipped in the menu.
				if( multi != null)
					result.AddRange( multi );
			}
			
			return result;
		}
	}
#pragma warning restore CA1506
}
