/*
 * Camera input contract: the current action, a 2D movement delta and a reset event, plus a
 * serializable camera pose with rotation, position, zoom and up vector.
 */
using System;
using UnityEngine;

public enum CameraControlAction {
    None = 0,
    OrbitTumble,
    Pan,
    Zoom,
    ScrollZoom
}

[Serializable]
public struct CameraTransform {
    public Vector3 rotation;
    public Vector3 position;
    public float zoom;
    public Vector3 up;
}
public interface ICameraControls {
    CameraControlAction action { get; }
    Vector2 moveDelta { get; }
    event Action ResetCamera;
}
