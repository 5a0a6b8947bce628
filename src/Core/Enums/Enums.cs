/*
 * Presence states and contact kinds are stored as the integers given here.
 */
namespace RalreRa.Core.Enums
{
    public enum Presence
    {
        Offline = 0,
        Available = 1,
        Busy = 2
    }

    public enum ContactType
    {
        Personal = 0,
        External = 1,
        Regular = 2
    }
}
