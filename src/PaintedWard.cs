using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Planted in front of the wearer, on the secondary: a shield wall of the
/// heart, painted with the weapon's own board. It lasts a while, not forever,
/// so the weapon does not turn into a free castle following the wearer around,
/// and while it stands it burns whatever stands close in front of it or at its
/// ends. Walking too far from it, or taking the weapon up again, brings it down.
/// </summary>
internal sealed class PaintedWard
{
    internal float Lasts = 14f;
    internal float Cooldown = 24f;
    internal float Width = 4f;
    internal float Height = 2.5f;
    internal float Depth = 0.45f;
    internal float Scale = 1.55f;
    internal float Side = 1.3f;
    internal float Sink = 0.25f;
    internal float Share = 0.2f;

    internal float Every = 0.5f;
    internal float Reach = 2.6f;
    internal float Round = 1.4f;
    internal float Push = 30f;
    internal float Stamina = 20f;
    internal float Recall = 40f;

    internal string Plant = "vfx_lox_groundslam";
    internal string Sound = "sfx_stonegolem_attack_hit";
    internal string Burn = "fx_CinderFire_Burn";
    internal string Pull = "fx_goblinking_groundpunch";

    /// <summary>The wall it is made of, stood where it does its work.</summary>
    internal GameObject Made;

    /// <summary>Whatever is up, or <c>null</c> between two spells.</summary>
    private BiflindiWard _ward;

    /// <summary>Kept so the wearer gets their secondary back when it comes down.</summary>
    private ItemDrop.ItemData _item;
    private Legend _legend;

    private float _readyAt;
    private float _until;
    private float _burnAt;

    /// <summary>Whether there is a shield wall standing in the world because of this weapon.</summary>
    internal bool Standing => _ward != null;

    /// <summary>Builds the wall, once, after the name and the painting are known.</summary>
    internal string Forge(Legend legend, GameObject prefab)
    {
        // A fresh forge makes the wall ready at once.
        _readyAt = 0f;

        string name = legend.Prefab + "_Ward";
        // The prefab is built only the first time; a later forge reuses the registered one and
        // none of the settings below are applied again.
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made == null)
        {
            made = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (made == null)
                return "";

            // Collider, mesh and renderer from the empty prefab would clash with the box and board
            // added here.
            Strip(made);

            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0)
                made.layer = layer;

            // Like a fire: made on demand and gone when it goes, so nothing of
            // it is saved with the zone.
            made.GetComponent<ZNetView>().m_persistent = false;

            // Solid for the seconds it stands: it is a wall between the group
            // and the fight, and a thing you could walk through is not one.
            BoxCollider wall = made.AddComponent<BoxCollider>();
            wall.size = new Vector3(Width, Height, Depth);
            // The box rests on the ground with its base 0.1 m below the pivot.
            wall.center = new Vector3(0f, Height * 0.5f - 0.1f, 0f);

            made.AddComponent<OwnWall>();

            Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
            MeshFilter board = BiflindiLooks.Board(attach != null ? attach.gameObject : prefab);
            Texture paint = BiflindiLooks.Paint(board);

            // The heart is built from the mesh the weapon wears, because it has
            // to look like the weapon it comes from.
            if (board != null)
            {
                var fold = new GameObject("board") { layer = made.layer };
                fold.transform.SetParent(made.transform, false);

                // It faces away from the wearer.
                fold.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                fold.transform.localScale = Vector3.one * Scale;
                // The board stands 0.93 of its scale up, lowered by Sink, so it sits partly in the
                // ground.
                fold.transform.localPosition = new Vector3(0f, 0.93f * Scale - Sink, 0f);

                fold.AddComponent<MeshFilter>().sharedMesh = board.sharedMesh;
                MeshRenderer worn = board.GetComponent<MeshRenderer>();
                MeshRenderer kept = fold.AddComponent<MeshRenderer>();
                if (worn != null)
                    kept.sharedMaterials = worn.sharedMaterials;
            }

            // Around the heart, one painted ghost at each end of the wall.
            var halo = BiflindiLooks.Painted(paint,
                new Color(legend.HaloColour.r, Mathf.Min(1f, legend.HaloColour.g + 0.1f), legend.HaloColour.b, 0.58f));

