// Tames earning stars from the kills they take part in: what each kill is worth, kept on the tame, and the lines that show it.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Kill credit for tames runs in three steps. Hit records, per victim, which eligible tames
    /// hurt it and who struck last. Died turns those records into a worth for each tame. Add stores
    /// that worth on the tame's ZDO, but only where the tame's ZNetView is owned. Tames owned on
    /// another peer get their worth through KillRpc, handled by OnKill.
    /// </summary>
    internal static class TameStars
    {
        /// <summary>
        /// A null Enabled reads as off (see On). A null Kills falls back to
        /// TameStarsMath.KillsAtStart (see KillsSetting).
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> Kills;

        /// <summary>
        /// ZDO float key holding the tame's xp toward its next level. Every read defaults to 0, so
        /// a tame that was never credited starts from zero.
        /// </summary>
        internal const string XpKey = "MP_TameStarXp";
        private const string KillRpc = "CysaRa_TameStarKill";
        private const float TellReach = 30f;
        /// <summary>
        /// Once LastBy holds more than this many victims, Hit clears both maps whole, so victims
        /// that never die here cannot grow them without bound. A victim whose records were cleared
        /// this way pays nothing when it dies.
        /// </summary>
        private const int MostRemembered = 512;

        // Per victim, the tames that hurt it, and who struck last (ZDOID.None for anyone but a tame).
        private static readonly Dictionary<int, HashSet<ZDOID>> Helpers = new Dictionary<int, HashSet<ZDOID>>();
        /// <summary>
        /// Both maps are keyed by the Unity instance id, which only has meaning in this process.
        /// The records therefore live only on the machine that runs Hit and Died for the victim.
        /// </summary>
        private static readonly Dictionary<int, ZDOID> LastBy = new Dictionary<int, ZDOID>();

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        private static int KillsSetting
        {
            get { return Kills != null ? Kills.Value : TameStarsMath.KillsAtStart; }
        }

        internal static void Register()
        {
            // When ZRoutedRpc.instance is null nothing is registered, and worth sent from other
            // peers is not received here.
            ZRoutedRpc.instance?.Register<ZDOID, float>(KillRpc, OnKill);
        }

        internal static int LevelOfTame(Character character)
        {
            // The level is never below TameStarsMath.Plain, so a null character, or a level under
            // Plain, reads as Plain.
            return character != null ? Mathf.Max(TameStarsMath.Plain, character.GetLevel()) : TameStarsMath.Plain;
        }

        private static float XpOf(Character character)
        {
            ZDO zdo = TameSkills.Zdo(character);
            return zdo != null ? zdo.GetFloat(XpKey, 0f) : 0f;
        }

        internal static int Percent(Character character)
        {
            return TameStarsMath.Percent(LevelOfTame(character), XpOf(character), KillsSetting);
        }

        // The share of the way to the next star, 0 to 1; 1 once every star is earned.
        internal static float Progress(Character character)
        {
            int level = LevelOfTame(character);
            if (!TameStarsMath.Earns(level))
            {
                return 1f;
            }
            float need = TameStarsMath.Need(level, KillsSetting);
            // A need of zero or less gives 0 rather than dividing. For example, xp 3 against a
            // need of 4 gives 0.75.
            return need > 0f ? Mathf.Clamp01(XpOf(character) / need) : 0f;
        }

        // The line under the star bar: how many even kills are still wanted, or that every star is earned.
        internal static string Line(Character character)
        {
            int level = LevelOfTame(character);
            if (!TameStarsMath.Earns(level))
            {
                return Loc.T("tamestars_top");
            }
            // Taking 0.001 off before rounding up keeps float noise from adding a kill: 2.0000002
            // gives 2, not 3. Max(1) below still shows at least one kill while a star is left to
            // earn.
            int left = Mathf.CeilToInt(TameStarsMath.ToNext(level, XpOf(character), KillsSetting) - 0.001f);
            return Loc.T("tamestars_next", Mathf.Max(1, left));
        }

        // The line under a tame's name on its hover; nothing for a tame that earns no stars.
        internal static string Hover(Tameable tameable)
        {
            Character character = tameable != null ? tameable.GetComponent<Character>() : null;
            // Null hides the hover line when the feature is off, when the tameable has no
            // Character, or when the character is not eligible.
            if (!On || character == null || !TameSkills.Eligible(character))
            {
                return null;
            }
            int level = LevelOfTame(character);
            if (!TameStarsMath.Earns(level))
            {
                return null;
            }
            return "<color=#ffd36b>" + Loc.T("tamestars_hover", Percent(character)) + "</color>";
        }

        // Runs where the victim is owned, as it takes a hit.
        internal static void Hit(Character victim, HitData hit)
        {
            if (victim == null || hit == null || victim.IsPlayer())
            {
                return;
            }
            int id = victim.GetInstanceID();
            Character attacker = hit.GetAttacker();
            // Only an eligible tame that is not the victim itself counts. Any other attacker, or
            // none, leaves tame null.
            ZDO tame = attacker != null && attacker != victim && TameSkills.Eligible(attacker) ? TameSkills.Zdo(attacker) : null;
            if (LastBy.Count > MostRemembered)
            {
                LastBy.Clear();
                Helpers.Clear();
            }
            // This is written before the null check, so a later blow by anyone other than a tame
            // resets the last striker to ZDOID.None. If a tame hits first and a player finishes
            // the victim, the tame stays a helper but loses the full worth.
            LastBy[id] = tame != null ? tame.m_uid : ZDOID.None;
            if (tame == null)
            {
                return;
            }
            HashSet<ZDOID> helpers;
            if (!Helpers.TryGetValue(id, out helpers))
            {
                helpers = new HashSet<ZDOID>();
                Helpers[id] = helpers;
            }
            helpers.Add(tame.m_uid);
        }

        // The tame that struck last gets the kill's whole worth, every other tame that hurt it a share.
        internal static void Died(Character victim)
        {
            if (victim == null)
            {
                return;
            }
            int id = victim.GetInstanceID();
            HashSet<ZDOID> helpers;
            ZDOID last;
            bool hurt = Helpers.TryGetValue(id, out helpers);
            LastBy.TryGetValue(id, out last);
            Helpers.Remove(id);
            // Both records are removed before the checks below, so the victim's entries go away
            // even when the kill pays nothing.
            LastBy.Remove(id);
            // A false hurt means no eligible tame ever struck this victim. Tamed victims earn no
            // credit for the tames that hurt them.
            if (!On || !hurt || victim.IsPlayer() || victim.IsTamed() || ZNetScene.instance == null)
            {
                return;
            }
            // Worth depends on the victim's max health and on each tame's own max health. Only the
            // last striker gets it whole; every other helper gets it times TameStarsMath.Helped.
            float foe = victim.GetMaxHealth();
            foreach (ZDOID uid in helpers)
            {
                GameObject found = ZNetScene.instance.FindInstance(uid);
                Character tame = found != null ? found.GetComponent<Character>() : null;
                // Tames that are not loaded in this scene, or are dead, get nothing.
                if (tame == null || tame.IsDead())
                {
                    continue;
                }
                float worth = TameStarsMath.Worth(foe, tame.GetMaxHealth()) * (uid == last ? 1f : TameStarsMath.Helped);
                if (worth <= 0f)
                {
                    continue;
                }
                ZNetView view = tame.GetComponent<ZNetView>();
                // If this peer owns the tame, the worth is added directly. Otherwise it is sent to
                // the peer that owns the tame's ZDO, where OnKill does the lookup again.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    Add(tame, worth);
                }
                else if (view != null && view.IsValid() && ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), KillRpc, uid, worth);
                }
            }
        }

        private static void OnKill(long sender, ZDOID uid, float worth)
        {
            if (!On || ZNetScene.instance == null)
            {
                return;
            }
            GameObject found = ZNetScene.instance.FindInstance(uid);
            Character tame = found != null ? found.GetComponent<Character>() : null;
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            // Ownership is checked again on arrival. If this peer does not own the tame, or cannot
            // find it, the worth is dropped.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                Add(tame, worth);
            }
        }

        // On the tame's owner: the worth is added, and a star is given once enough is gathered.
        private static void Add(Character tame, float worth)
        {
            if (!TameSkills.Eligible(tame))
            {
                return;
            }
            ZDO zdo = TameSkills.Zdo(tame);
            if (zdo == null)
            {
                return;
            }
            int level = LevelOfTame(tame);
            int after;
            // Gain returns the xp to store and, through after, the level reached. The stored value
            // is written even when no level is gained.
            float stored = TameStarsMath.Gain(level, zdo.GetFloat(XpKey, 0f), worth, KillsSetting, out after);
            zdo.Set(XpKey, stored);
            if (after <= level)
            {
                return;
            }
            tame.SetLevel(after);
            Player near = Player.m_localPlayer;
            // Only a local player within TellReach metres of the tame sees the message. With no
            // local player, nothing is shown.
            if (near != null && Vector3.Distance(near.transform.position, tame.transform.position) <= TellReach)
            {
                near.Message(MessageHud.MessageType.Center,
                    Loc.T("tamestars_earned", TameSkills.NameOf(tame), TameStarsMath.Stars(after)));
            }
        }
    }
}
