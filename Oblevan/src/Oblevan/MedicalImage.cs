/*
 * Holds a loaded 3D medical volume as a flat voxel array, together with its grid dimensions, voxel
 * spacing, DICOM-to-patient matrix and identifying metadata, and converts it into other forms.
 * Data3d reshapes the flat array into an x,y,z grid on first read and caches it. The ToDMeshObject
 * overloads pack the raw voxel bytes and the geometry into a DMesh object, each adding different
 * extra fields such as seed coordinates, HU threshold, laterality and identifiers. The case data
 * methods write a JSON summary, with or without identifying fields, to caseData.json in the local
 * working directory.
 */
using Dicom;
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System.IO;

namespace Oblevan
{
    public class MedicalImage<NumericType> where NumericType : struct
    {
        /// <summary>
        /// Filled once by the constructor; the case data methods read name, accession number, body
        /// part and laterality, while the exports read patientID, imageID and laterality.
        /// </summary>
        public Metadata metadata;
        /// <summary>
        /// Not set by the constructor; it is copied as-is into both case data files, so callers set
        /// it before those calls.
        /// </summary>
        public long uncompressedImageSize;

        /// <summary>
        /// Flat voxel array whose order must match the reshape in Data3d (y fastest, then x, then
        /// z), with a length of x*y*z.
        /// </summary>
        public NumericType[] data { get; set; }
        /// <summary>
        /// Grid cache behind Data3d; null until it is first read or set.
        /// </summary>
        private NumericType[,,] data3d;
        public Vector3Int voxelDimensions { get; set; }
        public Vector3 voxelSize { get; set; }
        public Matrix4x4 dicomToPatient { get; set; }
        /// <summary>
        /// Not set here; the seeded exports write it as "hu threshold", so the default 0 is written
        /// if it was never assigned.
        /// </summary>
        public short meshHU { get; set; }
        public bool isDistorted { get; set; } = false;
        public bool isResampled { get; set; } = false;

        /// <summary>
        /// Stores the array reference it is given and bundles the identifying strings and the
        /// source DICOM dataset into metadata.
        /// </summary>
        public MedicalImage(NumericType[] data, Vector3Int voxelDimensions, Vector3 voxelSize, Matrix4x4 dicomToPatient,
            string accessionNumber, string patientName, string patientID, string bodyPart, string laterality, string imageID, bool isDistorted, DicomDataset dicomDataset)
        {
            this.data = data;
            this.voxelDimensions = voxelDimensions;
            this.voxelSize = voxelSize;
            this.dicomToPatient = dicomToPatient;
            this.isDistorted = isDistorted;
            isResampled = false;

            metadata = new Metadata(accessionNumber, patientName, patientID, bodyPart, laterality, imageID, dicomDataset);
        }

        /// <summary>
        /// Because this is a struct, changing a copy taken from metadata leaves the image's own
        /// metadata unchanged.
        /// </summary>
        public struct Metadata
        {
            public string accessionNumber;
            public string patientName;
            public string patientID;
            public string bodyPart;
            public string laterality;
            public string imageID;

            public DicomDataset dicomDataset;

            public Metadata(string accessionNumber, string patientName, string patientID, string bodyPart, string laterality, string imageID, DicomDataset dicomDataset)
            {
                this.accessionNumber = accessionNumber;
                this.patientName = patientName;
                this.patientID = patientID;
                this.bodyPart = bodyPart;
                this.laterality = laterality;
                this.imageID = imageID;
                this.dicomDataset = dicomDataset;
            }
        }

        /// <summary>
        /// Size is voxel count times spacing on each axis, and centring at half that size puts the
        /// minimum corner at the origin. For 100×100×50 voxels of 0.5×0.5×1, size is 50×50×50 and
        /// the centre is 25,25,25, so the box runs from 0 to 50 on each axis.
        /// </summary>
        public Bounds GetBounds()
        {
            Vector3 size = (Vector3)voxelDimensions;
            size.Scale(voxelSize);
            return new Bounds(size * 0.5f, size);
        }

        public override string ToString()
        {
            return $"MedicalImage<{typeof(NumericType)}>, dimensions: {voxelDimensions}, voxel size: {voxelSize}";
        }

