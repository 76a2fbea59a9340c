/*
 * Plain data carriers for one roentgen projection draw. GPUArc describes an arc overlay.
 * ProjectionOptions bundles the HU window, projection size, sampling step, bounds and overlay
 * arrays passed to the drawer, with defaults for attenuation, step size, line width, point
 * diameter and arc radius.
 */
using UnityEngine;

namespace Oblevan
{
    public struct GPUArc
    {
        public Vector2 center;
        public float radius;
        public float width;
        public Color color;
        public int intersectionOutsideFOV;

        public override string ToString()
        {
            // Only the center and radius appear in the text; width, color and the intersection
            // flag are left out.
            return $"{center}, {radius}";
        }
    }

    /// <summary>
    /// Contains additional information about the desired roentgen image.
    /// </summary>
    public class ProjectionOptions
    {
        // Default Values
        public float roentgenAttenuation = 0.001f;
        public RoentgenType type;
        public float huWindowMin;
        public float huWindowWidth;
        public float projectionSize;
        public Vector2 actualSizeOnScreen;
        public float stepSize = 0.5f;
        /// <summary>
        /// Nullable, so a drawer can tell "no bounds given" apart from an empty Bounds.
        /// </summary>
        public Bounds? bounds;
        public GPULine[] linesToDraw;
        public Axis[] axesToDraw;
        public GPUPoint[] gpuPointsToDraw;
        public Point[] pointsToDraw;
        public float lineWidth = 1f;
        public float pointDiameter = 2f;
        public GPUArc[] gpuArcsToDraw;
        public Arc[] arcsToDraw;
        public float arcRadius = 40f;

        /// <summary>
        /// One shared instance with mutable fields, so a change to Default is seen by every caller
        /// that uses it.
        /// </summary>
        public static readonly ProjectionOptions Default = new ProjectionOptions();
    }
}
