using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace CysaRa.Content;

/// <summary>
/// Turns a projectile's velocity toward its prey on every frame.
/// </summary>
internal sealed class LegendSeeker : MonoBehaviour
{
	internal float Turn = 5f;

	internal float Speed = 20f;

	internal Character Prey;
	// 0 = aim for the chest; otherwise aim at this height above the prey's feet
	internal float Hug;

	private Projectile _shot;

	private void Start()
	{
		_shot = GetComponent<Projectile>();
	}

	private void Update()
	{
		if (_shot == null || LegendKit.Velocity == null || Prey == null || Prey.IsDead()) return;

		var vel = LegendKit.Velocity(_shot);
		var to = Prey.GetCenterPoint() - transform.position;
		// Only the height of the aim point changes; it still follows the prey's center point
		// horizontally.
		if (Hug > 0f) to.y = Prey.transform.position.y + Hug - transform.position.y;
		// Vectors this short have no usable direction, so they are skipped.
		if (to.sqrMagnitude < 0.01f || vel.sqrMagnitude < 0.01f) return;

		// Turn is in radians per second; at 5 and a 60 fps frame, the shot turns about 0.083 rad,
		// or roughly 4.8 degrees.
		var line = Vector3.RotateTowards(vel.normalized, to.normalized, Turn * Time.deltaTime, 0f);
		// The shot never slows down here: it keeps its current speed when that is above Speed.
		LegendKit.Velocity(_shot) = line * Mathf.Max(Speed, vel.magnitude);
	}
}

/// <summary>
/// A sagging line drawn between two characters, or their last known points.
/// </summary>
internal sealed class LegendChain : MonoBehaviour
{
	private const int Points = 10;

	internal Character From;
	internal Character To;

	internal Vector3 FromAt;
	internal Vector3 ToAt;

	// When set, the chain ends here instead of at To, and goes away once it is destroyed.
	internal Transform Follow;
	// Time.time after which the chain is removed.
	internal float Until;

	internal float Sag = 0.35f;
	internal float Jitter = 0.08f;

	private readonly Vector3[] _points = new Vector3[Points];
	private LineRenderer _line;
	private bool _followed;

	private static Material _rope;
	private static bool _looked;

	internal static LegendChain Link(Character from, Vector3 fromAt, Character to, Vector3 toAt, float life, Color tone, float width = 0.03f)
	{
		// Only caps the life at 4 seconds; a life of zero or less is then raised to 0.1 seconds
		// below, so every chain shows for at least one frame.
		if (life <= 0f || LowSpec.Lighter && life > 4f) life = Mathf.Min(life, 4f);

		var go = new GameObject("MP_LegendChain");
		var chain = go.AddComponent<LegendChain>();
		chain.From = from;
		chain.To = to;
		chain.FromAt = fromAt;
		chain.ToAt = toAt;
		chain.Until = Time.time + Mathf.Max(0.1f, life);

		var line = go.AddComponent<LineRenderer>();
		line.useWorldSpace = true;
		line.positionCount = Points;
		line.widthMultiplier = width;
		line.numCapVertices = 2;
		line.shadowCastingMode = ShadowCastingMode.Off;
		line.receiveShadows = false;
		line.sharedMaterial = Rope(tone);
		line.startColor = tone;
		line.endColor = tone;
		chain._line = line;
		chain.Draw();
		return chain;
	}

	private static Material Rope(Color tone)
	{
		if (!_looked)
		{
			// The harpoon prefab is looked up once, even when it is missing; after a failed lookup
			// every chain falls back to the energy material.
			_looked = true;
			var harpoon = PrefabManager.Instance.GetPrefab("vfx_Harpooned");
			var source = harpoon != null ? harpoon.GetComponentInChildren<LineRenderer>(true) : null;
			if (source != null && source.sharedMaterial != null)
			{
				_rope = new Material(source.sharedMaterial);
				_rope.name = "MP_LegendChainRope";
			}
		}

		// Each chain gets its own copy of the material so its tint stays separate from other
		// chains; OnDestroy destroys that copy.
		var material = _rope != null ? new Material(_rope) : LegendKit.Energy(tone);
		LegendKit.Tint(material, tone, 2.5f);
		return material;
	}

