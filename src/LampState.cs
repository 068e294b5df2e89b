/*
 * Enumerates lamp states; None is zero, so an unassigned LampState value reads as None.
 */
namespace ZendeRio
{
    public enum LampState
    {
        None = 0,
        Unknown = 1,
        Off = 2,
        On = 3
    }
}
