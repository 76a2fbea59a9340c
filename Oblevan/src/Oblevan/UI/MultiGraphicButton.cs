/*
 * A Button that tints every Graphic under its target graphic's parent, not just the target, with
 * the color of the current selection state. The graphics are gathered on first use and cached.
 * Only the ColorTint transition is supported.
 */
using System;
using UnityEngine.UI;

namespace Oblevan.UI
{
    /// <summary>
    /// Class <c>MultiGraphicButton</c> represents an overriden UnityEngine Button component
    /// that changes multiple graphics' colors instead of just one.
    /// </summary>
    public class MultiGraphicButton : Button
    {
        /// <summary>
        /// Filled on the first read of Graphics and kept from then on, so graphics added under the
        /// parent later are not tinted.
        /// </summary>
        private Graphic[] graphics;
        private Graphic[] Graphics
        {
            get
            {
                if (graphics == null)
                {
                    // GetComponentsInChildren on the parent includes the parent's own Graphic as
                    // well as the target and its siblings.
                    graphics = targetGraphic.transform.parent.GetComponentsInChildren<Graphic>();
                }
                return graphics;
            }
        }
        protected override void DoStateTransition(UnityEngine.UI.Selectable.SelectionState state, bool instant)
        {
            UnityEngine.Color targetColor;
            switch (state)
            {
                case SelectionState.Normal:
                    targetColor = colors.normalColor;
                    break;
                case SelectionState.Highlighted:
                    targetColor = colors.highlightedColor;
                    break;
                case SelectionState.Pressed:
                    targetColor = colors.pressedColor;
                    break;
                case SelectionState.Selected:
                    targetColor = colors.selectedColor;
                    break;
                case SelectionState.Disabled:
                    targetColor = colors.disabledColor;
                    break;
                default:
                    targetColor = UnityEngine.Color.white;
                    break;
            }
            // While the button is inactive nothing is tinted, and the transition type is not
            // checked.
            if (gameObject.activeInHierarchy)
            {
                switch (transition)
                {
                    case Transition.ColorTint:
                        // The state color is scaled by colorMultiplier; for example, a pressed
                        // color of (0.4, 0.4, 0.4, 1) with multiplier 2 becomes (0.8, 0.8, 0.8,
                        // 2).
                        ColorGraphics(targetColor * colors.colorMultiplier, instant);
                        break;
                    default:
                        // Any other transition, including None, throws once the button is active.
                        throw new NotSupportedException();
                }
            }
        }
        private void ColorGraphics(UnityEngine.Color targetColor, bool instant)
        {
            // Returns only when both are null; once the cache exists it is used even if
            // targetGraphic has since been cleared.
            if (targetGraphic == null && graphics == null)
            {
                return;
            }

            foreach (Graphic graphic in Graphics)
            {
                // instant gives a zero-length fade; the two trailing flags ignore time scale and
                // include alpha in the fade.
                graphic.CrossFadeColor(targetColor, instant ? 0f : colors.fadeDuration, true, true);
            }
        }
    }
}
