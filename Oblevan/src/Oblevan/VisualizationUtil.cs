using System;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// The terminated flag defaults to false, so a caller that passes only success reports a run
    /// that was not terminated.
    /// </summary>
    public delegate void VolumeMeshingCallback(bool success, bool terminated = false);
    public delegate void SolverStatusCallback(string status);
    public enum ProductName { Common, CMF, Bonelogic, OrthoAnkle, OrthoWrist, Osteotomy, Leg, Shoulder }
    public enum RoentgenType { Full, Selective }
    /// <summary>
    /// The mesh shader's _UseTransparency modes, as the views write them: 0 clips at the slice plane,
    /// 1 draws opaque (2, written as a literal, draws transparent).
    /// </summary>
    public enum TransparencyCategory { Clip = 0, Opaque = 1 }
    /// <summary>
    /// Numbering starts at 1, so default(VerbosityLevel) is 0 and matches no named member. Check
    /// for that before using the value as a level.
    /// </summary>
    public enum VerbosityLevel { Level1 = 1, Level2, Level3, Level4 }
    public enum SearchType { Equals, StartsWith, EndsWith }
    internal enum TableRowState { Normal, Highlighted, Selected }
    /// <summary>
    /// None comes first, so a default-initialised field of this type allows no transformation of
    /// the slice plane.
    /// </summary>
    public enum SlicePlaneControlAction
    {
        /// <summary>
        /// Do not allow transformation of the slice plane.
        /// </summary>
        None,
        /// <summary>
        /// Allow only transaltion of the slice plane.
        /// </summary>
        Move,
        /// <summary>
        /// Allow moving along normal vector of slice plane (move forward/backward).
        /// </summary>
        Scroll,
        /// <summary>Allow only rotation of the slice plane.
        /// </summary>
        Orient,
        /// <summary>
        /// Flip the slice plane instantly by 180° (may allow only this transformation be done).
        /// </summary>
        Flip,
        /// <summary>
        ///  Allow full transformation of the slice plane.
        /// </summary>
        Rotate,
        /// <summary>
        /// Rotation along up (or down) axis of the slice plane (rotate sideways).
        /// </summary>
        RotateSideways,
        /// <summary>
        /// Rotation along setting forward (or backward) axis of the slice plane.
        /// </summary>
        RotateFwdBwd,
    }

    public enum SlicePlaneOrientation
    {
        /// <summary>
        /// (Right) Anatomical view direction (blender).
        /// </summary>
        Sagittal_Left,
        /// <summary>
        /// (Left) Anatomical view direction (blender).
        /// </summary>
        Sagittal_Right,
        /// <summary>
        /// (Up) Anatomical view direction (blender).
        /// </summary>
        Axial_Up,
        /// <summary>
        /// (Down) Anatomical view direction (blender).
        /// </summary>
        Axial_Down,
        /// <summary>
        /// (Anterior) Anatomical view direction (blender).
        /// </summary>
        Coronal_Anterior,
        /// <summary>
        /// (Posterior) Anatomical view direction (blender).
        /// </summary>
        Coronal_Posterior,
    }

    #region Measurement
    public enum Unit
    {
        /// <summary>
        /// None is the zero value, so an unset Unit means no unit rather than a real one.
        /// </summary>
        None,
        Milliliter,
        SquareMillimeter,
        CubicMillimeter,
        Millimeter,
        Degrees,
        HoundsfieldUnits
    }

    
    /// <summary>
    /// This is a value type, so assigning it copies it. A default instance has regionIndex 0 and
    /// coords at Vector3.zero, which is a valid-looking seed rather than an empty marker.
    /// </summary>
    public struct SeedPoint
    {
        public int regionIndex;
        public Vector3 coords;
    }
    #endregion

    #region DMesh
    namespace DMesh
    {
        /// <summary>
        /// Unknown is the zero value, so a body part that was never assigned reads as Unknown.
        /// </summary>
        public enum BodyPart { Unknown, Ankle, Wrist, Head, Knee, Hip }
    }
    #endregion

    #region UI
    namespace UI
    {
        /// <summary>
        /// None is the zero value, so a default ItemType matches none of the item kinds.
        /// </summary>
        public enum ItemType { None, AnalyzedObject, Mesh, AxesParent, Axis, Contour, LandmarksParent, Landmark, MeasurementPtsParent, MeasurementPt };
        public delegate void ReportPopupCallback(string title, string description, string contact);
        public delegate void ExitPopupCallback(bool exitProgram);
        /// <summary>
        /// The value is a short, so it is limited to -32768..32767.
        /// </summary>
        public delegate void HUPopupCallback(short huValue);
        public delegate void SolverLogPopupCallback();
        public delegate void TextInputPopupCallback(string value);
        public delegate void ExportPopupCallback(string exportLocation);
        public delegate void LateralityPopupCallback(LeftOrRight laterality);
        public delegate void ModelChangePopupCallback(ModelType modelType);
    }
    #endregion
}

namespace Oblevan.Textures
{
    /// <summary>
    /// Interface defining various texture operation methods.
    /// </summary>
    public interface ITextureOperation
    {
        /// <summary>
        /// Executes the texture operation on the given pixel array.
        /// </summary>
        /// <param name="pixels">The pixel array to operate on.</param>
        void Execute(Color[] pixels);
    }

    /// <summary>
    /// Enum representing different color channels.
    /// </summary>
    public enum ColorChannel { Red, Green, Blue, Alpha }
}
