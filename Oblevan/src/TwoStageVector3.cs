using UnityEngine;

/// <summary>
/// This class is used to store values to be used for positioning the camera
/// in two stages:
///     1) Calculate an offset, and get "total" should be the value from the pixel-input mapping function
///     2) When complete, apply the offset.
///     3) Recalculate the new position.
///     Whenever fetching the total value to be used, it must be clamped to remain within the defined bounds.
/// </summary>
public class TwoStageVector3
{
    /// <summary>
    /// The value that has already been applied.
    /// </summary>
    public Vector3 applied { get; set; }
    /// <summary>
    /// The value that has not yet been applied to "applied".
    /// </summary>
    public Vector3 unApplied { get; set; }

    /// <summary>
    /// The sum of the applied values and the unapplied values.
    /// </summary>
    public Vector3 total { get { return applied + unApplied; } }

    /// <summary>
    /// Add the unapplied values to the applied values, and reset.
    /// </summary>
    public void Apply()
    {
        this.applied += this.unApplied;
        this.unApplied = Vector3.zero;
    }

    /// <summary>
    /// Constrains the length of the applied value.
    /// </summary>
    /// <param name="maxLength">The constrained max length.</param>
    public void ClampApplied(float maxLength)
    {
        // ClampMagnitude keeps the direction and only shortens the length, e.g. (6,8,0) with max 5
        // becomes (3,4,0).
        applied = Vector3.ClampMagnitude(applied, maxLength);
    }

    /// <summary>
    /// Get the total of applied and unapplied, but with the constrained length.
    /// </summary>
    /// <param name="maxLength">The constrained max length.</param>
    /// <returns></returns>
    public Vector3 GetClampedTotal(float maxLength)
    {
        // Only the returned length is clamped; the stored fields stay unchanged.
        return Vector3.ClampMagnitude(this.total, maxLength);
    }

    /// <summary>
    /// Resets the applied and unapplied to 0.
    /// </summary>
    public void Reset()
    {
        // Same as Reset(Vector3.zero): both fields end at zero.
        this.Reset(Vector3.zero);
    }

    /// <summary>
    /// Resets the applied and unapplied to 0, and sets the applied to the given value
    /// </summary>
    public void Reset(Vector3 value)
    {
        this.applied = value;
        this.unApplied = Vector3.zero;
    }
}