            // Scale-dependent inset keeps each ghost inside the wall's end; Max(0.6) stops the two
            // meeting at the middle on a narrow wall.
            float inset = 0.455f * Side;
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 to = new Vector3(side * Mathf.Max(0.6f, Width * 0.5f - inset), 0.93f * Side - Sink + 0.02f, -0.12f);

                BiflindiLooks.Ghost(made.transform, halo, to,
                    Quaternion.Euler(0f, 180f - side * 14f, 0f), Side);
            }

            // Dirt where the heart meets the ground, so it reads as having
            // weight instead of floating a hair above it.
            BiflindiLooks.Dirt(made.transform, 0.455f * Scale * 2f, BiflindiLooks.Soil());

            var lamp = new GameObject("lamp");
            lamp.transform.SetParent(made.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 0.8f, 0.9f);
            Light light = FxCalm.Calm(lamp.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = legend.HaloColour;
            light.range = 6f;
            light.intensity = 1.4f;
            light.shadows = LightShadows.None;

            BiflindiWard ward = made.AddComponent<BiflindiWard>();
            ward.Life = Lasts;
            ward.Width = Width;
            ward.Reach = Reach;
            ward.Plant = Plant;
            ward.Sound = Sound;
            ward.Burn = Burn;
            ward.Pull = Pull;

            // Registered so PrefabManager.GetPrefab finds it on the next Forge.
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(made, false));
        }

        Made = made;

        return ", and block with the secondary plants it as a "
            + Mathf.RoundToInt(Width).ToString(CultureInfo.InvariantCulture) + " m wall for "
            + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>
    /// Takes away what an empty prefab comes with: its colliders and its own mesh.
    /// </summary>
    internal static void Strip(GameObject made)
    {
        foreach (Collider leftover in made.GetComponents<Collider>())
            UnityEngine.Object.DestroyImmediate(leftover);

        MeshRenderer filled = made.GetComponent<MeshRenderer>();
        if (filled != null)
            UnityEngine.Object.DestroyImmediate(filled);
        MeshFilter shaped = made.GetComponent<MeshFilter>();
        if (shaped != null)
            UnityEngine.Object.DestroyImmediate(shaped);
    }

    /// <summary>Takes the wall down and clears the cooldown.</summary>
    internal void Forget()
    {
        _readyAt = 0f;
        Lift(null, false);
    }

    internal float Scorch(ItemDrop.ItemData item)
    {
        return Mathf.Round(Biflindi.Might(item) * Share);
    }

    /// <summary>Puts it up in front of the wearer, or takes it back up if one is already standing.</summary>
    internal void Toggle(Player player, ItemDrop.ItemData item, Legend legend)
    {
        // Secondary while a wall stands takes it down and hands the weapon back.
        if (Standing)
        {
            Lift(player, true);
            return;
        }

        if (item == null || player == null || player.IsDead() || Made == null)
            return;

        // Never planted mid-stagger, dodge, attack, swim, teleport or while attached.
        if (player.IsStaggering() || player.InDodge() || player.IsAttached() || player.IsTeleporting()
            || player.IsSwimming() || player.InAttack())
        {
            return;
        }

        // A second one on top of a first says when it will be ready instead of
        // failing silently.
        if (Time.time < _readyAt)
        {
            LegendKit.Say(player, "legend_biflindi_ward_cooling", Mathf.CeilToInt(_readyAt - Time.time));
            return;
        }

        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_biflindi_ward_tired");
            return;
        }

        Vector3 to = OdinsRavens.Flat(player.transform.forward);
        Vector3 ground = LegendKit.Ground(player.transform.position + to * 1.4f);
        // Placed 1.4 m ahead on the ground, flat facing, so it always stands upright.
        GameObject planted = UnityEngine.Object.Instantiate(Made, ground, Quaternion.LookRotation(to, Vector3.up));

        // Marked before the component check so the owner is set on any wall that survives it.
        OwnWall.Mark(planted, player);

        BiflindiWard ward = planted != null ? planted.GetComponent<BiflindiWard>() : null;
        // A wall without its ward could never be closed or burn, so it is destroyed instead of
        // left standing.
        if (ward == null)
        {
            if (planted != null)
                UnityEngine.Object.Destroy(planted);
            return;
        }

        // Stamina is spent only once the wall is really up.
        player.UseStamina(Stamina);

        _ward = ward;
        _item = item;
        _legend = legend;
        _until = Time.time + Lasts;
        // First burn 0.3 s after planting, then on Every.
        _burnAt = Time.time + 0.3f;
        // The cooldown is at least 1 s and counts from planting, not from when the wall comes
        // down.
        _readyAt = Time.time + Mathf.Max(1f, Cooldown);

        ((Humanoid)player).UnequipItem(item, true);
        LegendKit.Shout(player, "legend_biflindi_ward_planted");
    }

    /// <summary>Takes it down, and when armed hands the weapon back to the wearer.</summary>
    internal void Lift(Player player, bool arm)
    {
        BiflindiWard ward = _ward;
        ItemDrop.ItemData item = _item;
        // Fields are cleared before Close so anything reached from Close finds no wall standing.
        _ward = null;
        _item = null;
        _legend = null;

        if (ward != null)
            ward.Close();

        if (!arm || player == null || item == null || player.IsDead())
            return;

        Inventory carried = player.GetInventory();
        // Only re-equipped if still carried and not already in hand, so a dropped or moved item is
        // not pulled back.
        if (carried != null && carried.ContainsItem(item) && !player.IsItemEquiped(item))
            player.EquipItem(item, true);

        LegendKit.Say(player, "legend_biflindi_ward_back");
    }

    /// <summary>Keeps the wall while it lasts and the wearer stays near it without the weapon in hand, and burns on its clock.</summary>
    internal void Tick(Player player)
    {
        if (_item == null)
            return;

        // The wall is gone by other means; forget the weapon without handing it back.
        if (_ward == null)
        {
            _item = null;
            _legend = null;
            return;
        }

        if (player == null || player.IsDead())
        {
            Lift(null, false);
            return;
        }

        // Taking the weapon up ends the wall without a second equip.
        if (player.IsItemEquiped(_item))
        {
            Lift(null, false);
            LegendKit.Say(player, "legend_biflindi_ward_back");
            return;
        }

        Vector3 where = _ward.transform.position;
        // Compared squared: with Recall 40 the wearer may stand up to 40 m away.
        if (Time.time > _until || (where - player.transform.position).sqrMagnitude > Recall * Recall)
        {
            Lift(player, true);
            return;
        }

        if (Time.time < _burnAt)
            return;

        // At least 0.1 s between burns, whatever Every holds.
        _burnAt = Time.time + Mathf.Max(0.1f, Every);
        Scald(player, _item, _ward.transform);
    }

    /// <summary>
    /// Burns what stands in front of the wall or around its ends.
    /// </summary>
    private void Scald(Player player, ItemDrop.ItemData item, Transform wall)
    {
        float half = Width * 0.5f;
        // The search sphere covers the ends plus Round and the front reach, with 1 m spare;
        // defaults give max(3.4, 2.6) + 1 = 4.4.
        float reach = Mathf.Max(half + Round, Reach) + 1f;

        var found = new List<Character>(16);
        // Centred half the reach in front of the wall, at chest height.
        OdinsTwinBlades.Around(player, wall.position + wall.forward * (Reach * 0.5f) + Vector3.up * 0.9f,
            reach, found);

        float commit = Scorch(item);
        foreach (Character what in found)
        {
            // In the wall's own space x runs along it and z is out in front, so the tests below
            // are plain boxes.
            Vector3 at = wall.InverseTransformPoint(what.transform.position);

            bool front = at.z >= -0.1f && at.z <= Reach + what.GetRadius()
                && Mathf.Abs(at.x) <= half + Round;
            // Flank is a strip just behind the wall, from 0.2 m inside each end out to Round past
            // it.
            bool flank = Mathf.Abs(at.x) > half - 0.2f
                && Mathf.Abs(at.x) <= half + Round
                && at.z < 0f && at.z > -Round;
            if (!front && !flank)
                continue;

            // Front targets are pushed straight out; flank targets sideways away from the middle.
            Vector3 pointAt = front ? wall.forward : wall.right * Mathf.Sign(at.x);
            JarlPowers.Strike(player, item, what, LegendKit.Bite(HitData.DamageType.Fire, commit),
                Push, 0.5f, pointAt);

            Biflindi.Show(Burn, what.GetCenterPoint(), 0.7f);
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_biflindi_ward", Mathf.RoundToInt(Width).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Scorch(item)).ToString(CultureInfo.InvariantCulture));
    }
}
