/*
 * Serializable named on/off switch for one experimental feature.
 */
using System;

namespace Oblevan
{
    [Serializable]
    public struct ExperimentalFeature
    {
        public string name;
        public bool isActive;
    }
}
