/*
 * Two cloud kinds: INCORE has value 0 and OUTOFCORE has value 1.
 */
namespace VeldaRa.Core
{
    public enum PclType {INCORE, OUTOFCORE}
}
