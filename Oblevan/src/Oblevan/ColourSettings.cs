/*
 * A project asset of Gradient values grouped under Inspector headers, plus two single colors and
 * two apex gradients. Each value lives in a private serialized field and is read through a
 * getter-only property. Gradient is a reference type, so a caller that edits a returned gradient
 * changes the asset's own value. Editing the asset in the Inspector raises OnChanged from
 * OnValidate.
 */
using System;
using UnityEngine;

namespace Oblevan
{
    [CreateAssetMenu]
    public class ColourSettings : ScriptableObject
    {
        [Header("Orbita Volour Colors")]
        [SerializeField]
        private Gradient _neutralColors;
        [SerializeField]
        private Gradient _brokenColors;
        [SerializeField]
        private Gradient _intactColors;
        public Gradient neutralOrbitaColors { get { return _neutralColors; } }
        public Gradient brokenOrbitaColors { get { return _brokenColors; } }
        public Gradient intactOrbitaColors { get { return _intactColors; } }

        /// <summary>
        /// These fields have no access modifier and so are private; [SerializeField] is what makes
        /// Unity save them and show them.
        /// </summary>
        [Header("Lukki")]
        [SerializeField] Gradient _skinColors;
        [SerializeField] Gradient _ventricleColors;
        [SerializeField] Gradient _grayMatterColors;
        [SerializeField] Gradient _fiducialColors;
        [SerializeField] Gradient _vesselsColors;
        [SerializeField] Gradient _duraColors;
        [SerializeField] Gradient _tumorColors;
        [SerializeField] Gradient _boneColors;
        [SerializeField] Gradient _brain1Colors;
        [SerializeField] Gradient _brain2Colors;
        [SerializeField] Gradient _eyeBallsColors;

        /// <summary>
        /// Subscribers receive no argument and must read again whichever properties they need.
        /// </summary>
        public event Action OnChanged;

        public Gradient skinColors { get { return _skinColors; } }
        public Gradient ventricleColors { get { return _ventricleColors; } }
        public Gradient grayMatterColors { get { return _grayMatterColors; } }
        public Gradient fiducialColors { get { return _fiducialColors; } }
        public Gradient vesselsColors { get { return _vesselsColors; } }
        public Gradient duraColors { get { return _duraColors; } }
        public Gradient tumorColors { get { return _tumorColors; } }
        public Gradient boneColors { get { return _boneColors; } }
        public Gradient brain1Colors { get { return _brain1Colors; } }
        public Gradient brain2Colors { get { return _brain2Colors; } }
        public Gradient eyeBallsColors { get { return _eyeBallsColors; } }



        [Header("Misc")]
        [SerializeField]
        private Gradient _fractureColors;
        [SerializeField]
        private Gradient _negativeFractureColors;
        [SerializeField]
        private Gradient _rvp1Colors;
        [SerializeField]
        private Gradient _rvp2Colors;
        [SerializeField]
        private Gradient _psiColors;
        [SerializeField]
        private Gradient _backGroundColors;
        [SerializeField]
        private Color _warningColor;
        [SerializeField]
        private Color _notificationColor;



        public Gradient fractureColors { get { return _fractureColors; } }
        public Gradient negativeFractureColors { get { return _negativeFractureColors; } }
        public Gradient rvp1Colors { get { return _rvp1Colors; } }
        public Gradient rvp2Colors { get { return _rvp2Colors; } }
        public Gradient psiColors { get { return _psiColors; } }
        public Gradient backGroundColors { get { return _backGroundColors; } }

        public Color warningColor { get { return _warningColor; } }
        public Color notificationColor { get { return _notificationColor; } }

        /// <summary>
        /// Unity calls this in the editor after a field changes or the asset loads. The null check
        /// avoids invoking the event when nothing is subscribed.
        /// </summary>
        private void OnValidate()
        {
            if (OnChanged != null)
                OnChanged();
        }

        /// <summary>
        /// Field order sets the Inspector order, so these two are shown after every other field in
        /// the asset.
        /// </summary>
        [SerializeField]
        Gradient leftApex;
        [SerializeField]
        Gradient rightApex;

		public Gradient leftApexColor
		{
			get { return leftApex; }
		}

		public Gradient rightApexColor
		{
			get { return rightApex; }
		}
	}
}