        /// <summary>
        /// Writes only the voxels and the three geometry fields, with no seed, threshold,
        /// laterality or identifiers.
        /// </summary>
        public DMesh.DMeshObject ToDMeshObject()
        {   
            // have to use Buffer.Blockcopy since DMesh doesnt support nonunmanaged types (as of 220817)
            int pixelSize = data.Length * 2;
            // The byte count is data.Length times two, and the voxels field below declares the
            // same element count with an element size of 2.
            byte[] voxelsInBytes = new byte[pixelSize];
            Buffer.BlockCopy(data, 0, voxelsInBytes, 0, pixelSize);
            
            return new DMesh.DMeshObject("image 3D", new DMesh.DMeshField[]
            {
                new DMesh.DMeshField("voxels", data.Length, 2, voxelsInBytes),
                DMesh.DMeshField.ArrayField<int>("dimensions", ConversionUtility.ToIntArray(voxelDimensions)),
                DMesh.DMeshField.ArrayField<float>("voxel size", ConversionUtility.ToFloatArray(voxelSize)),
                DMesh.DMeshField.ArrayField<float>("dicom to patient", ConversionUtility.ToFloatArray(dicomToPatient))
            });
        }

        /// <summary>
        /// The first read builds the grid from data and caches it; later reads return that same
        /// array even if data was replaced in between.
        /// </summary>
        public NumericType[,,] Data3d
        {
            get
            {
                if (data3d == null)
                {
                    data3d = new NumericType[voxelDimensions.x, voxelDimensions.y, voxelDimensions.z];
                    var index = 0;
                    // This loop order makes y the fastest-changing index, then x, then z. For
                    // dimensions 2,3,4, data[0..2] fill y 0..2 at x 0, z 0, data[3..5] fill x 1, z
                    // 0, and data[6] starts z 1.
                    for (var z = 0; z < voxelDimensions.z; ++z)
                    {
                        for (var x = 0; x < voxelDimensions.x; ++x)
                        {
                            for (var y = 0; y < voxelDimensions.y; ++y)
                            {
                                // The index runs on across all three loops, so every element of
                                // data is read once, in order.
                                data3d[x, y, z] = data[index++];
                            }
                        }
                    }
                }
                return data3d;
            }
            // Assigning a grid replaces the cache directly without touching data; assigning null
            // makes the next read rebuild from data.
            set => data3d = value;
        }

        /// <summary>
        /// Laterality is written as an int (LeftOrRight) in this overload, while the single-argument
        /// overload writes the metadata laterality string under the same field name; the reader takes both.
        /// </summary>
        public DMesh.DMeshObject ToDMeshObject(float[] seedCoords, int laterality)
        {
            // have to use Buffer.Blockcopy since DMesh doesnt support nonunmanaged types (as of 220817)
            int pixelSize = data.Length * 2;
            byte[] voxelsInBytes = new byte[pixelSize];
            Buffer.BlockCopy(data, 0, voxelsInBytes, 0, pixelSize);

            // ProductManager.isInternalBuild chooses between two field lists that differ only in
            // the trailing patientID and imageID strings, which the release branch leaves out.
            return ((!ProductManager.isInternalBuild) ?

            // release build: save lesser info
            new DMesh.DMeshObject("image 3D", new DMesh.DMeshField[]
            {
                new DMesh.DMeshField("voxels", data.Length, 2, voxelsInBytes),
                DMesh.DMeshField.ArrayField<int>("dimensions", ConversionUtility.ToIntArray(voxelDimensions)),
                DMesh.DMeshField.ArrayField<float>("voxel size", ConversionUtility.ToFloatArray(voxelSize)),
                DMesh.DMeshField.ArrayField<float>("dicom to patient", ConversionUtility.ToFloatArray(dicomToPatient)),
                DMesh.DMeshField.ArrayField<float>("seed coords", seedCoords),
                DMesh.DMeshField.ValueField<short>("hu threshold", meshHU),
                DMesh.DMeshField.ValueField<int>("laterality", laterality)
            })
            : // internal build: save more info
            new DMesh.DMeshObject("image 3D", new DMesh.DMeshField[]
            {
                new DMesh.DMeshField("voxels", data.Length, 2, voxelsInBytes),
                DMesh.DMeshField.ArrayField<int>("dimensions", ConversionUtility.ToIntArray(voxelDimensions)),
                DMesh.DMeshField.ArrayField<float>("voxel size", ConversionUtility.ToFloatArray(voxelSize)),
                DMesh.DMeshField.ArrayField<float>("dicom to patient", ConversionUtility.ToFloatArray(dicomToPatient)),
                DMesh.DMeshField.ArrayField<float>("seed coords", seedCoords),
                DMesh.DMeshField.ValueField<short>("hu threshold", meshHU),
                DMesh.DMeshField.ValueField<int>("laterality", laterality),
                DMesh.DMeshField.StringField("patientID", metadata.patientID),
                DMesh.DMeshField.StringField("imageID", metadata.imageID)
            })
            );
        }

