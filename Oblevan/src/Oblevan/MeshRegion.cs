using System.Collections.Generic;
using Oblevan.UI;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// One region of the patient mesh segmentation (a bone of the helper skeleton, or "Other"): its seed
    /// triangles and their points, the triangles the segmentation gave it, its colour, its dropdown
    /// button and the labels shown at its seeds.
    /// </summary>
    public class MeshRegion
    {
        public int Index { get; }
        public string Name { get; }
        public string Abbreviation { get; }
        public Color32 Color { get; }
        public ColorIconButton SegmentationButton { get; }
        public List<int> Seed { get; } = new List<int>();
        public List<Vector3> SeedCoordinates { get; } = new List<Vector3>();
        public List<int> Area { get; } = new List<int>();
        public bool IsSeedSet { get; private set; }
        public bool IsSegmented { get; private set; }

        private readonly List<SegmentationLabel> labels = new List<SegmentationLabel>();

        public MeshRegion(int index, string name, string abbreviation, Color32 color, ColorIconButton button)
        {
            Index = index;
            Name = name;
            Abbreviation = abbreviation;
            Color = color;
            SegmentationButton = button;
        }

        public void SetSeed() => IsSeedSet = true;

        public void SetSegmented() => IsSegmented = true;

        public void SetLabel(SegmentationLabel label) => labels.Add(label);

        public void ClearSegmentation()
        {
            Area.Clear();
            IsSegmented = false;
        }

        public void ClearSeed()
        {
            Seed.Clear();
            SeedCoordinates.Clear();
            foreach (SegmentationLabel label in labels)
                if (label != null)
                    label.Destroy();
            labels.Clear();
            IsSeedSet = false;
        }

        public void Reset()
        {
            ClearSegmentation();
            ClearSeed();
        }
    }
}
