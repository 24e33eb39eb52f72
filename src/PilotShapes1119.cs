#if TESTPILOT
// Hands-on for 1.11.19.
//
// "shapes1119" — Two handed weapons in one hand puts the vanilla Himminafl in one hand,
// Spears thrust forward keeps Laevateinn's overhead stab under the forward thrust,
// and Dalretor stays on its two handed grip.
using System.Collections;
using HarmonyLib;

namespace CysaRa.Content
{
    internal static class PilotShapes1119
    {
        private const string S = "shapes1119";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        }

        private static string Says(ItemDrop.ItemData.SharedData s)
        {
            return s == null ? "missing"
                : s.m_itemType + " " + s.m_animationState + " "
                  + (s.m_attack != null ? s.m_attack.m_attackAnimation : "no attack");
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "legendaries keep their own shape with Two handed weapons in one hand on and spears thrust ahead with Spears thrust forward on", c =>
            {
                bool two = PilotKit.CfgGet("4 - Combat", "Two handed weapons in one hand") is bool b && b;
                bool forward = PilotKit.CfgGet("4 - Combat", "Spears thrust forward") is bool f && f;
                c.Put("two_in_one", two);
                c.Put("spears_forward", forward);
                c.Expect(two && forward, "both settings must be on when the world loads for this check");

                var himminafl = Shared("AtgeirHimminAfl");
                var splitner = Shared("SpearSplitner");
                var dalretor = Shared("MP_Legend_Dalretor");
                var laevateinn = Shared("MP_Legend_Laevateinn");
                c.Put("vanilla_himminafl", Says(himminafl));
                c.Put("vanilla_splitner", Says(splitner));
                c.Put("dalretor", Says(dalretor));
                c.Put("laevateinn", Says(laevateinn));

                c.Expect(himminafl != null && himminafl.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    "the vanilla Himminafl was not put in one hand, so the check proves nothing");
                c.Expect(dalretor != null
                         && dalretor.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                         && dalretor.m_animationState == ItemDrop.ItemData.AnimationState.Atgeir,
                    "Dalretor took the one handed spear shape from its base");
                c.Expect(laevateinn != null && splitner != null
                         && laevateinn.m_attack != null && splitner.m_attack != null,
                    "Laevateinn or the Splitner is missing");
                if (laevateinn != null && laevateinn.m_attack != null)
                {
                    if (forward)
                    {
                        c.Expect(laevateinn.m_attack.m_attackAnimation == "sword_secondary"
                                 && SpearsForward.Changes(laevateinn),
                            "Laevateinn kept the overhead stab with Spears thrust forward on");
                        c.Expect(SpearsForward.Original(laevateinn)?.m_attackAnimation == "spear_poke",
                            "Laevateinn lost its own overhead stab underneath the forward thrust");
                    }
                    else
                    {
                        c.Expect(laevateinn.m_attack.m_attackAnimation == "spear_poke",
                            "Laevateinn lost its overhead stab with Spears thrust forward off");
                    }
                }

                string grip = "unknown";
                Legend hime = null;
                foreach (Legend l in SupporterLegendaries.All)
                    if (l != null && l.Prefab == "MP_Legend_Dalretor") hime = l;
                object greaters = Traverse.Create(typeof(LegendForms)).Field("Greaters").GetValue();
                if (hime != null && greaters is System.Collections.IDictionary forms && forms.Contains(hime))
                {
                    var g = Traverse.Create(forms[hime]);
                    grip = g.Field("Kind").GetValue() + " " + g.Field("Pose").GetValue() + " "
                           + ((g.Field("Swing").GetValue() as Attack)?.m_attackAnimation ?? "no attack");
                }
                c.Put("dalretor_scythe_grip", grip);
                c.Expect(grip.StartsWith("TwoHandedWeapon"),
                    "Dalretor's scythe grip took the one handed axe swing from the battleaxe");
            });
        }
    }
}
#endif
