using UnityEngine;

using Oblevan;

// Define Arc properties for tilt and bend tools
[System.Serializable]
public class Arc
{
    public Axis a; // The straight half-axis of the drawn arc
    public Axis b; // The straight half-axis of the existing arc
}
