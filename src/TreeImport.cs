/*
 * Turns a character's import credit plan into upgrade-tree points through a swappable rule object,
 * clamping each rule result to zero or more. TreeImportRule is the default rule: it derives a
 * level from the plan's share against the full level, and a bonus from the bosses the world has.
 * TreeImport gets the plan from CharacterImport.Credit or from the caller, asks the current rule,
 * and turns any exception into zero after logging a single warning.
 */
using System;

namespace CysaRa.Content
{
    // The default rule.
    internal sealed class TreeImportRule : ITreeImportRule
    {
        public int FullLevel => UpgradeTree.ImportFullLevel;

        public int Level(ImportMath.Plan plan)
        {
            // A null plan gives level 0 rather than reaching ImportMath.
            return plan == null ? 0 : ImportMath.TreeLevel(plan.Share, FullLevel);
        }

        public int Bonus(ImportMath.Plan plan, int perMilestone)
        {
            return ImportMath.TreeBonus(plan, UpgradeTree.ImportBosses, UpgradeTree.WorldHas, perMilestone);
        }
    }

    internal static class TreeImport
    {
        /// <summary>
        /// Set by the first failure, so later failures stay silent; nothing here clears it.
        /// </summary>
        private static bool _told;

        private static ITreeImportRule _rule = new TreeImportRule();

        internal static ITreeImportRule Rule
        {
            get { return _rule; }
            // Assigning null brings back the default rule, so _rule is never null.
            set { _rule = value ?? new TreeImportRule(); }
        }

        internal static int FullLevel
        {
            get
            {
                try
                {
                    // A negative rule value reads as 0.
                    return Math.Max(0, _rule.FullLevel);
                }
                catch (Exception ex)
                {
                    Tripped(ex);
                    return 0;
                }
            }
        }

        internal static int Level(long character)
        {
            ImportMath.Plan plan = CharacterImport.Credit(character);
            if (plan == null) return 0;
            try
            {
                return Math.Max(0, _rule.Level(plan));
            }
            catch (Exception ex)
            {
                Tripped(ex);
                return 0;
            }
        }

        internal static int Bonus(long character, int perMilestone)
        {
            ImportMath.Plan plan = CharacterImport.Credit(character);
            if (plan == null) return 0;
            try
            {
                return Math.Max(0, _rule.Bonus(plan, perMilestone));
            }
            catch (Exception ex)
            {
                Tripped(ex);
                return 0;
            }
        }

        internal static int Gain(long character, ImportMath.Plan plan, int perMilestone)
        {
            // Unlike Level and Bonus, the plan comes from the caller, and nothing is granted while
            // the tree is off.
            if (plan == null || !UpgradeTree.On) return 0;
            try
            {
                // Both values are clamped before ImportGain sees them, and a throw from either
                // rule call makes the whole gain 0.
                return UpgradeTree.ImportGain(character, Math.Max(0, _rule.Level(plan)), Math.Max(0, _rule.Bonus(plan, perMilestone)));
            }
            catch (Exception ex)
            {
                Tripped(ex);
                return 0;
            }
        }

        internal static int Milestones(ImportMath.Plan plan)
        {
            // Milestones go straight to ImportMath and bypass the swappable rule.
            return plan == null ? 0 : ImportMath.Milestones(plan.Bosses, UpgradeTree.ImportBosses, UpgradeTree.WorldHas);
        }

        internal static void Revoked(long character)
        {
            try
            {
                UpgradeTree.Refit(character);
            }
            catch (Exception ex)
            {
                Tripped(ex);
            }
        }

        private static void Tripped(Exception ex)
        {
            if (_told) return;
            _told = true;
            // The message is logged only once, so it tells the player that imported points count
            // as none from now on.
            Plugin.Log.LogWarning("Character importer: the upgrade tree rule for imported points tripped up, so imported points count as none until the next start. " + ex.Message);
        }
    }
}