        /// <summary>
        /// Unlike the laterality overload, this one writes patientID and imageID in every build and
        /// takes laterality from metadata as a string.
        /// </summary>
        public DMesh.DMeshObject ToDMeshObject(float[] seedCoords)
        {
            // have to use Buffer.Blockcopy since DMesh doesnt support nonunmanaged types (as of 220817)
            int pixelSize = data.Length * 2;
            byte[] voxelsInBytes = new byte[pixelSize];
            Buffer.BlockCopy(data, 0, voxelsInBytes, 0, pixelSize);

            return new DMesh.DMeshObject("image 3D", new DMesh.DMeshField[]
            {
                new DMesh.DMeshField("voxels", data.Length, 2, voxelsInBytes),
                DMesh.DMeshField.ArrayField<int>("dimensions", ConversionUtility.ToIntArray(voxelDimensions)),
                DMesh.DMeshField.ArrayField<float>("voxel size", ConversionUtility.ToFloatArray(voxelSize)),
                DMesh.DMeshField.ArrayField<float>("dicom to patient", ConversionUtility.ToFloatArray(dicomToPatient)),
                DMesh.DMeshField.ArrayField<float>("seed coords", seedCoords),
                DMesh.DMeshField.ValueField<short>("hu threshold", meshHU),
                DMesh.DMeshField.StringField("laterality", metadata.laterality),
                DMesh.DMeshField.StringField("patientID", metadata.patientID),
                DMesh.DMeshField.StringField("imageID", metadata.imageID)
            });
        }

        /// <summary>
        /// CaseData gets name, accession number, body part and laterality from metadata but no
        /// patient or image ID; the optional arrays are passed through as given.
        /// </summary>
        public void CreateCaseData(List<ParsedLogEntry> analysisMessages, int analyzedLaterality = 0, OsteotomyData[] osteotomyStates = null, int[] editedIndexes = null)
        {
            CaseData caseData = new CaseData
            {
                patientName = metadata.patientName,
                accessionNumber = metadata.accessionNumber,
                bodyPart = metadata.bodyPart,
                laterality = metadata.laterality,
                analyzedLaterality = analyzedLaterality,
                uncompressedImageSize = uncompressedImageSize,
                analysisMessages = analysisMessages,
                osteotomyStates = osteotomyStates,
                editedIndexes = editedIndexes
            };
            // Overwrites any existing caseData.json; this method and CreateAnonymizedCaseData
            // write the same file, so the later call wins.
            File.WriteAllText(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "caseData.json"), JsonConvert.SerializeObject(caseData));
        }
        /// <summary>
        /// Builds the same record as CreateCaseData, but blanks the four identifying strings and
        /// keeps the analysis messages, analyzed laterality, size and osteotomy data.
        /// </summary>
        public void CreateAnonymizedCaseData(List<ParsedLogEntry> analysisMessages, int analyzedLaterality = 0, OsteotomyData[] osteotomyStates = null, int[] editedIndexes = null)
        {
            CaseData caseData = new CaseData
            {
                patientName = "",
                accessionNumber = "",
                bodyPart = "",
                laterality = "",
                analyzedLaterality = analyzedLaterality,
                uncompressedImageSize = uncompressedImageSize,
                analysisMessages = analysisMessages,
                osteotomyStates = osteotomyStates,
                editedIndexes = editedIndexes
            };
            // Writes to the same path as CreateCaseData, replacing whatever file is already there.
            File.WriteAllText(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "caseData.json"), JsonConvert.SerializeObject(caseData));
        }
    }
}