	private Vector3 Head()
	{
		if (From == null || From.IsDead()) return FromAt;
		return From.GetCenterPoint();
	}

	private Vector3 Tail()
	{
		if (Follow != null)
		{
			_followed = true;
			return Follow.position;
		}
		if (To == null || To.IsDead()) return ToAt;
		return To.GetCenterPoint();
	}

	private void Draw()
	{
		if (_line == null) return;

		var head = Head();
		var tail = Tail();
		// The drawn ends are stored back, so a chain keeps its last position after either
		// character dies or goes away.
		FromAt = head;
		ToAt = tail;
		for (int i = 0; i < Points; i++)
		{
			// With 10 points, t runs from 0 to 1 in ninths.
			float t = i / (float)(Points - 1);
			var point = Vector3.Lerp(head, tail, t);
			// Sag is largest at the middle, where t = 0.5 and sin(pi/2) = 1, and zero at both
			// ends.
			point.y -= Mathf.Sin(t * Mathf.PI) * Sag;
			// The two end points are never jittered, so the line stays attached to its characters.
			if (i > 0 && i < Points - 1 && Jitter > 0f) point += Random.insideUnitSphere * Jitter;
			_points[i] = point;
		}
		_line.SetPositions(_points);
	}

	private void LateUpdate()
	{
		// A character that was never set does not end the chain; it is only dropped for a
		// character that was set and has since died.
		bool gone = (From != null && From.IsDead())
			|| (To != null && To.IsDead())
			|| (_followed && Follow == null);
		if (Time.time > Until || gone)
		{
			Destroy(gameObject);
			return;
		}
		Draw();
	}

	private void OnDestroy()
	{
		if (_line != null && _line.sharedMaterial != null) Destroy(_line.sharedMaterial);
	}
}

/// <summary>
/// Tells whether one of our own projectiles is currently landing.
/// </summary>
[HarmonyPatch]
internal static class LegendShots
{
	/// <summary>
	/// Keys are held weakly, so a projectile that Unity destroys is not kept alive by being marked
	/// as ours.
	/// </summary>
	private static readonly ConditionalWeakTable<Projectile, object> Ours = new();
	private static readonly object Mark = new();
	/// <summary>
	/// This is a count rather than a flag, so that nested hits from our shots keep Landing true
	/// until the outermost one returns.
	/// </summary>
	private static int _inside;
	internal static bool Landing => _inside > 0;
	internal static void Own(Projectile shot)
	{
		// Add throws on a key that is already present, so marking the same shot twice is checked
		// first.
		if (shot != null && !Ours.TryGetValue(shot, out _)) Ours.Add(shot, Mark);
	}

	[HarmonyPatch(typeof(Projectile), "OnHit")]
	[HarmonyPrefix]
	private static void Enter(Projectile __instance, out bool __state)
	{
		// The prefix hands its result to the finalizer through __state, so only a call that
		// counted one of our shots ever uncounts it.
		__state = __instance != null && Ours.TryGetValue(__instance, out _);
		if (__state) _inside++;
	}

	[HarmonyPatch(typeof(Projectile), "OnHit")]
	[HarmonyFinalizer]
	private static Exception Leave(Exception __exception, bool __state)
	{
		if (__state && _inside > 0) _inside--;
		return __exception;
	}
}

// One queued build per look and tone.
internal readonly struct LookKey : IEquatable<LookKey>
{
	internal readonly string Look;
	internal readonly int Rgb;
	internal LookKey(string look, Color tone) { Look = look; Rgb = LegendKit.Rgb(tone); }

	public bool Equals(LookKey other) => Rgb == other.Rgb && string.Equals(Look, other.Look, StringComparison.Ordinal);
	public override bool Equals(object obj) => obj is LookKey key && Equals(key);
	public override int GetHashCode() => ((Look != null ? StringComparer.Ordinal.GetHashCode(Look) : 0) * 397) ^ Rgb;
}

