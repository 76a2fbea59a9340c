/*
 * A project asset holding Inspector-set colors for notifications, patient gradients and
 * segmentation labels, each exposed through a getter-only property. Editing the asset in the
 * Inspector triggers OnValidate, which raises OnChanged so subscribers can read the colors again.
 */
using System;
using UnityEngine;

namespace Oblevan
{

    [CreateAssetMenu]
    public class ColorSettings : ScriptableObject
    {
        /// <summary>
        /// Raised only from OnValidate, which Unity calls in the editor when the asset loads or a
        /// field changes.
        /// </summary>
        public event Action OnChanged;

        // UI COLORS
        [Header("UI Colors")]
        [SerializeField]
        private Color _errorNotificationColor;
        [SerializeField]
        private Color _warningNotificationColor;
        [SerializeField]
        private Color _infoNotificationColor;
        public Color errorNotificationColor { get { return _errorNotificationColor; } }
        public Color warningNotificationColor { get { return _warningNotificationColor; } }
        public Color infoNotificationColor { get { return _infoNotificationColor; } }

        // BONE COLORS
        [Header("Patient Colors")]
        [SerializeField]
        private Gradient _boneColors;
        [SerializeField]
        private Gradient _seeThroughColors;
        [SerializeField]
        private Gradient _huValueColors;
        public Gradient patientBoneColors { get { return _boneColors; } }
        public Gradient patientGhostColors { get { return _seeThroughColors; } }
        public Gradient huValueColors { get { return _huValueColors; } }

        // SEGMENTATION COLORS
        [Header("Segmentation Colors")]
        [SerializeField]
        private Color32 _defaultBoneColor;
        [SerializeField]
        private Color32 _defaultHelperColor;
        [SerializeField]
        private Color32 _otherColor;
        public Color32 defaultBoneColor { get { return _defaultBoneColor; } }
        public Color32 otherColor { get { return _otherColor; } }
        public Color32 defaultHelperColor { get { return _defaultHelperColor; } }
        [SerializeField]
        private Color32[] _segmentationBoneColors;

        private void OnValidate()
        {
            if (OnChanged != null)
                OnChanged();
        }

        /// <summary>
        /// Indexes the serialized label palette. Any index outside it, such as -1 or the array
        /// length, gets grey instead of throwing; with four colors, index 3 is the last entry and
        /// index 4 returns grey.
        /// </summary>
        public Color32 GetSegmentationBoneColor(int index)
        {
            if (index >= 0 && index < _segmentationBoneColors.Length)
            {
                return _segmentationBoneColors[index];
            }
            else
            {
                return Color.grey;
            }
        }
    }
}
