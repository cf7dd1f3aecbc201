/*
 * Builds each campaign mission from a table of theatres, each holding an enemy roster and three
 * stage recipes. Build derives a difficulty step k from the theatre index and stage. It then lays
 * out a timed departure, one body section per recipe entry, a boss finale section and a timed
 * outro. Each body section is filled by two calls to Wave, and the finale comes from
 * FinaleSection. Rosters without boats get bomber content in place of boat sections and an ace
 * flight in place of a flotilla finale. Medal thresholds are set last, by expanding every
 * section's events and summing the scores of the spawned enemies.
 */
using Stormbreak.Core.Sim;
namespace Stormbreak.Core.Content.Missions;
public static class Stages
{
    /// <summary>
    /// Section layouts that Wave knows how to fill. Boats needs a non-null Roster.Boat, or it is
    /// replaced by Bombers.
    /// </summary>
    public enum Body : byte { Sweep, Flank, Boats, Bombers }
    public enum Finale : byte { BomberLeader, Flotilla, AceFlight }
    /// <summary>
    /// Enemy ids that Wave and FinaleSection draw from. Boat and Gunboat may be null, as in the
    /// space theatre, and a null Boat triggers the substitutions in Build and Wave.
    /// </summary>
    public sealed record Roster(string Fighter, string Elite, string Bomber, string Heavy, string Boat, string Gunboat);
    /// <summary>
    /// Sections gives the order of the body sections. Weather is the value the departure ramps to;
    /// the outro uses Weather minus 0.2, clamped at zero.
    /// </summary>
    public sealed record Recipe(string Name, string Lighting, string Briefing, Body[] Sections, Finale Finale, string Leader, float Weather);
    public sealed record TheatreDef(string Id, string Biome, MissionTheme Theme, Roster Roster, Recipe[] Stages);
    /// <summary>
    /// Enemy ids used to fill rosters; D, S and F are also spawned directly by Wave and
    /// FinaleSection, whatever the roster.
    /// </summary>
    private const string I = "interceptor", V = "veteran", B = "bomber", H = "heavy_bomber",
        P = "patrol_boat", G = "gunboat", D = "dart", S = "strafer", F = "flak_bomber";
    /// <summary>
    /// Build indexes this array by position, and that position feeds into k, so reordering theatres
    /// changes their difficulty.
    /// </summary>
    public static readonly TheatreDef[] Theatres =
    {
        new("reefbreak", "tropical", MissionTheme.Ocean, new Roster(I, I, B, B, P, P), new Recipe[]
        {
            new("Coral Dawn","dawn","First patrol over the reef · fighters and bombers",new[]{Body.Sweep,Body.Bombers,Body.Flank},Finale.BomberLeader,"Bomber leader",0f),
            new("Lagoon Run","","Boats mining the lagoon channels",new[]{Body.Boats,Body.Flank,Body.Sweep},Finale.Flotilla,"Patrol flagship",0.15f),
            new("Atoll Gate","dusk","Hold the atoll gate at sundown",new[]{Body.Flank,Body.Bombers,Body.Sweep,Body.Boats},Finale.AceFlight,"Red Talon flight",0.3f),
        }),
        new("frostline", "arctic", MissionTheme.Ocean, new Roster(I, V, B, H, P, G), new Recipe[]
        {
            new("Icebreaker","","Escort the icebreakers north through the pack ice",new[]{Body.Sweep,Body.Boats,Body.Bombers},Finale.BomberLeader,"Bomber leader",0.1f),
            new("Floe Hunt","overcast","Hunt the gunboats hiding among the floes",new[]{Body.Boats,Body.Flank,Body.Sweep},Finale.Flotilla,"Floe flotilla",0.35f),
            new("Fjord Gate","dawn","Force the fjord before the snow closes it",new[]{Body.Flank,Body.Bombers,Body.Sweep,Body.Boats},Finale.AceFlight,"White Fang aces",0.25f),
        }),
        new("dunewake", "desert", MissionTheme.Ocean, new Roster(I, V, B, H, P, G), new Recipe[]
        {
            new("Sandstrike","dawn","Raid the coastal airstrips at first light",new[]{Body.Sweep,Body.Bombers,Body.Flank},Finale.AceFlight,"Desert Hawk flight",0f),
            new("Mirage Coast","","Sink the fuel barges along the coast",new[]{Body.Boats,Body.Sweep,Body.Bombers},Finale.Flotilla,"Convoy flagship",0.2f),
            new("Sirocco Pass","dusk","Cross the pass ahead of the sandstorm",new[]{Body.Bombers,Body.Flank,Body.Boats,Body.Sweep},Finale.BomberLeader,"Heavy bomber wing",0.55f),
        }),
        new("cinderfall", "volcanic", MissionTheme.Ocean, new Roster(I, V, B, H, G, G), new Recipe[]
        {
            new("Ember Isles","","Cross the ember isles under the ash cloud",new[]{Body.Sweep,Body.Boats,Body.Bombers},Finale.Flotilla,"Gunboat nest",0.15f),
            new("Ashfall","overcast","Stop the bombers rising from the ash",new[]{Body.Bombers,Body.Flank,Body.Sweep},Finale.BomberLeader,"Ash bomber wing",0.45f),
            new("Caldera","dusk","Break into the caldera at dusk",new[]{Body.Flank,Body.Boats,Body.Sweep,Body.Bombers},Finale.AceFlight,"Cinder aces",0.35f),
        }),
        new("blackwater", "night", MissionTheme.Ocean, new Roster(I, V, B, H, P, G), new Recipe[]
        {
            new("Twilight Patrol","dusk","Patrol the atolls as night falls",new[]{Body.Sweep,Body.Flank,Body.Bombers},Finale.AceFlight,"Night owl flight",0.1f),
            new("Lantern Bay","","Sink the picket boats lighting the bay",new[]{Body.Boats,Body.Bombers,Body.Sweep},Finale.Flotilla,"Picket flagship",0.3f),
            new("Dark Tide","overcast","Storm front over the launch approaches",new[]{Body.Flank,Body.Boats,Body.Bombers,Body.Sweep},Finale.BomberLeader,"Night bomber wing",0.6f),
        }),
        new("starfall", "space", MissionTheme.Space, new Roster(I, V, B, H, null, null), new Recipe[]
        {
            new("Ascent","","Climb through the raider screen into orbit",new[]{Body.Sweep,Body.Bombers,Body.Flank},Finale.AceFlight,"Raider ace wing",0f),
            new("Debris Field","","Fight through the wreckage of the orbital yards",new[]{Body.Flank,Body.Sweep,Body.Bombers},Finale.BomberLeader,"Corsair gunship",0f),
            new("High Orbit","","Break the last screen before the Dreadskull",new[]{Body.Bombers,Body.Flank,Body.Sweep,Body.Boats},Finale.AceFlight,"Dreadskull guard",0f),
        }),
    };
    /// <summary>
    /// stage is 1-based (1 to 3 for these recipes); an out-of-range theatreIndex or stage throws
    /// from the array indexing.
    /// </summary>
    public static MissionDefinition Build(int theatreIndex, int stage)
    {
        var th = Theatres[theatreIndex]; var rc = th.Stages[stage - 1]; var r = th.Roster;
        // Difficulty step from 0 to 3 that gates extra spawns, e.g. theatre 0 stage 1 gives
        // (0+1)/2 = 0, theatre 2 stage 3 gives 5/2 = 2, and theatre 5 stage 3 gives 8/2 = 4,
        // capped to 3.
        int k = System.Math.Min(3, (theatreIndex + stage) / 2);
        // Space missions scroll at a flat 7; other missions speed up with k, e.g. k = 2 gives 6.5.
        float scroll = th.Theme == MissionTheme.Space ? 7f : 6f + 0.25f * k;
        // The departure ends on time after 5 seconds and ramps the weather from the recipe's start
        // to rc.Weather.
        var sections = new List<SectionDefinition> { new() {
            Id="departure",Objective=rc.Briefing,Completion=SectionCompletion.Timed,MinTicks=Ticks.FromSeconds(5f),ScrollSpeed=scroll,
            Events=new MissionEvent[] { MissionEvent.Weather(0f, rc.Weather, 4f) } } };
        // Running body index; its parity makes BodySection alternate which side its waves favour.
        int bi = 0;
        foreach (var b in rc.Sections)
        {
            // Roster without boats: boat sections become bomber sections, so no spawn gets a null
            // enemy id.
            var body = b == Body.Boats && r.Boat is null ? Body.Bombers : b;
            sections.Add(BodySection(body, r, k, bi++, scroll));
        }
        // The Flotilla finale spawns boats, so boatless rosters fall back to the ace flight.
        sections.Add(FinaleSection(rc.Finale == Finale.Flotilla && r.Boat is null ? Finale.AceFlight : rc.Finale, r, k, rc.Leader, scroll));
        sections.Add(new SectionDefinition { Id="outro", Objective=$"{rc.Leader} down — return to the carrier", Completion=SectionCompletion.Timed,
            MinTicks=Ticks.FromSeconds(4f),ScrollSpeed=scroll+2f,
            Events=new MissionEvent[] { MissionEvent.Weather(0f, System.Math.Max(0f, rc.Weather - 0.2f), 4f) } });
        var m = new MissionDefinition
        {
            Id = $"{th.Id}_{stage}", Name = rc.Name, Theatre = th.Id, Stage = stage, Biome = th.Biome, Theme = th.Theme, Lighting = rc.Lighting,
            Leader = rc.Leader, Briefing = rc.Briefing, Sections = sections,
            Medals = new MedalThresholds(0,0,0), BossTimeMedalSeconds = 0f,
        };
        // Medals can only be computed once the sections exist, so m is built with zero thresholds
        // and then copied with the real ones.
        return m with { Medals = MedalsFor(m) };
    }
    private static MedalThresholds MedalsFor(MissionDefinition m)
    {
        // Sums the score of every enemy spawned by expanded events; events that are not spawns, or
        // that have no enemy, add nothing.
        long total = 0;
        foreach (var s in m.Sections)
        {
            var expanded = new List<PlannedEvent>();
            foreach (var e in s.Events) MissionPlan.Expand(e, expanded);
            foreach (var pe in expanded)
                if (pe.Kind == MissionEventKind.Spawn && pe.Enemy is not null) total += pe.Enemy.Score;
        }
        // Bronze, silver and gold thresholds, e.g. a total of 10000 gives 10000, 27000 and 42000.
        return new MedalThresholds(Nice(total * 1.0), Nice(total * 2.2 + 5000), Nice(total * 3.0 + 12000));
    }
    /// <summary>
    /// Rounds to the nearest 500 using Math.Round's default round-half-to-even, so 750 gives 1000
    /// but 1250 also gives 1000.
    /// </summary>
    internal static long Nice(double v) => (long)(System.Math.Round(v / 500.0) * 500.0);
    private static SectionDefinition BodySection(Body kind, Roster r, int k, int index, float scroll)
    {
        // Even indices favour +1 and odd indices −1, so consecutive sections mirror each other.
        float side = index % 2 == 0 ? 1f : -1f;
        var ev = new List<MissionEvent>();
        var (slug, objective) = Wave(ev, kind, r, k, side, 0f, true);
        // The follow-up wave kind is fixed by the main kind: Sweep → Bombers, Flank → Sweep, and
        // both Boats and Bombers → Flank. It is therefore never Boats.
        var follow = kind switch { Body.Sweep => Body.Bombers, Body.Flank => Body.Sweep, _ => Body.Flank };
        // The second wave starts 19 seconds in on the opposite side and carries no pickups. Its
        // slug and objective are discarded, so the section keeps the main wave's name.
        Wave(ev, follow, r, k, -side, 19f, false);
        return new SectionDefinition { Id=$"{slug}_{index}", Objective=objective, TimeoutTicks=Ticks.FromSeconds(80f), ScrollSpeed=scroll, Events=ev };
    }
    private static (string slug, string objective) Wave(List<MissionEvent> ev, Body kind, Roster r, int k, float s, float t0, bool pickups)
    {
        // Shifts every event by t0, so the follow-up wave's relative timings are reused unchanged.
        void Add(MissionEvent e) => ev.Add(e with { OffsetTicks = e.OffsetTicks + Ticks.FromSeconds(t0) });
        // Repeats Build's boat fallback for any call that passes Boats with a boatless roster.
        if (kind == Body.Boats && r.Boat is null) kind = Body.Bombers;
        switch (kind)
        {
            case Body.Sweep:
                // x offsets multiplied by s mirror the whole wave when s is −1; the arguments that
                // add k grow the wave with difficulty.
                Add(MissionEvent.Spawn(0, r.Fighter, Formation.Vee, -4*s, 3+k, wave: 10));
                Add(MissionEvent.Spawn(2.5f, r.Fighter, Formation.Vee, 4*s, 3+k, flipX: true, wave: 10));
                Add(MissionEvent.Spawn(4, D, Formation.Pair, 6*s, 1, wave: 20));
                Add(MissionEvent.Spawn(6, r.Elite, Formation.Pair, 0, 1, wave: 20));
                Add(MissionEvent.Spawn(9, r.Fighter, Formation.Column, -9*s, 3+k, 1, wave: 20));
                if (pickups) Add(MissionEvent.PowerUp(11, 2*s, PickupKind.Power));
                // Spawns guarded by k > 0 or k > 1 appear only in later stages and theatres; at k
                // = 0 a sweep has seven spawn events.
                if (k > 0) Add(MissionEvent.Spawn(11, S, Formation.Single, -8*s, 1, wave: 20));
                Add(MissionEvent.Spawn(13, r.Fighter, Formation.Line, 0, 3+(k>0?1:0), wave: 20));
                if (k > 0) Add(MissionEvent.Spawn(16, r.Elite, Formation.Vee, 0, 3, wave: 10));
                if (k > 1) Add(MissionEvent.Spawn(17, D, Formation.Vee, -3*s, 3, wave: 12));
                return ("sweep","Clear the fighter sweep");
            case Body.Flank:
                // These ±9 offsets are not scaled by s, so the pincer columns always enter from
                // both edges whichever side the section favours.
                Add(MissionEvent.Spawn(0, r.Fighter, Formation.Column, -9, 3+k, 1, wave: 18));
                Add(MissionEvent.Spawn(0, r.Fighter, Formation.Column, 9, 3+k, 1, flipX: true, wave: 18));
                Add(MissionEvent.Spawn(3, S, Formation.Single, 7*s, 1, wave: 20));
                Add(MissionEvent.Spawn(5, r.Elite, Formation.Pair, -4*s, 1, 1, wave: 20));
                Add(MissionEvent.Spawn(7, r.Fighter, Formation.Vee, 0, 5, wave: 8));
                if (pickups) Add(MissionEvent.ShieldCrate(9, -3*s));
                if (k > 0) Add(MissionEvent.Spawn(10, D, Formation.Pair, -5*s, 1, wave: 20));
                Add(MissionEvent.Spawn(12, r.Elite, Formation.Pair, 4*s, 1, 1, flipX: true, wave: 20));
                if (k > 1) Add(MissionEvent.Spawn(14, S, Formation.Pair, -6*s, 1, wave: 20));
                if (k > 1) Add(MissionEvent.Spawn(15, r.Bomber, Formation.Single, 0, 1, wave: 20));
                return ("flank","Break the pincer from both flanks");
            case Body.Boats:
                Add(MissionEvent.Spawn(0, r.Boat, Formation.Pair, -5*s, 1, wave: 20));
                Add(MissionEvent.Spawn(2, r.Gunboat, Formation.Single, 6*s, 1, wave: 20));
                Add(MissionEvent.Spawn(4, r.Fighter, Formation.Pair, -6*s, 1, 1, wave: 20));
                // The boat column grows with k: two at k = 0 up to five at k = 3.
                Add(MissionEvent.Spawn(6, r.Boat, Formation.Column, 8.5f*s, 2+k, wave: 50));
                if (pickups) Add(MissionEvent.ShieldCrate(8, 2*s));
                if (k > 0) Add(MissionEvent.Spawn(8, D, Formation.Pair, -3*s, 1, wave: 20));
                Add(MissionEvent.Spawn(10, r.Gunboat, Formation.Pair, 0, 1, wave: 20));
                Add(MissionEvent.Spawn(13, r.Fighter, Formation.Vee, 3*s, 3+k, wave: 10));
                if (k > 1) Add(MissionEvent.Spawn(15, S, Formation.Single, -7*s, 1, wave: 20));
                return ("boats","Sink the boats in the channels");
            default:
                Add(MissionEvent.Spawn(0, r.Bomber, Formation.Pair, 0, 1, wave: 20));
                Add(MissionEvent.Spawn(3, r.Fighter, Formation.Column, -9, 3, 1, wave: 18));
                Add(MissionEvent.Spawn(3, r.Fighter, Formation.Column, 9, 3, 1, flipX: true, wave: 18));
                if (pickups) Add(MissionEvent.PowerUp(6, -2*s, PickupKind.Power));
                // From k = 1 on, the roster's heavy bomber replaces the lone bomber.
                Add(MissionEvent.Spawn(8, k > 0 ? r.Heavy : r.Bomber, Formation.Single, 4*s, 1, wave: 20));
                Add(MissionEvent.Spawn(11, r.Elite, Formation.Vee, 0, 3, wave: 10));
                if (k > 0) Add(MissionEvent.Spawn(12, D, Formation.Pair, -5*s, 1, wave: 20));
                if (k > 0) Add(MissionEvent.Spawn(14, r.Bomber, Formation.Line, 0, 2+(k>1?1:0), wave: 20));
                if (k > 1) Add(MissionEvent.Spawn(16, F, Formation.Single, -4*s, 1, wave: 20));
                return ("bombers","Stop the bomber stream");
        }
    }
    private static SectionDefinition FinaleSection(Finale f, Roster r, int k, string leader, float scroll)
    {
        // Announces the leader before anything spawns; the boss follows 1.5 seconds later.
        var ev = new List<MissionEvent> { MissionEvent.Objective(0, $"WARNING: {leader.ToUpperInvariant()} inbound") };
        // From k = 2 on, the finale's boss is the heavy variant.
        bool heavy = k >= 2;
        switch (f)
        {
            case Finale.BomberLeader:
                ev.Add(MissionEvent.Spawn(1.5f, heavy ? ContentDb.HeavyGunship.Id : ContentDb.Gunship.Id, Formation.Single, 0, 1, wave: 20));
                ev.Add(MissionEvent.Spawn(4, r.Elite, Formation.Pair, -6, 1, 1, wave: 20));
                ev.Add(MissionEvent.Spawn(4, r.Elite, Formation.Pair, 6, 1, 1, flipX: true, wave: 20));
                ev.Add(MissionEvent.Spawn(14, r.Bomber, Formation.Pair, 0, 1, wave: 20));
                if (k > 0) ev.Add(MissionEvent.Spawn(22, S, Formation.Single, -7, 1, wave: 20));
                if (k > 1) ev.Add(MissionEvent.Spawn(30, F, Formation.Single, 5, 1, wave: 20));
                break;
            case Finale.Flotilla:
                ev.Add(MissionEvent.Spawn(1.5f, heavy ? ContentDb.HeavyDestroyer.Id : ContentDb.Destroyer.Id, Formation.Single, 0, 1, wave: 20));
                ev.Add(MissionEvent.Spawn(4, r.Boat, Formation.Pair, -8, 1, wave: 20));
                ev.Add(MissionEvent.Spawn(4, r.Boat, Formation.Pair, 8, 1, flipX: true, wave: 20));
                ev.Add(MissionEvent.Spawn(9, r.Elite, Formation.Pair, 0, 1, 1, wave: 20));
                // The gunboat pair alternates sides with k's parity: x = −4 when k is even and x =
                // 4 when k is odd.
                ev.Add(MissionEvent.Spawn(16, r.Gunboat, Formation.Pair, -4 + 8*(k%2), 1, wave: 20));
                if (k > 0) ev.Add(MissionEvent.Spawn(22, D, Formation.Vee, 0, 3, wave: 12));
                break;
            default:
                ev.Add(MissionEvent.Spawn(1.5f, heavy ? ContentDb.HeavyGunship.Id : ContentDb.Gunship.Id, Formation.Single, 0, 1, wave: 20));
                ev.Add(MissionEvent.Spawn(3, r.Elite, Formation.Line, 0, 3, wave: 20));
                ev.Add(MissionEvent.Spawn(10, r.Elite, Formation.Pair, -6, 1, 1, wave: 20));
                ev.Add(MissionEvent.Spawn(10, r.Elite, Formation.Pair, 6, 1, 1, flipX: true, wave: 20));
                if (k > 0) ev.Add(MissionEvent.Spawn(18, D, Formation.Pair, 0, 1, wave: 20));
                if (k > 1) ev.Add(MissionEvent.Spawn(26, r.Elite, Formation.Vee, 0, 3+k, wave: 10));
                break;
        }
        // Every finale, whatever its kind, gets a bomb crate at 6 seconds and a shield crate at 24
        // seconds.
        ev.Add(MissionEvent.BombCrate(6, 0)); ev.Add(MissionEvent.ShieldCrate(24, 4));
        // The finale is the only section marked as a checkpoint. It scrolls 0.5 slower than the
        // body sections and times out after 120 seconds.
        return new SectionDefinition { Id="leader", Objective=$"Bring down the {leader}", Checkpoint=true, TimeoutTicks=Ticks.FromSeconds(120f), ScrollSpeed=scroll-0.5f, Events=ev };
    }
}
