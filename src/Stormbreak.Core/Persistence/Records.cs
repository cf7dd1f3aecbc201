/*
 * Folds one finished mission attempt into the score record stored under its key in the progress
 * document. Records are created on first use and then updated in place.
 */
using Stormbreak.Core.Content;
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Persistence;

public static class Records {
    /// Applies one attempt's result to progress; returns true if a record improved.
    public static bool Apply(ProgressDocument progress, MissionResult result) {
        // Ineligible or incomplete attempts change nothing, not even the completion count.
        if (!result.RecordEligible || !result.Completed) return false;

        if (!progress.Records.TryGetValue(result.RecordKey, out var record)) {
            // Only new records get the current score rules version; existing ones keep theirs.
            record = new ScoreRecord { RulesVersion = RulesetModifiers.ScoreRulesVersion };
            progress.Records[result.RecordKey] = record;
        }

        // Counted on every eligible completion, even when no score improves.
        record.Completions++;
        bool improved = false;
        if (result.Score > record.BestScore) { record.BestScore = result.Score; improved = true; }
        if (result.CleanRun && result.Score > record.BestCleanScore) { record.BestCleanScore = result.Score; improved = true; }
        // Medals are kept by enum name without duplicates; a new medal alone doesn't make the
        // method return true.
        foreach (MedalInfo m in result.Medals)
            if (m.Earned && !record.Medals.Contains(m.Medal.ToString())) record.Medals.Add(m.Medal.ToString());

        return improved;
    }
}
