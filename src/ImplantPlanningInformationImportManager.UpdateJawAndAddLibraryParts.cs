using ImplantPlanningInfoFile;
using DentalConfig;
using DentalProcessors.Models.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

using DentalData.ImplantPlanning;

namespace DentalHelperLib
{
	public partial class ImplantPlanningInformationImportManager
	{
		/// <summary>
		/// apply ImplantPlanningInformation(information about teeth, reconstructions, implants, implant connections, registration information) to a given jaw (in ImplantPlanning, whose corresponding private opposing jaw was dicomized (and transfomed by the private opposing jaw's software registration (vtk))
		/// the given jaw is modified directly, no scene is needed for this method
		/// the scene is only searched for text objects to remove stray texts from invalid teeth numbers
		/// </summary>
		/// <param name="jawToUpdate"></param>
		/// <param name="scene"></param>
		/// <param name="ipi"></param>
		/// <param name="ignoreOpposingTeeth"></param>
		public void UpdateJawWithImportedImplantPlanningInformation(Jaw jawToUpdate, Scene scene,
			ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
			bool ignoreOpposingTeeth = true,
			bool useScanCoordinateSystemForDualJawImportCase = false)
		{
			// Missing input leaves the jaw and scene unchanged, since nothing is written before
			// this check.
			if (jawToUpdate == null || jawToUpdate.Teeth == null || jawToUpdate.Teeth.Count == 0 || scene == null || ipi == null ||
				ipi.JawThatWasUsedForPlanning == null || ipi.GeneralToothInformation == null || ipi.DicomRegistrationInformation == null)
			{
				return;
			}

			jawToUpdate.HasImportedImplantPlanningInformationWithPreciseRegistration =
				ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable;
			jawToUpdate.HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates =
				useScanCoordinateSystemForDualJawImportCase;
			
			if(jawToUpdate.ImportedImplantPlanningInformationObject == null)
			{
				jawToUpdate.ImportedImplantPlanningInformationObject = new List<object>();
			}

			(jawToUpdate.ImportedImplantPlanningInformationObject as List<object>)?.Add(ipi);

			List<Tooth> justAddedToothsInIP = AddToothCreatedInImplantPlanning(jawToUpdate, ipi);

			RemoveTeethDeletedInImplantPlanning(jawToUpdate, ipi);

			//Remove wrong teeth numbers
			foreach (ViewerObject viewerObject in scene.ViewerObjects)
			{
				ViewerObjectDescriptionObject vodo = viewerObject as ViewerObjectDescriptionObject;
				if (vodo != null)
				{
					if (!jawToUpdate.Teeth.Any(t => Equals(((TextObject)vodo).Text, t.ToothNumberForDisplay)))
					{
						scene.RemoveObject(viewerObject);
					}
				}
			}

			foreach (DentalData.ImplantPlanning.ToothSetup toothSetup in ipi.GeneralToothInformation)
			{
				Tooth tooth = jawToUpdate.Teeth.Find(t => t.ToothNumber == toothSetup.ToothNumberFDI);

				if (tooth != null)
				{
					bool newToothSetupHasImplantPlanningType = ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(toothSetup.ImplantType);
					bool oldToothHadImplantPlanningType = ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(tooth.ImplantType) && !newToothSetupHasImplantPlanningType;

					if (tooth.ImplantType != toothSetup.ImplantType)
					{
						// Each changed implant type is logged with the tooth number and the old
						// and new values.
						ErrorReporting.AddSessionEvent("ImplantPlanningImportReplacesImplantType(" + $"ToothNumber={tooth.ToothNumber}, " + $"Old={tooth.ImplantType}, " + $"New={toothSetup.ImplantType})");
						tooth.ImplantType = toothSetup.ImplantType;
					}

					if (tooth.ReconstructionType != toothSetup.ReconstructionType)
					{
						ReconstructionType oldToothRecType = tooth.ReconstructionType;
						ReconstructionType newToothRecType = toothSetup.ReconstructionType;
						bool replaceToothRecType = false;

						if(oldToothRecType == ReconstructionType.none || //always replace if the original tooth recType is "none" -> no problem here!
							(Config.ApplicationSettings.ImplantPlanningMode || //the general import mode is always preferred  
							!Config.ApplicationSettings.ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject ) || //the DentalProject always preferred as well
							(oldToothRecType == ReconstructionType.full_model) || //always replace the old type with full_model, because every type including this one is not supported for full_model anyway
							oldToothHadImplantPlanningType ||//if the old tooth had an implant planning type that is no longer set, always replace
							justAddedToothsInIP.Contains(tooth)) //if the tooth was generated in the implant planning information import, do not hesitate to replace it!
						{
							//Replace the rec type for the mentioned reasons!
							replaceToothRecType = true;
						}
						else
						{
							if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(newToothRecType) &&
								!ReconstructionTypeCollection.TeethWithReconstructions.Contains(oldToothRecType))
							{
								//Replace because new rec type is defined with a real morph (denture, crown etc.) and the old one is not
								replaceToothRecType = true;
							}
							else if(oldToothRecType == ReconstructionType.removable_denture_with_id_array ||			//the reconstruction was a vdl/dentureId type
								oldToothRecType == ReconstructionType.removable_denture_with_milled_bar)			//the reconstruction was a vdl/bar type
							{
								//The dentureId types are not supported for tissue level implants
								if (tooth.ImplantType == ImplantType.tisslevel)
								{
									//A tissue level implant
									replaceToothRecType = true;
								}
							}
							else
							{
								//None of the above cases were metet, do not replace the old rec type!
								replaceToothRecType = false;
							}
						}

						//Replace the rec type, if marked so above
						if(replaceToothRecType)
						{
							ErrorReporting.AddSessionEvent("ImplantPlanningImportReplacesReconstructionType(" + $"ToothNumber={tooth.ToothNumber}, " + $"Old={tooth.ReconstructionType}, " + $"New={newToothRecType})");
							// Only the first replaced type is kept, so repeated imports still
							// remember the type that was there before any import.
							if (!tooth.RemovedReconstructionType.HasValue)
							{
								tooth.RemovedReconstructionType = oldToothRecType;
							}
							tooth.ReconstructionType = newToothRecType;
						}
					}

					// The missing part is created only to be handed to RemoveMissingMesh, and
					// RemovePart detaches it again right away.
					var missingToothPart = new ToothPart(ToothPartType.missing, scene);
					tooth.AddPart(missingToothPart);
					jawToUpdate.RemoveMissingMesh(missingToothPart);
					missingToothPart.RemovePart();
				}
			}

