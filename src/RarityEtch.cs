/*
 * Decorates the model of a rarity-marked item with rune glyphs laid over its surface, an edge
 * shell from RarityShell, glossier copies of its metal materials and, from tier 3 up, a particle
 * system of drifting motes. MarkOf reduces an item to a Mark, which Pack and Unpack fit into one
 * int. Put hashes the model's renderers into a geometry key, samples their triangles into a
 * surface cloud, asks RarityRunePlan for glyph slots and builds one shared mesh per model, kind,
 * tier and mark. Every stage is cached in static tables. With lazy set, Put queues the rune work
 * and Pump finishes it a step per call, while glows animate only as often as Animate is called;
 * Take reverses everything Put recorded on an Etched handle.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// Etches rarity runes onto the surface of marked gear, with a faint edge, a polished
    /// sheen on metal and, on the higher tiers, drifting motes.
    /// </summary>
    internal static class RarityEtch
    {
        /// <summary>
        /// Pixel size of one glyph cell in the atlas; the atlas holds Columns × Rows = 32 cells,
        /// and Build samples cell 24 for underline bars.
        /// </summary>
        private const int Cell = 64;
        private const int Columns = 8;
        private const int Rows = 4;
        /// <summary>
        /// Number of staggered animation phases; a glyph's phase is its order within its band
        /// modulo 4, and MaterialKey reserves a slot for each.
        /// </summary>
        private const int Phases = 4;
        /// <summary>
        /// Unused cached rune meshes are destroyed on release only once the Meshes table holds more
        /// than this many entries.
        /// </summary>
        private const int MaxMade = 48;
        /// <summary>
        /// Cap on live mote systems as counted by _motes.
        /// </summary>
        private const int MaxMotes = 12;
        /// <summary>
        /// When Plans reaches this size it is cleared wholesale rather than trimmed.
        /// </summary>
        private const int MaxPlans = 512;
        /// <summary>
        /// Clouds keeps at most this many sampled surfaces, evicting the oldest first through
        /// CloudOrder.
        /// </summary>
        private const int MaxClouds = 8;
        /// <summary>
        /// Pooled rune objects beyond this count are destroyed instead of shelved.
        /// </summary>
        private const int MaxSpare = 16;
        /// <summary>
        /// Pump discards at most this many stale jobs per call before waiting for the next call.
        /// </summary>
        private const int MaxStale = 8;

        /// <summary>
        /// Hidden, scene-persistent parent for pooled rune objects; created on the first Shelve.
        /// </summary>
        private static Transform _shelf;
        /// <summary>
        /// Rune glyph atlas built once by Look; stays null when no shader was found, which turns
        /// runes off.
        /// </summary>
        private static Texture2D _atlas;
        /// <summary>
        /// Soft round sprite used by the mote material.
        /// </summary>
        private static Texture2D _dot;
        /// <summary>
        /// First shader from Shaders that Shader.Find returned; null disables runes and motes.
        /// </summary>
        private static Shader _shader;
        /// <summary>
        /// Set at the start of the first Look so the shader search and atlas build run once, even
        /// if they fail.
        /// </summary>
        private static bool _looked;
        /// <summary>
        /// _warned and _gpuWarned limit Complain and ReadGpu to a single log line each.
        /// </summary>
        private static bool _warned;
        private static bool _gpuWarned;
        /// <summary>
        /// Live mote systems, raised in Sparkle and lowered in Take; compared against MaxMotes.
        /// </summary>
        private static int _motes;

        /// <summary>
        /// Clamps out-of-range tiers, so tier 7 gives tier 4's gold and -1 gives white.
        /// </summary>
        internal static Color Tone(int tier)
        {
            return Tones[Mathf.Clamp(tier, 0, 4)];
        }

        /// <summary>
        /// Element codes 3 to 8 index their own colour; anything else, including -1 for no element,
        /// is white.
        /// </summary>
        internal static Color ElementColour(int element)
        {
            if (element < 3 || element >= ElementColours.Length)
                return Color.white;
            return ElementColours[element];
        }

        /// <summary>
        /// Edge opacity for an item shown without carved runes, tier clamped to 0..4.
        /// </summary>
        internal static float WornAlpha(int tier)
        {
            return WornAlphas[Mathf.Clamp(tier, 0, 4)];
        }

        /// <summary>
        /// Reduces an item to the Mark that drives its look. A null item or one without shared data
        /// gives tier 0 with no element or glyphs, which Put ignores.
        /// </summary>
        internal static Mark MarkOf(ItemDrop.ItemData item)
        {
            // Glyph and element fields default to -1 for none, since 0 is a valid glyph index.
            Mark mark = default(Mark);
            mark.Element = -1;
            mark.S0 = -1;
            mark.S1 = -1;
            mark.S2 = -1;
            if (item == null || item.m_shared == null)
                return mark;

            mark.Tier = LootRarity.TierOf(item);
            string rolled = null;
            if (item.m_customData != null)
                item.m_customData.TryGetValue("MP_Rarity", out rolled);
            // Seed is the stable hash of the stored roll string, or of the item's shared name when
            // there is none, kept to 11 bits (0..2047) so Pack can hold it; items with the same
            // roll string get the same glyph layout.
            mark.Seed = (string.IsNullOrEmpty(rolled) ? item.m_shared.m_name.GetStableHashCode() : rolled.GetStableHashCode()) & 2047;
            mark.Element = ElementOf(item);

            // When runes are off, S0..S2 stay -1 and Word stays false.
            if (LootRunes.On)
            {
                string[] slots = LootRunes.Slots(item);
                int count = 0;
                // Keeps the first three slot codes that match a known rune, in slot order,
                // skipping empty or unknown codes; slots [unknown, A, B, C] yield S0=A, S1=B,
                // S2=C.
                for (int i = 0; i < slots.Length && count < 3; i++)
                {
                    int glyph = GlyphOf(slots[i]);
                    if (glyph < 0)
                        continue;
                    if (count == 0)
                        mark.S0 = glyph;
                    else if (count == 1)
                        mark.S1 = glyph;
                    else
                        mark.S2 = glyph;
                    count++;
                }
                // Word needs at least two glyphs and at least one word from LootRunes.WordsOn;
                // Spoken is shared scratch and is emptied right after so no words carry into the
                // next call.
                mark.Word = count >= 2 && LootRunes.WordsOn(item, slots, Spoken).Count > 0;
                Spoken.Clear();
            }
            return mark;
        }

        /// <summary>
        /// Picks one element code from 3 to 8, trying in order the item's kind, its spell element,
        /// four damage-amount codes and finally its ward; the first hit wins, and -1 means none.
        /// </summary>
        private static int ElementOf(ItemDrop.ItemData item)
        {
            int kind = LootRarity.KindOf(item);
            if (kind >= 3)
                return kind;
            int spell = LootRarity.SpellElementOf(item);
            if (spell >= 3)
                return spell;
            if (LootRarity.AmountOn(item, "brn") > 0)
                return 3;
            if (LootRarity.AmountOn(item, "frz") > 0)
                return 4;
            if (LootRarity.AmountOn(item, "chn") > 0)
                return 5;
            if (LootRarity.AmountOn(item, "bls") > 0)
                return 8;
            int ward = LootRarity.WardOf(item);
            if (ward < 3)
                return -1;
            return ward;
        }

        /// <summary>
        /// Maps a rune code to its index in LootRunes.All by linear search; null, empty and unknown
        /// codes give -1, and null entries in the table are skipped.
        /// </summary>
        private static int GlyphOf(string code)
        {
            if (string.IsNullOrEmpty(code))
                return -1;
            LootRunes.Rune[] runes = LootRunes.All;
            for (int i = 0; i < runes.Length; i++)
            {
                if (runes[i] != null && runes[i].Code == code)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Packs a Mark, without its tier, into one int: bits 0-3 element (3..8, else 0), bits 4-8,
        /// 9-13 and 14-18 each glyph plus one (so -1 becomes 0), bit 19 the word flag and bits
        /// 20-30 the seed. Example: element 4, S0 2, S1 and S2 -1, no word, seed 5 gives 4 |
        /// 3&lt;&lt;4 | 5&lt;&lt;20 = 5242932. The highest bit used is 30, so the value stays
        /// non-negative.
        /// </summary>
        internal static int Pack(Mark mark)
        {
            return (mark.Element >= 3 && mark.Element <= 8 ? mark.Element : 0)
                | (Mathf.Clamp(mark.S0 + 1, 0, 31) << 4)
                | (Mathf.Clamp(mark.S1 + 1, 0, 31) << 9)
                | (Mathf.Clamp(mark.S2 + 1, 0, 31) << 14)
                | ((mark.Word ? 1 : 0) << 19)
                | ((mark.Seed & 2047) << 20);
        }

        /// <summary>
        /// Inverse of Pack, with the tier passed separately and clamped to 0..4. Elements outside
        /// 3..8 and glyphs outside 0..23 come back as -1; unpacking 5242932 restores element 4, S0
        /// 2, S1 and S2 -1 and seed 5.
        /// </summary>
        internal static Mark Unpack(int tier, int packed)
        {
            Mark mark = default(Mark);
            mark.Tier = Mathf.Clamp(tier, 0, 4);
            int element = packed & 15;
            mark.Element = element >= 3 && element <= 8 ? element : -1;
            mark.S0 = Glyph(((packed >> 4) & 31) - 1);
            mark.S1 = Glyph(((packed >> 9) & 31) - 1);
            mark.S2 = Glyph(((packed >> 14) & 31) - 1);
            mark.Word = ((packed >> 19) & 1) == 1;
            mark.Seed = (packed >> 20) & 2047;
            return mark;
        }

        /// <summary>
        /// Only rune indices 0..23 count as glyphs; Build uses 24 for underline bars.
        /// </summary>
        private static int Glyph(int value)
        {
            if (value < 0 || value >= 24)
                return -1;
            return value;
        }

        /// <summary>
        /// Dresses host for the mark and records everything it adds on into so Take can undo it.
        /// Tier 0 or less, a null host or handle, and headless runs do nothing. With lazy true and
        /// no cached plan, rune building is queued for Pump while the edge and polish are applied
        /// now. An exception is logged once and swallowed, leaving whatever was already applied.
        /// </summary>
        internal static void Put(GameObject host, ItemDrop.ItemData.SharedData shared, Mark mark, Etched into, bool motes, bool lazy = false)
        {
            if (host == null || into == null || mark.Tier <= 0 || GUIManager.IsHeadless())
                return;
            try
            {
                Look();
                // Host and Built are set before any work so Pump can tell whether a queued job
                // still belongs to this handle.
                into.Host = host;
                into.Built = true;
                int tier = Mathf.Clamp(mark.Tier, 1, 4);
                int kind = KindOf(shared);
                // Lazy calls reuse a geometry hash cached by object name instead of walking the
                // renderers; 0 means the host has no usable mesh renderer, and runes are skipped.
                long geometry = lazy ? ShapeOf(host) : Geometry(host);
                bool queued = false;
                if (geometry != 0L && _shader != null && _atlas != null)
                {
                    // Same key layout as PlanFor: geometry, then kind (0..5) and tier (1..4) in
                    // three bits each.
                    long planKey = (geometry * 8L + kind) * 8L + tier;
                    // Only a missing plan is queued; a cached plan is dressed at once even in lazy
                    // mode, since sampling and layout are already done.
                    if (lazy && !Plans.ContainsKey(planKey))
                    {
                        Jobs.Enqueue(new Job { Into = into, Host = host, Shared = shared, Mark = mark, Motes = motes, Geometry = geometry, Kind = kind });
                        queued = true;
                    }
                    else
                    {
                        Plan plan = PlanFor(host, geometry, kind, tier);
                        if (plan != null && plan.Slots.Count > 0)
                            Dress(host, plan, geometry, kind, mark, into);
                    }
                }
                // A queued job counts as carved, so the item gets the rune-style edge now rather
                // than the worn one.
                bool carved = queued || into.Runes != null;
                // Tier 1 items with runes get no edge; every other case gets one. Tier 3 with
                // runes uses EdgeAlphas[3] = 0.075, tier 1 without runes uses WornAlphas[1] =
                // 0.035.
                if (tier >= 2 || !carved)
                {
                    float alpha = carved ? EdgeAlphas[tier] : WornAlphas[tier];
                    if (alpha > 0f)
                        RarityShell.Wrap(host, tier, new Color?(Tone(tier)), into.Edge, alpha);
                }
                Polish(host, tier, into);
                // Queued items get their motes from Pump once the runes exist, since Sparkle needs
                // them.
                if (!queued)
                    Sparkle(into, tier, mark.Element, motes);
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        /// <summary>
        /// Adds motes only for tier 3 and above, when runes were built, the low-spec and
        /// soft-effect switches are off and fewer than MaxMotes systems are live. The counter rises
        /// only if Motes returned an object.
        /// </summary>
        private static void Sparkle(Etched into, int tier, int element, bool motes)
        {
            if (motes && tier >= 3 && into.Runes != null && !LowSpec.Lighter && !LegendFx.Soft && _motes < MaxMotes)
            {
                into.Motes = Motes(into, tier, element);
                if (into.Motes != null)
                    _motes++;
            }
        }

        /// <summary>
        /// Advances the lazy queue by at most one step per call: it either samples one surface
        /// cloud or builds and dresses one job, so a job whose cloud is missing takes two calls.
        /// Stale jobs ahead of it are dropped, up to MaxStale per call.
        /// </summary>
        internal static void Pump()
        {
            for (int skipped = 0; Jobs.Count > 0 && skipped < MaxStale; skipped++)
            {
                Job job = Jobs.Peek();
                // A job is stale when its host is gone, its handle was re-hosted or taken by Take
                // (Built false), or runes were already added by a direct Put.
                if (job.Host == null || job.Into.Host != job.Host || !job.Into.Built || job.Into.Runes != null)
                {
                    Jobs.Dequeue();
                    continue;
                }
                try
                {
                    // The cloud is sampled first and the job left at the head, so mesh reading and
                    // plan building land on different calls.
                    if (!Clouds.ContainsKey(job.Geometry))
                    {
                        CloudFor(job.Host, job.Geometry);
                        return;
                    }
                    Jobs.Dequeue();
                    int tier = Mathf.Clamp(job.Mark.Tier, 1, 4);
                    Plan plan = PlanFor(job.Host, job.Geometry, job.Kind, tier);
                    if (plan != null && plan.Slots.Count > 0)
                    {
                        Dress(job.Host, plan, job.Geometry, job.Kind, job.Mark, job.Into);
                        Sparkle(job.Into, tier, job.Mark.Element, job.Motes);
                    }
                }
                catch (Exception ex)
                {
                    // Drops the failing job if it is still at the head, so one bad host cannot
                    // block the queue on every later call.
                    if (Jobs.Count > 0 && ReferenceEquals(Jobs.Peek(), job))
                        Jobs.Dequeue();
                    Complain(ex);
                }
                return;
            }
        }

        /// <summary>
        /// Caches geometry hashes by GameObject name, so every host sharing a name reuses the hash
        /// of the first one seen; the cache is emptied once it passes 1024 names.
        /// </summary>
        private static long ShapeOf(GameObject host)
        {
            string name = host.name;
            long shape;
            if (Shapes.TryGetValue(name, out shape))
                return shape;
            long geometry = Geometry(host);
            if (Shapes.Count > 1024)
                Shapes.Clear();
            Shapes[name] = geometry;
            return geometry;
        }

        /// <summary>
        /// Reverses Put on a handle: removes the edge, shelves the rune object for reuse, destroys
        /// the motes, restores the original materials and drops the mesh reference, then marks the
        /// handle unbuilt.
        /// </summary>
        internal static void Take(Etched etched)
        {
            if (etched == null)
                return;
            RarityShell.Unwrap(etched.Edge);
            if (etched.Runes != null)
                Shelve(etched.Runes);
            etched.Runes = null;
            // ReferenceEquals catches a motes object Unity has already destroyed along with its
            // host: the counter is still lowered, while Destroy is called only on a live object.
            if (!ReferenceEquals(etched.Motes, null))
            {
                if (etched.Motes != null)
                    UnityEngine.Object.Destroy(etched.Motes);
                _motes = Mathf.Max(0, _motes - 1);
            }
            etched.Motes = null;
            // Polished and Originals are parallel lists; each renderer that still exists gets back
            // the exact array it had before Polish.
            for (int i = 0; i < etched.Polished.Count; i++)
            {
                Renderer renderer = etched.Polished[i];
                if (renderer != null && etched.Originals[i] != null)
                    renderer.sharedMaterials = etched.Originals[i];
            }
            etched.Polished.Clear();
            etched.Originals.Clear();
            // Release lowers the shared mesh's user count; zeroing the key keeps a second Take
            // from releasing it again.
            Release(etched.MeshKey);
            etched.MeshKey = 0;
            etched.Host = null;
            etched.Built = false;
        }

        /// <summary>
        /// Reports whether a dressed handle still has all its parts. Null or unbuilt handles count
        /// as whole; a handle whose mesh was assigned but whose rune object is gone does not, and
        /// otherwise the edge decides. A queued job not yet dressed has MeshKey 0 and counts as
        /// whole.
        /// </summary>
        internal static bool Whole(Etched etched)
        {
            if (etched == null || !etched.Built)
                return true;
            if (etched.MeshKey != 0 && etched.Runes == null)
                return false;
            return RarityShell.Intact(etched.Edge);
        }

        /// <summary>
        /// Rewrites _Color on every animated material; rune materials are shared, so all items
        /// using one glow in step, offset only by phase.
        /// </summary>
        internal static void Animate()
        {
            if (Animated.Count == 0)
                return;
            float now = Time.time;
            for (int i = 0; i < Animated.Count; i++)
            {
                Glow glow = Animated[i];
                if (glow.Material == null)
                    continue;
                glow.Material.SetColor(ColorId, glow.Base * Level(glow.Mode, glow.Phase, now));
            }
        }

        /// <summary>
        /// Brightness multiplier for a glow mode at time now. Modes 1 and 2 serve tier roles, modes
        /// 3 to 8 match element codes, and 0 or unknown modes stay at 1.
        /// </summary>
        private static float Level(int mode, float phase, float now)
        {
            switch (mode)
            {
                // Clipped sine raised to the sixth power: flat at 0.82 with a short peak to 1.27
                // about every 3.7 seconds; each phase step shifts it by a quarter turn.
                case 1:
                    float pulse = Mathf.Max(0f, Mathf.Sin(now * 1.7f - phase * 1.5708f));
                    pulse *= pulse;
                    pulse *= pulse * pulse;
                    return 0.82f + 0.45f * pulse;
                // Smooth swing between 0.86 and 1.08.
                case 2:
                    return 0.86f + 0.22f * (0.5f + 0.5f * Mathf.Sin(now * 1.25f - phase * 0.5f));
                // Fast Perlin flicker between about 0.85 and 1.15; mode 7 uses a different noise
                // row so the two stay uncorrelated.
                case 3:
                    return 0.85f + 0.3f * Mathf.PerlinNoise(now * 3f + phase, 0f);
                // Slow sine between 0.78 and 1.02.
                case 4:
                    return 0.9f + 0.12f * Mathf.Sin(now * 0.9f + phase);
                // Snaps between 0.8 and 1.6 whenever fast noise crosses 0.72, giving brief
                // irregular flashes.
                case 5:
                    if (!(Mathf.PerlinNoise(now * 9f + phase * 3f, 1f) > 0.72f))
                        return 0.8f;
                    return 1.6f;
                // Sine between 0.8 and 1.05.
                case 6:
                    return 0.8f + 0.25f * (0.5f + 0.5f * Mathf.Sin(now * 1.4f + phase));
                // Slow Perlin drift between about 0.75 and 1.05.
                case 7:
                    return 0.75f + 0.3f * Mathf.PerlinNoise(now * 0.8f + phase, 2f);
                // Sine raised to the eighth power: a sharp flash to 1.15 over a 0.8 base.
                case 8:
                    float flash = Mathf.Max(0f, Mathf.Sin(now * 2.4f + phase * 0.3f));
                    flash *= flash;
                    flash *= flash;
                    flash *= flash;
                    return 0.8f + 0.35f * flash;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Sorts an item into the layout kind passed to RarityRunePlan.Lay: 5 shields, 3 bows, 4
        /// crossbows, 1 clubs, axes, unarmed and tools, 2 polearms, spears and magic, and 0 for
        /// blades, other skills and null data. The shield type wins over the skill.
        /// </summary>
        private static int KindOf(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
                return 0;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return 5;
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                    return 3;
                case Skills.SkillType.Crossbows:
                    return 4;
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                    return 0;
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.WoodCutting:
                    return 1;
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Runs once: picks the first available shader from Shaders, then builds the glyph atlas
        /// and mote dot with it. Without a shader neither texture is made, and Put falls back to
        /// edge and polish only.
        /// </summary>
        private static void Look()
        {
            if (_looked)
                return;
            // Set first, so a failed search is not retried on every Put.
            _looked = true;
            foreach (string name in Shaders)
            {
                Shader shader = Shader.Find(name);
                if (shader != null)
                {
                    _shader = shader;
                    Plugin.Log.LogInfo("Loot rarity glow: runes on marked gear are drawn with the game's own " + name + " shader.");
                    break;
                }
            }
            if (_shader == null)
            {
                Plugin.Log.LogInfo("Loot rarity glow: no shader for the runes was found in this game, so marked gear shows only its faint edge. Nothing else is affected.");
                return;
            }
            _atlas = LootRunesArt.Glyphs(LootRunes.All, Cell, Columns, Rows, 0.62f, 0.055f);
            _dot = Dot();
        }

        /// <summary>
        /// Builds a 32×32 white sprite whose alpha falls smoothly from the centre to zero at the
        /// inscribed circle. A centre pixel lies about 0.044 out in normalised radius, so alpha
        /// 0.956 eases to about 0.994 and is stored as 254; corner pixels lie outside the circle
        /// and get 0.
        /// </summary>
        private static Texture2D Dot()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "MP_RarityMote";
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[1024];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32f - 0.5f;
                    float dy = (y + 0.5f) / 32f - 0.5f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    float alpha = Mathf.Clamp01(1f - distance);
                    // Smoothstep easing, 3a² − 2a³, softens the rim.
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released since the pixels are never read back.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Fills the shared Found list with the host's active mesh renderers that RarityShell
        /// accepts, minus any listed in LOD level 1 or beyond. Found is scratch shared by Geometry,
        /// Sample and Polish, so each caller consumes it before the next Gather.
        /// </summary>
        private static void Gather(GameObject host)
        {
            Found.Clear();
            host.GetComponentsInChildren(false, Found);
            Groups.Clear();
            host.GetComponentsInChildren(false, Groups);
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int i = Found.Count - 1; i >= 0; i--)
            {
                Renderer renderer = Found[i];
                if (!(renderer is MeshRenderer) || !RarityShell.Candidate(renderer) || Lower(renderer))
                    Found.RemoveAt(i);
            }
            // Groups is cleared after filtering so it holds no component references between calls.
            Groups.Clear();
        }

        /// <summary>
        /// True when the renderer sits under a LOD group that lists it at level 1 or higher, so
        /// only the most detailed model is etched and polished.
        /// </summary>
        private static bool Lower(Renderer renderer)
        {
            for (int i = 0; i < Groups.Count; i++)
            {
                LODGroup group = Groups[i];
                if (group == null || !renderer.transform.IsChildOf(group.transform))
                    continue;
                LOD[] lods = group.GetLODs();
                for (int level = 1; level < lods.Length; level++)
                {
                    if (lods[level].renderers != null && Array.IndexOf(lods[level].renderers, renderer) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hashes the filtered renderers' meshes and their placement relative to the host
        /// (translation, the three diagonal matrix terms and one off-diagonal term, each rounded to
        /// thousandths) into a key shared by identically built models. Renderer order is part of
        /// the hash.
        /// </summary>
        private static long Geometry(GameObject host)
        {
            Gather(host);
            // 0 is reserved for a host with nothing to etch.
            if (Found.Count == 0)
                return 0L;
            long hash = 17L;
            Matrix4x4 toHost = host.transform.worldToLocalMatrix;
            for (int i = 0; i < Found.Count; i++)
            {
                MeshFilter filter = Found[i].GetComponent<MeshFilter>();
                Matrix4x4 local = toHost * Found[i].transform.localToWorldMatrix;
                hash = hash * 31L + filter.sharedMesh.GetInstanceID();
                hash = hash * 31L + Mathf.RoundToInt(local.m03 * 1000f);
                hash = hash * 31L + Mathf.RoundToInt(local.m13 * 1000f);
                hash = hash * 31L + Mathf.RoundToInt(local.m23 * 1000f);
                hash = hash * 31L + Mathf.RoundToInt(local.m00 * 1000f);
                hash = hash * 31L + Mathf.RoundToInt(local.m11 * 1000f);
                hash = hash * 31L + Mathf.RoundToInt(local.m22 * 1000f);
                hash = hash * 31L + Mathf.RoundToInt(local.m01 * 1000f);
            }
            Found.Clear();
            // A hash that lands on 0 is moved to 1 so it is not read as no geometry.
            if (hash != 0L)
                return hash;
            return 1L;
        }

        /// <summary>
        /// Returns the cached glyph layout for a model, kind and tier, building it from the surface
        /// cloud on a miss. Geometry 1000, kind 2, tier 3 gives key (1000·8 + 2)·8 + 3 = 64019. A
        /// missing cloud yields an empty plan, which is cached as well so it is not recomputed.
        /// </summary>
        private static Plan PlanFor(GameObject host, long geometry, int kind, int tier)
        {
            long key = (geometry * 8L + kind) * 8L + tier;
            Plan plan;
            if (Plans.TryGetValue(key, out plan))
                return plan;
            // The whole table is cleared at the cap; meshes already built are cached separately
            // and keep working.
            if (Plans.Count >= MaxPlans)
                Plans.Clear();
            RarityRunePlan.Cloud cloud = CloudFor(host, geometry);
            plan = new Plan();
            if (cloud != null)
            {
                RarityRunePlan.Lay(cloud, kind, tier, plan.Slots);
                // Blade-kind models that get no slots are retried with the kind 2 layout.
                if (plan.Slots.Count == 0 && kind == 0)
                    RarityRunePlan.Lay(cloud, 2, tier, plan.Slots);
                // Fit turns each slot into the 3×3 point grid Build meshes; slots with K below 3
                // also get a fitted underline bar for spoken words.
                for (int i = plan.Slots.Count - 1; i >= 0; i--)
                {
                    RarityRunePlan.Slot slot = plan.Slots[i];
                    slot.Fitted = RarityRunePlan.Fit(cloud, slot, true);
                    if (slot.K < 3)
                        slot.Underline = RarityRunePlan.Fit(cloud, RarityRunePlan.Bar(slot), false);
                }
            }
            Plans[key] = plan;
            return plan;
        }

        /// <summary>
        /// Returns the cached surface cloud for a geometry, sampling the host on a miss. At most
        /// MaxClouds are kept, oldest evicted first; a null result from Sample is stored like any
        /// other, so an unreadable model is not sampled again until evicted.
        /// </summary>
        private static RarityRunePlan.Cloud CloudFor(GameObject host, long geometry)
        {
            RarityRunePlan.Cloud cloud;
            if (Clouds.TryGetValue(geometry, out cloud))
                return cloud;
            cloud = Sample(host);
            while (CloudOrder.Count >= MaxClouds)
                Clouds.Remove(CloudOrder.Dequeue());
            Clouds[geometry] = cloud;
            CloudOrder.Enqueue(geometry);
            return cloud;
        }

        /// <summary>
        /// Returns a rune object to the pool by parenting it under the inactive shelf, which hides
        /// it and keeps it across scene loads; past MaxSpare it is destroyed instead.
        /// </summary>
        private static void Shelve(GameObject runes)
        {
            if (Spare.Count >= MaxSpare)
            {
                UnityEngine.Object.Destroy(runes);
                return;
            }
            if (_shelf == null)
            {
                GameObject shelf = new GameObject("MP_RarityRunesShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
                _shelf = shelf.transform;
            }
            runes.transform.SetParent(_shelf, false);
            Spare.Push(runes);
        }

        /// <summary>
        /// Takes a pooled rune object, skipping entries Unity has destroyed, or makes a new one.
        /// Renderer settings are set only at creation and persist through pooling: no shadows,
        /// probes or motion vectors.
        /// </summary>
        private static GameObject Unshelve()
        {
            while (Spare.Count > 0)
            {
                GameObject spare = Spare.Pop();
                if (spare != null)
                    return spare;
            }
            GameObject runes = new GameObject("MP_RarityRunes");
            runes.AddComponent<MeshFilter>();
            MeshRenderer renderer = runes.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return runes;
        }

        /// <summary>
        /// Reads every filtered mesh into host space and returns its triangles as a flat point
        /// list, three points each, with their total area, for RarityRunePlan.Make. Corners
        /// (0,0,0), (1,0,0), (0,1,0) add |(1,0,0)×(0,1,0)|/2 = 0.5. Triangles with an index past
        /// the vertex list are skipped, and null comes back when no mesh was read, fewer than three
        /// triangles were kept or the area is zero.
        /// </summary>
        private static RarityRunePlan.Cloud Sample(GameObject host)
        {
            Gather(host);
            Matrix4x4 toHost = host.transform.worldToLocalMatrix;
            float area = 0f;
            int read = 0;
            List<Vector3> points = new List<Vector3>(8192);
            for (int i = 0; i < Found.Count; i++)
            {
                if (!Read(Found[i].GetComponent<MeshFilter>().sharedMesh))
                    continue;
                Matrix4x4 local = toHost * Found[i].transform.localToWorldMatrix;
                for (int t = 0; t + 2 < Tris.Count; t += 3)
                {
                    int i0 = Tris[t];
                    int i1 = Tris[t + 1];
                    int i2 = Tris[t + 2];
                    if (i0 < Verts.Count && i1 < Verts.Count && i2 < Verts.Count)
                    {
                        Vector3 p0 = local.MultiplyPoint3x4(Verts[i0]);
                        Vector3 p1 = local.MultiplyPoint3x4(Verts[i1]);
                        Vector3 p2 = local.MultiplyPoint3x4(Verts[i2]);
                        points.Add(p0);
                        points.Add(p1);
                        points.Add(p2);
                        area += 0.5f * Vector3.Cross(p1 - p0, p2 - p0).magnitude;
                    }
                }
                read++;
            }
            Found.Clear();
            Verts.Clear();
            Tris.Clear();
            if (read == 0 || points.Count < 9 || area <= 0f)
                return null;
            return RarityRunePlan.Make(points, area);
        }

        /// <summary>
        /// Loads a mesh's vertices and triangle indices into Verts and Tris. Readable meshes are
        /// copied on the CPU, taking only submeshes with triangle topology; others go through
        /// ReadGpu. False for null or empty meshes or when nothing usable was found.
        /// </summary>
        private static bool Read(Mesh mesh)
        {
            Verts.Clear();
            Tris.Clear();
            if (mesh == null || mesh.vertexCount == 0)
                return false;
            if (mesh.isReadable)
            {
                mesh.GetVertices(Verts);
                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    if (mesh.GetTopology(i) == MeshTopology.Triangles)
                        Tris.AddRange(mesh.GetTriangles(i));
                }
                return Verts.Count > 0 && Tris.Count > 0;
            }
            return ReadGpu(mesh);
        }

        /// <summary>
        /// Reads positions and indices back from the mesh's GPU buffers when it has no CPU copy;
        /// only 32-bit float positions are handled. Each position is three floats at offset bytes
        /// into a stride-sized record: with stride 32 and offset 0, vertex 2 is read from bytes 64
        /// to 75.
        /// </summary>
        private static bool ReadGpu(Mesh mesh)
        {
            GraphicsBuffer vertexBuffer = null;
            GraphicsBuffer indexBuffer = null;
            try
            {
                if (!mesh.HasVertexAttribute(VertexAttribute.Position) || mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
                    return false;
                int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
                int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
                int stride = mesh.GetVertexBufferStride(stream);
                int count = mesh.vertexCount;
                vertexBuffer = mesh.GetVertexBuffer(stream);
                if (vertexBuffer == null || stride <= 0)
                    return false;
                byte[] vertexBytes = new byte[count * stride];
                vertexBuffer.GetData(vertexBytes);
                for (int i = 0; i < count; i++)
                {
                    int at = i * stride + offset;
                    Verts.Add(new Vector3(BitConverter.ToSingle(vertexBytes, at), BitConverter.ToSingle(vertexBytes, at + 4), BitConverter.ToSingle(vertexBytes, at + 8)));
                }
                indexBuffer = mesh.GetIndexBuffer();
                if (indexBuffer == null)
                    return false;
                // Index width follows the mesh's index format: 4 bytes for 32-bit, 2 for 16-bit.
                bool wide = mesh.indexFormat == IndexFormat.UInt32;
                int size = wide ? 4 : 2;
                byte[] indexBytes = new byte[indexBuffer.count * size];
                indexBuffer.GetData(indexBytes);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    SubMeshDescriptor descriptor = mesh.GetSubMesh(sub);
                    if (descriptor.topology != MeshTopology.Triangles)
                        continue;
                    // Submesh ranges are clipped to the buffer length, and baseVertex is added so
                    // indices point into the shared vertex list.
                    int end = Mathf.Min(descriptor.indexStart + descriptor.indexCount, indexBuffer.count);
                    for (int i = descriptor.indexStart; i < end; i++)
                    {
                        int index = wide ? BitConverter.ToInt32(indexBytes, i * 4) : BitConverter.ToUInt16(indexBytes, i * 2);
                        Tris.Add(index + descriptor.baseVertex);
                    }
                }
                // A readback where every position is exactly the origin is treated as a failed
                // read.
                bool filled = false;
                for (int i = 0; i < Verts.Count && !filled; i++)
                    filled = Verts[i].sqrMagnitude > 0f;
                return filled && Tris.Count > 0;
            }
            catch (Exception ex)
            {
                // Logs only the first failure; the scratch lists are emptied so a partial read
                // never reaches Sample.
                if (!_gpuWarned)
                {
                    _gpuWarned = true;
                    Plugin.Log.LogInfo("Loot rarity glow: a weapon's shape could not be read from the graphics card (" + ex.Message + "), so that weapon shows only its faint edge. Nothing else is affected.");
                }
                Verts.Clear();
                Tris.Clear();
                return false;
            }
            finally
            {
                // Both buffers are disposed on every path, including early returns.
                vertexBuffer?.Dispose();
                indexBuffer?.Dispose();
            }
        }

        /// <summary>
        /// Attaches the rune mesh for this mark to host, building it on a cache miss, and records
        /// the key and rune object on into. The rune object is parented at identity so the plan's
        /// host-space points land on the model, and takes the host's layer so it renders with it.
        /// </summary>
        private static void Dress(GameObject host, Plan plan, long geometry, int kind, Mark mark, Etched into)
        {
            int tier = Mathf.Clamp(mark.Tier, 1, 4);
            // Combines the plan key shifted past 21 bits, the low 21 bits of Pack (element,
            // glyphs, word flag and the seed's lowest bit) and the full seed shifted by 40, then
            // folds it to an int with long.GetHashCode, so items with the same model, kind, tier
            // and mark share one mesh.
            long full = ((geometry * 8L + kind) * 8L + tier) * 2097152L + (Pack(mark) & 2097151) + ((long)mark.Seed << 40);
            int key = full.GetHashCode();
            // 0 means no mesh in Etched.MeshKey and Release, so a hash of 0 is moved to 1.
            if (key == 0)
                key = 1;
            Made made;
            if (!Meshes.TryGetValue(key, out made) || made.Mesh == null)
            {
                made = Build(plan, tier, mark);
                if (made == null)
                    return;
                Meshes[key] = made;
            }
            // Each dressed handle counts as one user until Take releases it.
            made.Users++;
            into.MeshKey = key;
            GameObject runes = Unshelve();
            runes.layer = host.layer;
            runes.transform.SetParent(host.transform, false);
            runes.transform.localPosition = Vector3.zero;
            runes.transform.localRotation = Quaternion.identity;
            runes.transform.localScale = Vector3.one;
            runes.GetComponent<MeshFilter>().sharedMesh = made.Mesh;
            runes.GetComponent<MeshRenderer>().sharedMaterials = made.Materials;
            into.Runes = runes;
        }

        /// <summary>
        /// Builds one mesh for all slots of a plan: picks a glyph and role per slot, adds underline
        /// bars for spoken words, then emits a textured 3×3 vertex grid per slot with triangles
        /// grouped into one submesh per material. Null when no slot had a grid.
        /// </summary>
        private static Made Build(Plan plan, int tier, Mark mark)
        {
            List<int> keys = new List<int>();
            List<RarityRunePlan.Slot> slots = plan.Slots;
            int[] chosen = new int[] { mark.S0, mark.S1, mark.S2 };
            int[] glyphs = new int[slots.Count];
            int[] roles = new int[slots.Count];
            int[] orders = new int[slots.Count];
            Dictionary<int, List<int>> bands = new Dictionary<int, List<int>>();
            // Slots are grouped into bands by K / 100, each band listing its distinct K values. K
            // values 0, 1, 2, 101 and 102 form band 0 [0, 1, 2] and band 1 [101, 102]; after
            // sorting, slot 101 has order 0 in band 1.
            for (int i = 0; i < slots.Count; i++)
            {
                int band = slots[i].K / 100;
                List<int> members;
                if (!bands.TryGetValue(band, out members))
                {
                    members = new List<int>();
                    bands[band] = members;
                }
                if (!members.Contains(slots[i].K))
                    members.Add(slots[i].K);
            }

            List<RarityRunePlan.Slot> underlined = new List<RarityRunePlan.Slot>();
            foreach (KeyValuePair<int, List<int>> pair in bands)
            {
                List<int> members = pair.Value;
                members.Sort();
                int[] bandGlyphs = new int[members.Count];
                int[] bandRoles = new int[members.Count];
                // Each band is composed separately with its own seed offset (band × 31); only band
                // 0 receives the item's chosen glyphs.
                RarityRunePlan.Compose(members.Count, tier, mark.Seed + pair.Key * 31, mark.Element, pair.Key == 0 ? chosen : null, bandGlyphs, bandRoles);
                int spoken = 0;
                // With a word, spoken counts the chosen glyphs and is kept only when at least two
                // are set; with S0 and S1 set and S2 -1, band 0 slots of order 0 and 1 get their
                // underline.
                if (pair.Key == 0 && mark.Word)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        if (chosen[i] >= 0)
                            spoken++;
                    }
                    if (spoken < 2)
                        spoken = 0;
                }
                // Copies each band's choices back to its slots by the slot's order within the
                // band.
                for (int i = 0; i < slots.Count; i++)
                {
                    if (slots[i].K / 100 != pair.Key)
                        continue;
                    int order = members.IndexOf(slots[i].K);
                    glyphs[i] = bandGlyphs[order];
                    roles[i] = bandRoles[order];
                    orders[i] = order;
                    if (order < spoken && slots[i].Underline != null)
                        underlined.Add(slots[i]);
                }
            }

            List<Vector3> vertices = new List<Vector3>(slots.Count * 9);
            List<Vector2> uvs = new List<Vector2>(slots.Count * 9);
            List<Color32> colours = new List<Color32>(slots.Count * 9);
            Dictionary<int, List<int>> triangles = new Dictionary<int, List<int>>();
            // One vertex alpha per tier for every glyph, e.g. tier 2 gives 0.8 × 255 = 204.
            byte fade = (byte)Mathf.RoundToInt(Fades[tier] * 255f);
            Bounds bounds = default(Bounds);
            bool any = false;
            for (int i = 0; i < slots.Count + underlined.Count; i++)
            {
                bool bar = i >= slots.Count;
                RarityRunePlan.Slot slot = bar ? underlined[i - slots.Count] : slots[i];
                Vector3[] grid = bar ? slot.Underline : slot.Fitted;
                if (grid == null)
                    continue;
                // Underline bars use atlas cell 24 and role 5, with phase 0.
                int glyph = bar ? 24 : glyphs[i];
                int role = bar ? 5 : roles[i];
                // Neighbouring glyphs in a band cycle through the four phases, so their glow is
                // staggered.
                int phase = bar ? 0 : orders[i] % Phases;
                // Triangles are grouped per material key; keys records first appearance so submesh
                // i and materials[i] match.
                int key = MaterialKey(role, tier, mark.Element, phase);
                List<int> list;
                if (!triangles.TryGetValue(key, out list))
                {
                    list = new List<int>();
                    triangles[key] = list;
                    keys.Add(key);
                }
                int first = vertices.Count;
                int column = glyph % Columns;
                int row = glyph / Columns;
                for (int y = 0; y < 3; y++)
                {
                    for (int x = 0; x < 3; x++)
                    {
                        Vector3 point = grid[y * 3 + x];
                        vertices.Add(point);
                        // UVs step half a cell per grid column and row, so the 3×3 grid spans
                        // exactly one atlas cell. Glyph 10 is column 2, row 1, giving u from 0.25
                        // to 0.375 and v from 0.25 to 0.5.
                        uvs.Add(new Vector2((column + x * 0.5f) / Columns, (row + y * 0.5f) / Rows));
                        colours.Add(new Color32(255, 255, 255, fade));
                        // Bounds track the glyph points in host space; Motes centres and sizes its
                        // emitter on them.
                        if (!any)
                        {
                            bounds = new Bounds(point, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                    }
                }
                // Each of the grid's four quads becomes two triangles from its corner, the vertex
                // in the next row (+3), the diagonal (+4) and the next in its row (+1).
                for (int y = 0; y < 2; y++)
                {
                    for (int x = 0; x < 2; x++)
                    {
                        int corner = first + y * 3 + x;
                        list.Add(corner);
                        list.Add(corner + 3);
                        list.Add(corner + 4);
                        list.Add(corner);
                        list.Add(corner + 4);
                        list.Add(corner + 1);
                    }
                }
            }
            if (!any)
                return null;

            Mesh mesh = new Mesh();
            mesh.name = "MP_RarityRunes";
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colours);
            // One submesh per material key, in the order the keys were first met.
            mesh.subMeshCount = keys.Count;
            Material[] materials = new Material[keys.Count];
            for (int i = 0; i < keys.Count; i++)
            {
                mesh.SetTriangles(triangles[keys[i]], i, false);
                materials[i] = MaterialFor(keys[i]);
            }
            mesh.RecalculateBounds();
            // Uploads and drops the CPU copy, so the mesh cannot be read afterwards;
            // RecalculateBounds runs first while the data is still present.
            mesh.UploadMeshData(true);
            return new Made { Mesh = mesh, Materials = materials, Glyphs = bounds };
        }

        /// <summary>
        /// Encodes role, shade and phase into one key; shade is the element for role 3 and the tier
        /// otherwise. Role 3, element 4, phase 2 gives (3·16 + 4)·4 + 2 + 1 = 211, and the +1 keeps
        /// every key above 0.
        /// </summary>
        private static int MaterialKey(int role, int tier, int element, int phase)
        {
            int shade = role == 3 ? Mathf.Clamp(element, 0, 15) : tier;
            return (role * 16 + shade) * Phases + phase + 1;
        }

        /// <summary>
        /// Creates or reuses the shared material for a key, decoding role, shade and phase from it:
        /// 211 gives index 210, phase 2, shade 4, role 3. Materials whose mode is not 0 also go on
        /// Animated.
        /// </summary>
        private static Material MaterialFor(int key)
        {
            Glow glow;
            if (Glows.TryGetValue(key, out glow) && glow.Material != null)
                return glow.Material;
            int index = key - 1;
            int phase = index % Phases;
            int shade = index / Phases % 16;
            int role = index / Phases / 16;
            Color colour;
            float power;
            int mode;
            // Roles 1 and 2 use gold, role 3 the element colour with its element's glow mode, role
            // 4 a lightened tier tone, role 5 the bars, and any other role the plain tier tone.
            switch (role)
            {
                case 1:
                    colour = GoldPale;
                    power = Powers[3] * 1.15f;
                    mode = 1;
                    break;
                case 2:
                    colour = GoldTone;
                    power = Powers[4];
                    mode = 2;
                    break;
                case 3:
                    colour = ElementColour(shade);
                    power = 1.4f;
                    mode = Mathf.Clamp(shade, 3, 8);
                    break;
                case 4:
                    Color tone = Tone(shade);
                    // Lightens the tone toward white: tier 4 gold (1, 0.7, 0.28) becomes (1, 0.87,
                    // 0.618), with power 1.8 × 1.4 + 0.2 = 2.72.
                    colour = new Color(Mathf.Min(1f, tone.r * 0.6f + 0.45f), Mathf.Min(1f, tone.g * 0.6f + 0.45f), Mathf.Min(1f, tone.b * 0.6f + 0.45f));
                    power = Powers[Mathf.Clamp(shade, 1, 4)] * 1.4f + 0.2f;
                    mode = shade >= 4 ? 2 : 0;
                    break;
                case 5:
                    colour = GoldPale;
                    power = 2f;
                    mode = 2;
                    break;
                default:
                    colour = Tone(shade);
                    power = Powers[Mathf.Clamp(shade, 1, 4)];
                    // Tier 3 pulses, tier 4 swings slowly, lower tiers stay steady.
                    mode = shade == 3 ? 1 : shade >= 4 ? 2 : 0;
                    break;
            }
            Material material = new Material(_shader);
            material.name = "MP_RarityRunes_" + key.ToString();
            material.mainTexture = _atlas;
            // Draws just after the default transparent queue (3000) and before the motes at 3002.
            material.renderQueue = 3001;
            // Power scales the colour above 1 for a brighter glyph; alpha is fixed at 1 and the
            // tier fade is carried in the vertex colours.
            Color lit = colour * power;
            lit.a = 1f;
            if (material.HasProperty(ColorId))
                material.SetColor(ColorId, lit);
            glow = new Glow { Material = material, Base = lit, Mode = mode, Phase = phase };
            Glows[key] = glow;
            if (mode != 0)
                Animated.Add(glow);
            return material;
        }

        /// <summary>
        /// Drops one user of a cached mesh. An unused mesh is destroyed and removed only while the
        /// cache holds more than MaxMade entries; otherwise it stays for reuse with a count of 0.
        /// Key 0 and unknown keys are ignored.
        /// </summary>
        private static void Release(int key)
        {
            Made made;
            if (key == 0 || !Meshes.TryGetValue(key, out made))
                return;
            made.Users = Mathf.Max(0, made.Users - 1);
            if (made.Users == 0 && Meshes.Count > MaxMade)
            {
                if (made.Mesh != null)
                    UnityEngine.Object.Destroy(made.Mesh);
                Meshes.Remove(key);
            }
        }

        /// <summary>
        /// Swaps the host's metal materials for glossier copies scaled by the tier's sheen, from
        /// 0.06 at tier 1 to 0.38 at tier 4. Each changed renderer and its previous array are
        /// recorded on into for Take to restore.
        /// </summary>
        private static void Polish(GameObject host, int tier, Etched into)
        {
            float sheen = Sheens[tier];
            if (sheen <= 0f)
                return;
            Gather(host);
            for (int i = 0; i < Found.Count; i++)
            {
                Renderer renderer = Found[i];
                Material[] originals = renderer.sharedMaterials;
                Material[] polished = null;
                for (int m = 0; m < originals.Length; m++)
                {
                    Material shiny = Polished(originals[m], tier, sheen);
                    if (shiny == null)
                        continue;
                    // The array is cloned only when a first material changes, so untouched
                    // renderers keep their own array and are not recorded.
                    if (polished == null)
                        polished = (Material[])originals.Clone();
                    polished[m] = shiny;
                }
                if (polished != null)
                {
                    into.Polished.Add(renderer);
                    into.Originals.Add(originals);
                    renderer.sharedMaterials = polished;
                }
            }
            Found.Clear();
        }

        /// <summary>
        /// Returns a cached polished copy of a material for one tier, or null when it has no
        /// suitable gloss setting; nulls are cached too, so each material is checked once per tier.
        /// Each branch moves gloss toward 1 by a share of sheen: gloss 0.5 at sheen 0.24 becomes
        /// 0.5 + 0.5 × 0.24 = 0.62.
        /// </summary>
        private static Material Polished(Material source, int tier, float sheen)
        {
            if (source == null || source.shader == null)
                return null;
            // Instance ID times 8 plus tier keeps the tiers of one material apart.
            long key = source.GetInstanceID() * 8L + tier;
            Material polished;
            if (Polishes.TryGetValue(key, out polished))
                return polished;
            polished = null;
            // Materials with a metallic map and a _MetalGloss value get gloss raised by the full
            // sheen and metallic by half of it.
            bool mapped = source.HasProperty(MetalMapId) && source.GetTexture(MetalMapId) != null;
            if (mapped && source.HasProperty(MetalGlossId))
            {
                polished = new Material(source);
                float gloss = source.GetFloat(MetalGlossId);
                polished.SetFloat(MetalGlossId, gloss + (1f - gloss) * sheen);
                if (source.HasProperty(MetallicId))
                {
                    float metallic = source.GetFloat(MetallicId);
                    polished.SetFloat(MetallicId, metallic + (1f - metallic) * sheen * 0.5f);
                }
            }
            else if (mapped && source.HasProperty(GlossMapScaleId) && source.IsKeywordEnabled("_METALLICGLOSSMAP"))
            {
                // Shaders with the metallic-gloss-map keyword get the gloss-map scale raised
                // instead.
                polished = new Material(source);
                float scale = source.GetFloat(GlossMapScaleId);
                polished.SetFloat(GlossMapScaleId, scale + (1f - scale) * sheen);
            }
            else if (Metal(source) && source.HasProperty(GlossinessId))
            {
                // Without a map, only materials Metal accepts by name are changed, and more
                // gently: 0.6 of the sheen on gloss, 0.3 on metallic.
                polished = new Material(source);
                float gloss = source.GetFloat(GlossinessId);
                polished.SetFloat(GlossinessId, gloss + (1f - gloss) * sheen * 0.6f);
                if (source.HasProperty(MetallicId))
                {
                    float metallic = source.GetFloat(MetallicId);
                    polished.SetFloat(MetallicId, metallic + (1f - metallic) * sheen * 0.3f);
                }
            }
            if (polished != null)
                polished.name = source.name + "_MP_Polished" + tier.ToString();
            Polishes[key] = polished;
            return polished;
        }

        /// <summary>
        /// Guesses metal from the lower-cased material and main-texture names: any soft word rules
        /// it out before metal words are checked, so "bronze_leather" is not metal while
        /// "iron_blade" is.
        /// </summary>
        private static bool Metal(Material material)
        {
            string name = material.name.ToLowerInvariant();
            Texture texture = material.mainTexture;
            string textureName = texture != null ? texture.name.ToLowerInvariant() : string.Empty;
            foreach (string word in SoftWords)
            {
                if (name.Contains(word) || textureName.Contains(word))
                    return false;
            }
            foreach (string word in MetalWords)
            {
                if (name.Contains(word) || textureName.Contains(word))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the mote particle system for a dressed handle, centred on and sized to the glyph
        /// bounds of its cached mesh; null when that mesh, the shader or the dot is missing.
        /// Element motes take the element colour, others gold at tier 4 and bright silver below.
        /// </summary>
        private static GameObject Motes(Etched etched, int tier, int element)
        {
            Made made;
            if (!Meshes.TryGetValue(etched.MeshKey, out made) || _shader == null || _dot == null)
                return null;
            Color colour = element >= 3 ? ElementColour(element) : tier >= 4 ? GoldTone : SilverBright;
            GameObject motes = new GameObject("MP_RarityMotes");
            motes.layer = etched.Host.layer;
            // Kept inactive while configured so playOnAwake cannot start it with default settings;
            // it is activated and played at the end.
            motes.SetActive(false);
            motes.transform.SetParent(etched.Host.transform, false);
            motes.transform.localPosition = made.Glyphs.center;
            motes.transform.localRotation = Quaternion.identity;
            motes.transform.localScale = Vector3.one;

            ParticleSystem particles = motes.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = tier >= 4 ? 14 : 8;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.01f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.006f, 0.012f);
            main.startColor = new ParticleSystem.MinMaxGradient(colour * 1.4f, colour);
            // World simulation leaves motes where they were emitted while the weapon moves; Pause
            // culling freezes them off screen.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.cullingMode = ParticleSystemCullingMode.Pause;
            main.gravityModifier = 0f;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = tier >= 4 ? 3.5f : 2f;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box emitter spans the glyph bounds, each side at least 0.01 so flat layouts
            // still emit.
            shape.scale = Vector3.Max(made.Glyphs.size, Vector3.one * 0.01f);

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.01f, 0.01f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.01f, 0.01f);

            // Alpha fades in over the first quarter of each mote's life and out by its end.
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);

            // Each element code overrides parts of the defaults: 3 rises faster and lives shorter,
            // 5 lives only 0.12 to 0.25 s at a higher rate, and 6 and 8 drift downward.
            switch (element)
            {
                case 3:
                    velocity.y = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
                    break;
                case 4:
                    velocity.y = new ParticleSystem.MinMaxCurve(-0.005f, 0.01f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.004f, 0.009f);
                    break;
                case 5:
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.25f);
                    emission.rateOverTime = 6f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.016f);
                    break;
                case 6:
                    velocity.y = new ParticleSystem.MinMaxCurve(-0.06f, -0.03f);
                    break;
                case 7:
                    main.startSize = new ParticleSystem.MinMaxCurve(0.014f, 0.024f);
                    velocity.y = new ParticleSystem.MinMaxCurve(0.01f, 0.025f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.4f);
                    break;
                case 8:
                    velocity.y = new ParticleSystem.MinMaxCurve(-0.09f, -0.05f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.005f, 0.009f);
                    break;
            }

            ParticleSystemRenderer renderer = motes.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = MoteMaterial(element, tier);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = 0.05f;
            motes.SetActive(true);
            particles.Play();
            return motes;
        }

        /// <summary>
        /// One mote material per element, or per tier for motes without one, keyed 100 + tier so
        /// the two ranges never meet (tier 4 gives 104). The tint comes from the particle start
        /// colour; the material holds only the dot and its queue.
        /// </summary>
        private static Material MoteMaterial(int element, int tier)
        {
            int key = element >= 3 ? element : 100 + tier;
            Material material;
            if (MoteMaterials.TryGetValue(key, out material) && material != null)
                return material;
            material = new Material(_shader);
            material.name = "MP_RarityMotes_" + key.ToString();
            material.mainTexture = _dot;
            material.renderQueue = 3002;
            MoteMaterials[key] = material;
            return material;
        }

        /// <summary>
        /// Logs the first etching failure only; later ones stay silent.
        /// </summary>
        private static void Complain(Exception ex)
        {
            if (_warned)
                return;
            _warned = true;
            Plugin.Log?.LogWarning("Loot rarity glow: the runes on a marked piece could not be etched, so it shows only its faint edge: " + ex.Message + ". The marks still work and nothing else in the mod is affected.");
        }

        /// <summary>
        /// Per-tier tables indexed by tier 0..4; Put clamps tiers to 1..4, so index 0 is reached
        /// only through Tone and WornAlpha.
        /// </summary>
        private static readonly float[] Fades = new float[] { 0f, 0.6f, 0.8f, 0.92f, 1f };
        private static readonly float[] Powers = new float[] { 0f, 1f, 1.25f, 1.5f, 1.8f };
        /// <summary>
        /// Tier 1 has no rune edge, which is why Put skips the edge for carved tier-1 items.
        /// </summary>
        private static readonly float[] EdgeAlphas = new float[] { 0f, 0f, 0.05f, 0.075f, 0.1f };
        private static readonly float[] WornAlphas = new float[] { 0f, 0.035f, 0.05f, 0.075f, 0.1f };
        private static readonly float[] Sheens = new float[] { 0f, 0.06f, 0.14f, 0.24f, 0.38f };

        private static readonly Color SilverDim = new Color(0.7f, 0.78f, 0.94f);
        private static readonly Color Silver = new Color(0.8f, 0.87f, 1f);
        private static readonly Color SilverBright = new Color(0.88f, 0.92f, 1f);
        private static readonly Color GoldTone = new Color(1f, 0.7f, 0.28f);
        private static readonly Color GoldPale = new Color(1f, 0.8f, 0.45f);
        /// <summary>
        /// Tier tones, from white at 0 through three silvers to gold at 4.
        /// </summary>
        private static readonly Color[] Tones = new Color[] { Color.white, SilverDim, Silver, SilverBright, GoldTone };
        /// <summary>
        /// Indices 0 to 2 are white so element codes 3 to 8 index their own colour directly.
        /// </summary>
        private static readonly Color[] ElementColours = new Color[]
        {
            Color.white,
            Color.white,
            Color.white,
            new Color(1f, 0.42f, 0.1f),
            new Color(0.5f, 0.8f, 1f),
            new Color(0.72f, 0.85f, 1f),
            new Color(0.45f, 0.95f, 0.25f),
            new Color(0.9f, 0.95f, 0.88f),
            new Color(0.8f, 0.06f, 0.05f)
        };

        /// <summary>
        /// Matched as substrings of lower-cased names by Metal; soft words take precedence.
        /// </summary>
        private static readonly string[] MetalWords = new string[] { "iron", "bronze", "steel", "metal", "silver", "black", "flametal", "copper", "blade", "dverger" };
        private static readonly string[] SoftWords = new string[] { "wood", "leather", "cloth", "hide", "bone", "fur", "linen" };
        /// <summary>
        /// Shader names tried in order by Look.
        /// </summary>
        private static readonly string[] Shaders = new string[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Unlit/Transparent" };

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MetalGlossId = Shader.PropertyToID("_MetalGloss");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");
        private static readonly int GlossMapScaleId = Shader.PropertyToID("_GlossMapScale");
        private static readonly int MetalMapId = Shader.PropertyToID("_MetallicGlossMap");

        /// <summary>
        /// Glyph layouts keyed by geometry, kind and tier.
        /// </summary>
        private static readonly Dictionary<long, Plan> Plans = new Dictionary<long, Plan>();
        /// <summary>
        /// Surface clouds by geometry, with CloudOrder keeping insertion order for eviction.
        /// </summary>
        private static readonly Dictionary<long, RarityRunePlan.Cloud> Clouds = new Dictionary<long, RarityRunePlan.Cloud>();
        private static readonly Queue<long> CloudOrder = new Queue<long>(9);
        /// <summary>
        /// Geometry hashes by host name, for lazy Put.
        /// </summary>
        private static readonly Dictionary<string, long> Shapes = new Dictionary<string, long>();
        /// <summary>
        /// Deferred Put work, advanced by Pump.
        /// </summary>
        private static readonly Queue<Job> Jobs = new Queue<Job>();
        private static readonly Stack<GameObject> Spare = new Stack<GameObject>(16);
        /// <summary>
        /// Built rune meshes by the int key from Dress, with their user counts.
        /// </summary>
        private static readonly Dictionary<long, Made> Meshes = new Dictionary<long, Made>();
        /// <summary>
        /// Shared rune materials by material key; Animated lists those Animate updates.
        /// </summary>
        private static readonly Dictionary<int, Glow> Glows = new Dictionary<int, Glow>();
        private static readonly List<Glow> Animated = new List<Glow>();
        /// <summary>
        /// Polished material copies by material and tier, null for materials left alone.
        /// </summary>
        private static readonly Dictionary<long, Material> Polishes = new Dictionary<long, Material>();
        private static readonly Dictionary<int, Material> MoteMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Found, Groups, Verts and Tris are scratch lists filled and emptied by the methods that
        /// use them, reused to avoid allocation.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>(16);
        private static readonly List<LODGroup> Groups = new List<LODGroup>(2);
        private static readonly List<Vector3> Verts = new List<Vector3>(4096);
        private static readonly List<int> Tris = new List<int>(8192);
        private static readonly List<LootRunes.Word> Spoken = new List<LootRunes.Word>(4);

        /// <summary>
        /// Per-item record of everything Put added, so Take can undo it and Whole can check it;
        /// MeshKey 0 means no mesh.
        /// </summary>
        internal sealed class Etched
        {
            internal GameObject Host;
            internal GameObject Runes;
            internal GameObject Motes;
            internal int MeshKey;
            internal bool Built;
            /// <summary>
            /// Edge objects filled by RarityShell.Wrap and passed back to Unwrap and Intact.
            /// </summary>
            internal readonly List<GameObject> Edge = new List<GameObject>(2);
            /// <summary>
            /// Polished[i] had Originals[i] as its material array before Polish.
            /// </summary>
            internal readonly List<Renderer> Polished = new List<Renderer>(4);
            internal readonly List<Material[]> Originals = new List<Material[]>(4);
        }

        /// <summary>
        /// Glyph slots for one model, kind and tier, shared by every item with that key.
        /// </summary>
        private sealed class Plan
        {
            internal readonly List<RarityRunePlan.Slot> Slots = new List<RarityRunePlan.Slot>();
        }

        /// <summary>
        /// A Put deferred in lazy mode; Geometry and Kind are kept so Pump reaches the same plan
        /// key.
        /// </summary>
        private sealed class Job
        {
            internal Etched Into;
            internal GameObject Host;
            internal ItemDrop.ItemData.SharedData Shared;
            internal Mark Mark;
            internal bool Motes;
            internal long Geometry;
            internal int Kind;
        }

        /// <summary>
        /// A built rune mesh with one material per submesh, its count of dressed handles and the
        /// host-space bounds of its glyphs.
        /// </summary>
        private sealed class Made
        {
            internal Mesh Mesh;
            internal Material[] Materials;
            internal int Users;
            internal Bounds Glyphs;
        }

        /// <summary>
        /// A rune material with its undimmed colour and the Level mode and phase Animate applies to
        /// it.
        /// </summary>
        private sealed class Glow
        {
            internal Material Material;
            internal Color Base;
            internal int Mode;
            internal float Phase;
        }

        /// <summary>
        /// Compact look of an item: Tier 0..4, Element 3..8 or -1, Seed 0..2047, S0..S2 rune
        /// indices or -1, and whether the glyphs form a word.
        /// </summary>
        internal struct Mark
        {
            internal int Tier;
            internal int Element;
            internal int Seed;
            internal int S0;
            internal int S1;
            internal int S2;
            internal bool Word;
        }
    }
}
