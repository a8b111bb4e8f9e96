/*
 * Tone kind, taken from bit 5 of a tone's high byte.
 */
namespace SYNOVEX
{
    internal enum SUBAUDIO_TYPE
    {
        CTCSS,
        CDCSS
    }
}
