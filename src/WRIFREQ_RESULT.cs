/*
 * Result of DoIt; PASSWORD_ERROR comes only from the last handshake reply.
 */
namespace SYNOVEX
{
    public enum WRIFREQ_RESULT
    {
        PASSWORD_ERROR,
        FAILURE,
        SUCCESS
    }
}
