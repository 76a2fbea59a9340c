using System;
using System.Linq;
using UnityEngine;
using Ookii.Dialogs.WinForms;

namespace Oblevan
{
    /// <summary>
    /// Additional information needed by solver to create annotations.
    /// </summary>
    public class SolverInput
    {
        /// <summary>The path to the .dcm containing file</summary>
        public string imagePath;

        /// <summary>
        /// The bodyparts to segment
        /// FORMAT: "NONE, FEMUR_L, ..., FEMUR_R, ..." etc.
        /// The shortened abbreviations can also be used, e.g. "FEM_L, TIB_R"
        /// NOTE: As of 2021-09-07 these are BoneLogic specific names
        /// BL: "FEM_L", "TIB_L", "PAT_L", "FIB_L", "FEM_R", "TIB_R", "PAT_R", "FIB_R", "ILEUM_L", "PUBIS_L", "ISCHIUM_L", "ILEUM_R", "PUBIS_R", "ISCHIUM_R", "RADIUS_L", "ULNA_L", "HUMERUS_L", "RADIUS_R", "ULNA_R", "HUMERUS_R", "L_1", "L_2", "L_3", "L_4", "L_5", "R_1", "R_2", "R_3", "R_4", "R_5", "SCAPULA_L", "CLAVICLE_L", "SCAPULA_R", "CLAVICLE_R", "CRANIUM", "MANDIBLE", "SACRUM", "STERNUM"
        /// </summary>
        public string targetMeshes;

        /// <summary>
        /// long here, while ImageInfoJsonTemplate.Data reads uncompressedImageSize as int. A size
        /// above int.MaxValue fits this field but not that one.
        /// </summary>
        public long uncompressedImageSize;

        public bool writeMetalMeshes;

        public string bodyPart; 

        /// <summary>A string for linking the output xml to the corresponding xml file. MO Lookup Identifier</summary>
        [NonSerialized]
        public string caseID;
        /// <summary>Timestamp for the solver call</summary>
        [NonSerialized]
        public string timestamp;

        /// <summary>
        /// Conversion is left to ConversionUtility.ToBetterJson. caseID and timestamp are marked
        /// NonSerialized so that serializers honoring the attribute leave them out.
        /// </summary>
        public static string ToJsonFormat(SolverInput input)
        {
            return ConversionUtility.ToBetterJson(input);
        }
    }
}
