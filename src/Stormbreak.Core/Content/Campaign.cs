/*
 * Holds the campaign's fixed story text: a title, prologue and epilogue as constants, and a
 * read-only map from mission id to a MissionStory built from seven positional values. Callers
 * reach a single story through For, which turns a missing id into null. The map has 24 entries,
 * four per chapter: three numbered stages such as "reefbreak_1" to "reefbreak_3", then the bare
 * theatre id for that chapter's fortress. Each debrief line sets up the briefing of the entry
 * after it, so editing one entry's text can break the thread with its neighbours, and renaming a
 * key breaks lookups by the old id.
 */
using System.Collections.Generic;

namespace Stormbreak.Core.Content;

/// <summary>
/// The war's overall story: a prologue, an epilogue, and a briefing and debrief for every mission,
/// grouped into six chapters.
/// </summary>
public static class Campaign
{
    /// <summary>
    /// A const, so the compiler copies this string into every place that reads Campaign.Title,
    /// other assemblies included; those assemblies only see a new value after they are rebuilt,
    /// unlike Stories, which is read at run time.
    /// </summary>
    public const string Title = "Operation Stormbreak";

    /// <summary>
    /// Also a const and inlined the same way. It states the premise the first entry, "reefbreak_1",
    /// picks up from: the fortresses are taking the islands and the squadron flies its first
    /// patrol, so the two texts read as one opening.
    /// </summary>
    public const string Prologue =
        "The Ashen Dominion's flying fortresses are taking the free islands. Stormbreak Squadron is all that's left.";

    /// <summary>
    /// Answers the last entry, "starfall", whose debrief destroys the Dreadskull and frees the
    /// islands; like Title it is a const, so its text is fixed into callers when they compile.
    /// </summary>
    public const string Epilogue = "The fortresses are wrecks and the war is over. Stormbreak Squadron stands down at sunrise.";

    /// <summary>
    /// Looks the id up with TryGetValue and turns a miss into null instead of throwing, so an
    /// unknown or misspelt id simply has no story. The dictionary uses the default string
    /// comparison, which is ordinal and case-sensitive: "reefbreak" finds the fortress entry,
    /// "Reefbreak" finds nothing. A null missionId is not handled here and makes TryGetValue throw
    /// ArgumentNullException. Stories is declared below this method, but static fields are
    /// initialised before the method can run, so For never sees it unset.
    /// </summary>
    public static MissionStory? For(string missionId)
        => Stories.TryGetValue(missionId, out MissionStory? story) ? story : null;

