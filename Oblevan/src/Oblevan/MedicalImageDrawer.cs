/*
 * Uploads a 16-bit medical volume to a compute shader and uses it to render plane slices and
 * projection images with drawn overlays. Build splits the voxel array into up to eight int
 * buffers, each filled on a worker thread and bound through ThreadSyncUtility.Synchronize, while
 * another thread finds the value range for a callback. BuildRoentgenDrawer does the same for a
 * label-masked copy used by the selective projection kernel. Draw dispatches the slice kernel with
 * a window, and DrawRoentgenProjection integrates the volume along a view, normalizes the result,
 * then stamps arcs, lines and points converted into pixel coordinates. DrawRoentgenProjection
 * reads the image and bounds stored by Build, so Build must run first, and OnDestroy releases both
 * buffer sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Holds GPU buffers and kernel handles for one volume at a time; a new Build or
    /// BuildRoentgenDrawer releases the earlier buffers of its kind before creating new ones.
    /// </summary>
    public class MedicalImageDrawer : MonoBehaviour
    {
        [SerializeField] private ComputeShader computeShader;

        /// <summary>
        /// One slot per shader buffer name. Slots past the filled parts hold one-element
        /// placeholder buffers so every name stays bound. Slots are filled asynchronously, so an
        /// entry can still be null while a build is in progress.
        /// </summary>
        private ComputeBuffer[] dicomBuffers;
        /// <summary>
        /// Same layout as dicomBuffers, but holds the label-masked copy of the volume read by the
        /// selective projection kernel.
        /// </summary>
        private ComputeBuffer[] roentgenBuffers;
        /// <summary>
        /// Slice kernel handle used by Draw; volume parts are bound to it and to roentgenKernel at
        /// the same time.
        /// </summary>
        private int computeKernel;
        /// <summary>
        /// Index i names the shader buffer that receives part i of the volume, so the part count
        /// can never exceed the length of this array.
        /// </summary>
        private readonly string[] dicomBufferNames = {"huValues0", "huValues1", "huValues2", "huValues3", "huValues4", "huValues5", "huValues6", "huValues7"};
        private readonly string[] roentgenBufferNames = {"rgValues0", "rgValues1", "rgValues2", "rgValues3", "rgValues4", "rgValues5", "rgValues6", "rgValues7"};

        /// <summary>
        /// Define the maximum amount of images it can handle.
        /// </summary>
        private const int dicomBufferCount = 8;
        /// <summary>
        /// Maximum array length of an ComputeBuffer on the GPU.
        /// It could be higher, but choosing to set a lower bar as to not exceed memory.
        /// </summary>
        private const int DICOM_BUFFER_INDEX_LIMIT = 134217728;
        /// <summary>
        /// Number of parts the current volume build expects; compared with partialArraysComplete to
        /// detect the end of the build. Example: 200,000,000 voxels give ceil(200000000 /
        /// 134217728) = 2 parts.
        /// </summary>
        private int partialArrayCount;
        private int partialArraysComplete;
        private Action buildCompleteCallback;
        /// <summary>
        /// Counters for the masked upload. Only the single-kernel overload of
        /// OnPartialArrayComplete touches them, so the two uploads track completion separately.
        /// </summary>
        private int roentgenPartialArrayCount;
        private int roentgenPartialArraysComplete;
        private Action roentgenBuildCompleteCallback;
        /// <summary>
        /// Makes Build ignore calls until every part of the previous upload has been bound.
        /// </summary>
        private bool isBuilding;

        /// <summary>
        /// Limits the compatibility notice to one per component instance across repeated builds.
        /// </summary>
        private bool hasUserBeenNotified;
        public event Action OnDispose;
        
        /// <summary>
        /// Property id of the slice kernel's output texture, set in Build and used by Draw.
        /// </summary>
        private int resultTextureId;

        /// <summary>
        /// Bounds of the current image. Their extents place the projection ray origin, and they are
        /// the default clip box in DrawRoentgenProjection.
        /// </summary>
        private Bounds imageBounds;
        private MedicalImage<short> currentImage;

        /// <summary>
        /// When false, Draw and DrawRoentgenProjection do nothing. It is set again on each Build
        /// from the device vendor id.
        /// </summary>
        public bool isGpuCompatible { get; private set; }
        
        /// <summary>
        /// Looks up every kernel once. The thread group sizes read here are divided into the
        /// texture size to get dispatch counts, so Awake must run before any draw.
        /// </summary>
        public void Awake()
        {
            computeKernel = computeShader.FindKernel("CSMain");

            lineOverlayKernel = computeShader.FindKernel("LineOverlayMain");
            lineOverlayThreadGroups = GetThreadGroupSizes(computeShader, lineOverlayKernel);

            arcOverlayKernel = computeShader.FindKernel("ArcOverlayMain");
            arcOverlayThreadGroups = GetThreadGroupSizes(computeShader, arcOverlayKernel);

            pointOverlayKernel = computeShader.FindKernel("PointOverlayMain");
            pointOverlayThreadGroups = GetThreadGroupSizes(computeShader, pointOverlayKernel);

            roentgenKernel = computeShader.FindKernel("RoentgenMain");
            roentgenSelectiveKernel = computeShader.FindKernel("RoentgenSelectiveMain");
            // The full and selective projection kernels share one group size, read from the full
            // kernel.
            roentgenThreadGroups = GetThreadGroupSizes(computeShader, roentgenKernel);
            
            roentgenNormalizationKernel = computeShader.FindKernel("RoentgenNormalization");
            roentgenNormalizationThreadGroups = GetThreadGroupSizes(computeShader, roentgenNormalizationKernel);
        }

        /// <summary>
        /// Starts an asynchronous upload of the volume. onBuiltCallback runs when the last part is
        /// bound, and onBoundsCalculatedCallback receives the smallest and largest voxel values
        /// from a separate thread's scan.
        /// </summary>
        public void Build(MedicalImage<short> image, Action onBuiltCallback, HUBoundsCallback onBoundsCalculatedCallback)
        {
            // A second Build is ignored while parts from the first are still arriving. isBuilding
            // is cleared in OnPartialArrayComplete, or when the volume is rejected.
            if (isBuilding)
                return;
            isBuilding = true;

            // Stored for DrawRoentgenProjection, which reads the bounds and voxel size of the most
            // recently built image.
            imageBounds = image.GetBounds();
            currentImage = image;
            buildCompleteCallback = onBuiltCallback;
            // Rejects volumes that need more parts than there are named buffers. Example:
            // 1,000,000,000 voxels give 1000000000 / 134217728 + 1 = 8, which fits the eight
            // names; any result of 9 or more is logged and the build is dropped.
            if (image.data.Length / DICOM_BUFFER_INDEX_LIMIT + 1 > dicomBufferNames.Length)
            {
                Debug.LogError("Too big DICOM set. Change code to accept more.");
                isBuilding = false;
                return;
            }
            
            resultTextureId = Shader.PropertyToID("Result");

            // The full scan of the voxel array runs off the calling thread, and its result is
            // handed back through ThreadSyncUtility.Synchronize before the callback is invoked.
            new Thread(() =>
            {
                CalculateMinMaxHUValues(image.data, out var minHU, out var maxHU);

                ThreadSyncUtility.Synchronize(() => onBoundsCalculatedCallback(minHU, maxHU));
            }).Start();

            // Corners of a unit quad in the XZ plane, centred on the origin, with w = 1 so the
            // shader can transform them as points.
            var vertices = new[]
            {
                new Vector4(-.5f, 0, -.5f, 1),
                new Vector4(.5f, 0, -.5f, 1),
                new Vector4(-.5f, 0, .5f, 1),
                new Vector4(.5f, 0, .5f, 1)
            };

            computeShader.SetVectorArray("vertices", vertices);
            // Voxel dimensions 0, 1 and 2 are passed as rows, columns and slices, in that order.
            computeShader.SetInt("rows", image.voxelDimensions[0]);
            computeShader.SetInt("columns", image.voxelDimensions[1]);
            computeShader.SetInt("slices", image.voxelDimensions[2]);

            Matrix4x4 dicomToPatient = image.dicomToPatient;
            // The inverse of the image's DICOM-to-patient matrix lets the shader map world
            // positions back into voxel space.
            Matrix4x4 worldToDicom = dicomToPatient.inverse;
            computeShader.SetMatrix("worldToDicom", worldToDicom);

            // Integrated, Mobile, and Software GPUs are not capable of building textures with Compute Shaders reliably.
            // We welcome any programmer to change this if they find a way to fix it.
            // Our cost/benefit analyses did not want us to spend any more work on this and instead provide a compatibility notification to the user.
            isGpuCompatible = SystemInfo.graphicsDeviceVendorID != 32902;
            // hasUserBeenNotified limits the notice to one per instance even when Build runs
            // again.
            if (!isGpuCompatible && !hasUserBeenNotified)
            {
                NotificationUtility.IssueInformation($"IntegratedGPU", StringUtility.GetProductName());
                hasUserBeenNotified = true;
            }
            
            // The previous volume's buffers are released before new parts are scheduled, so the
            // old GPU memory is freed before the new set is allocated.
            ReleaseBuffers();
            ComputePartialArraysInThread(image);
        }

        /// <summary>
        /// Uploads a copy of the volume in which unlabeled voxels are flattened, for the selective
        /// projection kernel. Unlike Build, it has no in-progress guard and builds the masked data
        /// on the calling thread; only the widening to int parts runs on worker threads.
        /// </summary>
        public void BuildRoentgenDrawer(MedicalImage<short> image, Action onBuiltCallback = null, short[] labelMap = null)
        {
            var roentgenData = GenerateRoentgenData(image, labelMap);
            roentgenBuildCompleteCallback = onBuiltCallback;
                
            ReleaseRoentgenBuffers();
            ComputePartialRoentgenArraysInThread(roentgenData);
        }

        /// <summary>
        /// Returns a copy in which every voxel labeled 0 takes the volume's minimum value, so only
        /// labeled voxels keep their values. Example: data {100, 200, -1000} with labels {1, 0, 1}
        /// gives {100, -1000, -1000}. When the label map is null, empty or of a different length,
        /// it logs an error and returns image.data itself rather than a copy.
        /// </summary>
        private short[] GenerateRoentgenData(MedicalImage<short> image, short[] labelMap)
        {
            var roentgenData = new short[image.data.Length];
            // The minimum is taken over the whole volume, labeled or not.
            var min = image.data.Min();
            if (labelMap != null && labelMap.Length != 0 && image.data.Length == labelMap.Length)
            {
                for (int i = 0; i < image.data.Length; i++)
                {
                    roentgenData[i] = labelMap[i] == 0 ? min : image.data[i];
                }

                return roentgenData;
            }

            Debug.LogError("Image and label map sizes don't match or label map is missing or missing data");
            return image.data;
        }

        /// <summary>
        /// Splits the volume into parts of at most DICOM_BUFFER_INDEX_LIMIT voxels, starts one
        /// thread per part and binds placeholders to the unused slots right away. Completion is
        /// counted in OnPartialArrayComplete.
        /// </summary>
        private void ComputePartialArraysInThread(MedicalImage<short> image)
        {
            short[] data = image.data;

            // Float division followed by a ceiling counts a partial last part. Example: 134217729
            // voxels give 2 parts, and the second part holds one voxel.
            int count = Mathf.CeilToInt(data.Length / (float) DICOM_BUFFER_INDEX_LIMIT);
            partialArrayCount = count;
            partialArraysComplete = 0;
            // The same limit as in Build, checked here against the exact part count.
            if (count > dicomBufferNames.Length)
            {
                Debug.LogError("Too big DICOM set. Change code to accept more.");
                return;
            }

            // A fresh eight-slot array is created for each build. Slots below count are filled by
            // the worker callbacks, and the rest are filled in the loop below.
            dicomBuffers = new ComputeBuffer[dicomBufferCount];
            for (int i = 0; i < count; ++i)
            {
                // Copies the loop variable so each thread sees its own part index rather than the
                // final value of i.
                int index = i;
                new Thread(() =>
                {
                    var partialArray = ShortToPartialIntArray(data, index);

                    // Each part is bound to both the slice kernel and the full projection kernel,
                    // so one upload serves Draw and the Full projection type.
                    ThreadSyncUtility.Synchronize(() => OnPartialArrayComplete(index, partialArray, new [] {computeKernel, roentgenKernel}, dicomBuffers, dicomBufferNames));
                }).Start();
            }

            // Unused slots get one-element buffers so every huValues name is bound to both kernels
            // even for a small volume. Example: with 2 parts, slots 2 to 7 get placeholders.
            for (int i = count; i < dicomBufferCount; ++i)
            {
                dicomBuffers[i] = new ComputeBuffer(1, sizeof(int));
                SetComputeBuffer(computeKernel, dicomBufferNames[i], dicomBuffers[i]);
                SetComputeBuffer(roentgenKernel, dicomBufferNames[i], dicomBuffers[i]);
            }
        }

        /// <summary>
        /// Same splitting and placeholders as ComputePartialArraysInThread, but parts are bound
        /// only to the selective kernel and completion is counted with the roentgen counters.
        /// </summary>
        private void ComputePartialRoentgenArraysInThread(short[] data)
        {
            int count = Mathf.CeilToInt(data.Length / (float) DICOM_BUFFER_INDEX_LIMIT);
            roentgenPartialArrayCount = count;
            roentgenPartialArraysComplete = 0;
            if (count > roentgenBufferNames.Length)
            {
                Debug.LogError("Too big DICOM set. Change code to accept more.");
                return;
            }

            roentgenBuffers = new ComputeBuffer[dicomBufferCount];
            for (int i = 0; i < count; ++i)
            {
                int index = i;
                new Thread(() =>
                {
                    var partialArray = ShortToPartialIntArray(data, index);

                    // The single-kernel overload is chosen here, so the roentgen counters advance
                    // rather than the volume counters.
                    ThreadSyncUtility.Synchronize(() => OnPartialArrayComplete(index, partialArray, roentgenSelectiveKernel, roentgenBuffers, roentgenBufferNames));
                }).Start();
            }

            for (int i = count; i < dicomBufferCount; ++i)
            {
                roentgenBuffers[i] = new ComputeBuffer(1, sizeof(int));
                SetComputeBuffer(roentgenSelectiveKernel, roentgenBufferNames[i], roentgenBuffers[i]);
            }
        }

        private void SetComputeBuffer(int kernel, string name, ComputeBuffer buffer)
        {
            computeShader.SetBuffer(kernel, name, buffer);
        }

        /// <summary>
        /// Reads the kernel's declared thread group size as ints so it can be divided into dispatch
        /// dimensions.
        /// </summary>
        private static Vector3Int GetThreadGroupSizes(ComputeShader program, int kernel)
        {

            program.GetKernelThreadGroupSizes(kernel, out var x, out var y, out var z);
            return new Vector3Int((int) x, (int) y, (int) z);
        }

        /// <summary>
        /// Completion handler for masked parts. It creates a buffer sized to the part, uploads it,
        /// binds it to one kernel and stores it at its slot. The roentgen callback runs when the
        /// roentgen counter reaches the expected count; isBuilding is not touched.
        /// </summary>
        private void OnPartialArrayComplete(int index, int[] array, int kernel, ComputeBuffer[] buffers, string[] bufferNames)
        {
            var computeBuffer = new ComputeBuffer(array.Length, sizeof(int));
            computeBuffer.SetData(array);
            SetComputeBuffer(kernel, bufferNames[index], computeBuffer);
            buffers[index] = computeBuffer;

            // Parts can finish in any order, so completion is counted rather than tied to the last
            // index.
            ++roentgenPartialArraysComplete;
            if (roentgenPartialArraysComplete == roentgenPartialArrayCount)
            {
                roentgenBuildCompleteCallback?.Invoke();
            }
        }
        
        /// <summary>
        /// Completion handler for volume parts. One buffer is bound to several kernels, so those
        /// kernels read the same GPU memory.
        /// </summary>
        private void OnPartialArrayComplete(int index, int[] array, int[] kernels, ComputeBuffer[] buffers, string[] bufferNames)
        {
            var computeBuffer = new ComputeBuffer(array.Length, sizeof(int));
            computeBuffer.SetData(array);
            foreach (int kernel in kernels)
            {
                 SetComputeBuffer(kernel, bufferNames[index], computeBuffer);
            }
            buffers[index] = computeBuffer;

            ++partialArraysComplete;
            // The callback fires, and Build accepts new requests, only after the last part is
            // bound.
            if (partialArraysComplete == partialArrayCount)
            {
                buildCompleteCallback?.Invoke();
                isBuilding = false;
            }
        }
        
        /// <summary>
        /// Shorts are too small for the GPU to access, so we have to send 32-bit values instead.
        /// Each short of the requested part is widened to an int.
        /// </summary>
        private static int[] ShortToPartialIntArray(short[] original, int part)
        {
            // Parts are contiguous slices of the flat voxel array. Example: with 200,000,000
            // voxels, part 1 starts at 134217728 and holds min(134217728, 65782272) = 65782272
            // elements.
            int currentIndex = part * DICOM_BUFFER_INDEX_LIMIT;
            int length = Mathf.Min(DICOM_BUFFER_INDEX_LIMIT, original.Length - currentIndex);
            var array = new int[length];
            for (int i = 0; i < length; ++i)
            {
                // The implicit short-to-int conversion keeps the sign, so negative values stay
                // negative.
                array[i] = original[i + currentIndex];
            }

            return array;
        }

        /// <summary>
        /// Single linear pass. min starts at the largest short and max at the smallest, so the
        /// first voxel sets both; on an empty array the results stay 32767 and -32768.
        /// </summary>
        private static void CalculateMinMaxHUValues(short[] array, out short min, out short max)
        {
            var length = array.Length;

            short minHU = 32767;
            short maxHU = -32768;

            for (var i = 0; i < length; i++)
            {
                var value = array[i];
                if (value < minHU)
                    minHU = value;
                if (value > maxHU)
                    maxHU = value;
            }

            min = minHU;
            max = maxHU;
        }

        /// <summary>
        /// Renders one plane through the volume into computeTarget. The window is turned into a
        /// lower bound and a width: level 40 with window 400 gives windowMin = 40 - 400/2 = -160
        /// and windowWidth = 400.
        /// </summary>
        public void Draw(Matrix4x4 localToWorld, IDicomWindowControls dicomControls, RenderTexture computeTarget, int resolution)
        {
            if (isGpuCompatible)
            {
                computeShader.SetTexture(computeKernel, resultTextureId, computeTarget);
                computeShader.SetInt("textureResolution", resolution);
                computeShader.SetMatrix("planeToWorldMatrix", localToWorld);

                computeShader.SetFloat("windowMin", dicomControls.level - dicomControls.window / 2f);
                computeShader.SetFloat("windowWidth", dicomControls.window);

                // Group counts are resolution / 8 with integer division on both axes. Example:
                // resolution 512 gives 64 by 64 groups.
                computeShader.Dispatch(computeKernel, resolution / 8, resolution / 8, 1);
            }
        }

        /// <summary>
        /// Releases every non-null slot, placeholders included, then drops the array so that a
        /// second call returns at once.
        /// </summary>
        private void ReleaseBuffers()
        {
            if (dicomBuffers == null)
                return;

            foreach (var buffer in dicomBuffers)
            {
                buffer?.Release();
            }

            dicomBuffers = null;
        }
        /// <summary>
        /// Same release pattern, applied to the masked buffers.
        /// </summary>
        private void ReleaseRoentgenBuffers()
        {
            if (roentgenBuffers == null)
                return;

            foreach (var buffer in roentgenBuffers)
            {
                buffer?.Release();
            }

            roentgenBuffers = null;
        }

        /// <summary>
        /// Both buffer sets are released before OnDispose is raised, so listeners run after the GPU
        /// memory is freed.
        /// </summary>
        public void OnDestroy()
        {
            ReleaseBuffers();
            ReleaseRoentgenBuffers();
            OnDispose?.Invoke();
        }
        
        /// <summary>
        /// Axes of the projection frame before viewTransform is applied. DrawRoentgenProjection and
        /// all three overlay converters build their frame from these.
        /// </summary>
        public static readonly Vector3 DICOM_RIGHT = Vector3.right;
        public static readonly Vector3 DICOM_UP = Vector3.up;
        public static readonly Vector3 DICOM_FORWARD = Vector3.forward;
        
        /// <summary>
        /// Property ids are resolved once for the type rather than on every draw.
        /// </summary>
        private static readonly int roentgenOriginId = Shader.PropertyToID("roentgenOrigin");
        private static readonly int roentgenRightId = Shader.PropertyToID("roentgenRight");
        private static readonly int roentgenUpId = Shader.PropertyToID("roentgenUp");
        private static readonly int roentgenForwardId = Shader.PropertyToID("roentgenForward");
        private static readonly int roentgenStepSizeId = Shader.PropertyToID("roentgenStepSize");
        private static readonly int roentgenBoundsMinId = Shader.PropertyToID("roentgenBoundsMin");
        private static readonly int roentgenBoundsMaxId = Shader.PropertyToID("roentgenBoundsMax");
        
        private static readonly int overlayTargetId = Shader.PropertyToID("overlayResultTexture");
        private static readonly int roentgenTargetId = Shader.PropertyToID("roentgenTarget");
        private static readonly int roentgenTargetResolutionId = Shader.PropertyToID("roentgenTargetResolution");
        private static readonly int roentgenWindowMinId = Shader.PropertyToID("roentgenWindowMin");
        private static readonly int roentgenWindowWithdId = Shader.PropertyToID("roentgenWindowWidth");
        private static readonly int roentgenAttenuationMultiplierId = Shader.PropertyToID("roentgenAttenuationMultiplier");
        private static readonly int roentgenValuesId = Shader.PropertyToID("roentgenValues");
        private static readonly int roentgenNormalizedValuesId = Shader.PropertyToID("normalizedValues");
        private static readonly int roentgenValuesMinId = Shader.PropertyToID("roentgenValuesMin");
        private static readonly int roentgenValuesMaxId = Shader.PropertyToID("roentgenValuesMax");

        private int lineOverlayKernel;
        private Vector3Int lineOverlayThreadGroups;

        private int arcOverlayKernel;
        private Vector3Int arcOverlayThreadGroups;

        private int pointOverlayKernel;
        private Vector3Int pointOverlayThreadGroups;

        private int roentgenKernel;
        private int roentgenSelectiveKernel;
        private int roentgenNormalizationKernel;
        private Vector3Int roentgenThreadGroups;
        private Vector3Int roentgenNormalizationThreadGroups;

        /// <summary>
        /// Renders a projection of the volume, seen through viewTransform, into target, then draws
        /// arcs, lines and points over it. It reads currentImage and imageBounds, so Build must
        /// have run first, and the selective type also needs the buffers from BuildRoentgenDrawer.
        /// Nothing happens when isGpuCompatible is false.
        /// </summary>
        public void DrawRoentgenProjection(RenderTexture target, Matrix4x4 viewTransform, ProjectionOptions options)
        {
            if (isGpuCompatible)
            {
                // Clear the render texture before doing anything else, so that we don't end up with an undefined state afterwards.
                RenderTexture oldRt = RenderTexture.active;
                RenderTexture.active = target;
                GL.Viewport(new Rect(0, 0, target.width, target.height));
                GL.Clear(true, true, new Color(1, 0, 1, 1)); // color can be anything, is not supposed to be seen anyway
                // Restores the previously active render texture so the caller's render state is
                // unchanged.
                RenderTexture.active = oldRt;

                // Generate the Roentgen projection
                computeShader.SetInts(roentgenTargetResolutionId, target.width, target.height);
                // The normalization kernel writes into target under roentgenTargetId.
                computeShader.SetTexture(roentgenNormalizationKernel, roentgenTargetId, target);
                
                // A null options falls back to ProjectionOptions.Default.
                if (options == null)
                {
                    options = ProjectionOptions.Default;
                }

                var voxelSize = currentImage.voxelSize;
                // The ray step is half the smallest voxel spacing. Example: spacing (0.5, 0.5, 1)
                // gives 0.25.
                var stepSize = Mathf.Min(voxelSize.x, voxelSize.y, voxelSize.z) * .5f;
                computeShader.SetFloat(roentgenStepSizeId, stepSize);

                // When options.bounds is set, it replaces the image bounds as the clip box.
                var bounds = options.bounds ?? imageBounds;
                computeShader.SetVector(roentgenBoundsMinId, bounds.min);
                computeShader.SetVector(roentgenBoundsMaxId, bounds.max);
                var projectionSize = options.projectionSize;

                // This first pass uses the unscaled projection size only to measure how far the
                // overlay lines reach in pixel coordinates.
                var axes = AxesToLines(options.axesToDraw, viewTransform, options.projectionSize,
                    target.width, target.height, options.lineWidth);
                var lines = ArrayUtility.Combine(options.linesToDraw, axes);
                if (lines != null) // Possible to have nothing to draw
                {
                    // Seeded from the first line so that min and max start at a real extent rather
                    // than at zero.
                    var min = Vector3.Min(lines[0].start, lines[0].end);
                    var max = Vector3.Max(lines[0].start, lines[0].end);
                    if (lines.Length > 1)
                    {
                        foreach (GPULine l in lines.Skip(1))
                        {
                            var localMin = Vector3.Min(l.start, l.end);
                            var localMax = Vector3.Max(l.start, l.end);
                            min = Vector3.Min(min, localMin);
                            max = Vector3.Max(max, localMax);
                        }
                    }

                    // we increase the array on both sides to account for thickness of lines
                    var heightDifference = (max.y - min.y + options.arcRadius * 4) / target.height;
                    // Each span is padded by four arc radii and compared with the texture size.
                    // Example: lines spanning 300 by 200 pixels, arcRadius 5 and a 512 by 512
                    // target give (300+20)/512 = 0.625 and (200+20)/512 ≈ 0.43, so projectionSize
                    // is multiplied by 0.625.
                    var widthDifference = (max.x - min.x + options.arcRadius * 4) / target.width;
                    // This changes a local copy of the projection size, and the lines are rebuilt
                    // later with the new size.
                    projectionSize *= Mathf.Max(heightDifference, widthDifference);
                }
                // World units per pixel, derived from the height alone. Example: projectionSize
                // 256 on a 512-pixel target gives 0.5 units per pixel.
                var projectionSizePerPixel = projectionSize / target.height;
                // These factors scale the per-pixel right and up vectors by the on-screen size
                // relative to the texture resolution.
                var roentgenTextureHorizontalStretch = options.actualSizeOnScreen.x / target.width;
                var roentgenTextureVerticalStretch = options.actualSizeOnScreen.y / target.height;
                // The ray origin sits behind the DICOM origin along the negative forward axis, at
                // a distance equal to the half-diagonal of the image bounds, and is then moved
                // into the view by viewTransform.
                computeShader.SetVector(roentgenOriginId,      viewTransform.MultiplyPoint(DICOM_FORWARD * -imageBounds.extents.magnitude));
                // Mind that these are not normalized (except in the case of the forward vector), because we most likely need to scale them with regards to the aspect of the roentgen texture
                // Scaling this with the resolution of the image is necessary to receive correct roentgen backgrounds
                computeShader.SetVector(roentgenRightId,       viewTransform.MultiplyVector(DICOM_RIGHT   * projectionSizePerPixel *       roentgenTextureHorizontalStretch));
                computeShader.SetVector(roentgenUpId,          viewTransform.MultiplyVector(DICOM_UP      * projectionSizePerPixel *       roentgenTextureVerticalStretch));
                computeShader.SetVector(roentgenForwardId,     viewTransform.MultiplyVector(DICOM_FORWARD));

                computeShader.SetFloat(roentgenWindowMinId, options.huWindowMin);
                computeShader.SetFloat(roentgenWindowWithdId, options.huWindowWidth);
                computeShader.SetFloat(roentgenAttenuationMultiplierId, options.roentgenAttenuation);

                // Sized width times width, so the result buffer and both dispatches below are laid
                // out for a square target.
                var resultLength = target.width * target.width;
                var roentgenArray = new float[resultLength];

                var computeBuffer = new ComputeBuffer(resultLength, sizeof(float));
                // Uploading the zeroed array gives the buffer defined contents before the kernel
                // writes into it.
                computeBuffer.SetData(roentgenArray);
                // Full uses the kernel bound to the unmasked volume buffers. Any other type
                // uses the selective kernel bound to the masked roentgen buffers.
                var kernel = options.type == RoentgenType.Full ? roentgenKernel : roentgenSelectiveKernel;
                computeShader.SetBuffer(kernel, roentgenValuesId, computeBuffer);

                // Dispatch counts divide the width by the kernel's group size on both axes.
                computeShader.Dispatch(kernel, target.width / roentgenThreadGroups.x, target.width / roentgenThreadGroups.y, 1);

                // Get the result, normalize it and write it to the image texture
                computeBuffer.GetData(roentgenArray);
                var normalized = RenderTextureExtensions.NormalizeRenderTextureValues(roentgenArray, 256);
                var normalizationComputeBuffer = new ComputeBuffer(normalized.Length, sizeof(float));
                normalizationComputeBuffer.SetData(normalized);
                computeShader.SetBuffer(roentgenNormalizationKernel, roentgenNormalizedValuesId, normalizationComputeBuffer);
                // The minimum and maximum of the normalized values are passed along with the
                // buffer.
                computeShader.SetFloat(roentgenValuesMinId, normalized.Min());
                computeShader.SetFloat(roentgenValuesMaxId, normalized.Max());
                computeShader.Dispatch(roentgenNormalizationKernel, target.width / roentgenNormalizationThreadGroups.x, target.width / roentgenNormalizationThreadGroups.y, 1);

                // Both temporary buffers are released on every call; only the volume buffers
                // persist between draws.
                computeBuffer.Release();
                normalizationComputeBuffer.Release();

                // Overlays are rebuilt with the scaled projectionSize so that their pixel
                // coordinates match the projection just rendered.
                axes = AxesToLines(options.axesToDraw, viewTransform, projectionSize,
                    target.width, target.height, options.lineWidth);
                lines = ArrayUtility.Combine(options.linesToDraw, axes);
                // ArcsToGpuArcs may append extension lines to lines through its ref parameter, so
                // the line pass below also draws them.
                var arcs = ArcsToGpuArcs(options.arcsToDraw, ref lines, viewTransform, projectionSize,
                    target.width, target.height,
                    options.lineWidth, options.arcRadius);
                
                // Draw arcs under lines, because otherwise when we slice lines, we cut them off.
                #region Arc Drawing
                if (arcs != null)
                {
                    computeShader.SetTexture(arcOverlayKernel, overlayTargetId, target);
                    var arcsBuffer =
                        new ComputeBuffer(arcs.Length, Marshal.SizeOf(arcs[0]));
                    // The arc kernel also receives the line list, bound under the name "lines".
                    var linesBuffer = new ComputeBuffer(lines.Length, Marshal.SizeOf(lines[0]));
                    linesBuffer.SetData(lines);
                    arcsBuffer.SetData(arcs);
                    computeShader.SetBuffer(arcOverlayKernel, "lines", linesBuffer);
                    computeShader.SetBuffer(arcOverlayKernel, "arcs", arcsBuffer);
                    computeShader.SetInt("arcsCount", arcs.Length);
                    computeShader.Dispatch(arcOverlayKernel, target.width / arcOverlayThreadGroups.x,
                        target.height / arcOverlayThreadGroups.y, arcOverlayThreadGroups.z);
                    linesBuffer.Release();
                    arcsBuffer.Release();
                }
                #endregion

                // This pass also draws the extension lines added by ArcsToGpuArcs.
                if (lines != null)
                {
                    computeShader.SetTexture(lineOverlayKernel, overlayTargetId, target);
                    
                    var linesComputeBuffer =
                        new ComputeBuffer(lines.Length, Marshal.SizeOf(lines[0]));
                    linesComputeBuffer.SetData(lines);
                    computeShader.SetBuffer(lineOverlayKernel, "lines", linesComputeBuffer);
                    computeShader.SetInt("linesCount", lines.Length);
                    computeShader.Dispatch(lineOverlayKernel, target.width / lineOverlayThreadGroups.x,
                        target.height / lineOverlayThreadGroups.y, lineOverlayThreadGroups.z);
                    
                    linesComputeBuffer.Release();
                }
                
                #region Point Drawing
                // Points use the same scaled projectionSize, and so the same pixel frame, as the
                // lines and arcs.
                var points = PointsToGpuPoints(options.pointsToDraw, viewTransform, projectionSize, target.width, target.height, options.pointDiameter);
                if (points != null)
                {
                    computeShader.SetTexture(pointOverlayKernel, overlayTargetId, target);
                    
                    var pointsComputeBuffer =
                        new ComputeBuffer(points.Length, Marshal.SizeOf(points[0]));
                    pointsComputeBuffer.SetData(points);
                    computeShader.SetBuffer(pointOverlayKernel, "points", pointsComputeBuffer);
                    computeShader.SetInt("pointsCount", points.Length);
                    computeShader.Dispatch(pointOverlayKernel, target.width / pointOverlayThreadGroups.x,
                        target.height / pointOverlayThreadGroups.y, pointOverlayThreadGroups.z);
                    
                    pointsComputeBuffer.Release();
                }
                #endregion
            }
        }

        /// <summary>
        /// Converts world-space axis segments into red GPU lines in the pixel coordinates of the
        /// target, and returns null for null input.
        /// </summary>
        public GPULine[] AxesToLines(Axis[] axes, Matrix4x4 viewTransform, float size, int texWidth, int texHeight, float lineWidth)
        {
            if (axes == null)
            {
                return null;
            }
            
            var length = axes.Length;
            var gpuLines = new GPULine[length];
            // size becomes world units per pixel. Example: size 256 with texHeight 512 gives 0.5.
            size /= texHeight;
            
            var projectionRight = viewTransform.MultiplyVector(DICOM_RIGHT * size);
            var projectionUp = viewTransform.MultiplyVector(DICOM_UP * size);
            // The origin is the view centre moved back by half the texture in both directions, so
            // projected coordinates run from 0 to texWidth and from 0 to texHeight across the
            // image.
            var origin = viewTransform.MultiplyPoint(DICOM_FORWARD * -imageBounds.extents.magnitude) - 0.5f * (projectionRight * texWidth + projectionUp * texHeight);

            // Scalar projection divided by the squared length of the basis vector, so the result
            // counts basis-vector lengths, which are pixels. Example: with 0.5 units per pixel and
            // a length-preserving viewTransform, an offset of 10 units along the right axis gives
            // 10*0.5/0.25 = 20 pixels.
            Func<Vector3, Vector3, float> Project =
                (vecA, vecB) => Vector3.Dot(vecA, vecB) / Vector3.Dot(vecB, vecB);
            Func<Vector3, Vector2> ProjectOnViewPlane =
                vec => new Vector2(Project(vec, projectionRight), Project(vec, projectionUp));

            for (int i = 0; i < length; i++)
            {
                gpuLines[i] = new GPULine
                {
                    start = ProjectOnViewPlane(axes[i].start - origin),
                    end = ProjectOnViewPlane(axes[i].end - origin),
                    width = lineWidth,
                    color = Color.red,
                };
            }
            return gpuLines;
        }

        /// <summary>
        /// For each pair of segments, finds where their extended lines cross in pixel space and
        /// emits a red GPUArc centred there. When a segment does not reach the crossing, or ends
        /// within one radius of it, an extension line is added to lines. Arcs whose lines are
        /// parallel are skipped and keep a default entry.
        /// </summary>
        public GPUArc[] ArcsToGpuArcs(Arc[] arcs, ref GPULine[] lines, Matrix4x4 viewTransform, float size, int texWidth, int texHeight, float width, float defaultRadius)
        {
            if (arcs == null)
            {
                return null;
            }
            
            var length = arcs.Length;
            var gpuArcs = new GPUArc[length];
            var gpuLines = new List<GPULine>();
            size /= texHeight;
            
            var projectionRight = viewTransform.MultiplyVector(DICOM_RIGHT * size);
            var projectionUp = viewTransform.MultiplyVector(DICOM_UP * size);
            var origin = viewTransform.MultiplyPoint(DICOM_FORWARD * -imageBounds.extents.magnitude) - 0.5f * (projectionRight * texWidth + projectionUp * texHeight);

            Func<Vector3, Vector3, float> Project =
                (vecA, vecB) => Vector3.Dot(vecA, vecB) / Vector3.Dot(vecB, vecB);
            Func<Vector3, Vector2> ProjectOnViewPlane =
                vec => new Vector2(Project(vec, projectionRight), Project(vec, projectionUp));

            // Local helper that collects extension lines with the shared width; they are appended
            // to lines after the loop.
            void VisualizeGPULine(
                Vector2 start, Vector2 end)
            {
                gpuLines.Add(new GPULine
                {
                    start = start,
                    end = end,
                    width = width,
                    color = Color.red,
                });
            }
            
            for (int i = 0; i < length; i++) // for every arc
            {
                var linePoint1 = ProjectOnViewPlane(arcs[i].a.start - origin); // get start of line A
                var linePoint2 = ProjectOnViewPlane(arcs[i].a.end - origin);   // get end of line A
                var linePoint3 = ProjectOnViewPlane(arcs[i].b.start - origin); // get start of line B
                var linePoint4 = ProjectOnViewPlane(arcs[i].b.end - origin);   // get end of line B

                var x1 = linePoint1.x;
                var y1 = linePoint1.y;
                var x2 = linePoint2.x;
                var y2 = linePoint2.y;
                var x3 = linePoint3.x;
                var y3 = linePoint3.y;
                var x4 = linePoint4.x;
                var y4 = linePoint4.y;

                // https://en.wikipedia.org/wiki/Line%E2%80%93line_intersection#Given_two_points_on_each_line_of_different_slopes
                var px = ((x1*y2 - y1*x2) * (x3 - x4) - (x1 - x2) * (x3*y4 - y3*x4)) / ((x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4));
                // Two-point line intersection. Both coordinates share one denominator, which is
                // zero when the lines are parallel.
                var py = ((x1*y2 - y1*x2) * (y3 - y4) - (y1 - y2) * (x3*y4 - y3*x4)) / ((x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4));
                
                // Written as a negated comparison, so a zero denominator skips this arc.
                if (!(Mathf.Abs((x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4)) > 0))
                {
                    continue;
                } // lines are parallel

                var intersection = new Vector2(px, py);
                var dir1 = linePoint2 - linePoint1; var magnitude1 = dir1.magnitude;
                // Signed distance of the crossing along line A, measured from its start in pixels.
                var delta1 = Vector2.Dot(intersection - linePoint1, dir1 / magnitude1); // how many units in front of point 1 is the intersection?
                var dir2 = linePoint4 - linePoint3; var magnitude2 = dir2.magnitude;
                var delta2 = Vector2.Dot(intersection - linePoint3, dir2 / magnitude2); // how many units in front of point 3 is the intersection?

                // let's say front isn't slicing, inside (0 to magnitude) is slicing, after magnitude isn't slicing
                var slicing1 = delta1 < 0 ? 0 : (delta1 >= 0 && delta1 <= magnitude1 ? 1 : 2); // which is the state of the intersection for this line?
                // Example: for a segment from (0,0) to (10,0), a crossing at (15,0) gives delta
                // 15, above magnitude 10, so state 2; a crossing at (-3,0) gives state 0; a
                // crossing at (4,0) gives state 1.
                var slicing2 = delta2 < 0 ? 0 : (delta2 >= 0 && delta2 <= magnitude2 ? 1 : 2); // same here
                
                float maxRadius;
                // Gap from the crossing to the nearer end of each segment, zero when the crossing
                // lies on the segment. Example: a crossing at (15,0) for the segment above gives a
                // gap of 5 to its end point.
                var distance1 = slicing1 == 1 ? 0 : (slicing1 == 0 ? Vector2.Distance(intersection, linePoint1) : Vector2.Distance(intersection, linePoint2));
                var distance2 = slicing2 == 1 ? 0 : (slicing2 == 0 ? Vector2.Distance(intersection, linePoint3) : Vector2.Distance(intersection, linePoint4));
                // True when the crossing lies outside the texture bounds.
                if (intersection.x > texWidth || intersection.x < 0 || intersection.y > texHeight || intersection.y < 0)
                {// if intersection is outside of FoV
                    // The radius shrinks to the smaller gap, so the arc reaches the nearer
                    // segment, and the farther segment is bridged with a line from the arc's edge
                    // to its nearest endpoint. Equal gaps add no line.
                    maxRadius = distance1 > distance2 ? distance2 : distance1;
                    if (distance1 > distance2)
                    {   // Lines intersect outside of the FOV, and this line limits the radiues
                        // offset points from the crossing toward the segment's near end: along
                        // dir1 when the crossing lies before the start, against it when the
                        // crossing lies past the end. slicing1 cannot be 1 here, because distance1
                        // > distance2 >= 0.
                        var offset = slicing1 == 0 ? dir1.normalized : -dir1.normalized;
                        VisualizeGPULine(
                            // Starting point: as much from the intersection as the radius 
                            intersection + offset * distance2, 
                            // End point: exactly the start or endpoint of the line
                            slicing1 == 0 ? linePoint1 : linePoint2);
                    } else if (distance2 > distance1)
                    {   // Lines intersect outside of the FOV, and this line limits the radius
                        
                        var offset = slicing2 == 0 ? dir2.normalized : -dir2.normalized;
                        VisualizeGPULine(
                            // Starting point: as much from the intersection as the radius
                            intersection + offset * distance1,
                            // End point: exactly the start or endpoint of the line
                            slicing2 == 0 ? linePoint3 : linePoint4);
                    }
                } // Line intersects inside FoV
                else
                {
                    // Inside the texture, the arc uses the default radius, and each segment is
                    // extended through the crossing where needed.
                    maxRadius = defaultRadius;
                    // Needs to adjust what would be previous lines. Here's the cases:
                    if (slicing1 == 0)               // The intersection lies before the start point of this line
                    {
                        // Extends backwards from the start, past the crossing, by twice the
                        // radius. Example: a start 6 pixels from the crossing with radius 5 gives
                        // a 16-pixel extension.
                        var n = -dir1.normalized;
                        var newStart =
                            linePoint1 + n * (Vector2.Distance(intersection, linePoint1) + defaultRadius * 2);
                        VisualizeGPULine(linePoint1, newStart);
                    }
                    else if (slicing1 == 1)          // The intersection lies on this line, so we can cut the line into two parts
                    {
                        // When the crossing lies on the segment within one radius of an end, that
                        // end is extended outward by twice the radius minus the gap. Example: gap
                        // 3 with radius 5 gives 7 pixels. A crossing deeper inside the segment
                        // adds no line.
                        if (Vector2.Distance(intersection, linePoint1) < defaultRadius)
                        {
                            var n = -dir1.normalized;
                            var newStart = linePoint1 + n * (defaultRadius * 2 - Vector2.Distance(intersection, linePoint1));
                            VisualizeGPULine(
                                linePoint1,
                                newStart
                            );
                        }
                        else if (Vector2.Distance(intersection, linePoint2) < defaultRadius)
                        {
                            var n = dir1.normalized;
                            var newStart = linePoint2 + n * (defaultRadius * 2 - Vector2.Distance(intersection, linePoint2));
                            VisualizeGPULine(
                                linePoint2,
                                newStart
                            );
                        }
                    }
                    else if (slicing1 == 2)          // The intersection lies beyond the end point of this line
                    {
                        // Mirror of the before-start case, extended forward from the end point.
                        var n = dir1.normalized;
                        var newStart = linePoint2 + n * (Vector2.Distance(intersection, linePoint2) + defaultRadius * 2);
                        VisualizeGPULine(
                            linePoint2,
                            newStart);
                    }
                    
                    // Line B goes through the same three cases as line A.
                    if (slicing2 == 0)               // The intersection lies before the start point of this line
                    {
                        var n = -dir2.normalized;
                        var newStart = linePoint3 + n * (Vector2.Distance(intersection, linePoint3) + defaultRadius * 2);
                        VisualizeGPULine(linePoint3, newStart);
                    }
                    else if (slicing2 == 1)          // The intersection lies on this line, so we can cut the line into two parts
                    {
                        if (Vector2.Distance(intersection, linePoint3) < defaultRadius)
                        {
                            var n = -dir2.normalized;
                            var newStart = linePoint3 + n * (defaultRadius * 2 - Vector2.Distance(intersection, linePoint3));
                            VisualizeGPULine(
                                linePoint3,
                                newStart
                            );
                        }
                        else if (Vector2.Distance(intersection, linePoint4) < defaultRadius)
                        {
                            var n = dir2.normalized;
                            var newStart = linePoint4 + n * (defaultRadius * 2 - Vector2.Distance(intersection, linePoint4));
                            VisualizeGPULine(
                                linePoint4,
                                newStart
                            );
                        }
                    }
                    else if (slicing2 == 2)          // The intersection lies beyond the end point of this line
                    {
                        var n = dir2.normalized;
                        var newStart = linePoint4 + n * (Vector2.Distance(intersection, linePoint4) + defaultRadius * 2);
                        VisualizeGPULine(
                            linePoint4,
                            newStart);
                    }
                }

                // intersectionOutsideFOV repeats the texture-bounds test above and encodes it as 1
                // or 0 for the shader.
                gpuArcs[i] = new GPUArc
                {
                    center = intersection,
                    radius = maxRadius,
                    width = width * 75,
                    color = Color.red,
                    intersectionOutsideFOV = intersection.x > texWidth || intersection.x < 0 || intersection.y > texHeight || intersection.y < 0 ? 1 : 0,
                };
            }

            // Extension lines reach the caller's list through ref, which is how the line pass in
            // DrawRoentgenProjection draws them.
            lines = ArrayUtility.Combine(lines, gpuLines.ToArray());
            return gpuArcs;
        }

        /// <summary>
        /// Uses the same pixel frame as AxesToLines and produces one red GPUPoint per input point
        /// with the given diameter. Returns null for null input.
        /// </summary>
        public GPUPoint[] PointsToGpuPoints(Point[] points, Matrix4x4 viewTransform, float size, int texWidth, int texHeight, float pointDiameter)
        {
            if (points == null)
            {
                return null;
            }
            
            var length = points.Length;
            var gpuPoints = new GPUPoint[length];
            size /= texHeight;
            
            var projectionRight = viewTransform.MultiplyVector(DICOM_RIGHT * size);
            var projectionUp = viewTransform.MultiplyVector(DICOM_UP * size);
            var origin = viewTransform.MultiplyPoint(DICOM_FORWARD * -imageBounds.extents.magnitude) - 0.5f * (projectionRight * texWidth + projectionUp * texHeight);

            Func<Vector3, Vector3, float> Project =
                (vecA, vecB) => Vector3.Dot(vecA, vecB) / Vector3.Dot(vecB, vecB);
            Func<Vector3, Vector2> ProjectOnViewPlane =
                vec => new Vector2(Project(vec, projectionRight), Project(vec, projectionUp));

            // Only each point's position is projected; the diameter is passed through unchanged.
            for (int i = 0; i < length; i++)
            {
                gpuPoints[i] = new GPUPoint
                {
                    coords = ProjectOnViewPlane(points[i].point - origin),
                    diameter = pointDiameter,
                    color = Color.red,
                };
            }

            return gpuPoints;
        }
    }
}
