/*
 * Mirrors objects of the primary implant-planning scene into a secondary view. AddObject builds or
 * requests a secondary counterpart for a primary viewer object, choosing by kind: implant, anchor
 * pin, nerve, safety-distance or collision part, cloned object, or child part sharing the primary
 * mesh. It then adjusts naming, colour, mesh sharing and panorama mapping. secondaryView holds the
 * primary-to-secondary pairing that GetSecondary and GetPrimary query, and that later calls use to
 * find existing copies. RemoveObject undoes attachments and the pairing, and other helpers
 * recolour copies, set implant pickability, draw a cursor ball in the primary scene and pick tooth
 * parts under a mouse ray.
 */
namespace DentalHelperLib
{
	/// <summary>
	/// Interaktionslogik für ImplantPlanningView.xaml
	/// </summary>
	public partial class ImplantPlanningView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		/// <summary>
		/// Creates a copy of the DentalBaseDotNet.ViewerObject in the secondary view; registers it to the ImplantPlanningViewControl to make it automatically update
		/// </summary>
		public DentalBaseDotNet.ViewerObject AddObject(DentalBaseDotNet.ViewerObject primaryViewerObject)
		{
			// Without a secondary view there is nowhere to put a copy, so null is returned and
			// nothing is registered.
			if (secondaryView == null) return null;
			// A primary that is already paired gets its existing copy back, so a second call does
			// not build a duplicate.
			if (GetSecondary(primaryViewerObject) != null) return GetSecondary(primaryViewerObject);
			// Null for every viewer object that is not a ToothPart; many branches below test this
			// cast instead of the original object.
			DentalData.ToothPart primaryToothPart = primaryViewerObject as DentalData.ToothPart;

            // The ToothPart will NOT be displayed in the second view AT ALL; Return early
            if (primaryToothPart != null && !DentalData.ToothPartTypeCollection.AllowedInImplantPlanningsSecondaryViews.Contains(primaryToothPart.PartType))
            {
                return null;
            }

			DentalBaseDotNet.ViewerObject secondaryViewerObject = null;

            // Canvas objects are never mirrored into the secondary view.
            if (primaryViewerObject is DentalBaseDotNet.CanvasObject)
            {
                return null;
            }			
			else if (this.IsPanoramic && primaryToothPart != null && !DentalData.ToothPartTypeCollection.AllowedInPanoramics.Contains(primaryToothPart.PartType))
				return null;
			else if (primaryViewerObject is DentalData.ImplantPlanning.PlanningImplant)
			{
				// The copy is created in SceneSecondary from the primary part and set up field by
				// field below.
				DentalData.ImplantPlanning.PlanningImplant newImplant = new DentalData.ImplantPlanning.PlanningImplant(primaryToothPart, this.SceneSecondary);
				if (primaryToothPart.Tooth != null)
				{
					// The copy gets its own Tooth with the same number and implant configuration,
					// so it can reach a Jaw without joining the primary's tooth.
					DentalData.Tooth newTooth = new DentalData.Tooth(primaryToothPart.Tooth.ToothNumber)
					{
						ImplantConfigSetup = primaryToothPart.Tooth.ImplantConfigSetup
					};
					newTooth.AddPart(newImplant);
					// Reads newImplant.Tooth, so this relies on AddPart having linked the implant
					// to newTooth just above.
					newImplant.Tooth.Jaw = Jaw;
				}

				// Outside panoramics the copy shares the primary mesh and is attached to the
				// primary; panoramics instead map the mesh through UpdateTransformedMesh further
				// down.
				if(!IsPanoramic)
				{					
					primaryToothPart.SetSharedMesh(newImplant, false);
					primaryViewerObject.AttachViewerObject(newImplant);
				}

                newImplant.IgnoreOcclusionTransparencyDuringMouseCollision = true;
				// Outlined whenever the view is not panoramic; a panoramic copy is outlined only
				// when the DICOM mode is not ShowVolume, e.g. panoramic plus ShowVolume gives
				// false.
				newImplant.IsInOutliningView = !IsPanoramic || (_dicomVisualizationMode != DentalBaseDotNet.VoxelationObject.VisualizationMode.ShowVolume);
				newImplant.IsInImplantCrossSectionView = ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2;
				// FocusedImplant is compared with the primary part, not with the new copy.
				newImplant.IsFocused = DentalHelperLib.ImplantPlanningHelper.FocusedImplant == primaryToothPart;
				// Registers the pair, which GetSecondary and GetPrimary depend on from now on.
				secondaryView.AddObjectManualCreatedSecondary(primaryToothPart, newImplant);
				// Must follow the registration, because the collider state compares FocusedImplant
				// with GetPrimary(part).
				this.UpdateImplantMouseColliderState(newImplant);
				secondaryViewerObject = newImplant;
			}

            else if(primaryViewerObject is DentalData.ImplantPlanning.AnchorPin)
            {
                // Same setup as the implant branch, except that the ArtificialTooth is taken over,
                // no Jaw is set and outlining depends only on IsPanoramic.
                DentalData.ImplantPlanning.AnchorPin newAnchorPin = new DentalData.ImplantPlanning.AnchorPin(primaryToothPart, this.SceneSecondary);

                DentalData.ImplantPlanning.AnchorPin primaryAnchorPin = primaryViewerObject as DentalData.ImplantPlanning.AnchorPin;
                newAnchorPin.ArtificialTooth = primaryAnchorPin.ArtificialTooth;

                if (primaryToothPart.Tooth != null)
                {
                    DentalData.Tooth newTooth = new DentalData.Tooth(primaryToothPart.Tooth.ToothNumber)
                    {
                        ImplantConfigSetup = primaryToothPart.Tooth.ImplantConfigSetup
                    };
                    newTooth.AddPart(newAnchorPin);                    
                }

                if (!IsPanoramic)
                {
                    primaryToothPart.SetSharedMesh(newAnchorPin, false);
                    primaryViewerObject.AttachViewerObject(newAnchorPin);
                }

                newAnchorPin.IgnoreOcclusionTransparencyDuringMouseCollision = true;
                newAnchorPin.IsInOutliningView = !IsPanoramic;
                newAnchorPin.IsInImplantCrossSectionView = ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection || ImplantPlanningViewType == ImplantPlanningViewType.ImplantCrossSection2;
                newAnchorPin.IsFocused = DentalHelperLib.ImplantPlanningHelper.FocusedImplant == primaryToothPart;
                secondaryView.AddObjectManualCreatedSecondary(primaryToothPart, newAnchorPin);
                this.UpdateImplantMouseColliderState(newAnchorPin);
                secondaryViewerObject = newAnchorPin;
            }
            else if (primaryToothPart != null && primaryToothPart is DentalData.ImplantPlanningNerveObject)
            {
                // A nerve copy gets its own spline curve, a copy of the mesh and the primary's
                // drawing flags.
                DentalData.ImplantPlanningNerveObject originalNerve = primaryToothPart as DentalData.ImplantPlanningNerveObject;
                DentalBaseDotNet.SplineCurveDrawingInterface newNerveSplineCurveInterface = null;
                if (originalNerve.NerveSplineCurve != null)
                {
                    // The curve is mirrored through secondaryView.AddObject, so the copy draws
                    // from a secondary curve; with no primary curve the copy is built with null.
                    newNerveSplineCurveInterface = this.secondaryView.AddObject(originalNerve.NerveSplineCurve) as DentalBaseDotNet.SplineCurveDrawingInterface;
                }

                DentalData.ImplantPlanningNerveObject newNerve = new DentalData.ImplantPlanningNerveObject(SceneSecondary, newNerveSplineCurveInterface, originalNerve.PartType, false);
                newNerve.CopyMeshFrom(originalNerve);
                newNerve.Radius = originalNerve.Radius;
                // Keeps the mesh-state flag in step: an up-to-date primary marks the copied mesh
                // as updated, otherwise the copy's mesh is invalidated.
                if (originalNerve.MeshIsUpToDate)
                {
                    newNerve.MeshWasUpdated();
                }
                else
                {
                    newNerve.InvalidateNerveMesh();
                }
                newNerve.DrawNerveMesh = originalNerve.DrawNerveMesh;
                newNerve.DrawSplineCurve = originalNerve.DrawSplineCurve;
                newNerve.UpdateVisualization();
                newNerve.IsActivated = originalNerve.IsActivated;

                if (primaryToothPart.Tooth != null)
                {
                    DentalData.Tooth newTooth = new DentalData.Tooth(primaryToothPart.Tooth.ToothNumber);
                    newTooth.AddPart(newNerve);
                }

                // Nerve copies always use the ClipCap render effect.
                newNerve.SetRenderEffect("ClipCap");                

                newNerve.ColorSpecular = originalNerve.ColorSpecular;
                // Placement and material follow the primary part.
                newNerve.MatrixToWorld = primaryToothPart.MatrixToWorld;
                newNerve.RenderMaterial = primaryToothPart.RenderMaterial;
                secondaryView.AddObjectManualCreatedSecondary(primaryToothPart, newNerve);
                // Called after the nerve is registered in the secondary view.
                UpdateMandibularNerveManipulationFlag();
                // Nerve copies can never be picked with the mouse.
                newNerve.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NotPickable;
                secondaryViewerObject = newNerve;
            }
			else
			{
				// Safety-distance and collision parts get dedicated copies instead of a shared
				// mesh.
				if (primaryToothPart != null && (primaryToothPart is DentalData.ImplantPlanning.ImplantPlanningSafetyDistanceObject || primaryToothPart is DentalData.ImplantPlanning.ImplantPlanningCollisionObject || primaryToothPart is DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject))
				{
					DentalData.ImplantPlanning.ImplantPlanningToothPart newPart = null;
					if (primaryToothPart is DentalData.ImplantPlanning.ImplantPlanningSafetyDistanceObject)
					{
						newPart = new DentalData.ImplantPlanning.ImplantPlanningSafetyDistanceObject(this.SceneSecondary);
						// The volume mesh is taken from the primary part, its iso level copied,
						// and it is always shown as a volume.
						newPart.SetVolumeMesh(primaryToothPart, true);
						newPart.SetVolumeMeshIsoLevel(primaryToothPart.GetVolumeMeshIsoLevel());
						newPart.SetVolumeMeshVisualizationMode(DentalBaseDotNet.VoxelationObject.VisualizationMode.ShowVolume);
						newPart.KeepsOriginalColorEvenOnCollision = false;
						newPart.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NotPickable;
						primaryToothPart.AttachViewerObject(newPart);

						// Links the copy to an already mirrored implant whose primary owns this
						// safety object; the loop ends at the first match, and an implant mirrored
						// later is not linked here.
						foreach (DentalBaseDotNet.ViewerObject vo in this.SceneSecondary.ViewerObjects)
                        {
							DentalData.ImplantPlanning.PlanningImplant secondaryImplant = vo as DentalData.ImplantPlanning.PlanningImplant;
							if (secondaryImplant != null)
                            {
								DentalData.ImplantPlanning.PlanningImplant primaryImplant = this.GetPrimary(secondaryImplant) as DentalData.ImplantPlanning.PlanningImplant;
								if (primaryImplant != null && primaryImplant.SafetyDistanceObject != null && primaryImplant.SafetyDistanceObject == primaryToothPart)
                                {
									secondaryImplant.SafetyDistanceObject = newPart as DentalData.ImplantPlanning.ImplantPlanningSafetyDistanceObject;
									// Overrides the false set above with the flag of the primary
									// implant.
									secondaryImplant.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = primaryImplant.KeepsOriginalColorEvenOnCollision;
									break;
                                }
                            }
                        }
					}
					if (primaryToothPart is DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject)
					{
						// Pin counterpart of the safety-distance setup above, linked to mirrored
						// anchor pins in the same way.
						newPart = new DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject(this.SceneSecondary);
						newPart.SetVolumeMesh(primaryToothPart, true);
						newPart.SetVolumeMeshIsoLevel(primaryToothPart.GetVolumeMeshIsoLevel());
						newPart.SetVolumeMeshVisualizationMode(DentalBaseDotNet.VoxelationObject.VisualizationMode.ShowVolume);
						newPart.KeepsOriginalColorEvenOnCollision = false;
						newPart.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NotPickable;
						primaryToothPart.AttachViewerObject(newPart);

						foreach (DentalBaseDotNet.ViewerObject vo in this.SceneSecondary.ViewerObjects)
						{
							DentalData.ImplantPlanning.AnchorPin secondaryPin = vo as DentalData.ImplantPlanning.AnchorPin;
							if (secondaryPin != null)
							{
								DentalData.ImplantPlanning.AnchorPin primaryPin = this.GetPrimary(secondaryPin) as DentalData.ImplantPlanning.AnchorPin;
								if (primaryPin != null && primaryPin.SafetyDistanceObject != null && primaryPin.SafetyDistanceObject == primaryToothPart)
								{
									secondaryPin.SafetyDistanceObject = newPart as DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject;
									secondaryPin.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = primaryPin.KeepsOriginalColorEvenOnCollision;
									break;
								}
							}
						}
					}
					else if(primaryToothPart is DentalData.ImplantPlanning.ImplantPlanningCollisionObject)
                    {
						// A collision copy only takes over the part type; its colour and placement
						// are set below.
						newPart = new DentalData.ImplantPlanning.ImplantPlanningCollisionObject(this.SceneSecondary);
						newPart.PartType = primaryToothPart.PartType;
					}
					

					secondaryView.AddObjectManualCreatedSecondary(primaryToothPart, newPart);
					if (primaryToothPart.Tooth != null)
                    {
						DentalData.Tooth newTooth = new DentalData.Tooth(primaryToothPart.Tooth.ToothNumber);
						newTooth.AddPart(newPart);
                    }
					if (newPart != null)
					{
						// Placement, opacity and colours are copied from the primary part.
						newPart.MatrixToWorld = primaryToothPart.MatrixToWorld;
						newPart.Opacity = primaryToothPart.Opacity;
						newPart.SetColorDiffuseAndSpecular(primaryToothPart.ColorDiffuse);
						newPart.ColorAmbient = primaryToothPart.ColorAmbient;
					}
					secondaryViewerObject = newPart;
				}
				else if (primaryToothPart == null || primaryViewerObject is DentalData.DicomScan || primaryViewerObject is DentalBaseDotNet.SplineCurveDrawingInterface || (primaryToothPart != null && DentalData.ToothPartTypeCollection.ToothPartTypesToCloneInSecondaryViews.Contains(primaryToothPart.PartType)))
				{
					// Non-tooth objects, DICOM scans, spline curves and clone-listed types are
					// copied by secondaryView.AddObject itself; unlike the other branches no
					// manual registration follows.
					secondaryViewerObject = secondaryView.AddObject(primaryViewerObject);
				}
				else
				{
					// Remaining tooth parts get a child of the primary that shares its mesh,
					// registered manually.
					DentalData.ToothPart newToothPart = new DentalData.ToothPart(primaryToothPart.PartType, this.SceneSecondary);
					primaryViewerObject.ChildObjectAdd(newToothPart, true);
					DentalBaseDotNet.MeshFactoryDotNet.CreateSharedMesh(primaryViewerObject, newToothPart, true);
					secondaryView.AddObjectManualCreatedSecondary(primaryViewerObject, newToothPart);
					secondaryViewerObject = newToothPart;
				}
			}

			// Any branch that produced nothing ends here, so the code below never sees a null
			// copy.
			if (secondaryViewerObject == null) return null;

			// Copies are marked as excluded from serialization.
			secondaryViewerObject.SerializationDisabled = true;
			// Name derives from the primary plus the view type, e.g. "Implant" in an
			// ImplantCrossSection view gives "Implant_ImplantCrossSection".
			secondaryViewerObject.NameShort = primaryViewerObject.NameShort + "_" + ImplantPlanningViewType.ToString();
			// The as-cast passes null for copies that are not ToothParts.
			UpdateOutlineThickness(secondaryViewerObject as DentalData.ToothPart);

			// Since && binds tighter than ||, this returns early for non-tooth objects other than
			// DICOM scans, and for UpperJaw parts.
			if (primaryToothPart == null && !(primaryViewerObject is DentalData.DicomScan) || (primaryToothPart != null && primaryToothPart.PartType == DentalData.ToothPartType.UpperJaw))
				return secondaryViewerObject;

			if (secondaryViewerObject is DentalData.DicomScan)
			{
				// The four density reference values (bone, air, soft, fat) are copied so the
				// secondary scan uses the same references.
				DentalBaseDotNet.VoxelationObject secondaryDicomScan = (DentalBaseDotNet.VoxelationObject)(secondaryViewerObject as DentalData.DicomScan);
				DentalData.DicomScan primaryDicomScan = primaryViewerObject as DentalData.DicomScan;
				secondaryDicomScan.SetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Bone_t, primaryDicomScan.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Bone_t));
				secondaryDicomScan.SetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Air_t,  primaryDicomScan.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Air_t));
				secondaryDicomScan.SetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Soft_t, primaryDicomScan.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Soft_t));
				secondaryDicomScan.SetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Fat_t,  primaryDicomScan.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Fat_t));
			}
			else
			{
				// Listed types were fully set up in their own branches; every other type gets
				// event wiring and, depending on the view, mesh sharing.
				switch (primaryToothPart.PartType)
                {										
					case DentalData.ToothPartType.Implant:
					case DentalData.ToothPartType.MandibularNerve:
					case DentalData.ToothPartType.MaxillaryNerve:
					case DentalData.ToothPartType.ImplantPlanningSafetyDistance:
					case DentalData.ToothPartType.AnchorPinSafetyDistance:
					case DentalData.ToothPartType.ImplantPlanningImmediateImplantAbutment:
						break;
					default:

						{							
							// Subscribes to visibility and opacity changes of the primary part.
							DentalHelperLib.ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(primaryToothPart, true);

							if(!IsPanoramic)
                            {
								// Listed types share the primary mesh and are attached to the
								// primary, as implants are.
								if(DentalData.ToothPartTypeCollection.ImplantPlanningAttachToPrimaryObjectsAndShareMeshInSecondaryViews.Contains(primaryToothPart.PartType))
								{
									secondaryViewerObject.IgnoreOcclusionTransparencyDuringMouseCollision = true;
                                    primaryToothPart.SetSharedMesh(secondaryViewerObject, true);
									primaryToothPart.AttachViewerObject(secondaryViewerObject);
								}
								// Outline-only types are drawn as intersection lines and cannot be
								// picked.
								if(DentalData.ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(primaryToothPart.PartType))
                                {
									secondaryViewerObject.SetRenderEffect("IntersectionLine");
									secondaryViewerObject.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NotPickable;
								}
							}
							else if (DentalData.ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(primaryToothPart.PartType))
                            {
								// In panoramics, register-onto types share the mesh and are drawn
								// unclipped, but are not attached to the primary.
								secondaryViewerObject.IgnoreOcclusionTransparencyDuringMouseCollision = true;
								secondaryViewerObject.AlwaysDrawUnclipped = true;
								primaryToothPart.SetSharedMesh(secondaryViewerObject, true);
							}
						}
						break;
				}

				// A null colour selects the type-based default in ChangeSecondaryToothPartColor.
				this.ChangeSecondaryToothPartColor(primaryToothPart, null);				

				if (primaryToothPart is DentalData.ImplantPlanning.ImplantPlanningToothPart && secondaryViewerObject is DentalData.ImplantPlanning.ImplantPlanningToothPart)
				{
					DentalData.ImplantPlanning.ImplantPlanningToothPart secondaryToothPart = secondaryViewerObject as DentalData.ImplantPlanning.ImplantPlanningToothPart;

					// Safety-distance copies keep the flag set in their branch or taken from their
					// implant or pin.
					if(!(secondaryToothPart is DentalData.ImplantPlanning.ImplantPlanningSafetyDistanceObject) && !(secondaryToothPart is DentalData.ImplantPlanning.AnchorPinSafetyDistanceObject))
                    {
						secondaryToothPart.KeepsOriginalColorEvenOnCollision = (primaryToothPart as DentalData.ImplantPlanning.ImplantPlanningToothPart).KeepsOriginalColorEvenOnCollision;
					}
					
					// Collision and focus state follow the primary part.
					secondaryToothPart.IsColliding = (primaryToothPart as DentalData.ImplantPlanning.ImplantPlanningToothPart).IsColliding;
					secondaryToothPart.IsFocused = (primaryToothPart as DentalData.ImplantPlanning.ImplantPlanningToothPart).IsFocused;
				}

				if (IsPanoramic)
				{
					switch (primaryToothPart.PartType)
					{
						case DentalData.ToothPartType.MandibularNerve:
						case DentalData.ToothPartType.MaxillaryNerve:
							{
								// The nerve curve is tied to the panorama, then each control point
								// is moved into secondary coordinates and the curve is rebuilt
								// from them.
								DicomObject.AssociateSplineCurveWithPanorama((secondaryViewerObject as DentalData.ImplantPlanningNerveObject).NerveSplineCurve);
								DentalData.ImplantPlanningNerveObject secondaryNerveObject = secondaryViewerObject as DentalData.ImplantPlanningNerveObject;

								System.Collections.Generic.List<DentalBaseDotNet.Vec3> curvePoints = secondaryNerveObject.NerveSplineCurve.ControlPoints;

								// Each control point is replaced in place by its secondary
								// coordinate.
								for (int i = 0; i < curvePoints.Count; i++)
								{
									DentalBaseDotNet.Vec3 controlPoint = curvePoints[i];
									DentalBaseDotNet.Vec3 transformedPoint = GetSecondaryCoordinate(controlPoint);

									curvePoints[i] = transformedPoint;
								}

								secondaryNerveObject.NerveSplineCurve.ClearControlPoints();
								System.Collections.Generic.List<DentalBaseDotNet.Vec3> curveNormals = new System.Collections.Generic.List<DentalBaseDotNet.Vec3>();
								// One normal per control point, every one of them AxisZ.
								for(int i=0; i<curvePoints.Count; i++)
									curveNormals.Add(DentalBaseDotNet.Vec3.AxisZ);
								secondaryNerveObject.NerveSplineCurve.AddControlPoints(curvePoints, curveNormals);
								// The nerve mesh is then mapped into the panorama from the primary
								// part.
								DentalBaseDotNet.PanoramaMapMesh.UpdateTransformedMesh(DicomObject, secondaryViewerObject, primaryToothPart, true, false);
							}
							break;
						case DentalData.ToothPartType.Implant:
							{								
								// Implants differ from the nerve and abutment cases only in
								// passing false as the fourth argument.
								DentalBaseDotNet.PanoramaMapMesh.UpdateTransformedMesh(DicomObject, secondaryViewerObject, primaryToothPart, false, false);
								break;
							}
						case DentalData.ToothPartType.AnchorPinMesh:
						case DentalData.ToothPartType.ImplantPlanningAbutment:
						case DentalData.ToothPartType.AnchorPin:
						case DentalData.ToothPartType.ImplantPlanningImmediateImplantAbutment:
							DentalBaseDotNet.PanoramaMapMesh.UpdateTransformedMesh(DicomObject, secondaryViewerObject, primaryToothPart, true, false);
							break;
						default:
							{
								// With a debugger attached a disallowed type throws; otherwise it
								// is ignored.
								if (System.Diagnostics.Debugger.IsAttached && !DentalData.ToothPartTypeCollection.AllowedInPanoramics.Contains(primaryToothPart.PartType))
									throw new System.Exception("This ToothPartType is not allowed in panoramics: " + primaryToothPart.PartType.ToString());
								break;
							}
					}

					// Register-onto types cannot be picked in panoramics and use the panorama
					// intersection-line effect.
					if (DentalData.ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor.Contains(primaryToothPart.PartType))
					{
						secondaryViewerObject.IsMouseCollider = DentalBaseDotNet.MouseColliderState.NotPickable;
						DicomObject.AssignPanoramaIntersectionLineRenderEffectToMesh(secondaryViewerObject);
                    }
                }

                if (DentalData.ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(primaryToothPart.PartType))
                {
                    // Outline-only types are always fully opaque, whatever the primary's opacity.
                    secondaryViewerObject.Opacity = 1d;                    
                }

                if (DentalData.ToothPartTypeCollection.DrawWithOutliningOnlyInSecondaryViews.Contains(primaryToothPart.PartType) || DentalData.ToothPartTypeCollection.DrawableAs3dOrOutliningInSecondaryViews.Contains(primaryToothPart.PartType))
                {
                    // Refreshes the outlining effect whenever an outlined or outline-capable type
                    // is added.
                    UpdateOutliningRenderEffect();
                }
            }

			
			return secondaryViewerObject;
		}

		/// <summary>
		/// Removes the secondary of a ViewerObject in the primary view
		/// </summary>
		public void RemoveObject(DentalBaseDotNet.ViewerObject vo)
		{
			

			// Nothing to undo without a secondary view or an object.
			if (secondaryView == null || vo == null) return;
			// Only primaries may be passed in; with a debugger attached a secondary throws.
			if (System.Diagnostics.Debugger.IsAttached && vo.Viewer == this.SceneSecondary) throw new System.Exception("Do not remove secondary!");
			// An unpaired object has nothing to remove.
			if (GetSecondary(vo) == null) return;
			DentalData.ToothPart primaryToothPart = vo as DentalData.ToothPart;
			DentalData.ToothPart secondaryToothPart = GetSecondary(vo) as DentalData.ToothPart;

			if(primaryToothPart != null && secondaryToothPart != null)
			{
				// Detaches the copy from the private Tooth created in AddObject.
				if (secondaryToothPart.Tooth != null)
					secondaryToothPart.Tooth.RemovePart(secondaryToothPart);

				if(!IsPanoramic && DentalData.ToothPartTypeCollection.ImplantPlanningAttachToPrimaryObjectsAndShareMeshInSecondaryViews.Contains(primaryToothPart.PartType))
				{
					// Drops the shared mesh before detaching, reversing the sharing done in
					// AddObject.
					GetSecondary(vo).SetMeshFrom(null, false, true);
					primaryToothPart.DeattachViewerObject(secondaryToothPart);
				}

				// ImplantToothPart is cleared here only while no implant is focused; otherwise the
				// Implant case further down resets the focus.
				if (IsImplantDependent && vo == ImplantToothPart && primaryToothPart.PartType == DentalData.ToothPartType.Implant && DentalHelperLib.ImplantPlanningHelper.FocusedImplant == null)
					ImplantToothPart = null;
			}

			// The pairing is removed only after the detaching above, which still needs
			// GetSecondary.
			secondaryView.RemoveObject(vo);
			if(primaryToothPart != null && secondaryToothPart != null)
			{
				
				switch(primaryToothPart.PartType)
				{
					case DentalData.ToothPartType.MandibularNerve:
					case DentalData.ToothPartType.MaxillaryNerve:
						// A nerve's curve copy is removed by a recursive call, which ends this
						// method.
						DentalData.ImplantPlanningNerveObject nerve = vo as DentalData.ImplantPlanningNerveObject;
						if (nerve != null && nerve.NerveSplineCurve != null)
						{
							this.RemoveObject(nerve.NerveSplineCurve);
							return;
						}						
						break;
					case DentalData.ToothPartType.Implant:
						// When an implant is focused, clearing the focus takes the place of
						// clearing ImplantToothPart.
						if (IsImplantDependent && ImplantToothPart != null && ImplantToothPart == vo)
						{
							if (DentalHelperLib.ImplantPlanningHelper.FocusedImplant != null)
							{
								DentalHelperLib.ImplantPlanningHelper.FocusedImplant = null;
							}
							else
							{
								ImplantToothPart = null;
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Sets a secondary part's colour: the given colour if any, else a default chosen by part
		/// type.
		/// </summary>
		public void ChangeSecondaryToothPartColor(DentalData.ToothPart primaryToothPart, System.Drawing.Color? newColor)
		{
			DentalBaseDotNet.ViewerObject secondary = GetSecondary(primaryToothPart);
			DentalData.ToothPart secondaryToothPart = secondary as DentalData.ToothPart;
			// Leaves nothing changed when the part is unpaired or its copy is not a ToothPart.
			if (primaryToothPart == null || secondary == null || secondaryToothPart == null) return;

			// An explicit colour wins over every type-specific default.
			if (newColor != null)
			{
				secondary.SetColorDiffuseAndSpecular(newColor.Value);
			}
			else
			{
				switch (secondaryToothPart.PartType)
				{					
					case DentalData.ToothPartType.ImplantPlanningAbutment:
						// Abutment copies take the configured colour for secondary views.
						secondary.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningAbutmentColorSecondaryViews"));
						break;
					case DentalData.ToothPartType.Mandible:
					case DentalData.ToothPartType.Maxilla:
					case DentalData.ToothPartType.Cranium:
					case DentalData.ToothPartType.ImplantPlanningBloodSuppliesSecondLevelMesh:
					case DentalData.ToothPartType.ImplantPlanningBloodSuppliesFirstLevelMesh:
					case DentalData.ToothPartType.ImplantPlanningBloodVessels:
					case DentalData.ToothPartType.ImplantPlanningMaxillarySinus:
						// Bone, cranium, blood-supply, vessel and sinus copies share one
						// configured outlining colour.
						secondary.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews"));
						break;					
					case DentalData.ToothPartType.AnchorPinMesh:
						// Anchor-pin mesh copies take the configured titanium-base colour.
						secondary.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ImplantPlanningTitanBaseColorSecondaryViews"));
						break;
					// Implant and immediate-abutment copies keep their current colour.
					case DentalData.ToothPartType.Implant:
					case DentalData.ToothPartType.ImplantPlanningImmediateImplantAbutment:
						break;
					default:
						if(secondaryToothPart != null)						
							secondaryToothPart.SetColorAndOpacityByType();
						break;
				}
			}
		}

		/// <summary>
		/// Returns the DentalBaseDotNet.ViewerObject which contains the copy of primary passed to this function IF this method was called before for PRIMARY; returns null if this information is not registered
		/// </summary>
		public DentalBaseDotNet.ViewerObject GetSecondary(DentalBaseDotNet.ViewerObject primary)
		{
			// Null without a secondary view, as in GetPrimary.
			if (secondaryView == null) return null;
			return secondaryView.GetSecondary(primary);
		}

		/// <summary>
		/// Returns the primary viewer object copy obtained by AddObject for a viewer object in the secondary planning view
		/// </summary>
		public DentalBaseDotNet.ViewerObject GetPrimary(DentalBaseDotNet.ViewerObject secondary)
		{
			if (secondaryView == null) return null;
			return secondaryView.GetPrimary(secondary);
		}

		/// <summary>
		/// Draws a ball in the primary scene at the primary position that matches a secondary-view
		/// coordinate.
		/// </summary>
		private void UpdateCursorIndicatorInScenePrimary(DentalBaseDotNet.Vec3 secondaryViewCoordinate)
		{
			if (ScenePrimary == null || SceneSecondary == null) return;

			// The previous ball is cleared first, so the indicator disappears even when none is
			// drawn below.
			ImplantPlanningHelper.ScenePrimaryCanvas.ClearAllWithTag(2);

			// Nothing is drawn while a scroll position is stored, when the coordinate maps to NaN
			// or infinity, when a needed ridge spline is missing, or when the indicator is hidden.
			if (_lastScrollingMousePosition != System.Drawing.Point.Empty || GetPrimaryCoordinate(secondaryViewCoordinate, ProjectionOption.ChooseDependingOnDicomVisualizationMode).isNaN_Or_Infinity || (IsSplineDependent && !Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable) || HideCursorIndicator)
				return;

            // New canvas items get tag 2, so the next call can clear them.
            ImplantPlanningHelper.ScenePrimaryCanvas.SetTag(2);
			ImplantPlanningHelper.ScenePrimaryCanvas.AddBall(GetPrimaryCoordinate(secondaryViewCoordinate, ProjectionOption.ChooseDependingOnDicomVisualizationMode), 1f, AssignedColor);

			// Asks the primary scene to redraw soon.
			ScenePrimary.EnforceDrawSoon();
		}

		/// <summary>
		/// Updates pickability of every implant and anchor pin in the secondary scene.
		/// </summary>
		public void UpdateImplantMouseColliderStates()
		{
			foreach(DentalBaseDotNet.ViewerObject vo in SceneSecondary.ViewerObjects)
			{
				// Non-implant objects cast to null and are ignored by the callee.
				UpdateImplantMouseColliderState(vo as DentalData.ImplantPlanning.ImplantPlanningToothPart);
			}
		}

		private void UpdateImplantMouseColliderState(DentalData.ImplantPlanning.ImplantPlanningToothPart part)
		{
			// Only anchor pins and planning implants are handled.
			if (part == null || !(part is DentalData.ImplantPlanning.AnchorPin || (part is DentalData.ImplantPlanning.PlanningImplant)))
				return;

			// Freeform-capable immediate abutments keep their current collider state.
			if (part.PartType == DentalData.ToothPartType.ImplantPlanningImmediateImplantAbutment && part.FreeformingAllowed) return;

			// Pickable only when this copy's primary is the focused implant and it is visible;
			// otherwise not pickable.
			part.IsMouseCollider = (DentalHelperLib.ImplantPlanningHelper.FocusedImplant != null && DentalHelperLib.ImplantPlanningHelper.FocusedImplant == GetPrimary(part) && IsImplantVisibleToUser(part)) ? DentalBaseDotNet.MouseColliderState.Pickable : DentalBaseDotNet.MouseColliderState.NotPickable;
		}

		/// <summary>
		/// Tells whether the part lies where the user can see it in this view.
		/// </summary>
		public bool IsImplantVisibleToUser(DentalData.ImplantPlanning.ImplantPlanningToothPart part)
		{
			// Without a cut texture object, or with an empty bounding box, no part counts as
			// visible.
			if (part == null || this.CutTextureObject == null || this.CutTextureObject.BoundingBoxO.IsEmpty) return false;
			// Outside panoramic volume mode, visibility means bounding-box overlap with the cut
			// texture; panoramic volume mode treats every part as visible.
			if (!IsPanoramic || this.DicomVisualizationMode != DentalBaseDotNet.VoxelationObject.VisualizationMode.ShowVolume)
				return this.CutTextureObject.BoundingBoxO.Intersect(part.BoundingBoxO);
			else
				return true;
		}

		/// <summary>
		/// Returns the first non-ignored tooth part hit by the ray beyond the cut texture whose
		/// normal points along the ray, or null.
		/// </summary>
		public DentalData.ToothPart GetFirstVisibleAndIntersectedToothPartUnderMouseRay(DentalData.ToothPartTypeCollection ignoreTheseToothPartTypes, DentalBaseDotNet.Ray mouseRay)
		{
			// Invalid scenes, rays or ignore lists give null.
			if (SceneSecondary == null || CutTextureObject == null || ignoreTheseToothPartTypes == null || mouseRay.Origin.isNaN_Or_Infinity || mouseRay.Direction.isZeroVector || mouseRay.Direction.isNaN_Or_Infinity) return null;

#pragma warning disable CS0618 // Type or member is obsolete
			// The ray is cast only from the cut texture's distance onward, with no far limit.
			double zP = CutTextureObject.distanceTo(mouseRay.Origin);
#pragma warning restore CS0618 // Type or member is obsolete

			double zF = double.MaxValue;
			System.Collections.Generic.List<DentalBaseDotNet.ObjectPartInfo> intersectingObjectPartInfos = SceneSecondary.castRay(mouseRay, false, false, true, zP, zF);

			for (int i = 0; i < intersectingObjectPartInfos.Count; i++)
			{
				DentalData.ToothPart objectPart = intersectingObjectPartInfos[i].ViewerObject as DentalData.ToothPart;
				if (objectPart != null && !ignoreTheseToothPartTypes.Contains(objectPart.PartType))
				{
					DentalBaseDotNet.Vec3 normal = intersectingObjectPartInfos[i].NormalGlobal;
					// An unusable normal throws under a debugger; otherwise the part is returned
					// without the normal test.
					if (normal.isNaN_Or_Infinity || normal.isZeroVector)
						if (System.Diagnostics.Debugger.IsAttached)
							throw new System.Exception("No valid normal at intersection point!");
						else
							return objectPart;

					normal = normal.GetNormalized();
					// A non-negative dot product means the ray leaves the surface here, e.g.
					// normal (0,0,1) with direction (0,0,1) gives 1 and returns the part; the
					// opposite direction gives -1 and is skipped.
					if (normal.Dot(mouseRay.Direction.GetNormalized()) >= 0.0)
						return objectPart;
				}
			}

			// No intersection passed the checks.
			return null;
		}
	}
}
