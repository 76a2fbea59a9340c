/*
 * Keeps one scene instance so that static helpers can reach a serialized compute shader.
 * NormalizeRenderTexture runs three kernels on one texture in order. The first finds the red
 * channel's min and max into a two-float buffer that is read back to the CPU. The second rescales
 * the channel using that min and width, and the third copies the channel while keeping alpha.
 * NormalizeRenderTextureValues remaps a float array on the CPU through a binned cumulative
 * histogram.
 */
using System.Linq;
using UnityEngine;

public class RenderTextureExtensions : MonoBehaviour
{
    [SerializeField]
    private ComputeShader normalizeComputeShader;
    static RenderTextureExtensions instance;
    
    void Awake()
    {
        if (instance == null)
        {
            // Only the first instance is kept. A later one destroys just this component and leaves
            // its GameObject alive.
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(this);
        }
    }

    public static void NormalizeRenderTexture(RenderTexture target)
    {
        // The channel is fixed to red and alpha is always kept.
        var channel           = Oblevan.Textures.ColorChannel.Red;
        var copyChannelKeepA  = true;

        if (instance == null)
        {
            Debug.LogError("RenderTextureExtensions not instantiated in scene");
            return;
        }

        int targetID            = Shader.PropertyToID("Target");
        int selectedChannelID   = Shader.PropertyToID("selectedChannel");
        int minMaxResultID      = Shader.PropertyToID("minMaxResult");
        int normalizeMinID      = Shader.PropertyToID("normalizeMin");
        int normalizeWidthID    = Shader.PropertyToID("normalizeWidth");
        int copyChannelKeepAID  = Shader.PropertyToID("copyChannelKeepAlpha");

        ComputeShader compute   = instance.normalizeComputeShader;

        int minMaxKernel        = compute.FindKernel("GetMinMaxValues");
        int normalizeKernel     = compute.FindKernel("NormalizeChannel");
        int copyKernel          = compute.FindKernel("CopyChannel");

        compute.SetInt(selectedChannelID, (int)channel);
        compute.SetTexture(minMaxKernel, targetID, target);
        compute.SetTexture(normalizeKernel, targetID, target);
        compute.SetTexture(copyKernel, targetID, target);

        ComputeBuffer minMaxBuffer = new ComputeBuffer(2, sizeof(float));
        // The buffer is seeded with +infinity and -infinity, the starting values for a running min
        // and max.
        float[] minMaxValues = { float.PositiveInfinity, float.NegativeInfinity };
        minMaxBuffer.SetData(minMaxValues);
        compute.SetBuffer(minMaxKernel, minMaxResultID, minMaxBuffer);
        // This kernel is dispatched with one group per pixel, while the next two use width/8 by
        // height/8 groups; for example, a 100 px wide texture gets 12 groups.
        compute.Dispatch(minMaxKernel, target.width, target.height, 1);
        // GetData is a blocking readback, so the min and max are on the CPU before the normalize
        // kernel's parameters are set.
        minMaxBuffer.GetData(minMaxValues);
        minMaxBuffer.Release();

        compute.SetFloat(normalizeMinID, minMaxValues[0]);
        // The width is max minus min, which is zero when every sampled value is equal.
        compute.SetFloat(normalizeWidthID, minMaxValues[1] - minMaxValues[0]);
        compute.Dispatch(normalizeKernel, target.width / 8, target.height / 8, 1);

        compute.SetBool(copyChannelKeepAID, copyChannelKeepA);
        compute.Dispatch(copyKernel, target.width / 8, target.height / 8, 1);
    }

    public static float[] NormalizeRenderTextureValues(float[] values, int numBins)
    {
        float min = values.Min(), max = values.Max();
        // range is the width of one bin. For example, min 0, max 10 and 5 bins give a range of 2;
        // a zero range returns the input untouched.
        float range = (max - min) / numBins;
        if(range > 0)
        {
            int length = values.Length;
            var counts = Oblevan.HistogramUtility.CumulativeDistribution(
                Oblevan.HistogramUtility.Normalize(
                    Oblevan.HistogramUtility.BinCounts(values, numBins, min, max), 
                    length));
            var normValues = new float[length];
            for (int i = 0; i < length; i++)
            {
                int bin = Mathf.FloorToInt((values[i] - min) / range);
                // The max value lands exactly one past the last bin: with the example above, 10
                // gives bin 5, which is clamped to 4.
                if (bin == numBins)
                {
                    bin--;
                }
                // Each value becomes its bin's entry from the cumulative table, times numBins,
                // plus min.
                normValues[i] = counts[bin] * numBins + min;
            }
            return normValues;
        }

        return values;
    }
}
