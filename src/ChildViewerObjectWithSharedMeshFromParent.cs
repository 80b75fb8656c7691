/*
 * Base for viewer objects that attach to a parent object, reuse its mesh and follow its changes.
 * The constructor registers the instance as a child, runs OnFirstInit, shares the parent's mesh,
 * which calls OnSharedMeshCreated, and subscribes to five parent events. Dispose and parent
 * disposal undo the subscriptions and the child link. The generic static helpers treat "enabled"
 * as "a child of the derived type exists" and never create a second instance.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib {
	public class ChildViewerObjectWithSharedMeshFromParent : ViewerObject {
		/// <summary>
		/// This field is set to null once the relationship is removed, and the event handlers check
		/// for that.
		/// </summary>
		private ViewerObject _parent;

		#region Overridables
		protected virtual void OnFirstInit() {
		}

		protected virtual void OnSharedMeshCreated() {
		}
		#endregion

		#region Public Static
		protected static bool IsVisualizationEnabled<Derived>(ViewerObject parent) where Derived : ChildViewerObjectWithSharedMeshFromParent {
			if(parent == null) return false;
			// Enabled means at least one child of the exact derived type exists.
			return parent.ChildObjects.Any(obj => obj is Derived);
		}

		protected static bool IsVisualizationPossible(ViewerObject parent) {
			// A parent whose mesh is itself shared cannot serve as a source, so it is rejected
			// here.
			return parent != null && parent.Viewer != null && parent.IsDisposedViewerObject == false && parent.IsMeshObject && parent.IsMeshObjectShared == false;
		}

		protected static void SetVisualizationEnabled<Derived>(ViewerObject parent, bool enable) where Derived : ChildViewerObjectWithSharedMeshFromParent {
			if(parent == null) return;
			if(IsVisualizationPossible(parent) == false) enable = false;
			List<ViewerObject> derived = parent.ChildObjects.Where(p => p is Derived).ToList();
			if(enable) {
				// An existing instance is kept rather than duplicated.
				if(derived.Count > 0) return;
				// Will automatically add itself to parent.
				_ = Activator.CreateInstance(typeof(Derived), parent);
			} else {
				// Dispose detaches each instance from the parent and unsubscribes its handlers.
				foreach(ViewerObject obj in derived) {
					obj.Dispose();
				}
			}
		}

		protected static void ToggleVisualizationEnabled<Derived>(ViewerObject parent) where Derived : ChildViewerObjectWithSharedMeshFromParent {
			SetVisualizationEnabled<Derived>(parent, !IsVisualizationEnabled<Derived>(parent));
		}

		protected static void ToggleVisualizationEnabled<Derived>(List<ViewerObject> parents) where Derived : ChildViewerObjectWithSharedMeshFromParent {
			if(parents == null) return;
			IEnumerable<ViewerObject> validParents = parents.Where(p => IsVisualizationPossible(p));
			// If no parent can host the visualization, nothing changes and no redraw is requested.
			if(validParents.Count() == 0) return;
			//	If one of the objects has not visualization activated so all objects determine that any object misses the vizualization and all will be activated.
			bool enable = validParents.Any(p => IsVisualizationEnabled<Derived>(p) == false);
			// All parents end in the same state. For example, with three parents where one lacks
			// the visualization, all three get it; only when all have it are all cleared.
			foreach(ViewerObject p in validParents) {
				SetVisualizationEnabled<Derived>(p, enable);
			}
			// A single redraw request covers all the changes.
			parents[0].Viewer.EnforceDrawLater();
		}
		#endregion

		#region Constructor and destructor
		protected ChildViewerObjectWithSharedMeshFromParent(ViewerObject parent) : base(parent.Viewer) {
			_parent = parent;
			// The object is derived from its parent and is excluded from serialization.
			SerializationDisabled = true;
			if(_parent == null) return;
			IsMouseCollider = MouseColliderState.NotPickable;
			IsMouseColliderVisibilityHotkeyBehavior = MouseColliderVisibilityHotkeyBehavior.UnifyWithParent;
			// The name is the runtime type name followed by the parent's short name.
			NameShort = GetType() + _parent.NameShort;
			_parent.ChildObjectAdd(this, true);
			// Derived settings such as colour are applied before the mesh is shared and the render
			// effect is set.
			OnFirstInit();
			InitializeSharedMesh();
			// Each subscription here is matched by an unsubscribe in
			// RemoveChildParentRelationship.
			_parent.OnRemoveObjectFromViewer += OnParentRemoveObjectFromViewer;
			_parent.OnMeshChanged += OnMeshChangedHandler;
			_parent.OnObject3DReferenceChanged += ParentObject3DChanged;
			_parent.OnVisibilityChanged += OnParentVisibilityChanged;
			_parent.OnOpacityChanged += OnParentOpacityChanged;
		}

		protected override void Dispose(bool disposing) {
			if(disposing) {	
				// Leaves the viewer and detaches from the parent before the base disposal runs.
				IsAddedToViewer = false;
				RemoveChildParentRelationship();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Public properties
		protected ViewerObject Parent { get { return _parent; } }
		#endregion

		#region Protected methods
		protected virtual void OnParentVisibilityChanged(ViewerObject obj) {

		}

		protected virtual void OnParentOpacityChanged(ViewerObject obj) {

		}
		#endregion

		#region Private methods
		private void InitializeSharedMesh() {
			if(_parent == null || _parent.IsMeshObject == false) {
				// Without a parent mesh the child gets an empty mesh and is not marked as added to
				// the viewer.
				SetMeshToEmptyNewMesh();
				return;
			}
			MeshFactoryDotNet.CreateSharedMesh(_parent, this);

			// The child is marked as added only when sharing succeeded, and only then does the
			// derived hook run.
			IsAddedToViewer = true;

			OnSharedMeshCreated();
		}

		private void RemoveChildParentRelationship() {
			if(_parent == null) return;
			_parent.OnRemoveObjectFromViewer -= OnParentRemoveObjectFromViewer;
			_parent.OnMeshChanged -= OnMeshChangedHandler;
			_parent.OnObject3DReferenceChanged -= ParentObject3DChanged;
			_parent.OnVisibilityChanged -= OnParentVisibilityChanged;
			_parent.OnOpacityChanged -= OnParentOpacityChanged;
			_parent.ChildObjectRemove(this);
			// Clearing the reference makes later handler calls and repeated removals stop at their
			// null checks.
			_parent = null;
		}

		private void OnParentRemoveObjectFromViewer(ViewerObject obj) {
			// The child detaches only if the parent is gone or being disposed; otherwise it stays
			// subscribed and can share the mesh again later.
			if(_parent == null || _parent.IsDisposedViewerObjectOrIsDisposalInProgress) {
				IsAddedToViewer = false;
				RemoveChildParentRelationship();
			}
			SetMeshToEmptyNewMesh();
		}

		private void ParentObject3DChanged(ViewerObject objThatChanged) {
			// When the parent can no longer host it, the mesh is emptied, and the child leaves the
			// viewer only if the parent is already detached.
			if(IsVisualizationPossible(_parent) == false) {
				SetMeshToEmptyNewMesh();
				if(_parent == null) IsAddedToViewer = false;
				return;
			}
			// Re-adds itself to the parent and copies the parent's world matrix so it follows the
			// new 3D object.
			ChildObjectRemoveFromParent();
			_parent?.ChildObjectAdd(this, false);
			MatrixToWorld = _parent.MatrixToWorld;
			if(IsSharedMeshOf(_parent) == false) {
				InitializeSharedMesh();
			}
		}

		/// <summary>
		/// The mesh is shared again only when the parent's current mesh is no longer the one this
		/// child shares.
		/// </summary>
		private void OnMeshChangedHandler(ViewerObject objThatChanged, bool a, bool _1, bool _2, int _3, ref bool _4) {
			if(_parent == null) {
				SetMeshToEmptyNewMesh();
				IsAddedToViewer = false;
				return;
			}
			if(_parent.IsMeshObject == false) {
				SetMeshToEmptyNewMesh();
				return;
			}
			if(IsSharedMeshOf(_parent) == false) {
				InitializeSharedMesh();
			}
		}
		#endregion
	}
}