			if (ignoreOpposingTeeth)
			{
				// The planning jaw is compared as a lowercase enum name such as "upper" or "both".
				// Any value other than "upper", including an unknown one, makes the upper jaw the
				// one passed to SetJawAsAntagonist.
				if (ipi.JawThatWasUsedForPlanning != JawType.both.ToString().ToLowerInvariant())
				{
					var jawTypeToUpdateMissingAndImplantTeethFor = ipi.JawThatWasUsedForPlanning.Equals(JawType.upper.ToString().ToLowerInvariant()) ? JawType.lower : JawType.upper;
					ImplantPlanningHelper.SetJawAsAntagonist(jawToUpdate, jawTypeToUpdateMissingAndImplantTeethFor);
				}
			}

			if (ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignmentSpecified) //version later than 3.4 --> STL was not transformed but SceneOrientationTransformation was saved!)
			{
				// An existing valid tilt is kept. The imported orientation is taken only when the
				// current matrix is identity or holds NaN or infinity, and Identity is used when
				// the imported value is absent.
				if (jawToUpdate.TiltProjectMatrix.isIdentity || jawToUpdate.TiltProjectMatrix.isNaN_Or_Infinity)
				{
					jawToUpdate.TiltProjectMatrix = ipi.DicomRegistrationInformation.SceneOrientationTransformationAfterCTAlignment.GetValueOrDefault(Matrix4.Identity);
				}
			}
		}

