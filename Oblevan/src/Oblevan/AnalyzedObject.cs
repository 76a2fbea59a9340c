/*
 * Groups the scene objects built for one analysed item under a single new GameObject: a mesh,
 * axes, landmark and measurement points, an optional contour, and per-vertex colour data. Callers
 * add parts with the Add methods, toggle them with the SetVisible methods, and recolour the mesh
 * from the stored HU colours or distance map. AddMesh has to come before AddLandmarks, SetMesh,
 * AddMeshCollider, the mesh visibility call and both colour-map methods, since each of them reads
 * the mesh slot.
 */
using Oblevan.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Oblevan
{
    public class AnalyzedObject
    {
        /// <summary>
        /// The container created in the constructor; its name is used as the prefix for child slot
        /// names.
        /// </summary>
        private readonly GameObject gameObject;
        /// <summary>
        /// Holds the container's own transform, not the parent passed to the constructor, so every
        /// slot is created under the container.
        /// </summary>
        private readonly Transform parent;

        private MeshDisplaySlot mesh;
        private List<AxisDisplaySlot> axes;
        private List<PointDisplaySlot> landmarks;
        private List<PointDisplaySlot> measurementPoints;
        private AdvancedContour contour;
        private Color[] huValues;
        private float[] distanceMap;

        public AnalyzedObject(string name, Transform parent)
        {
            this.gameObject = new GameObject(name);
            this.gameObject.transform.parent = parent;
            this.parent = this.gameObject.transform;
            this.axes = new List<AxisDisplaySlot>();
            this.landmarks = new List<PointDisplaySlot>();
            this.measurementPoints = new List<PointDisplaySlot>();
        }
        public string Name
        {
            get
            {
                return this.gameObject.name;
            }
        }

        public void AddMesh(Mesh mesh, Material material)
        {
            this.mesh = new MeshDisplaySlot(this.parent, material, this.gameObject.name + " Mesh", mesh);
        }

        public void SetMesh(Mesh mesh)
        {
            this.mesh.SetMesh(mesh);
        }

        public void AddAxis(Axis axis)
        {
            // A single axis is built with 5f as the last argument, while AddAxes passes 0f for
            // each axis.
            this.axes.Add(AxisUtility.BuildWorldAxisDisplay(axis, parent, null, 5f));
        }

        public void AddAxes(List<Axis> axes)
        {
            foreach (Axis axis in axes)
            {
                this.axes.Add(AxisUtility.BuildWorldAxisDisplay(axis, parent, null, 0f));
            }
        }

        public void AddLandmarks(int[] points, Material material, Color? color = null)
        {
            // Entries of -1 or below mean no landmark and are skipped, but the slot name keeps the
            // original position i. For example, {12, -1, 40} gives "Landmark 0" at vertex 12 and
            // "Landmark 2" at vertex 40.
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i] > -1)
                {
                    // Each entry is a vertex index into the current mesh, so AddMesh must already
                    // have run and the index must be in range.
                    Vector3 position = mesh.GetMesh().vertices[points[i]];
                    Point point = new Point
                    {
                        point = position
                    };
                    this.landmarks.Add(new PointDisplaySlot(point, this.parent, material, this.gameObject.name + " Landmark " + i.ToString()));
                    // When no colour is given, the landmark is red.
                    landmarks.Last().color = color == null ? Color.red : (Color)color;
                }

            }
        }

        public void AddMeasurementPoint(Point point, Material material, Color? color = null)
        {
            this.measurementPoints.Add(new PointDisplaySlot(point, this.parent, material, point.name));
            this.measurementPoints.Last().color = color == null ? Color.red : (Color)color;
        }

        public void AddContour(AdvancedContour contour)
        {
            // The contour is reparented under the container, so it moves with the other parts of
            // this object.
            this.contour = contour;
            this.contour.transform.parent = parent;
        }

        public void AddHUValuesMap(Color[] huValues)
        {
            this.huValues = huValues;
        }

        public void AddDistanceMap(float[] distanceMap)
        {
            this.distanceMap = distanceMap;
        }

        public void AddMeshCollider()
        {
            this.mesh.AddComponent<MeshCollider>();
        }

        public MeshDisplaySlot GetMesh()
        {
            return this.mesh;
        }

        public List<AxisDisplaySlot> GetAxes()
        {
            return this.axes;
        }

        public List<PointDisplaySlot> GetLandmarks()
        {
            return this.landmarks;
        }

        public List<PointDisplaySlot> GetMeasurementPoints()
        {
            return this.measurementPoints;
        }

        public AdvancedContour GetContour()
        {
            return this.contour;
        }

        public void SetMeshVisible(bool value)
        {
            this.mesh.SetVisible(value);
            // The collider is switched only when AddMeshCollider has been called; otherwise only
            // the mesh is hidden or shown.
            if (this.mesh.GetComponent<MeshCollider>() != null)
            {
                this.SetMeshCollider(value);
            }
        }
        private void SetMeshCollider(bool value)
        {
            this.mesh.GetComponent<MeshCollider>().enabled = value;
        }

        public void SetAxesVisible(bool value)
        {
            foreach (AxisDisplaySlot axisDisplaySlot in this.axes)
            {
                axisDisplaySlot.SetVisible(value);
            }

        }

        public void SetLandmarksVisible(bool value)
        {
            foreach (PointDisplaySlot pointDisplaySlot in this.landmarks)
            {
                pointDisplaySlot.SetVisible(value);
            }

        }

        public void SetMeasurementPointsVisible(bool value)
        {
            foreach (PointDisplaySlot pointDisplaySlot in this.measurementPoints)
            {
                pointDisplaySlot.SetVisible(value);
            }

        }

        public void SetContourVisible(bool value)
        {
            // Without a contour the call does nothing.
            if (this.contour != null)
            {
                contour.Enabled = value;
            }
        }

        public void ShowHUValuesColorMap()
        {
            // Assigns the stored colours directly, so AddHUValuesMap must have been given one
            // colour per mesh vertex.
            this.mesh.GetMesh().colors = huValues;
        }

        /// <summary>
        /// Colours each vertex by its clamped distance: distances at or below min are red, those at
        /// or above max keep their HU colour, and those in between get a hue rising linearly from
        /// 0. For min 0 and max 10, a distance of 5 gives hue 0.5 × 0.694 = 0.347. The distance
        /// map, HU colours and mesh vertices must all have the same length. Without a distance map
        /// the call does nothing.
        /// </summary>
        public void ShowDistanceMap(float min, float max)
        {
            if (this.distanceMap != null)
            {
                Color[] colors = new Color[this.distanceMap.Length];
                float hue;
                for (int i = 0; i < colors.Length; i++)
                {
                    float distance = Mathf.Clamp(this.distanceMap[i], min, max);
                    // These two checks run after clamping, so they also catch values outside the
                    // range and keep the hue formula inside (min, max).
                    if (distance == min)
                    {
                        colors[i] = Color.HSVToRGB(0, 1, 1);
                        continue;
                    }
                    if (distance == max)
                    {
                        colors[i] = this.huValues[i];
                        continue;
                    }
                    hue = (distance - min) / (max - min) * (0.694f);
                    colors[i] = Color.HSVToRGB(hue, 1, 1);
                }
                this.mesh.GetMesh().colors = colors;
            }
        }
    }
}
