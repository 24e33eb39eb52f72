/*
 * Holds rain and passive settings and drives LegendRainfall, which drops a row of projectile
 * shafts from above around its own position, one after another. Uncalled instances use the static
 * settings and fire only on a Chance roll. Call switches to per-instance settings and always
 * fires, but it has to run before Start. The static Fallen and Planned track shafts dropped and
 * shafts asked for.
 */
using System.Collections;
using Jotunn.Managers;
using JetBrains.Annotations;
using UnityEngine;

namespace CysaRa.Content;


internal sealed class LegendRain
{
    internal readonly float Chance;
    internal readonly int Shafts;
    internal readonly float Radius;
    internal readonly float Height;
    internal readonly float Spread;
    internal GameObject Made;

    internal LegendRain(float chance, int shafts, float radius, float height, float spread)
    {
        Chance = chance;
        Shafts = shafts;
        Radius = radius;
        Height = height;
        Spread = spread;
    }
}

internal sealed class LegendPassive
{
    internal readonly float Speed;
    internal readonly HitData.DamageType Resist;
    internal readonly HitData.DamageModifier Modifier;
    internal readonly string Icon;
    internal StatusEffect Made;

    internal LegendPassive(float speed, HitData.DamageType resist, HitData.DamageModifier modifier, string icon)
    {
        Speed = speed;
        Resist = resist;
        Modifier = modifier;
        Icon = icon;
    }
}

internal sealed class LegendRainfall : MonoBehaviour
{

    internal static GameObject Shaft;
    internal static float Chance = 0.25f;
    internal static int Shafts = 7;
    internal static float Radius = 6f;
    internal static float Height = 22f;
    internal static float Gap = 0.09f;
    internal static float Swell = 1f;
    internal static HitData.DamageTypes Bite;
    private bool _called;
    private int _many;
    private float _wide;
    private Character _from;
    private HitData.DamageTypes _bite;
    private ItemDrop.ItemData _weapon;
    private float _loud = 1f;
    internal static int Fallen, Planned;
    private const float CalledClear = 8f;
    private const float CalledGap = 0.14f;

    /// <summary>
    /// Must run before Start, so right after the component is added, or Start has already rolled on
    /// the static Chance.
    /// </summary>
    internal void Call(int many, float wide, Character from, HitData.DamageTypes bite, float loud, ItemDrop.ItemData weapon)
    {
        _called = true;
        _many = many;
        _wide = wide;
        _from = from;
        _bite = bite;
        _loud = loud;
        _weapon = weapon;
        Planned = many;
    }

    private void Start()
    {
        // && binds tighter than ||, so the component is removed when there is no Shaft, or when it
        // was not called and the roll is above Chance.
        if (Shaft == null || !_called && Random.value > Chance) { Destroy(gameObject, 0.1f); return; }
        StartCoroutine(Fall());
    }

    private System.Collections.IEnumerator Fall()
    {
        var at = transform.position;
        var many = _called ? _many : Shafts;
        var wide = _called ? _wide : Radius;
        var from = _from != null ? _from : Player.m_localPlayer;
        var bite = _called ? _bite : Bite;
        for (var i = 0; i < many; i++)
        {
            var angle = Random.Range(0f, Mathf.PI * 2f);
            // Taking the square root spreads spots evenly over the disc's area instead of bunching
            // them at the centre.
            var far = wide * Mathf.Sqrt(Random.value);
            var spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * far;
            if (_called && from != null)
            {
                var away = spot - from.transform.position; away.y = 0f;
                // Called shafts landing within 8 units of the caster are pushed out to 8 units,
                // along the caster's forward when the spot sits almost on top of them.
                if (away.sqrMagnitude < CalledClear * CalledClear)
                    spot = from.transform.position + (away.sqrMagnitude < 0.01f ? from.transform.forward : away.normalized) * CalledClear;
            }
            // Height is measured from this object's own y, not from the ground at the spot.
            spot.y = at.y + Height;
            var kept = LegendFx.Allow();

            var shaft = Instantiate(Shaft, spot, Quaternion.LookRotation(Vector3.down));
            if (!kept) LegendFx.Muffle(shaft, false);
            Fallen++;

            var grand = _called ? _loud : Swell;
            // Scale changes only for a positive factor that is not about 1.
            if (grand > 0f && !Mathf.Approximately(grand, 1f)) shaft.transform.localScale *= grand;

            if (!shaft.activeSelf) shaft.SetActive(true);
            var bolt = shaft.GetComponent<IProjectile>();
            if (bolt != null)
            {
                var hit = new HitData();
                hit.m_damage = bite;
                if (from != null) hit.SetAttacker(from);
                // The weapon goes with the hit only when the local player is the attacker;
                // otherwise the shaft is dimmed.
                var keepWeapon = _weapon != null && from == Player.m_localPlayer ? _weapon : null;
                bolt.Setup(from, Vector3.down * 48f, -1f, hit, keepWeapon, null);
                if (keepWeapon == null) LegendFx.Dim(shaft);
            }
            // Seven uncalled shafts at 0.09 seconds apart take about 0.63 seconds to fall.
            yield return new WaitForSeconds(_called ? CalledGap : Gap);
        }
        Destroy(gameObject, 2f);
    }
}
