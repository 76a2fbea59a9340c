/*
 * Stages a model passes through, from None up to Finalized and Isosurface; .dmesh files store
 * these values as longs.
 */
namespace Oblevan
{
    public enum ModelState
    {
        None = 0,
        Initialized,
        RigidTransformed,
        AffineTransformed,
        Cut,
        Removed,
        Above,
        Below,
        Union,
        Morphed,
        Finalized,
        Isosurface
    }
}
