/*
 * Outcomes a key check can report; Valid is zero, so default(KeyResult) reads as Valid.
 */
namespace Tachyon
{
    public enum KeyResult
    {
        Valid,
        None,
        Malformed,
        OtherPc,
        BadSignature,
        Expired,
        ClockBehind,
        NoHardwareId,
        NotConfigured,
        UnknownKey,
        InUse,
        Revoked,
        Offline,
        NoServer,
        Retired
    }
}
