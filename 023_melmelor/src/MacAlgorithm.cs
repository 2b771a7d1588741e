/*
 * MAC algorithm choice for computing and verifying with master session keys.
 */
namespace melmelor
{
    public enum MacAlgorithm
    {
        Algorithm1,
        Algorithm3,
    }
}
