/*
 * Kinds of measurement: angle, directed distance, relative distance, or none.
 */
namespace Oblevan
{
    public enum MeasurementType
    {
        None = 0,
        Angle,
        DirectedDistance,
        RelativeDistance,
    }
}
