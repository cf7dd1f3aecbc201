/*
 * Byte-sized enums for a mission's theme, the kind of a mission event, and the formation shapes
 * that Starfall's spawn events use.
 */
namespace Stormbreak.Core.Content;

public enum MissionTheme : byte
{
    Ocean = 0,
    Space = 1,
}

public enum MissionEventKind : byte
{
    Spawn = 0,
    Pickup = 1,
    Weather = 2,
    Objective = 3,
}

public enum Formation : byte
{
    Single = 0,
    Pair = 1,
    Line = 2,
    Column = 3,
    Vee = 4,
}
