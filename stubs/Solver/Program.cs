// Stand-in for the maker's analyzer (Solver.exe), which can't be had here. It is started with the job
// file that FlowController.RunSolver wrote into the case folder, reads the job, solverInput.json,
// image.dimage and the segmented target meshes there (remote runs: image.lz4 and no target meshes; the
// bones are then segmented from the image's seeds), and writes what the program reads back, all
// computed from those inputs: one mesh per segmented bone with its principal axes, points and the
// measurements its analysis templates name (resultMeshes/resultMeshes.dmesh), the templates and
// options (jsonFiles.dmesh), a label map (labels.dimage), plain volume meshes
// (resultMeshes/volumeMeshes.dmesh), solverOutput.json and solver_log.txt. An unusable input ends it
// with an ERR line and exit code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Oblevan;
using Oblevan.DMesh;
using UnityEngine;

namespace Solver
{
    public static class Program
    {
        // Bone names indexed by segmentation region, as the program's DebugUtility names them.
        static readonly Dictionary<ProductName, string[]> boneNames = new Dictionary<ProductName, string[]>
        {
            { ProductName.OrthoAnkle, new[] { "softTissue", "tibia", "fibula", "talus", "calcaneus", "navicular", "cuboid", "medial_cuneiform",
                "intermediate_cuneiform", "lateral_cuneiform", "metatarsal_1", "metatarsal_2", "metatarsal_3", "metatarsal_4", "metatarsal_5" } },
            { ProductName.OrthoWrist, new[] { "softTissue", "radius", "ulna", "scaphoid", "lunate", "triquetrum", "pisiform", "hamate", "capitate",
                "trapezoid", "trapezium", "metacarpal_1", "metacarpal_2", "metacarpal_3", "metacarpal_4", "metacarpal_5" } },
        };

