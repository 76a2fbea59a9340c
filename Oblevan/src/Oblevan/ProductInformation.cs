/*
 * ScriptableObject asset, creatable from the asset menu, that holds product identity, version
 * strings and build flags as plain serialized fields, with no logic of its own.
 */
using UnityEngine;

namespace Oblevan {
    [CreateAssetMenu]
    public class ProductInformation : ScriptableObject {
        public ProductName name;
        public string version;
        public string build;
        public string solverSuffix;
        [Header("Settings")]
        public bool internalBuild;
        public bool cloudBuild;
        public bool demoBuild;
        public bool versionIncludedInHash;
        public bool forceLicenseCheck;
        public bool limitedFeatures;
        public bool releaseCandidate;
        [Header("Common Information")]
        public string commonVersionNumber;
    }
}
