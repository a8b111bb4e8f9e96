/*
 * Steps for WriFreq's polling loops: the handshake steps, then per-block read or write steps.
 */
namespace SYNOVEX
{
    public enum STATE
    {
        HandShakeStep1,
        HandShakeStep2,
        HandShakeStep3,
        HandShakeStep4,
        HandShakeStep5,
        HandShakeStep6,
        HandShakeStep7,
        ReadStep1,
        ReadStep2,
        ReadStep3,
        WriteStep1,
        WriteStep2
    }
}