		/// <summary>
		/// add all library tooth parts to the scene, i.e. - implants and anchor pins - implant macro and micro geometry data is taken from the implant data contained in the given ipi
		/// </summary>
		/// <param name="jaw"></param>
		/// <param name="scene"></param>
		/// <param name="ipi"></param>
		public void AddLibraryPartsFromImportedImplantPlanningInformationToScene(Jaw jaw, Scene scene,
			ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
			List<ImportedLibraryStateBase> plannedOrMissingImplantConfigs,
			CreateAnchorPinDelegate createAnchorPinDelegate,
			CreateDrillingChannelForImplantDelegate createDrillingChannelForImplantDelegate,
			List<ImplantPlanningInfoFile.ImplantPlanningInfo> allIPIFilesToImport)
		{
			// Only ImportedImplantLibraryState entries go to the implant step and only
			// ImportedAnchorPinLibraryState entries to the pin step, and implants are added before
			// pins.
			AddImplantPartsFromImportedImplantPlanningInformationToScene(jaw, scene, ipi,
				plannedOrMissingImplantConfigs.FindAll(iics => iics is ImportedImplantLibraryState).Cast<ImportedImplantLibraryState>().ToList(),
				allIPIFilesToImport, createDrillingChannelForImplantDelegate);

			AddAnchorPinPartsFromImportedImplantPlanningInformationToScene(jaw, scene, ipi,
				plannedOrMissingImplantConfigs.FindAll(iics => iics is ImportedAnchorPinLibraryState).Cast<ImportedAnchorPinLibraryState>().ToList(),
				createAnchorPinDelegate);
		}

		public void AddImplantPartsFromImportedImplantPlanningInformationToScene(Jaw jaw, Scene scene,
			ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
			List<DentalHelperLib.ImportedImplantLibraryState> plannedOrMissingImplantConfigs,
			List<ImplantPlanningInfoFile.ImplantPlanningInfo> allIPIFilesToImport)
		{
			// This overload passes no drilling channel delegate.
			AddImplantPartsFromImportedImplantPlanningInformationToScene(jaw, scene, ipi, plannedOrMissingImplantConfigs, allIPIFilesToImport, null);
		}

		#region AnchorPin

