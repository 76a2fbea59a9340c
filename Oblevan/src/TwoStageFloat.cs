using UnityEngine;

/// <summary>
/// This class is used to store values to be used for positioning the camera
/// in two stages:
///     1) Calculate an offset, and get "total" should be the value from the pixel-input mapping function
///     2) When complete, apply the offset.
///     3) Recalculate the new position.
///     Whenever fetching the total value to be used, it must be clamped to remain within the defined bounds.
/// </summary>
[System.Serializable]
public class TwoStageFloat
{
    /// <summary>
    /// The value that has already been applied.
    /// </summary>
    public float applied { get; set; }
    /// <summary>
    /// The value that has not yet been applied to "applied".
    /// </summary>
    public float unApplied { get; set; }

    /// <summary>
    /// The sum of the applied values and the unapplied values.
    /// </summary>
    public float total { get { return applied + unApplied; } }

    /// <summary>
    /// Add the unapplied values to the applied values, and reset.
    /// </summary>
    public void Apply()
    {
        // unApplied is zeroed, so a second call adds nothing more.
        this.applied += this.unApplied;
        this.unApplied = 0;
    }

    /// <summary>
    /// Constrains the applied value.
    /// </summary>
    /// <param name="min">The constrained min value.</param>
    /// <param name="max">The constrained max value.</param>
    public void ClampApplied(float min, float max)
    {
        // Only applied is clamped here. A pending unApplied can still push total past the bounds,
        // which is why reads go through GetClampedTotal.
        applied = (applied < min ? min : (applied > max ? max : applied));
    }

    /// <summary>
    /// Get the total of applied and unapplied, but with the constrained value.
    /// </summary>
    /// <param name="min">The constrained min value.</param>
    /// <param name="max">The constrained max value.</param>
    /// <returns></returns>
    public float GetClampedTotal(float min, float max)
    {
        // Example: applied 8, unApplied 5 and bounds 0..10 return 10. Neither field changes.
        return (total < min ? min : (total > max ? max : total));
    }

    /// <summary>
    /// Resets the applied and unapplied to 0.
    /// </summary>
    public void Reset()
    {
        this.applied = 0;
        this.unApplied = 0;
    }

    /// <summary>
    /// Sets the unapplied to zero, and set "Applied" to the given value(ignores "total").
    /// </summary>
    /// <param name="value"></param>
    public void ForceSetTotal(float value)
    {
        this.applied = value;
        this.unApplied = 0;
    }

    /// <summary>
    /// The implicit conversion returns the unclamped total.
    /// </summary>
    public static implicit operator float(TwoStageFloat value)
    {
        return value.total;
    }
}
