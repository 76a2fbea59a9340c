/*
 * Anything that can hand out a Mesh for display through GetMesh.
 */
using UnityEngine;

public interface IMeshDisplayObject
{
    Mesh GetMesh();
}
