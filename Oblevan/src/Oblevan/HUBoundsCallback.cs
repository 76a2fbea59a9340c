/*
 * Delegate that receives a minimum and a maximum HU value as shorts.
 */
using Dicom;
using Dicom.Imaging;
using UnityEngine;

namespace Oblevan
{
    public delegate void HUBoundsCallback(short minHU, short maxHU);
}
