namespace Stormbreak.Core.Content
{
    /// <summary>Player-facing difficulty presets.</summary>
    public enum Ruleset : byte
    {
        /// <summary>
        /// Stored by name in progress JSON, so renaming a member breaks older saves.
        /// </summary>
        Assist, Standard, Ace
    }

    /// <summary>How a campaign section decides it is complete.</summary>
    public enum SectionCompletion : byte
    {
        Timed, ClearGroup, Boss
    }

    /// <summary>Which game mode produced a result.</summary>
    public enum GameMode : byte
    {
        Campaign, ScoreAttack, Practice
    }
}

namespace Stormbreak.Core.Sim
{
    /// <summary>Medal identifiers.</summary>
    public enum Medal : byte
    {
        /// <summary>
        /// Records stores earned medals as ToString() names, so renaming a member drops it from
        /// saves.
        /// </summary>
        Bronze, Silver, Gold, Unbroken, Stormbreaker, Marksman
    }
}
