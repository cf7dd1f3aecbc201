/*
 * Holds mutable mission-progress fields and has no behaviour of its own. Objective starts as an
 * empty string rather than null.
 */
namespace Stormbreak.Core.Sim;

public sealed class DirectorState
{
    public int SectionIndex;
    public int SectionTick;
    public int EventTick;
    public int NextEvent;
    public int SectionSerial;
    public int BoundaryWaitTicks;
    public bool WaitingForBoundary;
    public int ObjectiveSerial;
    public string Objective = "";
    public bool Finished;
}