		/// <summary>
		/// add the anchor pins to the scene
		/// </summary>
		/// <param name="jaw"></param>
		/// <param name="scene"></param>
		/// <param name="ipi"></param>
		public void AddAnchorPinPartsFromImportedImplantPlanningInformationToScene(Jaw jaw, Scene scene,
			ImplantPlanningInfoFile.ImplantPlanningInfo ipi,
			List<ImportedAnchorPinLibraryState> plannedOrMissingAnchorPinLibrariesStates,
			CreateAnchorPinDelegate createAnchorPinDelegate)
		{
			//for each IPI Anchor pin in the given IPI file
			if (jaw == null || jaw.Teeth.Count == 0 || ipi == null || ipi.AnchorPinInfos == null ||
				ipi.AnchorPinInfos.Count == 0 || plannedOrMissingAnchorPinLibrariesStates == null || plannedOrMissingAnchorPinLibrariesStates.Count == 0 ||
				!Config.ApplicationSettings.ImplantPlanningMode || createAnchorPinDelegate == null)
			{
				return;
			}

			foreach (AnchorPinInfo anchorPinInfo in ipi.AnchorPinInfos)
			{
				//find the absent AP based on the animplant planning descriptor
				ImportedAnchorPinLibraryState exAnchorPinLibraryState =
					plannedOrMissingAnchorPinLibrariesStates.Find(state => state.PlannedAnchorPinConfigCAMDescriptor.Equals(anchorPinInfo.AnchorPinLibraryEntryDescriptor));

				// States whose config is already null, from an earlier failed creation, are
				// skipped, and pins without a matching state are ignored.
				if (exAnchorPinLibraryState != null && exAnchorPinLibraryState.PlannedAnchorPinConfig != null)
				{
					try
					{
						// The state is taken out of the list before creation, so a second
						// AnchorPinInfo with the same descriptor matches another state or none. A
						// failed state is not put back either, and its null config marks the
						// failure.
						plannedOrMissingAnchorPinLibrariesStates.Remove(exAnchorPinLibraryState);

						//injected create implant function
						AnchorPin anchorPin =
							createAnchorPinDelegate(exAnchorPinLibraryState.PlannedAnchorPinConfig, exAnchorPinLibraryState.PlannedTooth, scene, jaw,
								ipi.JawThatWasUsedForPlanning.Equals(JawType.upper.ToString().ToLowerInvariant()), new ToothProcessorException());

						if (anchorPin != null)
						{
							anchorPin.ArtificialTooth = exAnchorPinLibraryState.PlannedTooth;
							exAnchorPinLibraryState.PlannedTooth = anchorPin.Tooth;


							//Hide the safety distance for anchor pins - get better usability for the user (no unnecessary relations between implants and anchor pins)
							anchorPin.SafetyDistanceObject.Visible = false;
							anchorPin.SafetyDistanceObject.IsMouseCollider = MouseColliderState.enabled;

							//Compose the corresponding coordinate system of the Anchor pin in Viewer coordinates 
							//the important point here is we use the occlusal and implant orientation axes and the reference point in the scan coordinate system provided in the ipi file
							//If a dicom registration was performed imK we need to multiply them with the matrix of the opposing jaw registration (see next if clause)
							ImplantLibraryReferenceCoordinateSystem importedReferenceSystem =
								ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable
									? new ImplantLibraryReferenceCoordinateSystem(anchorPinInfo.AnchorPinAxisOcclusalInScanCoordinates, anchorPinInfo.AnchorPinAxisImplantOrientationInScanCoordinates, anchorPinInfo.AnchorPinReferencePointInScanCoordinates)
									: new ImplantLibraryReferenceCoordinateSystem(anchorPinInfo.AnchorPinAxisOcclusalInDicomCoordinates, anchorPinInfo.AnchorPinAxisImplantOrientationInDicomCoordinates, anchorPinInfo.AnchorPinReferencePointInDicomCoordinates);

							if (ipi.DicomRegistrationInformation.DicomRegistrationWasPerformedAndAcceptable)
							{
								//adapt the reference coordinate system
								importedReferenceSystem = importedReferenceSystem.GetTransformed(GetTransformationOfRegistrationObjectUsedForPlanning(ipi));
							}

							// The part is aligned first, and the resulting transformation is then
							// applied to the mesh. The text objects are refreshed only after
							// PinIndex is set.
							ImplantLibraryReferenceCoordinateSystem.AlignAlreadyLoadedImplantLibraryPartToSpecificReferenceCoordinateSystem(anchorPin, exAnchorPinLibraryState.PlannedAnchorPinConfig, importedReferenceSystem);
							anchorPin.ApplyTransformationToMesh();
							anchorPin.PinIndex = anchorPinInfo.ID.ToString();
							ImplantPlanningHelper.UpdateAnchorPinTextObjects();
						}
						else
						{
							ErrorReporting.AddSessionEvent("Import implant planning information: anchor pin creation for + " + exAnchorPinLibraryState.PlannedAnchorPinConfigCAMDescriptor + " failed!");
							exAnchorPinLibraryState.PlannedAnchorPinConfig = null;
						}
					}
					catch (Exception exception)
					{
						// In debugger or unit test mode the exception leaves the method and the
						// remaining pins are not processed. Otherwise the failure is logged and
						// the loop continues.
						if (Debugger.IsAttached || Config.ApplicationSettings.UnitTestMode)
						{
							throw new Exception("Import implant planning information: anchor pin creation failed! Reason: " + exception.Message);
						}
						ErrorReporting.AddSessionEvent("Import implant planning information: anchor pin creation failed!");
						exAnchorPinLibraryState.PlannedAnchorPinConfig = null;
					}
				}
			}
		}

		#endregion


		# region helpers