    /// <summary>
    /// Each value takes seven arguments in a fixed order: chapter label, mission name, place and
    /// time of day, a one-line goal, an array of three objective lines, a tactical hint, and a
    /// closing line. Keys are set with the indexer form of the initialiser, so a repeated key would
    /// silently replace the earlier entry instead of throwing as Add would; all 24 keys here are
    /// distinct. The closing lines chain the story: "reefbreak_1" ends with boats mining the
    /// lagoon, "reefbreak_2" sends the squadron to sink them, and each fortress names the next
    /// theatre.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MissionStory> Stories = new Dictionary<string, MissionStory>
    {
        // ── Act I: The Coral ────────────────────────────────────────────────
        ["reefbreak_1"] = new(
            "Chapter I", "Coral Dawn", "Coral Archipelago · dawn",
            "First patrol of the war: clear the skies over the reef.",
            new[] { "Survive the fighter sweep", "Stop the bomber stream", "Shoot down the bomber leader" },
            "The leader flies a heavy bomber with an escort — clear the escort, then focus fire.",
            "The bomber leader is down. Boats are mining the lagoon."),
        ["reefbreak_2"] = new(
            "Chapter I", "Lagoon Run", "Coral Archipelago · midday",
            "Sink the boats mining the lagoon channels.",
            new[] { "Sink the patrol boats", "Break the pincer", "Sink the patrol flagship" },
            "Boats can't dodge — bomb a crowded channel.",
            "The channels are clear. A fighter ace is gathering at the atoll gate."),
        ["reefbreak_3"] = new(
            "Chapter I", "Atoll Gate", "Coral Archipelago · dusk",
            "Hold the atoll gate at sundown.",
            new[] { "Break the pincer", "Stop the bombers", "Shoot down the Red Talon flight" },
            "Aces fire long bursts — roll through them.",
            "Red Talon is down. The Tempest is coming for the Resolute."),
        ["reefbreak"] = new(
            "Chapter I", "Reefbreak", "Coral Archipelago · dawn",
            "Defend the carrier Resolute from the first fortress strike.",
            new[] { "Survive the fighter waves over the reef", "Sink the boats mining the channels", "Destroy the Tempest" },
            "Turrets, then engines, then hit the core when it opens.",
            "The Tempest is down. Its flight log points north, to the ice fjords."),

        // ── Act II: The Ice ─────────────────────────────────────────────────
        ["frostline_1"] = new(
            "Chapter II", "Icebreaker", "Northern Fjords · midday",
            "Escort the icebreakers north through the pack ice.",
            new[] { "Clear the fighter sweep", "Sink the boats in the pack ice", "Shoot down the bomber leader" },
            "Veterans fly with the patrols now — they take more hits.",
            "The icebreakers are through. Gunboats hide among the floes."),
        ["frostline_2"] = new(
            "Chapter II", "Floe Hunt", "Northern Fjords · overcast",
            "Hunt the gunboats hiding among the floes.",
            new[] { "Sink the gunboats", "Break the pincer", "Sink the floe flotilla" },
            "Gunboats fire three-round bursts — strafe from the side.",
            "The floes are clear. The fjord gate is still held."),
        ["frostline_3"] = new(
            "Chapter II", "Fjord Gate", "Northern Fjords · dawn",
            "Force the fjord before the snow closes it.",
            new[] { "Break the pincer", "Stop the heavy bombers", "Shoot down the White Fang aces" },
            "Heavy bombers fire wide fans — stay close underneath.",
            "The gate is open. The Glacier is waiting in the whiteout."),
        ["frostline"] = new(
            "Chapter II", "Frostline", "Northern Fjords · midday",
            "Strike the fortress shipyards hidden in the ice.",
            new[] { "Survive the veteran pickets", "Sink the gunboats in the floes", "Destroy the Glacier" },
            "Heavier plating and wider sway — keep moving in the whiteout.",
            "The shipyard is gone. The Dominion's fuel runs along the desert coast."),

        // ── Act III: The Sands ──────────────────────────────────────────────
        ["dunewake_1"] = new(
            "Chapter III", "Sandstrike", "Sirocco Coast · dawn",
            "Raid the coastal airstrips at first light.",
            new[] { "Clear the fighter sweep", "Stop the bombers", "Shoot down the Desert Hawk flight" },
            "Hawks come in from both flanks — hold the centre.",
            "The airstrips are burning. Fuel barges are running the coast."),
        ["dunewake_2"] = new(
            "Chapter III", "Mirage Coast", "Sirocco Coast · midday",
            "Sink the fuel barges along the coast.",
            new[] { "Sink the barges", "Clear the fighter cover", "Sink the convoy flagship" },
            "The flagship sits behind gunboats — break the screen first.",
            "The barges are sunk. A sandstorm is rising over the pass."),
        ["dunewake_3"] = new(
            "Chapter III", "Sirocco Pass", "Sirocco Coast · dusk",
            "Cross the pass ahead of the sandstorm.",
            new[] { "Stop the bomber stream", "Break the pincer", "Shoot down the heavy bomber wing" },
            "Visibility drops in the storm — watch for the bullet glow.",
            "The pass is ours. The Sirocco guards the last fuel depot."),
        ["dunewake"] = new(
            "Chapter III", "Dunewake", "Sirocco Coast · afternoon",
            "Cut the Dominion's fuel convoys along the desert coast.",
            new[] { "Survive the coastal sweep", "Raid the ruined harbour", "Destroy the Sirocco" },
            "Fast and swaying wide — lead your shots.",
            "The convoys are burning. The fortresses are forged inside a volcano."),

        // ── Act IV: The Ashes ───────────────────────────────────────────────
        ["cinderfall_1"] = new(
            "Chapter IV", "Ember Isles", "Cinder Isles · midday",
            "Cross the ember isles under the ash cloud.",
            new[] { "Clear the fighter sweep", "Sink the gunboats", "Destroy the gunboat nest" },
            "Gunboats cluster in the nest — save a bomb for it.",
            "The nest is gone. Bombers are rising from the ash."),
        ["cinderfall_2"] = new(
            "Chapter IV", "Ashfall", "Cinder Isles · overcast",
            "Stop the bombers rising from the ash.",
            new[] { "Stop the bomber stream", "Break the pincer", "Shoot down the ash bomber wing" },
            "Two heavy bombers this time — take one at a time.",
            "The bombers are down. The caldera lies open."),
        ["cinderfall_3"] = new(
            "Chapter IV", "Caldera", "Cinder Isles · dusk",
            "Break into the caldera at dusk.",
            new[] { "Break the pincer", "Sink the gunboats", "Shoot down the Cinder aces" },
            "The aces fly in a wide vee — split it from the middle.",
            "The caldera is breached. The Inferno is fuelling inside."),
        ["cinderfall"] = new(
            "Chapter IV", "Cinderfall", "Cinder Isles · dusk",
            "Destroy the volcano foundry before it erupts.",
            new[] { "Survive the ember squadrons", "Burn out the gunboat nests", "Destroy the Inferno" },
            "Heavily armoured — be ready the moment the core opens.",
            "The foundry is buried. Their leaders are fleeing to a night launch site."),

        // ── Act V: Night ────────────────────────────────────────────────────
        ["blackwater_1"] = new(
            "Chapter V", "Twilight Patrol", "Blackwater Atolls · dusk",
            "Patrol the atolls as night falls.",
            new[] { "Clear the fighter sweep", "Break the pincer", "Shoot down the Night Owl flight" },
            "Night paint hides them — track the muzzle flashes.",
            "Night Owl is down. Picket boats light the bay."),
        ["blackwater_2"] = new(
            "Chapter V", "Lantern Bay", "Blackwater Atolls · night",
            "Sink the picket boats lighting the bay.",
            new[] { "Sink the picket boats", "Stop the bombers", "Sink the picket flagship" },
            "Boats first — the bombers can't spot you without them.",
            "The bay is dark. A storm front hides the launch site."),
        ["blackwater_3"] = new(
            "Chapter V", "Dark Tide", "Blackwater Atolls · storm",
            "Push through the storm toward the launch site.",
            new[] { "Break the pincer", "Sink the gunboats", "Shoot down the night bomber wing" },
            "Heavy bombers in the rain — keep moving between fans.",
            "The approaches are open. The Nightshade guards the launch."),
        ["blackwater"] = new(
            "Chapter V", "Blackwater", "Blackwater Atolls · night",
            "Stop the night launch of the Dominion command ship.",
            new[] { "Survive the night fighters", "Break the gunboat picket", "Destroy the Nightshade" },
            "Stealth paint — watch the turret glows and part labels.",
            "Too late: the Dreadskull reached orbit. Project Starfall is ready."),

        // ── Act VI: Starfall ────────────────────────────────────────────────
        ["starfall_1"] = new(
            "Chapter VI", "Ascent", "Low Orbit · sunrise",
            "Climb through the raider screen into orbit.",
            new[] { "Clear the raider sweep", "Stop the corsairs", "Shoot down the raider ace wing" },
            "No sea and no cover — every enemy is airborne.",
            "We're in orbit. The Dominion's yards lie wrecked ahead."),
        ["starfall_2"] = new(
            "Chapter VI", "Debris Field", "Low Orbit · yards",
            "Fight through the wreckage of the orbital yards.",
            new[] { "Break the pincer", "Clear the raider sweep", "Destroy the corsair gunship" },
            "The gunship fires wide fans — get underneath it.",
            "The yards are behind us. One screen left before the Dreadskull."),
        ["starfall_3"] = new(
            "Chapter VI", "High Orbit", "Low Orbit · high orbit",
            "Break the last screen before the Dreadskull.",
            new[] { "Stop the corsairs", "Break the pincer", "Shoot down the Dreadskull guard" },
            "Its best pilots — grab every power-up on the way in.",
            "The guard is broken. The Dreadskull is in range."),
        ["starfall"] = new(
            "Chapter VI", "Starfall", "Low Orbit · sunrise",
            "Follow the Dreadskull into orbit and end the war.",
            new[] { "Survive the raider screen", "Intercept the corsair gunships", "Destroy the Dreadskull" },
            "The heaviest armour in the war — same pattern: turrets, engines, core.",
            "The Dreadskull is destroyed. The free islands are free."),
    };
}
