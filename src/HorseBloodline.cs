/*
 * Gives each MP_Horse a trait and a coat, kept in its ZDO, and turns the trait into multipliers.
 * Roll writes these values once, on the simulation owner. TraitOf reads the trait back. Speed,
 * Stamina, Carry and Jump each return a factor for one trait and 1 for any other trait, for no
 * trait, or for a body that is not a horse. The Tameable hover text gets an extra line naming the
 * coat and the trait.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Horses carry one of four traits and one of eight coats, stored on their ZDO.
    [HarmonyPatch]
    internal static class HorseBloodline
    {
        /// <summary>
        /// Both keys hold ZDO ints that index Names and Coats; reading back -1 means the value has
        /// not been set.
        /// </summary>
        internal const string TraitKey = "MP_horse_trait";
        internal const string CoatKey = "MP_horse_coat";
        internal const int Sturdy = 0, Swift = 1, Tireless = 2, Surefooted = 3;

        internal static readonly string[] Names = { "horse_trait_sturdy", "horse_trait_swift",
            "horse_trait_tireless", "horse_trait_surefooted" };
        internal static readonly string[] Coats = { "horse_coat_bay", "horse_coat_darkbay",
            "horse_coat_chestnut", "horse_coat_black", "horse_coat_grey", "horse_coat_white",
            "horse_coat_palomino", "horse_coat_dun" };

        // -1 when the body is not a horse or has no trait yet.
        internal static int TraitOf(Character body)
        {
            if (body == null || Utils.GetPrefabName(body.gameObject) != "MP_Horse")
                return -1;
            ZNetView view = body.GetComponent<ZNetView>();
            return (view != null && view.IsValid()) ? view.GetZDO().GetInt(TraitKey, -1) : -1;
        }

        internal static float Speed(Character body)
        {
            int t = TraitOf(body);
            return t == Swift ? 1.2f : 1f;
        }

        internal static float Stamina(Character body)
        {
            int t = TraitOf(body);
            return t == Tireless ? 1.5f : 1f;
        }

        internal static float Carry(Character body)
        {
            int t = TraitOf(body);
            return t == Sturdy ? 1.8f : 1f;
        }

        internal static float Jump(Character body)
        {
            int t = TraitOf(body);
            return t == Surefooted ? 1.3f : 1f;
        }

        // Rolled once, the first time the simulation owner sees a body with none.
        internal static void Roll(ZNetView view, Character body)
        {
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            ZDO zdo = view.GetZDO();
            // Random.Range with int bounds excludes the upper bound, so traits come out 0 to 3 and
            // coats 0 to 7. A value that is already stored is never rolled again.
            if (zdo.GetInt(TraitKey, -1) < 0)
                zdo.Set(TraitKey, UnityEngine.Random.Range(0, Names.Length));
            if (zdo.GetInt(CoatKey, -1) < 0) {
                zdo.Set(CoatKey, UnityEngine.Random.Range(0, Coats.Length));
                // A slight shade, so two horses of one coat are not the same colour.
                zdo.Set("MP_horse_shade", UnityEngine.Random.Range(0.88f, 1.1f));
            }
            // Sturdy horses get 1.5x their hitpoints, once.
            if (zdo.GetInt(TraitKey, 0) == Sturdy && body != null && !zdo.GetBool("MP_horse_sturdy", false)) {
                zdo.Set("MP_horse_sturdy", true);
                body.SetMaxHealth(body.GetMaxHealth() * 1.5f);
                body.SetHealth(body.GetMaxHealth());
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPostfix]
        private static void Hover(Tameable __instance, ref string __result)
        {
            Character body = __instance != null ? __instance.GetComponent<Character>() : null;
            int trait = TraitOf(body);
            if (trait < 0 || string.IsNullOrEmpty(__result))
                return;
            // The coat is clamped into 0 to 7, so a stored value out of range still names a coat;
            // a missing one reads as 0, the first coat.
            int coat = body.GetComponent<ZNetView>().GetZDO().GetInt(CoatKey, 0);
            __result += "\n" + Loc.T("horse_line",
                Loc.T(Coats[Mathf.Clamp(coat, 0, Coats.Length - 1)]),
                Loc.T(Names[trait]), Loc.T(Names[trait] + "_what"));
        }
    }
}