		/// <summary>
		/// This returns true only when the file exists, loads as XML, and its signature verifies
		/// against the public key ImplantPlanningInfoFileManager.K. Every failure is reported and
		/// gives false.
		/// </summary>
		private bool HasImplantPlanningFileValidHashSignature(string implantPlanningInfoFileToImport)
		{
			bool implantPlanningInfoFileExist;
			bool hasImplantPlanningInfoFileValidHashSignature;

			if (File.Exists(implantPlanningInfoFileToImport))
			{
				implantPlanningInfoFileExist = false;
				try
				{
					System.Xml.XmlDocument signedImplantPlanningInfoFile2 = new System.Xml.XmlDocument();
					// With no resolver, external resources referenced by the file are not fetched
					// while it loads.
					signedImplantPlanningInfoFile2.XmlResolver = null;
					signedImplantPlanningInfoFile2.Load(implantPlanningInfoFileToImport);
					// The flag separates a load failure from a signature verification failure in
					// the error report below.
					implantPlanningInfoFileExist = true;
					var verifyingPublicKey = new System.Security.Cryptography.RSACryptoServiceProvider();
					verifyingPublicKey.FromXmlString(ImplantPlanningInfoFileManager.K);
					hasImplantPlanningInfoFileValidHashSignature = DentalConfig.Crypto.XMLSignatures.VerifyXml(signedImplantPlanningInfoFile2,
							verifyingPublicKey);
				}
				catch(Exception exc)
				{
					if (!implantPlanningInfoFileExist)
					{
						ErrorReporting.HandleException(new Exception("ImplantPlanningInformationDeserializationIssue", exc), true, "FileName:" + implantPlanningInfoFileToImport);
					}
					else
					{
						ErrorReporting.HandleException(new Exception("ImplantPlanningInformationDeserializationRSAValidationIssue", exc), true, "FileName:" + implantPlanningInfoFileToImport);
					}
					hasImplantPlanningInfoFileValidHashSignature = false;
				}
				return hasImplantPlanningInfoFileValidHashSignature;
			}
			else
			{				
				ErrorReporting.HandleException(new Exception("ImplantPlanningInformationFileMissing"), true, "FileName:" + implantPlanningInfoFileToImport);
				return false;
			}
		}

