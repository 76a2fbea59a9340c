/*
 * Contracts between the 3D view, its panels and the DICOM image viewer. I3DView holds the
 * RectTransform to draw into. The visibility and flow interfaces raise events for toggling
 * patient, slice plane, analysis and corrected layers, and for loading DICOM or a case, recreating
 * the mesh from a short value, setting a seed, segmenting and starting or stopping the solver.
 * IDicomImageViewer takes pixel-based pointer input with brush sizes, slice changes and undo/redo,
 * while the slice plane, segmentation and window controls expose their current state; changed can
 * be cleared by callers as well as read.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
    public interface I3DView
    {
        RectTransform viewTarget { get; set; }
    }

    public interface I3DViewVisibilityControls
    {
        event System.Action<bool> PatientVisibilityToggled;
        event System.Action<bool> SlicePlaneVisibilityToggled;
        event System.Action<bool> AnalysisVisibilityToggled;
        event System.Action<bool> CorrectedVisibilityToggled;
    }
    public interface I3DViewFlowControls
    {
        event System.Action LoadDicom;
        event System.Action LoadCase;
        event System.Action<short> RecreateMesh;
        event System.Action<bool> SeedSet;
        event System.Action DoSegmentation;
        event System.Action RunSolver;
        event System.Action StopSolver;
    }
    public interface IDicomImageViewer
    {
        void MouseHover(int x, int y, int brushSize);
        void PointSelected(int x, int y, int brushSize, bool erasing);
        void LabelPicked(int x, int y);
        void ChangeDicomSlice(int value);
        void ViewEntered();
        void ViewExited();
        void SegmentPointSelected(int xPixel, int yPixel, int brushSize);
        void UndoAction();
        void MouseButtonUp();
        void RedoAction();
    }

    public interface ISlicePlaneControls
    {
        float moveDelta { get; }
        Vector2 rotateDelta { get; }
        SlicePlaneControlAction action { get; }
        SlicePlaneOrientation orientation { get; }
        event System.Action OnOrientSlicePlane;
        event System.Action OnResetSlicePlane;
        event System.Action OnResetSlicePlaneRotation;
    }

    public interface IMeshSegmentationControls
    {
        MeshRegion selectedRegion { get; }
        event System.Action<MeshRegion> ClearMeshRegion;
    }

    public interface IDicomWindowControls
    {
        float level { get; }
        float window { get; }
        bool changed { get; set; }
    }
}