        static StreamWriter log;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("ERR: usage: Solver.exe <job file>");
                return 1;
            }
            string caseFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            // Shared for reading, so the program can follow the progress while the log is written.
            using (log = new StreamWriter(new FileStream(Path.Combine(caseFolder, "solver_log.txt"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true })
            {
                try
                {
                    Analyze(args[0], caseFolder);
                    return 0;
                }
                catch (Exception e)
                {
                    Log("ERR", e.Message);
                    return 1;
                }
            }
        }

        static void Log(string type, string message)
        {
            log.WriteLine($"{type}: {message}");
            Console.WriteLine($"{type}: {message}");
        }

        static void Analyze(string jobPath, string caseFolder)
        {
            JobFile job = JsonConvert.DeserializeObject<JobFile>(File.ReadAllText(jobPath));
            SolverInput input = JsonConvert.DeserializeObject<SolverInput>(File.ReadAllText(Path.Combine(caseFolder, job.pathToSolverInfo)));
            if (!Enum.TryParse(job.product, out ProductName product) || !boneNames.ContainsKey(product))
                throw new InvalidDataException($"No bones are known for the product '{job.product}'");
            Log("INFO", $"Analyzing {input.bodyPart} ({product})");

            // Remote runs send the image LZ4-compressed, its uncompressed size in the solver input.
            string imagePath = Path.Combine(caseFolder, "image.dimage");
            byte[] imageBytes = File.Exists(imagePath) ? File.ReadAllBytes(imagePath)
                : LZ4.LZ4Decoder.Decompress(File.ReadAllBytes(Path.Combine(caseFolder, "image.lz4")), 0, 0, (int)input.uncompressedImageSize);
            MedicalImage<short> image = Reader.ReadImage(imageBytes);
            Vector3Int dimensions = image.voxelDimensions;
            if (image.data == null || image.data.Length == 0 || image.data.Length != dimensions.x * dimensions.y * dimensions.z)
                throw new InvalidDataException("The image has no usable voxels");
            Oblevan.DMesh.Mesh target = string.IsNullOrEmpty(input.targetMeshes) ? SegmentFromSeeds(image, Reader.ReadSeedCoords(imageBytes))
                : Reader.ReadMeshes(Path.Combine(caseFolder, input.targetMeshes))?.FirstOrDefault();
            if (target == null || target.regions == null || target.regions.Length * 3 != target.triangles.Length)
                throw new InvalidDataException("The target meshes hold no segmented mesh");
            Log("STAT", "10");

            string[] names = boneNames[product];
            Matrix4x4 toVoxel = image.dicomToPatient.inverse;
            var bones = new List<Bone>();
            for (int region = 1; region < names.Length; region++)
            {
                Bone bone = Bone.FromRegion(target, region, names[region], image, toVoxel);
                if (bone != null)
                    bones.Add(bone);
            }
            int unassigned = target.regions.Count(region => region <= 0 || region >= names.Length);
            if (unassigned > 0)
                Log("WARN", $"{unassigned} of {target.regions.Length} triangles belong to no bone");
            if (bones.Count == 0)
                throw new InvalidDataException("No segmented bone in the target meshes");
            Log("INFO", $"Bones: {string.Join(", ", bones.Select(bone => bone.name))}");
            Log("STAT", "40");

            var axes = bones.SelectMany(bone => bone.axes).ToDictionary(axis => axis.name);
            var points = bones.SelectMany(bone => bone.points).ToDictionary(point => point.name);
            var measurements = new List<DMeshObject>();
            var jsonFiles = new List<DMeshObject>();
            foreach (string templatePath in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", product.ToString()), "*.json"))
            {
                string templateText = File.ReadAllText(templatePath);
                jsonFiles.Add(JsonFile(Path.GetFileName(templatePath), templateText));
                foreach (AnalysisTemplate.Entry entry in AnalysisTemplate.Deserialize(templateText).sections.Values.SelectMany(entries => entries))
                {
                    float? value = Measure(entry, axes, points);
                    if (value == null)
                        Log("WARN", $"{entry.label} not measured: the bones it needs are not segmented");
                    else
                        measurements.Add(new DMeshObject("measurement", DMeshField.StringField("name", entry.label), DMeshField.ValueField("value", value.Value)));
                }
            }
            jsonFiles.Add(JsonFile("options.json", JsonConvert.SerializeObject(new
            {
                product = product.ToString(),
                bodyPart = input.bodyPart,
                laterality = image.metadata.laterality,
                huThreshold = image.meshHU,
                voxelSize = new[] { image.voxelSize.x, image.voxelSize.y, image.voxelSize.z },
            })));
            Log("STAT", "60");

            Vector3 min = bones.Select(bone => bone.min).Aggregate(Vector3.Min);
            Vector3 max = bones.Select(bone => bone.max).Aggregate(Vector3.Max);
            var results = bones.Select(bone => bone.ToDMeshObject())
                .Concat(bones.SelectMany(bone => bone.axes.Select(axis => WithFields(axis.ToDMeshObject(),
                    DMeshField.StringField("parent", bone.name), DMeshField.ValueField("visible", 1L), DMeshField.ArrayField("model param", axis.modelParams)))))
                .Concat(bones.SelectMany(bone => bone.points.Select(point => WithFields(point.ToDMeshObject(),
                    DMeshField.StringField("parent", bone.name), DMeshField.ValueField("visible", 1L), DMeshField.ArrayField("model param", point.modelParams)))))
                .Concat(measurements)
                .Append(new DMeshObject("bounding box", DMeshField.ArrayField("values", new[] { min.x, min.y, min.z, max.x, max.y, max.z })));
            Directory.CreateDirectory(Path.Combine(caseFolder, "resultMeshes"));
            File.WriteAllBytes(Path.Combine(caseFolder, "resultMeshes/resultMeshes.dmesh"), DMeshConvert.ToByteArray(results.ToArray()));
            File.WriteAllBytes(Path.Combine(caseFolder, "jsonFiles.dmesh"), DMeshConvert.ToByteArray(jsonFiles.ToArray()));
            Log("STAT", "70");

            short[] labels = LabelMap(image, toVoxel, bones);
            var labelBytes = new byte[labels.Length * 2];
            Buffer.BlockCopy(labels, 0, labelBytes, 0, labelBytes.Length);
            var labelObjects = new List<DMeshObject> { new DMeshObject("image 3D",
                DMeshField.ArrayField("dimensions", new[] { dimensions.x, dimensions.y, dimensions.z }),
                DMeshField.ValueField("compressed", 0L),
                new DMeshField("voxels", labels.Length, 2, labelBytes)) };
            labelObjects.Add(IndexName(0, names[0]));
            labelObjects.AddRange(bones.Select(bone => IndexName(bone.region, bone.name)));
            File.WriteAllBytes(Path.Combine(caseFolder, "labels.dimage"), DMeshConvert.ToByteArray(labelObjects.ToArray()));
            Log("STAT", "90");

            File.WriteAllBytes(Path.Combine(caseFolder, "resultMeshes/volumeMeshes.dmesh"),
                DMeshConvert.ToByteArray(bones.Select(bone => bone.ToVolumeMesh().ToDMeshObject()).ToArray()));
            File.WriteAllText(Path.Combine(caseFolder, "solverOutput.json"), JsonConvert.SerializeObject(new SolverResultsJsonTemplate.Root
            {
                solver = new SolverResultsJsonTemplate.Solver
                {
                    solverVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                    // Air lies halfway between the darkest voxel and bone.
                    thresholdAir = (image.data.Min() + image.meshHU) / 2,
                    thresholdBone = image.meshHU,
                    meshes = bones.Select(bone => new SolverResultsJsonTemplate.Mesh { meshPath = "resultMeshes/resultMeshes.dmesh", name = bone.name, annotationPath = "labels.dimage" }).ToList()
                }
            }, Formatting.Indented));
            Log("INFO", $"{measurements.Count} measurements of {bones.Count} bones written");
            Log("STAT", "100");
        }

        /// <summary>The value of a template entry from the bones' axes and points, by the program's own rules; null when a named axis or point is missing.</summary>
        static float? Measure(AnalysisTemplate.Entry entry, Dictionary<string, Oblevan.DMesh.Axis> axes, Dictionary<string, Oblevan.DMesh.Point> points)
        {
            List<string> names = entry.parameters;
            switch (entry.type)
            {
                case MeasurementType.Angle:
                    if (!names.All(axes.ContainsKey))
                        return null;
                    return Mathf.Abs(MathUtility.AngleSigned(Direction(axes[names[0]]), Direction(axes[names[1]]), Direction(axes[names[4]])));
                case MeasurementType.DirectedDistance:
                    if (!points.ContainsKey(names[0]) || !points.ContainsKey(names[1]) || !axes.ContainsKey(names[4]))
                        return null;
                    return MathUtility.DirectedDistance(points[names[0]].point, points[names[1]].point, Direction(axes[names[4]]));
                case MeasurementType.RelativeDistance:
                    if (!names.Take(3).All(points.ContainsKey))
                        return null;
                    return MathUtility.RelativeDistance(points[names[0]].point, points[names[1]].point, points[names[2]].point);
            }
            return null;
        }

        /// <summary>
        /// The bone surface at the image's threshold (marching cubes, as the program builds its patient mesh) in
        /// the exchange frame, segmented as the program segments it: the triangle nearest to each seed takes
        /// the seed's region, random walks give the others theirs. Seeds are four floats each: region, then
        /// x, y, z in the exchange frame.
        /// </summary>
        static Oblevan.DMesh.Mesh SegmentFromSeeds(MedicalImage<short> image, float[] seeds)
        {
            if (seeds == null || seeds.Length < 4)
                throw new InvalidDataException("The image holds no seed points");
            MeshData surface = CommonAlgorithms.MarchingCubes(image, image.meshHU);
            Vector3[] vertices = MeshUtility.FlipHandednessXY(surface.vertices);
            int[] triangles = MeshUtility.FlipElementOrder(surface.triangles);
            Vector3[] centres = Enumerable.Range(0, triangles.Length / 3)
                .Select(t => (vertices[triangles[t * 3]] + vertices[triangles[t * 3 + 1]] + vertices[triangles[t * 3 + 2]]) / 3).ToArray();
            int[] seeded = new int[centres.Length];
            for (int s = 0; s + 3 < seeds.Length; s += 4)
            {
                var seed = new Vector3(seeds[s + 1], seeds[s + 2], seeds[s + 3]);
                seeded[Enumerable.Range(0, centres.Length).Aggregate((a, b) => (centres[a] - seed).sqrMagnitude <= (centres[b] - seed).sqrMagnitude ? a : b)] = (int)seeds[s];
            }
            int[] regions = null;
            RandomWalks.Run(triangles, vertices, seeded, Enumerable.Repeat(true, seeded.Length).ToArray(), result => regions = result);
            return new Oblevan.DMesh.Mesh { vertices = vertices, triangles = triangles, regions = regions };
        }

        static Vector3 Direction(Oblevan.DMesh.Axis axis) => (axis.end - axis.start).normalized;

        /// <summary>
        /// Bone voxels (at or above the image's bone threshold) inside a bone's box get its region; where
        /// boxes overlap, the bone with the nearer centre wins.
        /// </summary>
        static short[] LabelMap(MedicalImage<short> image, Matrix4x4 toVoxel, List<Bone> bones)
        {
            Vector3Int d = image.voxelDimensions;
            var labels = new short[image.data.Length];
            var centres = bones.ToDictionary(bone => (short)bone.region, bone => toVoxel.MultiplyPoint3x4(Bone.ToPatient(bone.centre)));
            foreach (Bone bone in bones)
            {
                Vector3 low = bone.vertices.Select(v => toVoxel.MultiplyPoint3x4(Bone.ToPatient(v))).Aggregate(Vector3.Min);
                Vector3 high = bone.vertices.Select(v => toVoxel.MultiplyPoint3x4(Bone.ToPatient(v))).Aggregate(Vector3.Max);
                Vector3 centre = centres[(short)bone.region];
                for (int z = Math.Max(0, Mathf.FloorToInt(low.z)); z <= Math.Min(d.z - 1, Mathf.CeilToInt(high.z)); z++)
                    for (int x = Math.Max(0, Mathf.FloorToInt(low.x)); x <= Math.Min(d.x - 1, Mathf.CeilToInt(high.x)); x++)
                        for (int y = Math.Max(0, Mathf.FloorToInt(low.y)); y <= Math.Min(d.y - 1, Mathf.CeilToInt(high.y)); y++)
                        {
                            // The image's own layout: y changes fastest, then x, then z.
                            int i = (z * d.x + x) * d.y + y;
                            if (image.data[i] < image.meshHU)
                                continue;
                            var voxel = new Vector3(x, y, z);
                            if (labels[i] == 0 || (voxel - centre).sqrMagnitude < (voxel - centres[labels[i]]).sqrMagnitude)
                                labels[i] = (short)bone.region;
                        }
            }
            return labels;
        }

        static DMeshObject JsonFile(string name, string content)
            => new DMeshObject("json", DMeshField.NameField(name), DMeshField.StringField("content", content));

        static DMeshObject IndexName(int index, string name)
            => new DMeshObject("map int str", DMeshField.ValueField("labelIndex", index), DMeshField.StringField("labelName", name));

        static DMeshObject WithFields(DMeshObject dObject, params DMeshField[] fields)
            => new DMeshObject(dObject.label, dObject.fields.Concat(fields).ToArray());
    }
}
