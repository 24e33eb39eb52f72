/*
 * Declares a plain holder of default settings: two object references, item, projectile and effect
 * names, bolt count, timing, speed, spread and placement numbers, two kind numbers and a tint.
 */
using CysaRa.Patches;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace CysaRa.Content;
internal sealed class BeamRule
{
	internal GameObject Twin;
	internal GameObject Made;
	internal string Item = "aspect_GoblinKing_Beam";
	internal string Projectile = "aspect_projectile_beam";
	internal int Bolts = 20;
	internal float Gap = 0.1f;
	internal float Speed = 40f;
	internal float Spread = 1f;
	internal float Share = 0.15f;
	internal float Cooldown = 12f;
	internal float Life = 2f;
	internal float Ahead = 1.3f;
	internal float Lift = 0.35f;
	internal string Hit = "fx_goblinking_beam_hit";
	internal string Other = "";
	internal int FirstKind = 3;
	internal int SecondKind = 5;
	/// <summary>
	/// Color.clear is fully transparent black.
	/// </summary>
	internal Color Tint = Color.clear;
}