		/// <summary>
		/// Create an implant with the data of the given implantInfo
		/// It is used for the case that the library entry of the implant could not be found
		/// </summary>
		/// <param name="implantInfo"></param>
		/// <returns>Implant config</returns>
		private ImplantConfig GetImplantPlaceHolderConfig(Scene scene, ImplantInfo implantInfo)
		{
			// Without connection IDs no placeholder is built, and null is returned.
			if (implantInfo == null || scene == null || implantInfo.ImplantConnectionIDs.Count == 0)
			{
				return null;
			}

			ImplantLibraryEntry implantState = new ImplantLibraryEntry();
			// The display text is the descriptor up to the first " :" plus a translated hint, e.g.
			// "Foo 4.1 : 10" gives "Foo 4.1 " followed by the hint. A descriptor without " :"
			// makes IndexOf return -1, and Substring then throws.
			implantState.DisplayInformation =
				implantInfo.ImplantLibraryEntryDescriptor.Substring(0, implantInfo.ImplantLibraryEntryDescriptor.IndexOf(" :", StringComparison.OrdinalIgnoreCase)) +
					" " + ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.PlannedLibraryFolderNameHint"];

			implantState.Add(new ImplantTypeConfig());
			implantState.TypeConfig[0].Add(new ImplantSubtypeConfig());
			implantState.TypeConfig[0].DisplayInformation = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPlaceholderTypeSubtypeLabel"];

			implantState.TypeConfig[0].SubtypeConfig[0].DisplayInformation = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPlaceholderTypeSubtypeLabel"];
			implantState.ImplantConnectionIDs = implantInfo.ImplantConnectionIDs;
			implantState.ImplantID = implantInfo.ImplantID;

			// A missing official length or diameter becomes 0. The body diameter stays null unless
			// it is specified.
			implantState.TypeConfig[0].SubtypeConfig[0].ImplantLength = implantInfo.ImplantOfficialLength ?? 0;
			implantState.TypeConfig[0].SubtypeConfig[0].ImplantPlatformDiameter = implantInfo.ImplantOfficialDiameter ?? 0;
			implantState.TypeConfig[0].SubtypeConfig[0].ImplantBodyDiameter = implantInfo.ImplantOfficialBodyDiameterSpecified ? (double?)implantInfo.ImplantOfficialBodyDiameter.Value : null;

			implantState.TypeConfig[0].SubtypeConfig[0].BoneHeightOffset = implantInfo.BoneHeightOffset;
			implantState.TypeConfig[0].SubtypeConfig[0].BoneLevelToCatalogOffset = implantInfo.BoneLevelToCatalogOffset;
			implantState.TypeConfig[0].SubtypeConfig[0].ReferenceHeightOffset = implantInfo.ReferenceHeightOffset;
			implantState.TypeConfig[0].SubtypeConfig[0].RotationLockCount = implantInfo.RotationLockCount;
			implantState.TypeConfig[0].SubtypeConfig[0].ReferenceRotationOffset = implantInfo.ReferenceRotationOffset;
			implantState.TypeConfig[0].SubtypeConfig[0].RotationMarkerToReferenceOffset = implantInfo.RotationMarkerToReferenceOffset;

			// The inverse maps Dicom coordinates into implant geometry space. Axes go through
			// MultDirMatrix, which applies no translation, while the reference point uses the full
			// matrix.
			Matrix4 matrixScanToImplantGeometry = implantInfo.MatrixImplantGeometryInDicomCoordinates.GetValueOrDefault().Inverse();
			ImplantLibraryReferenceCoordinateSystem importedReferenceSystem =
				new ImplantLibraryReferenceCoordinateSystem(matrixScanToImplantGeometry.MultDirMatrix(implantInfo.ImplantAxisOcclusalInDicomCoordinates), matrixScanToImplantGeometry.MultDirMatrix(implantInfo.ImplantAxisImplantOrientationInDicomCoordinates), matrixScanToImplantGeometry * implantInfo.ImplantReferencePointInDicomCoordinates);

			//1. no rotation marker available in ipi
			implantState.ImplantForImplantPlanningFilename = _placeholderMeshWithoutRotationMarkerExist ? _placeholderMeshWithoutMarkerFileName : _cylinderMeshWithoutMarkerFileName;

			//2. a rotation marker is available
			if (implantInfo.ImplantRotationMarkerDirectionInDicomCoordinatesSpecified)
			{
				implantState.ImplantForImplantPlanningFilename = _placeholderMeshWithRotationMarkerExist ? _placeholderMeshWithMarkerFileName : _cylinderMeshWithMarkerFileName;
			}

			// Placeholder entries point to the "Placeholder" folder under the library directory.
			implantState.FullDirectoryName = Path.Combine(ImplantLibrary.LibDir, "Placeholder");

			implantState.Keyword = implantState.DisplayInformation;
			implantState.AxisOcclusal = importedReferenceSystem.AxisOcclusal;
			// The orientation axis is rotated about the occlusal axis by minus
			// ReferenceRotationOffset, converted from degrees to radians (90 gives -π/2). A
			// missing offset counts as 0 and leaves the axis unchanged.
			implantState.AxisAsymmetric = Matrix4.Rotation(importedReferenceSystem.AxisOcclusal
				, -((implantInfo.ReferenceRotationOffset ?? 0) / 180.0) * Math.PI).MultDirMatrix(importedReferenceSystem.AxisImplantOrientation);
			implantState.LibraryType = ImplantLibraryType.ALL;

			// The placeholder entry is marked as verified up front, since it is built in memory
			// and has no library files behind it.
			implantState.CacheVerified = true;

			var placeHolderConfig = new ImplantConfig();
			placeHolderConfig.SetSelectedRecursive(implantState.TypeConfig[0].SubtypeConfig[0]);

			// This sets the private field _warningDisplayed through reflection. If that field is
			// renamed, GetField returns null and SetValue throws a NullReferenceException.
			placeHolderConfig.GetType().GetField("_warningDisplayed", System.Reflection.BindingFlags.NonPublic |
												  System.Reflection.BindingFlags.Instance).
					SetValue(placeHolderConfig, true);

			// The config counts as signed only when a signature was specified, was reported
			// correct, and is not on the recalled list.
			placeHolderConfig.IsSigned =
				implantInfo.ImplantLibrarySignatureWasCorrect.GetValueOrDefault(false) && implantInfo.ImplantLibrarySignatureSpecified &&
				!RecalledLibrarySignatureManager.IsRecalledLibrarySignature(implantInfo.ImplantLibrarySignature, LibrarySignatureType.Implant);

			if (implantInfo.ImplantSecondaryReferencePointInDicomCoordinatesSpecified)
			{
				//the parts 
				//1. original dicom coordinate system = D
				var primaryReferenceSystemParts = new ImplantLibraryReferenceCoordinateSystem(placeHolderConfig, false, false);
				//2. undo implant planning coordinate system
				var undoImplantPlanningSystem = new ImplantLibraryReferenceCoordinateSystem(implantInfo.ImplantAxisOcclusalInDicomCoordinates,
					implantInfo.ImplantAxisImplantOrientationInDicomCoordinates,
					implantInfo.ImplantReferencePointInDicomCoordinates);
				//3. transformed system (to secondary implant reference point)
				var importedTransformedReferenceSystem = new ImplantLibraryReferenceCoordinateSystem(implantInfo.ImplantSecondaryAxisOcclusalInDicomCoordinates, implantInfo.ImplantSecondaryAxisImplantOrientationInDicomCoordinates,
					implantInfo.ImplantSecondaryReferencePointInDicomCoordinates);

				//transformation for the empty (identity) implant  
				//1. from D to the planning reference system
				//2. add transformation of the connection 
				//3. after this transformation (the sum = matrixToSecondaryConnection) we have all a transformation D -> ConnectionCoordinateSystem
				implantState.MatrixToSecondaryConnection = primaryReferenceSystemParts.GetTransformationTo(importedTransformedReferenceSystem.GetTransformed(undoImplantPlanningSystem.GetTransformationTo(primaryReferenceSystemParts)));
			}

			return placeHolderConfig;
		}

