/*
 * Round-trips data through the DMesh format. DMeshConvert.ToByteArray packs one or more
 * DMeshObjects into bytes. The Reader methods pick out meshes, axes, points, measurements or an
 * image by kind, from a file path or from bytes. One file holds four objects of different kinds,
 * and each reader returns only its own. The image test checks voxels, spacing, transform, HU
 * threshold and laterality, from a text field or from the analyzer's number. A flipped byte makes
 * the measurement reader return null.
 */
using System;
using System.IO;
using Oblevan.DMesh;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    public class DMeshTests
    {
        [Fact]
        public void WrittenObjectsReadBack()
        {
            // A GUID in N format gives each run its own file name in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dmesh");
            // Four vertices and six element indices, read back as the two triangles (0, 1, 2) and
            // (0, 2, 3).
            var mesh = new DMeshObject("mesh",
                DMeshField.StringField("name", "Talus"),
                DMeshField.Vector3ArrayField("vertices", new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 2, 0), new Vector3(0, 0, 3) }),
                DMeshField.ArrayField("elements", new[] { 0, 1, 2, 0, 2, 3 }),
                DMeshField.ArrayField("regions", new[] { 4, 5 }));
            var axis = new Oblevan.DMesh.Axis { name = "Talus axis", start = new Vector3(1, 2, 3), end = new Vector3(4, 5, 6), valid = true };
            var point = new Oblevan.DMesh.Point { name = "Apex", point = new Vector3(7, 8, 9), valid = true };
            var measurement = new DMeshObject("measurement", DMeshField.StringField("name", "Angle"), DMeshField.ValueField("value", 12.5f));
            // All four objects go into one file, so each reader below must skip the objects of
            // other kinds.
            File.WriteAllBytes(path, DMeshConvert.ToByteArray(mesh, axis.ToDMeshObject(), point.ToDMeshObject(), measurement));

            var meshes = Reader.ReadMeshes(path);
            Assert.Equal("Talus", Assert.Single(meshes).name);
            Assert.Equal(new Vector3(0, 2, 0), meshes[0].vertices[2]);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, meshes[0].triangles);
            Assert.Equal(new[] { 4, 5 }, meshes[0].regions);
            var axes = Reader.ReadAxes(path);
            Assert.Equal(new Vector3(4, 5, 6), Assert.Single(axes).end);
            Assert.True(axes[0].valid);
            Assert.Equal(new Vector3(7, 8, 9), Assert.Single(Reader.ReadPoints(path)).point);
            // Measurements come back as a dictionary keyed by the measurement's name field.
            Assert.Equal(12.5f, Reader.ReadMeasurements(path)["Angle"]);
        }

        [Fact]
        public void ImageKeepsVoxelsHuThresholdAndLaterality()
        {
            // A 2 x 2 x 2 image, so eight voxels, with a negative value and one of 400 to check
            // that short values survive.
            var image = new MedicalImage<short>(new short[] { 1, -2, 3, 400, 5, 6, 7, 8 }, new Vector3Int(2, 2, 2), new Vector3(0.5f, 0.5f, 1f),
                Matrix4x4.Translate(new Vector3(10, 20, 30)), "acc", "name", "pid", "ANKLE", "L", "img", false, null) { meshHU = 250 };

            // ReadImage takes the byte array directly, without a file.
            var fromCase = Reader.ReadImage(DMeshConvert.ToByteArray(image.ToDMeshObject(new float[] { 1, 2, 3, 4 })));
            Assert.Equal(image.data, fromCase.data);
            Assert.Equal(image.voxelDimensions, fromCase.voxelDimensions);
            Assert.Equal(image.dicomToPatient, fromCase.dicomToPatient);
            // meshHU is set after construction, so this checks that the object carries it beyond
            // the constructor's fields.
            Assert.Equal(250, fromCase.meshHU);
            Assert.Equal("L", fromCase.metadata.laterality);

            // The analyzer's input carries the laterality as a number (LeftOrRight).
            var fromSolverInput = Reader.ReadImage(DMeshConvert.ToByteArray(image.ToDMeshObject(new float[] { 1, 2, 3, 4 }, (int)LeftOrRight.Right)));
            // The image was made with "L", so this checks that the number passed to ToDMeshObject
            // takes precedence over the metadata.
            Assert.Equal("R", fromSolverInput.metadata.laterality);
        }

        [Fact]
        public void CorruptedFileIsRefused()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dmesh");
            byte[] bytes = DMeshConvert.ToByteArray(new DMeshObject("measurement", DMeshField.StringField("name", "A"), DMeshField.ValueField("value", 1f)));
            bytes[30] ^= 0xFF; // inside the header table, which the checksum covers
            File.WriteAllBytes(path, bytes);
            // The reader refuses the file by returning null rather than throwing.
            Assert.Null(Reader.ReadMeasurements(path));
        }
    }
}
