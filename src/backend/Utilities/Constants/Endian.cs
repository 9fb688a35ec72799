/*
 * Names the two byte orders that the conversion helpers accept.
 */
namespace Utilities.Constants
{
    public enum Endian
    {
        Little,
        Big
    }
}
