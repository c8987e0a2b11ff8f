/*
 * Lists three trigger modes: Tap, Spin and Charge.
 */
namespace Jak3Guns
{
    public enum JakTriggerMode
    {
        Tap,
        Spin,
        Charge
    }
}