		/// <summary>
		/// check for both placeholder meshes the compatibility to node com 
		/// if it is not possible to create a valid placeholder mesh the schema is invalid
		/// if at least one placeholder mesh were created, dependent on which possible, the rotation marker (non symmetrical placeholder) will be created or used otherwise
		/// (if the basic placeholder mesh was used __WithoutRotationMarker__ otherwise __WithRotationMarker__)
		/// </summary>
		private bool CheckAndCreateImplantPlaceholderMeshes(Scene scene)
		{
			//check at first if no mesh is available
			if (!CheckForExistingPlaceholderMeshes(scene, _placeholderFullDirName, _placeholderMeshWithMarkerFileName, _placeholderMeshWithoutMarkerFileName))
			{
				//could not load placeholder files, so create alternative objects
				return CreateAndSetCylinderMeshAsPlaceholder(scene, _placeholderFullDirName, _cylinderMeshWithMarkerFileName, _cylinderMeshWithoutMarkerFileName);
			}
			// Both flags are set only after both placeholder files loaded with vertices. The
			// cylinder path leaves them untouched.
			_placeholderMeshWithRotationMarkerExist = true;
			_placeholderMeshWithoutRotationMarkerExist = true;
			return true;
		}

		/// <summary>
		/// Check if there are placeholder meshes in the projects directory
		/// It is used if the ImplantPlanningInformationFile was imported and the library entry is no longer available
		/// </summary>
		/// <param name="placeholderDirFulName">Directory name</param>
		/// <param name="placeholderNameWithMarkerAndExtension">File name of the non symmetrical placeholder mesh</param>
		/// <param name="placeholderNameWithoutMarkerAndExtension">File name of the symmetrical placeholder mesh</param>
		/// <returns></returns>
		public bool CheckForExistingPlaceholderMeshes(Scene scene, string placeholderDirFulName, string placeholderNameWithMarkerAndExtension, string placeholderNameWithoutMarkerAndExtension)
		{
			// The path is joined with a backslash, so it assumes Windows separators.
			string checkForPlaceholderMeshWithMarker = placeholderDirFulName + "\\" + placeholderNameWithMarkerAndExtension;
			string checkForPlaceholderMeshWithoutMarker = placeholderDirFulName + "\\" + placeholderNameWithoutMarkerAndExtension;

			if (File.Exists(checkForPlaceholderMeshWithMarker) &&
				File.Exists(checkForPlaceholderMeshWithoutMarker))
			{
				bool hasValidImplantPlaceholders = false;
				try
				{
					// Both meshes are loaded only as a test and are removed from the scene again.
					// If a load throws, the removal below is skipped.
					ToothPart impPlaceHolderWithRotationMarker = scene.LoadToothPartByDialogOrFileName(string.Empty, ToothPartType.t_placeholder, checkForPlaceholderMeshWithMarker);
					ToothPart impPlaceHolderWithoutRotationMarker = scene.LoadToothPartByDialogOrFileName(string.Empty, ToothPartType.t_placeholder, checkForPlaceholderMeshWithoutMarker);

					hasValidImplantPlaceholders = impPlaceHolderWithRotationMarker.IsMeshObject && impPlaceHolderWithoutRotationMarker.IsMeshObject &&
						   impPlaceHolderWithRotationMarker.VertexCount > 0 && impPlaceHolderWithoutRotationMarker.VertexCount > 0;

					scene.RemoveObject(impPlaceHolderWithRotationMarker);
					scene.RemoveObject(impPlaceHolderWithoutRotationMarker);
				}
				catch (Exception)
				{
					// Under a debugger, files that exist but fail to load raise an exception
					// instead of counting as invalid.
					if (Debugger.IsAttached)
					{
						throw new Exception("Placeholder meshes exist but they could not load correctly!");
					}
					else
					{
						hasValidImplantPlaceholders = false;
					}
				}
				return hasValidImplantPlaceholders;
			}
			return false;
		}

