/*
 * Session direction, fixed by whichever WriFreq constructor runs; DoIt branches on it.
 */
namespace SYNOVEX
{
    public enum OPERATION_TYPE
    {
        READ,
        WRITE
    }
}