/// <summary>
/// Builds a legend's looks ahead of time, one per frame, so the first use does not stall.
/// </summary>
[HarmonyPatch]
internal static class LegendWarm
{
	private static readonly Queue<Action> Waiting = new();
	private static readonly HashSet<LookKey> Asked = new();

	/// <summary>
	/// Queue every look string the legend's classes name, in the tone each class carries.
	/// </summary>
	/// <param name="legend">The legend to warm.</param>
	/// <param name="toneOf">Reads the tone of a class, or null when it has none.</param>
	/// <param name="build">Builds one look in one tone.</param>
	internal static void Looks(Legend legend, Func<object, Color?> toneOf, Func<string, Color, GameObject> build)
	{
		if (legend == null || legend.Classes == null || toneOf == null || build == null) return;
		foreach (object cls in legend.Classes.Values)
		{
			if (cls == null) continue;
			var tone = toneOf(cls);
			if (!tone.HasValue) continue;
			foreach (FieldInfo f in cls.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (f.FieldType != typeof(string)) continue;
				// These two string fields are skipped because they are not looks.
				if (f.Name == "Source" || f.Name == "Pin") continue;
				One((string)f.GetValue(cls), tone.Value, build);
			}
		}
	}

	internal static void One(string look, Color tone, Func<string, Color, GameObject> build)
	{
		if (string.IsNullOrEmpty(look) || build == null) return;
		// The key is the look plus the tone as packed RGB, so one look asked for in two tones is
		// built twice.
		if (!Asked.Add(new LookKey(look, tone))) return; // already queued
		Waiting.Enqueue(() => build(look, tone));
	}

	private static void All(Legend legend)
	{
		if (legend == null) return;
		Mistilteinn.Warm(legend);
		NaudLooks.Warm(legend);
		NaeglingLook.Warm(legend);
		Ridill.Warm(legend);
	}

	/// <summary>Queues the looks of a legend the local player equips.</summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
	[HarmonyPostfix]
	private static void Equipped(Humanoid __instance, ItemDrop.ItemData item, bool __result)
	{
		if (!__result || item == null || __instance == null || __instance != Player.m_localPlayer) return;
		try { All(SupporterLegendaries.Of(item)); }
		catch (Exception ex) { Plugin.Detail($"Legend looks could not be made ready early: {ex.Message}"); }
	}

	/// <summary>Queues the looks of the weapon the local player spawns holding.</summary>
	[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
	[HarmonyPostfix]
	private static void Spawned(Player __instance)
	{
		if (__instance == null || __instance != Player.m_localPlayer) return;
		try { All(__instance.GetCurrentWeapon() is { } weapon ? SupporterLegendaries.Of(weapon) : null); }
		catch (Exception ex) { Plugin.Detail($"Legend looks could not be made ready early: {ex.Message}"); }
	}

	/// <summary>
	/// Build one queued look, on the local player's own frames.
	/// </summary>
	[HarmonyPatch(typeof(Player), "Update")]
	[HarmonyPostfix]
	private static void Drain(Player __instance)
	{
		// Patched into every Player's Update, this check keeps the drain to one look per frame, on
		// the local player's frames only.
		if (Waiting.Count == 0 || __instance != Player.m_localPlayer) return;
		var job = Waiting.Dequeue();
		// The job has already been dequeued, so a look that throws is dropped and not retried.
		try { job(); }
		catch (Exception ex) { Plugin.Detail($"A legend look could not be made ready early: {ex.Message}"); }
	}

	/// <summary>Drops pending builds and forgets what was asked when the session ends.</summary>
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
	[HarmonyPrefix]
	private static void Forget()
	{
		// Asked is cleared along with the queue, so looks are asked for again in the next session.
		Waiting.Clear();
		Asked.Clear();
	}
}