		private bool CreateAndSetCylinderMeshAsPlaceholder(Scene scene, string placeholderDirFulName, string placeholderNameWithMarkerAndExtension, string placeholderNameWithoutMarkerAndExtension)
		{
			try
			{
				//create placeholder mesh for the case, that no placeholder file exist
				if (!Directory.Exists(placeholderDirFulName))
				{
					Directory.CreateDirectory(placeholderDirFulName);
				}

				var placeholderCylinder_temp = MeshFactoryDotNet.CreateCylinder(scene, _defaultPlaceholderOcclusalAxis * -3, Vec3.AxisZ, 1, 6, 100, 2);
				var fileNameToSaveTo = Path.Combine(placeholderDirFulName, placeholderNameWithoutMarkerAndExtension);
				// An existing file is deleted so the freshly generated mesh replaces it.
				if (File.Exists(fileNameToSaveTo))
				{
					File.Delete(fileNameToSaveTo);
				}
				// The file without the marker must be saved before the union below, because the
				// same cylinder object is saved again afterwards as the file with the marker.
				placeholderCylinder_temp.SaveToFile(MeshFileFormat.STL, fileNameToSaveTo);

				var placeholderSphere_temp = MeshFactoryDotNet.CreateSphere(scene, this._defaultPlaceholderRotationMarkerDirection * 0.75, .1F);

				MeshFactoryDotNet.BooleanOperationOnMesh(BooleanOperationType.Union, placeholderCylinder_temp, placeholderSphere_temp);

				fileNameToSaveTo = Path.Combine(placeholderDirFulName, placeholderNameWithMarkerAndExtension);
				if (File.Exists(fileNameToSaveTo))
				{
					File.Delete(fileNameToSaveTo);
				}
				placeholderCylinder_temp.SaveToFile(MeshFileFormat.STL, fileNameToSaveTo);

				scene.RemoveObject(placeholderCylinder_temp);
				scene.RemoveObject(placeholderSphere_temp);
			}
			catch (Exception)
			{
				// Under a debugger the failure surfaces as an exception. Otherwise it only yields
				// false.
				if (Debugger.IsAttached)
				{
					throw new Exception("Alternative cylinder meshes as placeholders could not be generated!");
				}
				return false;
			}
			return true;
		}

		#endregion
	}
}
