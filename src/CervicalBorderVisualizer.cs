/*
 * Draws a line at the cervical border of selected tooth parts by attaching a child object that
 * shares the parent's mesh, with all lifecycle handling left to the base class. Its static methods
 * add an allowance check to the base class's generic enable, toggle and query helpers. That check
 * combines a global setting, outline support and a fixed list of part types. The context-menu
 * entry reuses ExtraOutlineVisualizer's position lookup, so it is only added when that anchor
 * entry exists.
 */
using DentalBaseDotNet;
using DentalData;
using System.Collections.Generic;

namespace DentalHelperLib {
	/// <summary>
	/// A <see cref="ViewerObject"/> that displays another <see cref="ViewerObject"/> with a line in the specified color at the cervical border.
	/// </summary>
	public sealed class CervicalBorderVisualizer : ChildViewerObjectWithSharedMeshFromParent {

		/// <summary>
		/// Constructing an instance attaches it to the parent and shares its mesh, so creating one
		/// is enabling it.
		/// </summary>
		public CervicalBorderVisualizer(ViewerObject parent) : base(parent) {
		}

		#region Public Static
		/// <param name="parent">To determine if visualization is possible we need a parent at this time.</param>
		/// <returns>Is the visualization allowed in general and can this parent have it enabled.</returns>
		public static bool IsVisualizationAllowed(ViewerObject parent) {
			// The setting, viewer outline support and a live, unshared parent mesh are all
			// required before the part type is checked.
			if (!DentalData.Config.ApplicationSettings.CervicalBorderVisualizationAllowed || !Viewer.OutlineSupported || !IsVisualizationPossible(parent)) {
				return false;
			}
			ToothPart toothPart = parent as ToothPart;
			if (toothPart == null) {
				return false;
			}
			// Only these part types qualify; other tooth parts and any parent that is not a
			// ToothPart are refused.
			switch (toothPart.PartType){
				case ToothPartType.Healthy: return true;
				case ToothPartType.MaterialGap: return true;
				case ToothPartType.Gingiva: return true;
				case ToothPartType.BarTopRestorationWaxUpGeneratedManijulation: return true;
				case ToothPartType.BarTopRestorationSteBlock: return true;
				case ToothPartType.ThimbleGingiva: return true;
				case ToothPartType.ThimbleCrown: return true;
			}
			return false;
		}

		public static bool IsVisualizationEnabled(ViewerObject parent) {
			return IsVisualizationEnabled<CervicalBorderVisualizer>(parent);
		}

		public static void SetVisualizationEnabled(ViewerObject parent, bool enable) {
			// Forcing enable to false on a disallowed parent disposes any existing border instead
			// of leaving it.
			if(IsVisualizationAllowed(parent) == false) enable = false;
			SetVisualizationEnabled<CervicalBorderVisualizer>(parent, enable);
		}

		public static void ToggleVisualizationEnabled(List<ViewerObject> parents) {
			// Disallowed parents are filtered out first, so they neither decide the common state
			// nor get changed.
			ToggleVisualizationEnabled<CervicalBorderVisualizer>(parents?.FindAll(p => IsVisualizationAllowed(p)));
		}

		public static void InsertVisualPropertiesMenuEntry(System.Windows.Forms.ToolStripItemCollection objectItem, ObjectPartInfo objPart) {
			if(objectItem == null || objPart == null || objPart.obj == null) return;
			if(IsVisualizationAllowed(objPart.obj) == false) return;
			var toolStripMenuItemAndIndex = ExtraOutlineVisualizer.FindVisualPropertiesMenuEntryInsertionPosition(objectItem);
			if (toolStripMenuItemAndIndex == null) return;
			(System.Windows.Forms.ToolStripMenuItem visualPropertiesItem, int index) = toolStripMenuItemAndIndex.Value;
			// The click handler uses the base single-parent toggle, which checks only
			// IsVisualizationPossible, not the allowance.
			var rendererItem = new System.Windows.Forms.ToolStripMenuItem("CervicalBorderVisualization", null, (sender, eventargs) => { ToggleVisualizationEnabled<CervicalBorderVisualizer>(objPart.obj); }, "CervicalBorderVisualization");
			visualPropertiesItem.DropDownItems.Insert(index + 1, rendererItem);
			// The checkmark is set once, from the state at the moment the menu is built.
			rendererItem.Checked = IsVisualizationEnabled<CervicalBorderVisualizer>(objPart.obj);
		}
		#endregion

		#region Private methods
		protected override void OnFirstInit() {
			base.OnFirstInit();
			// The colour lookup goes from the part-type key
			// "CervicalBorderVisualization.<PartType>" to the generic key, and then to white.
			ColorDiffuse = DentalData.Config.ColorParams.GetColor("CervicalBorderVisualization", System.Drawing.Color.White);
			if(Parent is ToothPart toothPart) {
				ColorDiffuse = DentalData.Config.ColorParams.GetColor("CervicalBorderVisualization." + toothPart.PartType, ColorDiffuse);
			}
			LineThickness = DentalData.Config.ApplicationSettings.CervicalBorderVisualizationLineWidth;	//[px]
			RenderDepthOffset = Parent.RenderDepthOffset;
			// Copies the parent's depth offsets and adds 0.001 world units, so the line is drawn
			// at a slightly different depth from the parent.
			RenderDepthOffsetInWorldUnits = Parent.RenderDepthOffsetInWorldUnits + 0.001;
		}

		protected override void OnSharedMeshCreated() {
			base.OnSharedMeshCreated();
			// Runs only after the shared mesh exists, because the base class calls this hook after
			// CreateSharedMesh.
			SetRenderEffect("CervicalBorder");
		}
		#endregion
	}
}
