using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Raising tankards, and the little each one does for about two minutes.
    //
    // Raising a tankard with honey mead in the pack drinks one. For two minutes
    // the walk sways and the view blurs. Raising another while the mead's still
    // working brings it back up and cuts the buzz short.
    [HarmonyPatch]
    internal static class TankardToast
    {
        private const string Mead = "MeadTasty", Sick = "Pukeberries";
        private const float Lasts = 120f, ComesOn = 6f, WearsOff = 30f, Sway = 12f;
        private static float _until, _since;

        internal static Synced<bool> Enabled;

        // How strongly the sway and the blur are applied, per player.
        internal static PlayerOption<float> Blur;

        private static bool On => Enabled != null && Enabled.Value;

        // Clamped here rather than by the option's own range.
        private static float Mine => Blur != null ? Mathf.Clamp(Blur.Value, 0f, 2f) : 1f;

        private static float Tipsy()
            => On && Time.time < _until
                ? Mathf.Min(Mathf.Clamp01((Time.time - _since) / ComesOn),
                            Mathf.Clamp01((_until - Time.time) / WearsOff))
                : 0f;

        // StartAttack has already decided whether a swing happens; only a
        // successful one with a tankard in hand counts as a toast.
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Toast(Humanoid __instance, bool __result)
        {
            if (!__result || !On || !(__instance is Player player) || player != Player.m_localPlayer || player.IsBlocking()) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_dropPrefab == null || !weapon.m_dropPrefab.name.StartsWith("Tankard", StringComparison.Ordinal)) return;
            Drink(player);
        }

        private static void Drink(Player player)
        {
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData mead = null;
            if (inventory != null)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Mead) { mead = item; break; }
            if (mead == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("toast_dry"));
                return;
            }
            StatusEffect drank = mead.m_shared.m_consumeStatusEffect;
            // Already under the mead, and raising another: that one comes back up.
            if (drank != null && player.GetSEMan().HaveStatusEffect(drank.NameHash()))
            {
                Puke(player);
                return;
            }
            if (!player.ConsumeItem(inventory, mead, false)) return;
            if (Time.time >= _until) _since = Time.time;
            _until = Time.time + Lasts;
            player.Message(MessageHud.MessageType.Center, Loc.T("toast_skal"));
        }

        // The sickener's own start effects, played on the drinker, and the
        // buzz cut down to its last stretch.
        private static void Puke(Player player)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Sick) : null;
            StatusEffect ill = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect : null;
            if (ill != null && ill.m_startEffects != null)
                ill.m_startEffects.Create(player.transform.position, player.transform.rotation, player.transform);
            _until = Mathf.Min(_until, Time.time + WearsOff);
            player.Message(MessageHud.MessageType.Center, Loc.T("toast_puke"));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Stumble(Player __instance, ref Vector3 movedir)
        {
            if (__instance != Player.m_localPlayer || movedir.sqrMagnitude < 0.01f) return;
            // Scaled by the player's blur setting, and off entirely at zero.
            float amount = Tipsy() * Mine;
            if (amount <= 0f) return;
            movedir = Quaternion.AngleAxis(Mathf.Sin(Time.time * 0.9f) * Sway * Mathf.Min(1f, amount), Vector3.up) * movedir;
        }

        // The camera's depth of field, pulled in while tipsy and put back as it
        // was once the mead wears off.
        [HarmonyPostfix, HarmonyPatch(typeof(CameraEffects), nameof(CameraEffects.LateUpdate))]
        private static void Hazy(CameraEffects __instance)
        {
            float amount = Tipsy() * Mine;
            if (amount <= 0f) { if (_blurring) Clear(); return; }
            if (!Grab(__instance)) return;
            _dof.enabled = true;
            Put(0, Mathf.Lerp(_was[0], 1.5f, Mathf.Min(1f, amount)));
            Put(1, 0.05f);
            Put(2, Mathf.Lerp(0f, 0.6f, Mathf.Min(1f, amount)));
            Put(3, Mathf.Lerp(0.5f, 1.5f, Mathf.Min(1f, amount)));
        }

        private static readonly FieldInfo DofField = AccessTools.Field(typeof(CameraEffects), "m_dof");
        private static readonly string[] FieldNames = { "focalLength", "focalSize", "aperture", "maxBlurSize" };
        private static Behaviour _dof;
        private static bool _wasOn, _blurring;
        private static float[] _was;
        private static FieldInfo[] _fields;

        private static bool Grab(CameraEffects effects)
        {
            // The values are read once when the blur starts, and restored from
            // that snapshot when it ends.
            if (_blurring && _dof != null) return true;
            if (DofField == null || effects == null) return false;
            _dof = DofField.GetValue(effects) as Behaviour;
            if (_dof == null) return false;
            if (_fields == null)
            {
                Type t = _dof.GetType();
                _fields = new FieldInfo[FieldNames.Length];
                for (int i = 0; i < FieldNames.Length; i++)
                {
                    _fields[i] = AccessTools.Field(t, FieldNames[i]);
                    if (_fields[i] == null)
                    {
                        Plugin.Detail("Tankard toasts: the camera blur has no " + FieldNames[i] + ", so the tipsy blur is left out.");
                        _dof = null;
                        return false;
                    }
                }
            }
            if (Array.IndexOf(_fields, null) >= 0) { _dof = null; return false; }
            _was = new float[FieldNames.Length];
            for (int i = 0; i < FieldNames.Length; i++) _was[i] = (float)_fields[i].GetValue(_dof);
            _wasOn = _dof.enabled;
            _blurring = true;
            return true;
        }

        private static void Put(int index, float value) => _fields[index].SetValue(_dof, value);

        private static void Clear()
        {
            _blurring = false;
            if (_dof == null || _was == null) return;
            for (int i = 0; i < FieldNames.Length; i++) Put(i, _was[i]);
            _dof.enabled = _wasOn;
            _dof = null;
        }
    }
}
