// The plug-in's own BloodArc, written from its users: Tyrfing's arcs of blood thrown off its swings.
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The blood arc: every swing of the sword, off Cooldown, throws up to Most arcs of blood in a fan
    /// along the wielder's facing, flying at Speed for Range metres, each for Share of the sword's might
    /// and a Push; the wielder drinks back Gain of that might. The arc is its own network prefab, a copy
    /// of Source at Scale made when the legendary is forged (so only a shipped legendary carries it).
    /// </summary>
    internal sealed class BloodArc
    {
        private const float Fan = 40f;

        internal float Share = 0.4f;
        internal float Speed = 40f;
        internal float Range = 20f;
        internal float Cooldown = 0.6f;
        internal float Gain = 0.1f;
        internal int Most = 3;
        internal float Push = 20f;
        internal float Scale = 1f;
        internal string Source = "projectile_splitner_blood";
        internal string Cast = "";
        internal string Hit = "";
        internal string Sound = "";

        /// <summary>The arc's prefab, once forged.</summary>
        internal GameObject Made;

        private float _readyAt;

        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || Made == null || Time.time < _readyAt) return;
            _readyAt = Time.time + Cooldown;
            Vector3 facing = player.transform.forward;
            facing.y = 0f;
            facing = facing.sqrMagnitude < 0.0001f ? Vector3.forward : facing.normalized;
            Vector3 from = player.GetCenterPoint() + facing * 0.8f;
            float might = LegendKit.Roll(player, item, Share);
            var bite = new HitData.DamageTypes { m_slash = might };
            int many = Mathf.Max(1, Most);
            int thrown = 0;
            for (int i = 0; i < many; i++)
            {
                float turn = many == 1 ? 0f : (i / (float)(many - 1) - 0.5f) * Fan;
                Vector3 dir = Quaternion.Euler(0f, turn, 0f) * facing;
                if (LegendKit.Shoot(Made, player, item, from, dir, Speed, bite, Push, Range / Mathf.Max(1f, Speed)) != null) thrown++;
            }
            if (thrown == 0) return;
            if (!string.IsNullOrEmpty(Cast)) LegendFx.Show(Cast, from, Quaternion.LookRotation(facing), Scale, 1f, FxNear.Hand);
            OdinsTwinBlades.Show(Sound, from);
            if (Gain > 0f && might > 0f) player.Heal(might * Gain * thrown, true);
        }

        /// <summary>Make the arc's prefab for this legendary and say what the arc adds.</summary>
        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            if (Made == null && legend != null)
            {
                string name = "MP_BloodArc_" + legend.Id;
                Made = PrefabManager.Instance.GetPrefab(name);
                if (Made == null && PrefabManager.Instance.GetPrefab(Source) != null)
                {
                    Made = PrefabManager.Instance.CreateClonedPrefab(name, Source);
                    if (Made != null)
                    {
                        Made.transform.localScale = Made.transform.localScale * Scale;
                        Projectile flight = Made.GetComponent<Projectile>();
                        if (flight != null && !string.IsNullOrEmpty(Hit))
                        {
                            GameObject hitLook = LegendKit.Prefab(Hit);
                            if (hitLook != null) flight.m_hitEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hitLook, m_enabled = true } } };
                        }
                        PrefabManager.Instance.AddPrefab(new CustomPrefab(Made, false));
                    }
                }
                if (Made == null) return "";
            }
            return ", and each swing throws " + Most.ToString(CultureInfo.InvariantCulture) + " arcs of blood";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_tyrfing_blood_arc",
                Most.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Gain * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
