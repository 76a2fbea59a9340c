/*
 * Marks a model as analyzed, corrected, or neither, with None as zero.
 */
namespace Oblevan
{
    public enum ModelType
    {
        None = 0,
        Analyzed,
        Corrected
    }
}
