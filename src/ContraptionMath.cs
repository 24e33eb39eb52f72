/*
 * Holds the rules behind contraptions without touching game state: it maps part prefab names to
 * numeric kinds, sorts kinds into devices, powered and emitting parts, and turns sizes, depths,
 * speeds and counts into masses, forces, costs and radii. NaN and out-of-range inputs are screened
 * so the results stay finite and clamped. It also writes and reads a compact parts string and the
 * JSON blueprint text. Decode recomputes each part's kind with KindOf, so the saved string carries
 * only prefab names, positions and rotations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    /// <summary>Rules and save strings for contraptions, free of game state.</summary>
    internal static class ContraptionMath
    {
        internal const string BodyPrefab = "MP_Contraption";
        internal const string PartsKey = "MP_ct_parts";
        internal const string RevKey = "MP_ct_rev";
        internal const string LiftKey = "MP_ct_lift";
        internal const string CreatorKey = "MP_ct_creator";
        internal const string GlueCall = "MP_CtGlue";
        internal const string Rpc = "MP_Contraption";
        internal const string RpcNo = "MP_ContraptionNo";
        internal const string FanPart = "MP_Part_Vindbelgr";
        internal const string BalloonPart = "MP_Part_Loftbelgr";
        internal const string WheelPart = "MP_Part_Hvel";
        internal const string CradlePart = "MP_Part_Vogga";
        internal const string WingPart = "MP_Part_Vaengr";
        internal const string BombPart = "MP_Part_Eldkoll";
        internal const string WaterPart = "MP_Part_Vatnsmunnr";
        internal const string ShockPart = "MP_Part_Gneistasteinn";

        /// <summary>
        /// Part kind ids; 20 to 22, 28 and 29 are used as bare numbers in this file and in the
        /// others, and KindOf can also return ids from RuneMoveMath and RuneEmitMath.
        /// </summary>
        internal const int Plank = 0;
        internal const int Fan = 1;
        internal const int Balloon = 2;
        internal const int Wheel = 3;
        internal const int Cradle = 4;
        internal const int Wing = 5;
        internal const int Bomb = 6;
        internal const int Water = 7;
        internal const int Shock = 8;
        internal const int Light = 9;
        internal const int Flame = 23;
        internal const int Frost = 24;
        internal const int Spark = 25;
        internal const int Beam = 26;
        internal const int Mirror = 27;

        internal const int OpGlue = 0;
        internal const int OpUnglue = 1;
        internal const int OpRun = 10;
        internal const int OpLift = 11;
        internal const int OpSeat = 12;
        internal const int OpBlast = 13;

        /// <summary>
        /// PartsMost bounds Fits, PartsCap bounds how many entries Decode keeps, and PartsLeast is
        /// the smallest count Whole accepts.
        /// </summary>
        internal const int PartsMost = 32;
        internal const int PartsCap = 128;
        internal const int PartsLeast = 2;
        internal const float SizeMost = 16f;
        internal const float MassLeast = 5f;
        internal const float MassMost = 400f;
        internal const float Near = 20f;
        internal const float FanForce = 6f;
        internal const float WheelGrip = 0.08f;
        internal const float DragGrip = 1.2f;
        internal const float WingStall = 4f;
        internal const float WingSink = 1.5f;
        internal const float WingPull = 2.5f;
        internal const float WingHigh = 1.5f;
        internal const float WaterCost = 2f;
        internal const float ShockCost = 3f;
        internal const float ShockTick = 2f;
        internal const float ShockRadius = 3f;
        internal const float ShockWetRadius = 6f;
        internal const float ShockDamage = 20f;
        internal const float ShockWetDamage = 35f;
        internal const float BombImpact = 5f;
        internal const float BombBigUnits = 40f;
        internal const float BombBig = 1.5f;
        internal const float BombQuench = 0.5f;

        /// <summary>
        /// Codes returned by Reaction for a pair of part kinds.
        /// </summary>
        internal const int NoReaction = 0;
        internal const int WetShock = 1;
        internal const int WetBomb = 2;
        internal const int BombChain = 3;
        internal const int FireWind = 4;
        internal const int FrostWater = 5;
        internal const int Steam = 6;

        internal const float Settle = 0.5f;
        internal const float ArmSeconds = 1.5f;
        internal const float AirGrip = 0.05f;
        internal const float Airborne = 1.5f;
        internal const float Capsized = -0.1f;
        internal const float Righting = 1.5f;

        /// <summary>
        /// A NaN reading gives false; dotUp must stay above -0.1, so a part lying on its side (0)
        /// can still rise but one tipped past that (-0.2) cannot.
        /// </summary>
        internal static bool CanRise(float dotUp)
        {
            return !float.IsNaN(dotUp) && dotUp > Capsized;
        }

        internal static bool Armed(float now, float armedAt)
        {
            // A NaN clock gives false, so nothing arms on a bad time.
            return !float.IsNaN(now) && now >= armedAt;
        }

        internal static float Damping(float overGround, int wheelsDown)
        {
            // Above 1.5 off the ground the light air grip applies; a NaN height falls through to
            // the wheel-based grip.
            if (!float.IsNaN(overGround) && overGround > Airborne) return AirGrip;
            return Grip(wheelsDown);
        }

        internal static int KindOf(string prefab)
        {
            // Fixed names are checked first, then move-rune kinds, and any other name goes to
            // RuneEmitMath.
            switch (prefab)
            {
            case FanPart: return Fan;
            case BalloonPart: return Balloon;
            case WheelPart: return Wheel;
            case CradlePart: return Cradle;
            case WingPart: return Wing;
            case BombPart: return Bomb;
            case WaterPart: return Water;
            case ShockPart: return Shock;
            case "MP_Rune_Runaljos": return Light;
            case "MP_Part_Eldflaug": return 20;
            case "MP_Part_Skotbelgr": return 21;
            case "MP_Part_Smidshofud": return 22;
            case "MP_Part_Fjodr": return 28;
            case "MP_Part_Stikill": return 29;
            default:
                if (RuneMoveMath.IsMove(RuneMoveMath.KindOf(prefab))) return RuneMoveMath.KindOf(prefab);
                return RuneEmitMath.PartKind(prefab);
            }
        }

        internal static bool Emitter(int kind)
        {
            return kind == Flame || kind == Frost || kind == Spark || kind == Beam;
        }

        internal static bool Device(int kind)
        {
            // Any kind not listed here, unknown ids included, counts as a device.
            return kind != Plank && kind != Wheel && kind != Cradle && kind != Wing;
        }

        internal static bool Powered(int kind)
        {
            return kind == Fan || kind == Balloon || kind == Light || kind == Water || kind == Shock || RuneMoveMath.Powered(kind) || Emitter(kind);
        }

        internal static float Density(int kind, string prefab)
        {
            // Order matters: balloon, wing and wheel first, then move kinds, then every other
            // non-plank at 1.2. Planks alone are judged by name: one starting with stone or
            // piece_stone, or containing marble or iron anywhere, gets 2.4, and the rest get 0.5.
            if (kind == Balloon) return 0.2f;
            if (kind == Wing) return 0.3f;
            if (kind == Wheel) return 0.9f;
            if (RuneMoveMath.IsMove(kind)) return RuneMoveMath.Density(kind);
            if (kind != Plank) return 1.2f;
            if (prefab != null
                && (prefab.StartsWith("stone", StringComparison.OrdinalIgnoreCase)
                    || prefab.StartsWith("piece_stone", StringComparison.OrdinalIgnoreCase)
                    || prefab.IndexOf("marble", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.IndexOf("iron", StringComparison.OrdinalIgnoreCase) >= 0))
                return 2.4f;
            return 0.5f;
        }

        internal static float Mass(float volume, float density)
        {
            // NaN or non-positive input gives the least mass. Otherwise volume × density × 100 is
            // clamped to 5 through 400: 0.5 × 1.2 gives 60, and 4 × 2.4 gives 960, clamped to 400.
            if (float.IsNaN(volume) || volume <= 0f || float.IsNaN(density) || density <= 0f) return MassLeast;
            return Math.Max(MassLeast, Math.Min(MassMost, volume * density * 100f));
        }

        internal static float Buoyancy(float depth, float height, float mass, float density, float gravity)
        {
            // The sunk fraction is capped at 1. Example: depth 0.5, height 1, mass 60, density
            // 1.2, gravity -9.81: 60 × 9.81 × 0.5 / 1.2 = 245.25. Lower density gives more lift
            // for the same mass.
            if (float.IsNaN(depth) || depth <= 0f || height <= 0f || mass <= 0f || density <= 0f) return 0f;
            float sunk = Math.Min(1f, depth / height);
            return mass * Math.Abs(gravity) * sunk / density;
        }

        internal static bool Fits(int count)
        {
            // True for counts 0 through 31.
            return count >= 0 && count < PartsMost;
        }

        internal static bool Within(float extent)
        {
            // NaN fails, and negative extents pass.
            return !float.IsNaN(extent) && extent <= SizeMost;
        }

        internal static bool Whole(int count)
        {
            return count >= PartsLeast;
        }

        internal static float Grip(int wheelsDown)
        {
            // With fewer than two wheels down the drag grip of 1.2 applies; otherwise it is 0.08.
            return wheelsDown < 2 ? DragGrip : WheelGrip;
        }

        internal static float FanPush(float speed, float cap, int fans)
        {
            // At most four fans count, so the force passed to RuneDeckMath.Allowed is capped at
            // 24.
            if (fans <= 0) return 0f;
            return RuneDeckMath.Allowed(speed, cap, FanForce * Math.Min(fans, 4));
        }

        internal static float WingKick(float forward, float vy, float gravity, float dt)
        {
            // Gives lift only when moving forward at 4 or more and falling faster than 1.5. The
            // kick is capped at what brings vy back to -1.5. With gravity -9.81 and dt 0.02: at vy
            // -3 it is min(0.2943, 1.5) = 0.2943, and at vy -1.6 it is min(0.2943, 0.1) = 0.1.
            if (dt <= 0f || float.IsNaN(forward) || float.IsNaN(vy) || forward < WingStall) return 0f;
            if (vy >= -WingSink) return 0f;
            return Math.Min(Math.Abs(gravity) * dt * WingHigh, -WingSink - vy);
        }

        internal static float WingPullAhead(float forward, float vy, float dt)
        {
            // Any descent at flying speed gives a forward pull of 2.5 per second, scaled by dt.
            if (dt <= 0f || float.IsNaN(forward) || float.IsNaN(vy) || vy >= 0f || forward < WingStall) return 0f;
            return WingPull * dt;
        }

        internal static float RunCost(int fans, int lights, int waters, int shocks)
        {
            // Negative counts count as zero. Example: 2 fans, 1 light, 1 water, 0 shocks cost 2 +
            // 0.2 + 2 = 4.2.
            return Math.Max(0, fans) * 1f + Math.Max(0, lights) * 0.2f + Math.Max(0, waters) * WaterCost + Math.Max(0, shocks) * ShockCost;
        }

        internal static float ShockReach(bool wet)
        {
            return wet ? ShockWetRadius : ShockRadius;
        }

        internal static float ShockHit(bool wet)
        {
            return wet ? ShockWetDamage : ShockDamage;
        }

        internal static bool ShockDue(float now, float last)
        {
            // True once 2 seconds have passed since the last shock.
            return now - last >= ShockTick;
        }

        internal static bool Slammed(float speed)
        {
            return !float.IsNaN(speed) && speed >= BombImpact;
        }

        internal static float BlastRadius(float units, bool quenched)
        {
            // The base radius is 4, times 1.5 from 40 units up, then halved when quenched: 4 or 6,
            // or 2 or 3 when quenched.
            float r = 4f * (units >= BombBigUnits ? BombBig : 1f);
            return quenched ? r * BombQuench : r;
        }

        internal static int Reaction(int a, int b)
        {
            // Every pair except bomb with bomb is checked both ways round; the first match wins,
            // and any other pair gives NoReaction.
            if (a == Water && b == Shock || a == Shock && b == Water) return WetShock;
            if (a == Water && b == Bomb || a == Bomb && b == Water) return WetBomb;
            if (a == Bomb && b == Bomb) return BombChain;
            if (a == Flame && b == Fan || a == Fan && b == Flame) return FireWind;
            if (a == Frost && b == Water || a == Water && b == Frost) return FrostWater;
            if (a == Flame && b == Water || a == Water && b == Flame) return Steam;
            return NoReaction;
        }

        internal static bool Chains(float distance, float radius)
        {
            return !float.IsNaN(distance) && distance <= radius;
        }

        private static string N(float v)
        {
            // NaN and infinity are written as "0"; other values are written with at most three
            // decimals in invariant culture, so 1.23456 becomes "1.235" and 2 becomes "2".
            if (float.IsNaN(v) || float.IsInfinity(v)) return "0";
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool P(string s, out float v)
        {
            // Only finite invariant-culture numbers pass, so a saved string cannot bring NaN or
            // infinity back.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v);
        }

        internal static string Encode(List<Spec> parts)
        {
            // A null list gives an empty string. Entries are joined by '|', fields by ';', and
            // numbers by ','. Example: "MP_Part_Hvel;1,0.5,-2;0,0,0,1". Parts that are null,
            // unnamed, or whose name holds a separator are left out, so they cannot break the
            // split.
            if (parts == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (Spec p in parts)
            {
                if (p == null || string.IsNullOrEmpty(p.Prefab) || p.Prefab.IndexOf(';') >= 0 || p.Prefab.IndexOf('|') >= 0) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(p.Prefab).Append(';')
                  .Append(N(p.X)).Append(',').Append(N(p.Y)).Append(',').Append(N(p.Z)).Append(';')
                  .Append(N(p.QX)).Append(',').Append(N(p.QY)).Append(',').Append(N(p.QZ)).Append(',').Append(N(p.QW));
            }
            return sb.ToString();
        }

        internal static List<Spec> Decode(string text)
        {
            List<Spec> parts = new List<Spec>();
            if (string.IsNullOrEmpty(text)) return parts;
            // Entries with too few fields or numbers, or any unparsable number, are dropped whole;
            // extra fields are ignored. A rotation that GlueMath.Unit rejects becomes identity,
            // and reading stops after 128 entries.
            foreach (string entry in text.Split('|'))
            {
                string[] fields = entry.Split(';');
                if (fields.Length < 3 || fields[0].Length == 0) continue;
                string[] pos = fields[1].Split(',');
                string[] rot = fields[2].Split(',');
                if (pos.Length < 3 || rot.Length < 4) continue;
                Spec s = new Spec { Prefab = fields[0], Kind = KindOf(fields[0]) };
                if (!P(pos[0], out s.X) || !P(pos[1], out s.Y) || !P(pos[2], out s.Z)
                    || !P(rot[0], out s.QX) || !P(rot[1], out s.QY) || !P(rot[2], out s.QZ) || !P(rot[3], out s.QW))
                    continue;
                if (!GlueMath.Unit(s.QX, s.QY, s.QZ, s.QW))
                {
                    s.QX = 0f;
                    s.QY = 0f;
                    s.QZ = 0f;
                    s.QW = 1f;
                }
                parts.Add(s);
                if (parts.Count >= PartsCap) break;
            }
            return parts;
        }

        internal static int Count(List<Spec> parts, int kind)
        {
            int n = 0;
            if (parts == null) return 0;
            foreach (Spec p in parts)
                if (p != null && p.Kind == kind) n++;
            return n;
        }

        internal static string Json(string name, string creator, List<Spec> parts)
        {
            StringBuilder sb = new StringBuilder();
            // The exact spacing of "\"contraption\": true" written here is what IsContraption
            // searches for.
            sb.Append("{\n  \"format\": \"cysara-blueprint\",\n  \"version\": 1,\n  \"contraption\": true,\n  \"name\": \"").Append(Escape(name))
              .Append("\",\n  \"creator\": \"").Append(Escape(creator)).Append("\",\n  \"pieces\": [");
            // Every entry is read through its Prefab and numbers, so the list and each entry must
            // be non-null.
            for (int i = 0; i < parts.Count; i++)
            {
                Spec p = parts[i];
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("    { \"prefab\": \"").Append(Escape(p.Prefab))
                  .Append("\", \"pos\": [").Append(N(p.X)).Append(", ").Append(N(p.Y)).Append(", ").Append(N(p.Z))
                  .Append("], \"rot\": [").Append(N(p.QX)).Append(", ").Append(N(p.QY)).Append(", ").Append(N(p.QZ)).Append(", ").Append(N(p.QW))
                  .Append("] }");
            }
            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        internal static bool IsContraption(string json)
        {
            return json != null && json.IndexOf("\"contraption\": true", StringComparison.Ordinal) >= 0;
        }

        private static string Escape(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again; newlines become spaces.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ");
        }

        internal static string CleanName(string raw)
        {
            // Letters, digits and underscores are kept, spaces and hyphens become underscores, and
            // all else is dropped: "My Cart-2!" becomes "My_Cart_2". An empty result or one over
            // 40 characters gives null.
            if (string.IsNullOrEmpty(raw)) return null;
            StringBuilder sb = new StringBuilder();
            string t = raw.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else if (c == ' ' || c == '-') sb.Append('_');
            }
            if (sb.Length == 0 || sb.Length > 40) return null;
            return sb.ToString();
        }

        internal sealed class Spec
        {
            public int Kind;
            public string Prefab;
            public float X;
            public float Y;
            public float Z;
            public float QX;
            public float QY;
            public float QZ;
            /// <summary>
            /// Defaults to 1, so a new Spec has the identity rotation.
            /// </summary>
            public float QW = 1f;
        }
    }
}
