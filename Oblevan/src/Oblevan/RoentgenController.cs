/*
 * Keeps the state of a simulated roentgen projection (pose, zoom, HU window, attenuation and
 * overlays) and turns it into a transform matrix plus ProjectionOptions for a MedicalImageDrawer.
 * InitializeRoentgenBounds sets the base size and pose, and SetDrawer must run before any draw
 * call. A full draw stores its arguments and renders into the high-resolution target, while the
 * scaled draw reuses the stored state at reduced overlay sizes into the low-resolution target.
 * GPULine and GPUPoint are overlay structs of the kind ProjectionOptions carries.
 */
using UnityEngine;

namespace Oblevan
{
    public struct GPULine
    {
        public Vector2 start;
        public Vector2 end;
        public float width;
        public Color color;

        public override string ToString()
        {
            return $"{start}, {end}";
        }
    }

    public struct GPUPoint
    {
        public Vector2 coords;
        public float diameter;
        public Color color;

        public override string ToString()
        {
            return $"{coords}";
        }
    }

    public class RoentgenController
    {
        [Header("Roentgen Projection")]
        public RenderTexture highResolutionTarget = null;
        public RenderTexture lowResolutionTarget = null;
        public Vector2 actualSizeOnScreen;
        private MedicalImageDrawer drawer = null;
        public RoentgenType roentgenType = default;
        private float roentgenSizeMultiplier = 1f;
        private Vector3 roentgenPosition = Vector3.zero;
        private Quaternion roentgenOrientation = Quaternion.identity;
        private float roentgenSize;
        private Bounds roentgenImageBounds;
        private float axisWidth = 1f;
        
        public Axis[] axesToDraw;
        private Point[] pointsToDraw;
        private float pointDiameter = 1f;

        private Arc[] arcsToDraw;
        private float arcRadius = 40f;

        // Windowing
        private float huWindowMin;
        private float huWindowWidth;

        // Attenuation
        public float roentgenAttenuation = 0.001f;

        /// <summary>
        /// For example, center 40 and width 400 give min -160 and width 400.
        /// </summary>
        public void SetHuWindowCenterAndWidth(float center, float width)
        {
            huWindowMin = center - width / 2;
            huWindowWidth = width;
        }

        /// <summary>
        /// For example, min -1000 and max 1000 give width 2000.
        /// </summary>
        public void SetHuWindowMinAndMax(float min, float max)
        {
            huWindowMin = min;
            huWindowWidth = max - min;
        }

        public void SetHuWindowMinAndWidth(float min, float width)
        {
            huWindowMin = min;
            huWindowWidth = width;
        }

        public void DrawRoentgenProjection(RoentgenType type, Vector3 position, Quaternion orientation, float zoomLevel = 1f, Axis[] axes = null, float axisWidth = 1f, 
                                            Arc[] arcs = null, Point[] points = null, float pointDiameter = 2f)
        {
            roentgenType = type;
            roentgenPosition = position;
            roentgenOrientation = orientation.normalized;
            // Zoom 2 gives multiplier 0.5, which halves the projection size and so magnifies the
            // image. Zoom 0 gives infinity.
            roentgenSizeMultiplier = 1f / zoomLevel;
            axesToDraw = axes;
            pointsToDraw = points;
            arcsToDraw = arcs;
            this.axisWidth = axisWidth;
            this.pointDiameter = pointDiameter;
            // The arguments are kept in fields, so later parameterless calls, including the scaled
            // draw, reuse them.
            DrawRoentgenProjection();
        }

        public void DrawRoentgenProjection()
        {
            // Rotation is applied before translation, so the projection is rotated about its own
            // origin and then placed at roentgenPosition.
            var transformationMatrix =
                Matrix4x4.Translate(roentgenPosition) *
                Matrix4x4.Rotate(roentgenOrientation)
                ;

            // linesToDraw, gpuPointsToDraw and gpuArcsToDraw are not set and stay null. stepSize
            // keeps its default of 0.5.
            ProjectionOptions options = new ProjectionOptions
            {
                type = roentgenType,
                huWindowMin = huWindowMin,
                huWindowWidth = huWindowWidth,
                projectionSize = roentgenSize * roentgenSizeMultiplier,
                actualSizeOnScreen = actualSizeOnScreen,
                roentgenAttenuation = roentgenAttenuation,
                bounds = roentgenImageBounds,
                axesToDraw = axesToDraw,
                lineWidth = axisWidth,
                arcRadius = arcRadius,
                arcsToDraw = arcsToDraw,
                pointsToDraw = pointsToDraw,
                pointDiameter = pointDiameter
            };

            drawer.DrawRoentgenProjection(highResolutionTarget, transformationMatrix, options);
        }

        /// <summary>
        /// Unlike the full draw, this leaves type, overlays, line width and point diameter as they
        /// were, so the overlays from the last full draw are redrawn.
        /// </summary>
        public void DrawScaledRoentgenProjection(Vector3 position, Quaternion orientation, float zoomLevel = 1f )
        {
            roentgenPosition = position;
            roentgenOrientation = orientation.normalized;
            roentgenSizeMultiplier = 1f / zoomLevel;
            DrawScaledRoentgenProjection();
        }

        public void DrawScaledRoentgenProjection()
        {
            var transformationMatrix =
                Matrix4x4.Translate(roentgenPosition) *
                Matrix4x4.Rotate(roentgenOrientation)
                ;

            ProjectionOptions options = new ProjectionOptions
            {
                type = roentgenType,
                huWindowMin = huWindowMin,
                huWindowWidth = huWindowWidth,
                projectionSize = roentgenSize * roentgenSizeMultiplier,
                actualSizeOnScreen = actualSizeOnScreen / 4,
                roentgenAttenuation = roentgenAttenuation,
                bounds = roentgenImageBounds,
                axesToDraw = axesToDraw,
                lineWidth = axisWidth / 3,
                arcsToDraw = arcsToDraw,
                arcRadius = arcRadius / 4,
                pointsToDraw = pointsToDraw,
                pointDiameter = pointDiameter
            };

            drawer.DrawRoentgenProjection(lowResolutionTarget, transformationMatrix, options);
        }

        public void InitializeRoentgenBounds(Bounds bounds)
        {
            roentgenImageBounds = bounds;
            // Only the z extent of the bounds sets the base projection size.
            roentgenSize = bounds.size.z;
            roentgenPosition = bounds.center;
            // Resets the pose to the volume center with no rotation, discarding any earlier pose.
            roentgenOrientation = Quaternion.identity;
        }

        public void SetDrawer(MedicalImageDrawer drawer)
        {
            this.drawer = drawer;
            // Each call adds another subscription, and the earlier drawer's subscription stays in
            // place.
            drawer.OnDispose += OnDrawerDisposed;
        }

        private void OnDrawerDisposed()
        {
            // Only the high-resolution target is released; the low-resolution target is left as it
            // is.
            highResolutionTarget.Release();
        }
    }
}
