/*
 * Sets up the osteotomy view. Initialize builds the quad meshes and coloured materials, wires the
 * drag handles, sliders and buttons to the per-bone state, creates the saw object and hooks up the
 * camera controller. Handle presses only set move flags or call the rotation start and end
 * methods. Button handlers change selectedOsteotomyState, selectedMeshObject and the parallel
 * meshObjects and osteotomyStates arrays, then refresh derived geometry, measurements or exported
 * files. Start derives a secondary axis for each non-static bone by raycasting across its
 * collider, and OnEnable and OnDisable show or hide the exit panel.
 */
#undef ASSERTS

using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Oblevan.UI;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using UnityEngine.EventSystems;

namespace Oblevan {
public partial class OsteotomyView : MonoBehaviour, ITabView {
	/// <summary>
	/// Creates the meshes, materials and saw object that the handlers below refer to. It ends by
	/// calling SetOsteotomyMode(FreeLook) once the mode buttons are wired, then passes the controls
	/// to the camera controller.
	/// </summary>
	public void Initialize() {
		ResetTextFields();

		// Create a mesh for the DICOM sample plane
		dicomSamplePlaneMeshSawVersion = new Mesh();
		// Unit square in the local XZ plane, centred on the origin and spanning -0.5 to 0.5 on
		// both axes, with Y as its normal. Unlike the saw mesh, it gets no UVs.
		dicomSamplePlaneMeshSawVersion.vertices = new Vector3[] {
			new Vector3(-0.5f, 0, -0.5f),
			new Vector3(0.5f, 0, -0.5f),
			new Vector3(-0.5f, 0, 0.5f),
			new Vector3(0.5f, 0, 0.5f)
		};
		// The two triangles (0,1,2) and (2,1,3) share the 1–2 diagonal and together cover the
		// square.
		dicomSamplePlaneMeshSawVersion.triangles = new int[] { 0, 1, 2, 2, 1, 3 };
		// Create a mesh for the virtual saw
		virtualSawMesh = new Mesh();
		// The saw quad spans x from -0.5 to 0.5 and z from 0 to -1, so its origin sits at the
		// midpoint of the z=0 edge. Rotating or scaling the saw transform therefore pivots about
		// that edge, not about the quad's centre.
		virtualSawMesh.vertices = new Vector3[] {
			new Vector3(-0.5f, 0, 0),
			new Vector3(0.5f, 0, 0),
			new Vector3(-0.5f, 0, -1),
			new Vector3(0.5f, 0, -1)
		};
		// UVs map the z=0 edge to v=0 and the z=-1 edge to v=1.
		virtualSawMesh.uv = new Vector2[] {
			new Vector2(0, 0),
			new Vector2(1, 0),
			new Vector2(0, 1),
			new Vector2(1, 1)
		};
		// Same index order as the sample plane, reusing the 1–2 diagonal.
		virtualSawMesh.triangles = new int[] { 0, 1, 2, 2, 1, 3 };

		// Create the axis mesh
		axisMesh = MeshUtility.PoleMesh(1f, 1f);
		// Instantiate replaces the field with a copy, so the colour changes do not alter the
		// assigned material asset. Instancing is enabled before the blue and green materials are
		// cloned from this copy, so they inherit it too.
		axisMaterial = Instantiate(axisMaterial);
		axisMaterial.color = Color.red;
		axisMaterial.enableInstancing = true;
		distalTipMaterial = Instantiate(axisMaterial);
		distalTipMaterial.color = Color.blue;
		proximalEndMaterial = Instantiate(axisMaterial);
		proximalEndMaterial.color = Color.green;

		// Sub-action handles
		sawVerticalHandle.OnPress = delegate { moveSawVertical = true; };
		// Each translation handle keeps its move flag true only between press and release. If a
		// release is lost, the flag stays set.
		sawVerticalHandle.OnRelease = delegate { moveSawVertical = false; };
		sawHorizontalHandle.OnPress = delegate { moveSawHorizontal = true; };
		sawHorizontalHandle.OnRelease = delegate { moveSawHorizontal = false; };
		sawDepthHandle.OnPress = delegate { moveSawDepth = true; };
		sawDepthHandle.OnRelease = delegate { moveSawDepth = false; };
		splitMeshVerticalHandle.OnPress = delegate { moveSplitMeshVertical = true; };
		splitMeshVerticalHandle.OnRelease = delegate { moveSplitMeshVertical = false; };
		splitMeshHorizontalHandle.OnPress = delegate { moveSplitMeshHorizontal = true; };
		splitMeshHorizontalHandle.OnRelease = delegate { moveSplitMeshHorizontal = false; };
		splitMeshDepthHandle.OnPress = delegate { moveSplitMeshDepth = true; };
		splitMeshDepthHandle.OnRelease = delegate { moveSplitMeshDepth = false; };
		boneParentVerticalHandle.OnPress = delegate { moveBoneParentVertical = true; };
		boneParentVerticalHandle.OnRelease = delegate { moveBoneParentVertical = false; };
		boneParentHorizontalHandle.OnPress = delegate { moveBoneParentHorizontal = true; };
		boneParentHorizontalHandle.OnRelease = delegate { moveBoneParentHorizontal = false; };
		boneParentDepthHandle.OnPress = delegate { moveBoneParentDepth = true; };
		boneParentDepthHandle.OnRelease = delegate { moveBoneParentDepth = false; };
		// Rotation handles pass their axis to the start method, but all three in a group share one
		// end method that takes no axis.
		boneRotationVerticalHandle.OnPress = delegate { BoneRotationStarted(OsteotomyAxis.Vertical); };
		boneRotationVerticalHandle.OnRelease = delegate { BoneRotationEnded(); };
		boneRotationHorizontalHandle.OnPress = delegate { BoneRotationStarted(OsteotomyAxis.Horizontal); };
		boneRotationHorizontalHandle.OnRelease = delegate { BoneRotationEnded(); };
		boneRotationDepthHandle.OnPress = delegate { BoneRotationStarted(OsteotomyAxis.Depth); };
		boneRotationDepthHandle.OnRelease = delegate { BoneRotationEnded(); };
		sawRotationVerticalHandle.OnPress = delegate { SawRotationStarted(OsteotomyAxis.Vertical); };
		sawRotationVerticalHandle.OnRelease = delegate { SawRotationEnded(); };
		sawRotationHorizontalHandle.OnPress = delegate { SawRotationStarted(OsteotomyAxis.Horizontal); };
		sawRotationHorizontalHandle.OnRelease = delegate { SawRotationEnded(); };
		sawRotationDepthHandle.OnPress = delegate { SawRotationStarted(OsteotomyAxis.Depth); };
		sawRotationDepthHandle.OnRelease = delegate { SawRotationEnded(); };
		// The cut opening, pan and roll handles take no axis argument; each has its own start and
		// end pair.
		cutOpeningHandle.OnPress = delegate { CutOpeningRotationStarted(); };
		cutOpeningHandle.OnRelease = delegate { CutOpeningRotationEnded(); };
		cutPanHandle.OnPress = delegate { CutPanRotationStarted(); };
		cutPanHandle.OnRelease = delegate { CutPanRotationEnded(); };
		cutRollHandle.OnPress = delegate { CutRollRotationStarted(); };
		cutRollHandle.OnRelease = delegate { CutRollRotationEnded(); };
		// Sliders
		virtualSawWidthSlider.onValueChanged.AddListener(delegate(float value) {
			// Stores the width on the selected state, then resizes the saw through UpdateSawSize.
			selectedOsteotomyState.virtualSawWidth = value;
			UpdateSawSize();
		});
		virtualSawThicknessSlider.onValueChanged.AddListener(delegate(float value) {
			// Reads the slider's value rather than the callback argument, and does not resize the
			// saw.
			selectedOsteotomyState.virtualSawThickness = virtualSawThicknessSlider.value;
			// A thickness change marks the cut as changed only when the saw is already positioned.
			if (selectedOsteotomyState.isSawPositioned) hasCutChanged = true;
		});
		// ColorBlock is a struct, so this keeps a copy of the colours the button has before
		// SetOsteotomyMode runs below.
		buttonDefaultColors = freeLookButton.colors;

		// Virtual saw
		GameObject virtualSawGameObject = new GameObject("Virtual Saw");
		// Parenting to this view makes the saw follow the view's transform and be destroyed with
		// it.
		virtualSawGameObject.transform.parent = transform;
		virtualSawObject = virtualSawGameObject.AddComponent<VirtualSaw>();
		virtualSawObject.boxCollider = virtualSawGameObject.AddComponent<BoxCollider>();
		virtualSawGameObject.layer = 1;
		// The saw renders the open-edged quad built above, so it pivots at its front edge.
		virtualSawObject.gameObject.AddComponent<MeshFilter>().mesh = virtualSawMesh;
		virtualSawObject.gameObject.AddComponent<MeshRenderer>().material = virtualSawMaterial;
		// Grabbing the saw with the mouse reuses the depth flag, the same flag the depth handle
		// sets.
		virtualSawObject.onMouseGrab = delegate {
			moveSawDepth = true;
		};
		virtualSawObject.onMouseRelease = delegate {
			moveSawDepth = false;
		};

		// Mode select UI
		freeLookButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.FreeLook); });
		selectBoneButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.Select); });
		positionBoneButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.PositionBone); });
		attachBonesButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.AttachBones); });
		rotateBoneButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.RotateBone); });
		sawPlacementButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.InitialSawPosition); });
		moveSawButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.MoveSaw); });
		rotateSawButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.RotateSaw); });
		editOpeningButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.EditOpening); });
		moveSplitMeshButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.MoveSplitMesh); });
		// Enters FreeLook only after every mode button has its listener.
		SetOsteotomyMode(OsteotomyMode.FreeLook);
		changeModelsButton.onClick.AddListener(delegate {
			// The two flags passed to the popup depend on the active model type. Analyzed gives
			// (true, false), Corrected with correctedMeshesChanged gives (true, true), and
			// anything else gives (false, true).
			if (activeModels == ModelType.Analyzed)
				PopupUtility.OpenModelChangePopup(OnModelChangeConfirmed, true, false);
			else if (activeModels == ModelType.Corrected && correctedMeshesChanged)
				PopupUtility.OpenModelChangePopup(OnModelChangeConfirmed, true, true);
			else
				PopupUtility.OpenModelChangePopup(OnModelChangeConfirmed, false, true);
		});
		changeSideButton.onClick.AddListener(delegate {
			// Flips the cut side by toggling reversed and turning the saw 180 degrees about its
			// own Z axis. Rotate defaults to local space, which is why the resulting localRotation
			// is stored back.
			selectedOsteotomyState.reversed = !selectedOsteotomyState.reversed;
			virtualSawObject.transform.Rotate(new Vector3(0, 0, 180));
			selectedOsteotomyState.sawRotation = virtualSawObject.transform.localRotation;
			// Uses the just-toggled reversed flag, so the first split axis now starts at the main
			// axis end when reversed, and at its start otherwise.
			selectedMeshObject.splitAxis0.start =
				osteotomyStates[selectedIndex].reversed ? meshObjects[selectedIndex].axis.end : meshObjects[selectedIndex].axis.start;
			// Contact points and tilt/pan are recomputed from the new rotation and axis start, and
			// the cut is marked changed.
			CalculateNewContactPoints();
			CalculateSawTiltAndPan(selectedIndex);
			hasCutChanged = true;
		});
		changeAxisButton.onClick.AddListener(delegate {
			// The hide and show calls bracket the toggle, so the axis reached through
			// selectedMeshObject.axis is hidden before the switch and the one reached after it is
			// shown.
			selectedMeshObject.axis.SetVisible(false);
			selectedMeshObject.useSecondaryAxis = !selectedMeshObject.useSecondaryAxis;
			selectedMeshObject.axis.SetVisible(true);

			// Switching axes discards the selected bone's osteotomy state.
			ResetSelectedOsteotomyState();
		});
		// Osteotomy states reset
		resetOsteotomyStateButton.onClick.AddListener(delegate {
			ResetSelectedOsteotomyState();
		});
		resetBoneButton.onClick.AddListener(delegate {
			// Clears the selected bone's parent offset and rotation back to identity.
			selectedMeshObject.parentObject.transform.localPosition = Vector3.zero;
			selectedMeshObject.parentObject.transform.localRotation = Quaternion.identity;
			// Attached bones are re-posed from the cleared parent before their triangle meshes are
			// transformed, because TransformTriangleMesh works from the transforms set here.
			RefreshAttachedBones(selectedIndex);
			TransformTriangleMesh(selectedIndex);
			foreach (BoneMeshObject bmo in selectedMeshObject.attachedBones)
				TransformTriangleMesh(bmo.index);
			// Information, measurements and handles are refreshed last, once all the moved meshes
			// are updated.
			UpdateOsteotomyInformation();
			UpdateMeasurements();
			UpdateActiveHandles();
		});
		measureLengthButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.MeasureLength); });
		measureAngleButton.onClick.AddListener(delegate { SetOsteotomyMode(OsteotomyMode.MeasureAngle); });
		saveStlsButton.onClick.AddListener(delegate { 
			string folderPath = Dialogs.SelectFolder("Save STL models to");
			// A cancelled dialog yields an empty path, and nothing is written.
			if (!String.IsNullOrEmpty(folderPath)) {
				for (int i = 0; i < meshObjects.Length; i++) {
					// A bone with a positioned saw is exported as two files with the suffixes _1
					// and _2; any other bone is exported as one file from its normalised mesh.
					if (osteotomyStates[i].isSawPositioned) {
						// First half
						int vertexCount = meshObjects[i].splitMesh0.vertices.Length;
						Vector3[] transformedVertices0 = new Vector3[vertexCount];
						Vector3[] vertices0 = meshObjects[i].splitMesh0.vertices;
						// MultiplyPoint applies the bone's local-to-world transform first and
						// PermutationMatrix last, since the permutation stands on the left.
						Matrix4x4 transformation0 = MathUtility.PermutationMatrix * LocalToWorldBoneTransformation(i);
						for (int j = 0; j < vertexCount; j++) transformedVertices0[j] = transformation0.MultiplyPoint(vertices0[j]);
						Mesh resultMesh0 = new Mesh() {
							name = meshObjects[i].name,
							indexFormat = meshObjects[i].splitMesh0.indexFormat,
							vertices = transformedVertices0,
							triangles = meshObjects[i].splitMesh0.triangles
						};
						// The triangles copied from the source mesh go through FlipElementOrder
						// before writing.
						MeshUtility.FlipElementOrder(resultMesh0);
						STLStream.Write(resultMesh0, folderPath + "/" + resultMesh0.name + "_1.stl");
						// Second half
						int vertexCount1 = meshObjects[i].splitMesh1.vertices.Length;
						Vector3[] transformedVertices1 = new Vector3[vertexCount1];
						Vector3[] vertices1 = meshObjects[i].splitMesh1.vertices;
						// The second half is first shifted by splitMeshPosition in its own space.
						// Each vertex v becomes P * S * (v + splitMeshPosition), where S is the
						// split-mesh transform.
						Matrix4x4 transformation1 = MathUtility.PermutationMatrix * LocalToWorldSplitMeshTransformation(i) * Matrix4x4.Translate(osteotomyStates[i].splitMeshPosition);
						for (int j = 0; j < vertexCount1; j++) transformedVertices1[j] = transformation1.MultiplyPoint(vertices1[j]);
						Mesh resultMesh1 = new Mesh() {
							name = meshObjects[i].name,
							indexFormat = meshObjects[i].splitMesh1.indexFormat,
							vertices = transformedVertices1,
							triangles = meshObjects[i].splitMesh1.triangles
						};
						MeshUtility.FlipElementOrder(resultMesh1);
						STLStream.Write(resultMesh1, folderPath + "/" + resultMesh1.name + "_2.stl");
					} else {
						int vertexCount = meshObjects[i].meshWithNormalizedPosition.vertices.Length;
						Vector3[] transformedVertices = new Vector3[vertexCount];
						Vector3[] vertices = meshObjects[i].meshWithNormalizedPosition.vertices;
						Matrix4x4 transformation = MathUtility.PermutationMatrix * LocalToWorldBoneTransformation(i);
						for (int j = 0; j < vertexCount; j++) transformedVertices[j] = transformation.MultiplyPoint(vertices[j]);
						Mesh resultMesh = new Mesh() {
							name = meshObjects[i].name,
							indexFormat = meshObjects[i].meshWithNormalizedPosition.indexFormat,
							vertices = transformedVertices,
							triangles = meshObjects[i].meshWithNormalizedPosition.triangles
						};
						MeshUtility.FlipElementOrder(resultMesh);
						STLStream.Write(resultMesh, folderPath + "/" + resultMesh.name + ".stl");
					}
				}
				// Issued once, after all bones are written; its callback opens the folder in
				// Explorer.
				NotificationUtility.IssueInformation("STLSaveSuccess", "", delegate { System.Diagnostics.Process.Start("explorer.exe", folderPath); });
			}
		});
		saveCsvButton.onClick.AddListener(delegate {
			string filter = $"CSV Files (*.csv)|*.csv";
			string timestampFormatted = PathUtility.Timestamp;
			string patientIDFormatted = medicalImage.metadata.patientID;
			string defaultFileNoExt = patientIDFormatted + "_" + timestampFormatted + "_OsteotomyReport.csv";
			// Removes every run of characters other than letters, digits, underscore and dot. For
			// example, a patient ID of "AB 12-3" becomes "AB123".
			string defaultFileName = Regex.Replace(defaultFileNoExt, @"[^a-zA-Z0-9_.]+", "");
			string targetPath = Dialogs.SelectSavePath(filter, "Save Osteotomy Report", null, defaultFileName);
			Debug.Log(targetPath);
			if (!string.IsNullOrEmpty(targetPath)) {
				// Rebuilds the path from the chosen directory and a file name forced to the .csv
				// extension.
				targetPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(targetPath), PathUtility.GetFilenameWithExtension(targetPath, ".csv"));

				// The header has 15 columns, matching the 15 fields joined for each row below.
				string fileContents = "Name,Bone Position Change (mm),Bone Rotation Change (°),Saw Width (mm),Saw Thickness (mm),Distance From Axis Start (mm),Distance From Axis End (mm), Saw Depth (mm),Saw Rotation (°),Cut Opening Tilt (°),Cut Opening Pan (°),Cut Opening Roll (°),Cut Position Change (mm),Wedge Opening Width (mm),Wedge Opening Angle (°)\n";
				for (int i = 0; i < meshObjects.Length; i++) {
					// Only bones that have a saw placed, or whose parent was moved or rotated, get
					// a row; untouched bones are left out.
					if (osteotomyStates[i].isSawPositioned || meshObjects[i].parentObject.transform.localPosition != Vector3.zero || meshObjects[i].parentObject.transform.localRotation != Quaternion.identity) {
						string name = meshObjects[i].name;
						// Unity's Vector3.ToString gives "(x, y, z)" with commas. That is why the
						// four vector-style strings go through StripCommas before being joined.
						string positionChange = meshObjects[i].parentObject.transform.localPosition.ToString();
						string rotationChange = meshObjects[i].parentObject.transform.localRotation.eulerAngles.ToString();
						string sawWidth = osteotomyStates[i].virtualSawWidth.ToString();
						string sawThickness = osteotomyStates[i].virtualSawThickness.ToString();
						// The distances are measured from the cut point on the axis to the points
						// stored as axisEnter and axisExit.
						string distanceFromAxisStart = Vector3.Distance(osteotomyStates[i].axisCutPoint, meshObjects[i].axisEnter).ToString();
						string distanceFromAxisEnd = Vector3.Distance(osteotomyStates[i].axisCutPoint, meshObjects[i].axisExit).ToString();
						string sawDepth = osteotomyStates[i].virtualSawDepth.ToString();
						// The middle component reports 90 minus the absolute tilt. For example, a
						// tilt of -30 is written as 60.
						string sawRotation = "(" + osteotomyStates[i].virtualSawRoll.ToString() + ", " + (90f - Mathf.Abs(osteotomyStates[i].virtualSawTilt)).ToString() + ", " + osteotomyStates[i].virtualSawPan + ")";
						// The three cut opening angles are written negated, so an internal value
						// of 5 appears as -5.
						string cutOpeningTilt = (-osteotomyStates[i].virtualSawCutOpeningAngle).ToString();
						string cutOpeningPan = (-osteotomyStates[i].virtualSawCutPanAngle).ToString();
						string cutOpeningRoll = (-osteotomyStates[i].virtualSawCutRollAngle).ToString();
						// The cut position is reported as (vertical, horizontal, depth) split-mesh
						// offsets.
						string cutPositionChange = new Vector3(osteotomyStates[i].splitMeshVerticalPos, osteotomyStates[i].splitMeshHorizontalPos, osteotomyStates[i].splitMeshDepth).ToString();
						string wedgeOpeningWidth = osteotomyStates[i].wedgeWidth.ToString();
						string wedgeOpeningAngle = osteotomyStates[i].wedgeAngle.ToString();
						StripCommas(ref positionChange);
						StripCommas(ref rotationChange);
						StripCommas(ref sawRotation);
						StripCommas(ref cutPositionChange);
						fileContents += name + "," + positionChange + "," + rotationChange + "," + sawWidth + "," + sawThickness + "," + distanceFromAxisStart + "," + distanceFromAxisEnd + "," + sawDepth + "," + sawRotation + "," + cutOpeningTilt + "," + cutOpeningPan + "," + cutOpeningRoll + "," + cutPositionChange + "," + wedgeOpeningWidth + "," + wedgeOpeningAngle + "\n";
					}
				}
				// A blank line separates the bone table from the measurement table.
				fileContents += "\n";
				fileContents += "Measurement,Original Value,Changed Value\n";
				// Units come from the "" section of every template. A key repeated across
				// templates makes Dictionary.Add throw.
				Dictionary<string, string> units = new Dictionary<string, string>();
				foreach (AnalysisTemplate at in analysisTemplates) {
					foreach (KeyValuePair<string, Analysis.Measurement> kvp in Analysis.FromTemplate(at, measurementResults).sections[""]) {
						units.Add(kvp.Key, UnitHelper.GetShorthand(kvp.Value.unit));
					}
				}
				foreach (KeyValuePair<string, float> kvp in measurementResults) {
					// Only measurements that have an original value that differs from the current
					// one are written. The units lookup requires that a template supplied each
					// such key.
					if (originalMeasurementResults.TryGetValue(kvp.Key, out float originalValue) && originalValue != kvp.Value)
						fileContents += kvp.Key + " (" + units[kvp.Key] + ")," + originalValue.ToString() + "," + kvp.Value.ToString() + "\n";
				}
				// Only IOException is caught and turned into a failure notice; any other exception
				// propagates.
				try {
					// Passing false overwrites an existing file, and UTF8Encoding(true) writes a
					// byte order mark.
					StreamWriter writer = new StreamWriter(targetPath, false, new UTF8Encoding(true));
					writer.Write(fileContents);
					writer.Close();
					NotificationUtility.IssueInformation("CSVSaveSuccess", "", delegate { System.Diagnostics.Process.Start("explorer.exe", Path.GetDirectoryName(targetPath)); });
				} catch (IOException e) {
					Debug.Log("Saving the osteotomy report failed: " + e.Message);
					NotificationUtility.IssueInformation("CSVSaveFail");
				}
			}
		});

		// Both components come from this GameObject, and the controls are assigned before the
		// camera controller is initialized.
		osteotomyViewControls = GetComponent<OsteotomyViewControls>();
		cameraController = GetComponent<CameraController>();
		cameraController.controls = osteotomyViewControls;
		cameraController.Initialize(alignedTransform);
	}

	/// <summary>
	/// Re-poses every bone attached to meshObjects[index] from a zeroed pose, so repeated calls do
	/// not accumulate. The steps are: the parent's translation, its rotation about its moved
	/// position, the split-mesh offset along the saw axes, then the opening, pan and roll rotations
	/// in that order. The order matters because each RotateAround turns about a world-space pivot.
	/// </summary>
	private void RefreshAttachedBones(int index) {
		// The saw's local forward, right and up axes are taken from the stored sawRotation and
		// mapped into world directions.
		Vector3 sawForwardNormal = meshObjects[index].DirectionToWorldSpace(osteotomyStates[index].sawRotation * Vector3.forward);
		Vector3 sawRightNormal = meshObjects[index].DirectionToWorldSpace(osteotomyStates[index].sawRotation * Vector3.right);
		Vector3 sawUpNormal = meshObjects[index].DirectionToWorldSpace(osteotomyStates[index].sawRotation * Vector3.up);
		foreach (BoneMeshObject bmo in meshObjects[index].attachedBones) {
			bmo.parentObject.transform.localPosition = Vector3.zero;
			bmo.parentObject.transform.localRotation = Quaternion.identity;
			// Adds the parent's world displacement, world(localPosition) minus world(origin). For
			// example, a localPosition of (0,0,10) adds the world image of that offset.
			bmo.parentObject.transform.position +=
				meshObjects[index].PointToWorldSpace(meshObjects[index].parentObject.transform.localPosition) - meshObjects[index].PointToWorldSpace(Vector3.zero);
			// Rotates about the parent's moved position by world(localRotation) times the inverse
			// of world(identity), which is the parent's rotation change expressed in world space.
			RotateAroundPivot(
				bmo.parentObject.transform,
				meshObjects[index].PointToWorldSpace(meshObjects[index].parentObject.transform.localPosition),
				meshObjects[index].RotationToWorldSpace(meshObjects[index].parentObject.transform.localRotation) *
					Quaternion.Inverse(meshObjects[index].RotationToWorldSpace(Quaternion.identity)));
			// For example, splitMeshVerticalPos 2 with the other two at 0 moves the bone 2 units
			// along sawForwardNormal.
			Vector3 amountMoved = sawForwardNormal * osteotomyStates[index].splitMeshVerticalPos +
				sawRightNormal * osteotomyStates[index].splitMeshHorizontalPos +
				sawUpNormal * osteotomyStates[index].splitMeshDepth;
			bmo.parentObject.transform.position += amountMoved;
			// The opening angle turns the bone about the saw contact point, around the saw's
			// negative right axis.
			bmo.parentObject.transform.RotateAround(
				meshObjects[index].PointToWorldSpace(osteotomyStates[index].sawContactPoint),
				meshObjects[index].RotationToWorldSpace(osteotomyStates[index].sawRotation) * -Vector3.right,
				osteotomyStates[index].virtualSawCutOpeningAngle);
			Vector3 cutPlaneOffset = osteotomyStates[index].splitMeshPosition + GetSplitMeshTranslation(selectedIndex);
			// Pan turns about the cut-plane offset point, around the saw's forward axis.
			bmo.parentObject.transform.RotateAround(
				meshObjects[index].PointToWorldSpace(cutPlaneOffset),
				meshObjects[index].RotationToWorldSpace(osteotomyStates[index].sawRotation) * Vector3.forward,
				osteotomyStates[index].virtualSawCutPanAngle);
			// Roll turns about the centre of the second split axis, around its direction.
			bmo.parentObject.transform.RotateAround(
				meshObjects[index].PointToWorldSpace(meshObjects[index].splitAxis1.localCenter),
				meshObjects[index].DirectionToWorldSpace(meshObjects[index].splitAxis1.localDirection),
				osteotomyStates[index].virtualSawCutRollAngle);
		}
	}

	private void Start() {
		foreach (BoneMeshObject bmo in meshObjects) {
			// Static bones get no secondary axis.
			if (bmo.isStatic) continue;
			Axis mainAxis = bmo.axis.axis;
			// ortho is perpendicular to both the bone's world axis direction and the DICOM-mapped
			// right vector, giving the direction the secondary axis is measured across.
			Vector3 ortho = Vector3.Cross(bmo.DirectionToWorldSpace(mainAxis.direction), MathUtility.UnityToDicom(Vector3.right));

			Vector3 center = (mainAxis.start + mainAxis.end) / 2f;

			// The ray starts 5000 units behind the axis centre and is cast 10000 units along
			// ortho, so it hits the surface on the -ortho side. The hit is then pulled inward by
			// axisMargin.
			Ray rayMax = new Ray(bmo.PointToWorldSpace(center) + ortho * -5000, ortho);
			Vector3 posWidthMax;
			if (bmo.collider.Raycast(rayMax, out RaycastHit hitWidthMax, 10000)) {
				posWidthMax = bmo.PointToLocalSpace(hitWidthMax.point + ortho * -axisMargin);
			} else {
				// If the ray misses, the main axis start is used instead.
				posWidthMax = bmo.axis.start;
			}

			// Mirrors the ray above from the +ortho side, and falls back to the main axis end on a
			// miss.
			Ray rayMin = new Ray(bmo.PointToWorldSpace(center) + ortho * 5000, -ortho);
			Vector3 posWidthMin;
			if (bmo.collider.Raycast(rayMin, out RaycastHit hitWidthMin, 10000)) {
				posWidthMin = bmo.PointToLocalSpace(hitWidthMin.point + ortho * axisMargin);
			} else {
				posWidthMin = bmo.axis.end;
			}

			Axis secondaryAxis = new Axis() {
				name = "Secondary Axis",
				start = posWidthMax,
				end = posWidthMin,
				visible = mainAxis.visible
			};
			// The axis display is built under the bone's parent transform so it moves with the
			// bone, and it stays hidden until it is switched on.
			bmo.secondaryAxis = AxisUtility.BuildLocalAxisDisplay(secondaryAxis, bmo.parentObject.transform, Color.red, bmo.parentObject.transform.right);
			bmo.secondaryAxis.SetVisible(false);
		}
	}

	private void OnEnable() {
		// The exit panel is shown only while this view is enabled.
		osteotomyExitPanel.SetActive(true);
	}

	private void OnDisable() {
		osteotomyExitPanel.SetActive(false);
	}
}
}
