/*
 * Classifies a line with three outcomes; Good is zero, so an unassigned NmeaLine value reads as
 * Good.
 */
namespace ZendeRio
{
    public enum NmeaLine
    {
        Good = 0,
        BadChecksum = 1,
        NotASentence = 2
    }
}
