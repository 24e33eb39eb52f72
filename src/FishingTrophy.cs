using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The plaque: an item stand for fish. Mounting, taking back and saving the fish stay
    // vanilla's. What is added is the catch's own line on the plaque itself: kilograms
    // and centimetres, who caught it and on which day, plus a model scaled to the fish's
    // weight. A plaque is recognised by its prefab name.
    [HarmonyPatch]
    static class FishingTrophy
    {
        const string PlaqueKey = "MP_plaque"; // the plaque's ZDO entry
        static readonly int PlaqueHash = PlaqueKey.GetStableHashCode();

        static readonly AccessTools.FieldRef<ItemStand, ItemDrop.ItemData> Queued = SafeAccess.FieldRef<ItemStand, ItemDrop.ItemData>("m_queuedItem");
        static readonly AccessTools.FieldRef<ItemStand, ZNetView> View = SafeAccess.FieldRef<ItemStand, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<ItemStand, GameObject> Visual = SafeAccess.FieldRef<ItemStand, GameObject>("m_visualItem");

        static bool IsPlaque(ItemStand stand) =>
            stand != null && Utils.GetPrefabName(stand.gameObject) == "MP_FishPlaque";

        static ZDO Zdo(ItemStand stand)
        {
            var view = View != null ? View(stand) : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        // While the fish is being hung, write down its size and who caught it - the queued
        // item still has its custom data here. When the item carries no numbers, the local
        // player's best record for that kind answers instead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "UpdateAttach")]
        static void RememberTheFish(ItemStand __instance)
        {
            // The pipe is the field separator in the stored line, so any pipe inside a value is
            // replaced with a slash.
            string Clean(string s) => (s ?? "").Replace("|", "/");

            if (!IsPlaque(__instance) || Queued == null)
                return;
            try
            {
                var queued = Queued(__instance);
                var view = View(__instance);
                // Only the owner writes to the ZDO, so two machines never each save their own
                // line.
                if (queued == null || view == null || !view.IsValid() || !view.IsOwner() || queued.m_dropPrefab == null)
                    return;
                queued.m_customData.TryGetValue("MP_fish_kg", out string kgText);
                queued.m_customData.TryGetValue("MP_fish_cm", out string cmText);
                queued.m_customData.TryGetValue("MP_fish_by", out string byText);
                queued.m_customData.TryGetValue("MP_fish_day", out string dayText);
                var me = Player.m_localPlayer;
                if (string.IsNullOrEmpty(kgText) && me != null)
                {
                    var record = FishingRecords.Best(me, queued.m_dropPrefab.name);
                    if (record != null && record.Kg > 0f)
                    {
                        kgText = record.Kg.ToString("0.00", CultureInfo.InvariantCulture);
                        cmText = record.Cm.ToString(CultureInfo.InvariantCulture);
                        dayText = record.Day.ToString(CultureInfo.InvariantCulture);
                        byText = me.GetPlayerName();
                    }
                }
                // Fields are stored as kg|cm|by|day. A field can be empty when neither the item
                // nor a record supplied it.
                view.GetZDO().Set(PlaqueHash, Clean(kgText) + "|" + Clean(cmText) + "|" + Clean(byText) + "|" + Clean(dayText));
            }
            catch (Exception ex)
            {
                Plugin.Detail("Fishing: the plaque could not note its fish (" + ex.Message + ").");
            }
        }

        // A taken fish takes its line with it at once.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "DropItem")]
        static void ForgetTheFish(ItemStand __instance)
        {
            if (!IsPlaque(__instance))
                return;
            var view = View != null ? View(__instance) : null;
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(PlaqueHash, "");
        }

        // The alternate use on an empty plaque opens the fishing journal. Everything else
        // stays vanilla's item stand.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
        static bool OpenJournal(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Only a local player's alternate press, without holding, on an empty plaque opens the
            // journal. Every other interaction returns true and falls through to the stand's own
            // code.
            if (!IsPlaque(__instance) || !alt || hold || user != (Humanoid)Player.m_localPlayer ||
                __instance.HaveAttachment() || !Fishing.On)
                return true;
            FishingJournal.Open();
            // Returning false skips the stand's Interact, so __result must be set here.
            __result = true;
            return false;
        }

        // The plaque's own hover line: the mounted fish's size and catcher, or the journal hint when empty.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
        static void ShowTheFish(ItemStand __instance, ref string __result)
        {
            if (!IsPlaque(__instance) || __result == null || !Fishing.On)
                return;
            try
            {
                var zdo = Zdo(__instance);
                string text = zdo != null ? zdo.GetString(PlaqueHash, "") : "";
                if (__instance.HaveAttachment() && !string.IsNullOrEmpty(text))
                {
                    var parts = text.Split('|');
                    // A line with an empty weight shows nothing, and the catcher line appears only
                    // when a name was stored.
                    if (parts.Length >= 4 && parts[0].Length > 0)
                    {
                        __result += "\n" + Loc.T("fish_plaque_size", parts[0], parts[1]);
                        if (parts[2].Length > 0)
                            __result += "\n" + Loc.T("fish_plaque_by", parts[2], parts[3]);
                    }
                }
                if (!__instance.HaveAttachment())
                    __result += "\n" + Loc.T("fish_plaque_journal");
            }
            catch { /* a hover line is fuss, never a reason for the world to error out */ }
        }

        // The mounted fish is shown bigger or smaller by its noted kilos, against the middle
        // of its kind's weight range. Only the visual is scaled, once, when it is put up -
        // never the saved item.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
        static void SizeTheFish(ItemStand __instance)
        {
            if (!IsPlaque(__instance) || Visual == null)
                return;
            try
            {
                var visual = Visual(__instance);
                var zdo = Zdo(__instance);
                // The suffix marks a visual that has already been scaled, so a second call does
                // not multiply the scale again.
                if (visual == null || zdo == null || visual.name.EndsWith("_mpsized", StringComparison.Ordinal))
                    return;
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetInt(ZDOVars.s_item, 0)) : null;
                var kind = FishingKinds.Of(prefab);
                var parts = zdo.GetString(PlaqueHash, "").Split('|');
                if (kind == null || parts.Length < 1 || !float.TryParse(parts[0],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float kg))
                    return;
                // The 0.05 floor keeps the division off zero when a kind's weight range is 0 to 0.
                float typical = Mathf.Max(0.05f, (kind.MinKg + kind.MaxKg) * 0.5f);
                // The catch is compared with the typical weight: at 4x typical, sqrt gives 2 and
                // the factor is 1.15. The factor never drops below 0.85 and never exceeds 1.4.
                float factor = Mathf.Clamp(0.85f + 0.15f * Mathf.Sqrt(kg / typical), 0.85f, 1.4f);
                visual.transform.localScale *= factor;
                visual.name += "_mpsized";
            }
            catch { /* a bigger or smaller model is fuss, never a reason for the fish to vanish */ }
        }
    }
}
