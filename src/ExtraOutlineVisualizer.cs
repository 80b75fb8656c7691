/*
 * Outlines any viewer object whose mesh can be shared by attaching a child that reuses that mesh
 * and renders it with the "Outline" effect. The base class handles attaching, sharing the mesh and
 * tracking the parent's events. The static methods add a global setting and an outline-support
 * check to the base helpers, with no restriction on part type. It also owns the lookup of the
 * context-menu position that CervicalBorderVisualizer uses too.
 */
using DentalBaseDotNet;
using DentalData;
using System.Collections.Generic;

namespace DentalHelperLib {
	/// <summary>
	/// A <see cref="ViewerObject"/> that displays another <see cref="ViewerObject"/> with a line in the specified color.
	/// </summary>
	public sealed class ExtraOutlineVisualizer : ChildViewerObjectWithSharedMeshFromParent {

		/// <summary>
		/// Constructing an instance attaches it to the parent, so creating one is enabling it.
		/// </summary>
		public ExtraOutlineVisualizer(ViewerObject parent) : base(parent) {
		}

		#region Public Static
		/// <param name="parent">To determine if visualization is possible we need a parent at this time.</param>
		/// <returns>Is the visualization allowed in general and can this parent have it enabled.</returns>
		public static bool IsVisualizationAllowed(ViewerObject parent) {
			// Unlike the cervical border, any parent that passes IsVisualizationPossible
			// qualifies, not only certain tooth parts.
			return DentalData.Config.ApplicationSettings.ExtraOutlineVisualizationAllowed && Viewer.OutlineSupported && IsVisualizationPossible(parent);
		}

		public static bool IsVisualizationEnabled(ViewerObject parent) {
			return IsVisualizationEnabled<ExtraOutlineVisualizer>(parent);
		}

		public static void SetVisualizationEnabled(ViewerObject parent, bool enable) {
			// A disallowed parent is forced to disabled, so any existing outline is disposed.
			if(IsVisualizationAllowed(parent) == false) enable = false;
			SetVisualizationEnabled<ExtraOutlineVisualizer>(parent, enable);
		}

		public static void ToggleVisualizationEnabled(List<ViewerObject> parents) {
			// Disallowed parents are filtered out before the toggle, so they neither decide the
			// common state nor change.
			ToggleVisualizationEnabled<ExtraOutlineVisualizer>(parents?.FindAll(p => IsVisualizationAllowed(p)));
		}

		/// <summary>
		/// Looks up the "VisualProperties" item and finds the first drop-down entry whose
		/// ObjectPartInfo tag is "LineVizTag". It returns null if the menu, the item or the tag is
		/// absent. Callers insert at index + 1; for example, a tag at index 3 puts the new entry at
		/// 4.
		/// </summary>
		public static (System.Windows.Forms.ToolStripMenuItem visualPropertiesItem, int index)? FindVisualPropertiesMenuEntryInsertionPosition(System.Windows.Forms.ToolStripItemCollection objectItem) {
			if(objectItem == null) return null;
			var toolStripMenuItem = objectItem["VisualProperties"] as System.Windows.Forms.ToolStripMenuItem;
			if (toolStripMenuItem == null) return null;
			int index = -1;
			for (int i = 0; i < toolStripMenuItem.DropDownItems.Count; i++) {
				// Entries whose Tag is not an ObjectPartInfo holding a string give null and are
				// skipped.
				string tag = (toolStripMenuItem.DropDownItems[i].Tag as ObjectPartInfo)?.Tag as string;
				if (tag != null && tag == "LineVizTag") {
					index = i;
					break;
				}
			}
			if (index < 0) return null;
			return (toolStripMenuItem, index);
		}

		public static void InsertVisualPropertiesMenuEntry(System.Windows.Forms.ToolStripItemCollection objectItem, ObjectPartInfo objPart) {
			if(objectItem == null || objPart == null || objPart.obj == null) return;
			if(IsVisualizationAllowed(objPart.obj) == false) return;
			var toolStripMenuItemAndIndex = FindVisualPropertiesMenuEntryInsertionPosition(objectItem);
			if (toolStripMenuItemAndIndex == null) return;
			(System.Windows.Forms.ToolStripMenuItem visualPropertiesItem, int index) = toolStripMenuItemAndIndex.Value;
			// The click handler toggles only this parent through the base helper, which checks
			// only IsVisualizationPossible.
			var rendererItem = new System.Windows.Forms.ToolStripMenuItem("ExtraOutlineVisualization", null, (sender, eventargs) => { ToggleVisualizationEnabled<ExtraOutlineVisualizer>(objPart.obj); }, "ExtraOutlineVisualization");
			visualPropertiesItem.DropDownItems.Insert(index + 1, rendererItem);
			// The checkmark reflects the state when the menu is built and is not updated
			// afterwards.
			rendererItem.Checked = IsVisualizationEnabled<ExtraOutlineVisualizer>(objPart.obj);
		}
		#endregion

		#region Private methods
		protected override void OnFirstInit() {
			base.OnFirstInit();
			// The colour lookup goes from the "ExtraOutline.<PartType>" key to "ExtraOutline", and
			// then to white.
			ColorDiffuse = DentalData.Config.ColorParams.GetColor("ExtraOutline", System.Drawing.Color.White);
			if(Parent is ToothPart toothPart) {
				ColorDiffuse = DentalData.Config.ColorParams.GetColor("ExtraOutline." + toothPart.PartType, ColorDiffuse);
			}
			LineThickness = DentalData.Config.ApplicationSettings.ExtraOutlineVisualizationLineWidth;  //[px]
			RenderDepthOffset = Parent.RenderDepthOffset;
			// Copies the parent's depth offsets and adds 0.001 world units, so the outline is
			// drawn at a slightly different depth from the parent.
			RenderDepthOffsetInWorldUnits = Parent.RenderDepthOffsetInWorldUnits + 0.001;
		}

		protected override void OnSharedMeshCreated() {
			base.OnSharedMeshCreated();
			// Runs once the shared mesh exists, since the base class calls this hook only after
			// sharing succeeds.
			SetRenderEffect("Outline");
		}
		#endregion
	}
}
