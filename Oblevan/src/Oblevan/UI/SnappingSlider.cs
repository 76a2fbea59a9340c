/*
 * Slider whose value snaps to the nearest of a set of step values, recording the index of that
 * step. SetStepsWithMinMax takes the first and last steps as the range, so the array must be
 * ascending and non-empty; Snap then runs on every value change.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Oblevan.UI
{
    public class SnappingSlider : Slider
    {
        public float[] steps { get;  private set; }
        public int currentStepIndex { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            onValueChanged.AddListener((value) => Snap(value));
        }

        public void SetStepsWithMinMax(float[] steps)
        {
            minValue = steps[0];
            maxValue = steps[steps.Length - 1];
            this.steps = steps;
        }

        private void Snap(float value)
        {
            if (steps == null)
                return;
            if (value <= steps[0])
            {
                this.value = steps[0];
                currentStepIndex = 0;
                return;
            }

            if (value >= steps[steps.Length - 1])
            {
                this.value = steps[steps.Length - 1];
                currentStepIndex = steps.Length - 1;
                return;
            }

            for (int i = 0; i < steps.Length - 1; i++)
            {
                if (steps[i] <= value && value <= steps[i + 1])
                {
                    float closenessToLeftStep = value - steps[i];
                    float closenessToRightStep = steps[i + 1] - value;

                    // Ties go to the right step: with steps {0, 10, 20}, 5 snaps to 10 (index 1)
                    // and 4 snaps to 0.
                    if (closenessToLeftStep < closenessToRightStep)
                    {
                        // Assigning value raises onValueChanged again; the nested Snap gets an
                        // exact step and leaves it unchanged.
                        this.value = steps[i];
                        currentStepIndex = i;
                    }
                    else
                    {
                        this.value = steps[i + 1];
                        currentStepIndex = i + 1;
                    }
                    return;
                }
            }
        }
    }
}
