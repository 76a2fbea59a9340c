/*
 * Delegate that delivers a loaded Mesh together with its 16-bit MedicalImage.
 */
using UnityEngine;

namespace Oblevan
{
    public delegate void LoadPatientCallBack(Mesh mesh, MedicalImage<short> image);
}
