using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Rune sockets and the Elder Runes that fit them, so a rare or legendary weapon or a suit of
    /// rare or legendary armour can carry a power that no smith adds.
    /// </summary>
    [HarmonyPatch]
    internal static class LootRunes
    {
        internal const string Key = "MP_Runes";

        /// <summary>Three sockets is the most any piece gets, and only a legendary, which is the top rung.</summary>
        internal const int Most = 3;

        /// <summary>The amber of a word set on a weapon or a piece of armour.</summary>
        private const string WordColour = "#ffd24a";

        /// <summary>The grey the sockets, the runes and the hints are written in.</summary>
        private const string Dim = "#a8a090";

        /// <summary>Whether rune sockets are on.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>Whether a socketed piece can be broken down for runestones and its runes.</summary>
        internal static Synced<bool> Salvage;

        private static int _parsedAge;
        private static bool _registered;
        private static int _built;

        /// <summary>Whether runes add to anything at all, which also needs the rarity gear it hangs off.</summary>
        internal static bool On { get { return LootRarity.On && Enabled != null && Enabled.Value; } }

        /// <summary>Whether runes drop, which also needs enchanting to be on.</summary>
        internal static bool Live { get { return On && Enchanting.On; } }

        /// <summary>Whether the bag can take a socketed piece back to pieces.</summary>
        internal static bool SalvageOn
        {
            get { return Enchanting.On && LootRarity.On && Salvage != null && Salvage.Value; }
        }

        // ------------------------------------------------------------------ the futhark

        /// <summary>
        /// One rune of the futhark. Its worths are a fraction, or points for the codes in <see cref="FlatCodes"/>.
        /// A weapon takes the weapon property and armour the guard property.
        /// </summary>
        internal sealed class Rune
        {
            internal string Code;
            internal string Title;

            /// <summary>Which land it drops in, 0 the Meadows up to 7 the Deep North.</summary>
            internal int Land;

            /// <summary>The aett it belongs to, 0 freyr, 1 heimdall, 2 tyr, which only colours it.</summary>
            internal int Aett;
            internal string Weapon;
            internal float WeaponWorth;
            internal string Guard;
            internal float GuardWorth;

            /// <summary>The rungs of the carving, each a chain of points in 0 to 1 across the icon, drawn over a disc.</summary>
            internal float[][] Strokes;

            internal GameObject Prefab;

            internal string Token { get { return Loc.Token("lrune_" + Code); } }
            internal string PrefabName { get { return "MP_ElderRune_" + Title; } }
        }

        private static Rune Make(string code, string title, int land, int aett, string weapon, float weaponWorth, string guard, float guardWorth, float[][] strokes)
        {
            return new Rune
            {
                Code = code, Title = title, Land = land, Aett = aett,
                Weapon = weapon, WeaponWorth = weaponWorth, Guard = guard, GuardWorth = guardWorth, Strokes = strokes,
            };
        }

        internal static readonly Rune[] All = new Rune[]
        {
            // Freyr's aett
            Make("fehu", "Fehu", 0, 0, "ls", 0.02f, "cw", 15f,
                new[] { new[] { 0.38f, 0.08f, 0.38f, 0.92f }, new[] { 0.38f, 0.60f, 0.72f, 0.88f }, new[] { 0.38f, 0.36f, 0.72f, 0.64f } }),
            Make("uruz", "Uruz", 0, 0, "brs", 0.04f, "hp", 10f,
                new[] { new[] { 0.30f, 0.08f, 0.30f, 0.92f, 0.70f, 0.68f, 0.70f, 0.08f } }),
            Make("thurisaz", "Thurisaz", 6, 0, "bos", 0.08f, "thn", 0.10f,
                new[] { new[] { 0.36f, 0.08f, 0.36f, 0.92f }, new[] { 0.36f, 0.72f, 0.68f, 0.50f, 0.36f, 0.28f } }),
            Make("ansuz", "Ansuz", 5, 0, "sdm", 0.08f, "erg", 0.08f,
                new[] { new[] { 0.36f, 0.08f, 0.36f, 0.92f }, new[] { 0.36f, 0.92f, 0.68f, 0.70f }, new[] { 0.36f, 0.68f, 0.68f, 0.46f } }),
            Make("raido", "Raido", 0, 0, "atk", 0.03f, "sta", 10f,
                new[] { new[] { 0.34f, 0.08f, 0.34f, 0.92f }, new[] { 0.34f, 0.92f, 0.68f, 0.72f, 0.34f, 0.52f, 0.70f, 0.08f } }),
            Make("kaunan", "Kaunan", 1, 0, "crd", 0.10f, "rst", 0.10f,
                new[] { new[] { 0.68f, 0.82f, 0.34f, 0.50f, 0.68f, 0.18f } }),
            Make("gebo", "Gebo", 1, 0, "ecs", 0.05f, "skl", 0.04f,
                new[] { new[] { 0.24f, 0.86f, 0.76f, 0.14f }, new[] { 0.76f, 0.86f, 0.24f, 0.14f } }),
            Make("wunjo", "Wunjo", 1, 0, "crc", 0.02f, "srg", 0.05f,
                new[] { new[] { 0.36f, 0.08f, 0.36f, 0.92f }, new[] { 0.36f, 0.92f, 0.68f, 0.72f, 0.36f, 0.52f } }),
            // Heimdall's aett
            Make("hagalaz", "Hagalaz", 2, 1, "exe", 0.06f, "thn", 0.06f,
                new[] { new[] { 0.30f, 0.08f, 0.30f, 0.92f }, new[] { 0.70f, 0.08f, 0.70f, 0.92f }, new[] { 0.30f, 0.64f, 0.70f, 0.40f } }),
            Make("naudiz", "Naudiz", 2, 1, "ls", 0.03f, "hrg", 0.06f,
                new[] { new[] { 0.50f, 0.08f, 0.50f, 0.92f }, new[] { 0.28f, 0.64f, 0.72f, 0.40f } }),
            Make("isa", "Isa", 3, 1, "drw", 0.05f, "blk", 0.06f,
                new[] { new[] { 0.50f, 0.08f, 0.50f, 0.92f } }),
            Make("jera", "Jera", 4, 1, "atk", 0.04f, "srg", 0.07f,
                new[] { new[] { 0.46f, 0.90f, 0.24f, 0.66f, 0.46f, 0.42f }, new[] { 0.54f, 0.58f, 0.76f, 0.34f, 0.54f, 0.10f } }),
            Make("eihwaz", "Eihwaz", 3, 1, "crc", 0.03f, "fal", 0.25f,
                new[] { new[] { 0.50f, 0.08f, 0.50f, 0.92f }, new[] { 0.50f, 0.92f, 0.74f, 0.72f }, new[] { 0.50f, 0.08f, 0.26f, 0.28f } }),
            Make("perth", "Perth", 5, 1, "crd", 0.15f, "eit", 15f,
                new[] { new[] { 0.32f, 0.08f, 0.32f, 0.92f }, new[] { 0.32f, 0.92f, 0.60f, 0.66f, 0.76f, 0.84f }, new[] { 0.32f, 0.08f, 0.60f, 0.34f, 0.76f, 0.16f } }),
            Make("algiz", "Algiz", 3, 1, "bos", 0.05f, "avd", 0.02f,
                new[] { new[] { 0.50f, 0.08f, 0.50f, 0.92f }, new[] { 0.50f, 0.52f, 0.22f, 0.86f }, new[] { 0.50f, 0.52f, 0.78f, 0.86f } }),
            Make("sowilo", "Sowilo", 6, 1, "crc", 0.04f, "hp", 20f,
                new[] { new[] { 0.68f, 0.92f, 0.32f, 0.62f, 0.68f, 0.38f, 0.32f, 0.08f } }),
            // Tyr's aett
            Make("tiwaz", "Tiwaz", 6, 2, "crd", 0.20f, "blk", 0.10f,
                new[] { new[] { 0.50f, 0.08f, 0.50f, 0.92f }, new[] { 0.22f, 0.64f, 0.50f, 0.92f, 0.78f, 0.64f } }),
            Make("berkanan", "Berkanan", 4, 2, "ls", 0.03f, "hrg", 0.08f,
                new[] { new[] { 0.34f, 0.08f, 0.34f, 0.92f }, new[] { 0.34f, 0.92f, 0.68f, 0.71f, 0.34f, 0.50f, 0.68f, 0.29f, 0.34f, 0.08f } }),
            Make("ehwaz", "Ehwaz", 4, 2, "brs", 0.06f, "run", 0.08f,
                new[] { new[] { 0.28f, 0.08f, 0.28f, 0.92f }, new[] { 0.72f, 0.08f, 0.72f, 0.92f }, new[] { 0.28f, 0.92f, 0.50f, 0.64f, 0.72f, 0.92f } }),
            Make("mannaz", "Mannaz", 5, 2, "exe", 0.08f, "skl", 0.06f,
                new[] { new[] { 0.28f, 0.08f, 0.28f, 0.92f }, new[] { 0.72f, 0.08f, 0.72f, 0.92f }, new[] { 0.28f, 0.92f, 0.72f, 0.56f }, new[] { 0.72f, 0.92f, 0.28f, 0.56f } }),
            Make("laguz", "Laguz", 2, 2, "sdm", 0.05f, "erg", 0.06f,
                new[] { new[] { 0.40f, 0.08f, 0.40f, 0.92f }, new[] { 0.40f, 0.92f, 0.70f, 0.66f } }),
            Make("ingwaz", "Ingwaz", 7, 2, "ecs", 0.10f, "eit", 25f,
                new[] { new[] { 0.50f, 0.82f, 0.76f, 0.50f, 0.50f, 0.18f, 0.24f, 0.50f, 0.50f, 0.82f } }),
            Make("dagaz", "Dagaz", 7, 2, "atk", 0.06f, "sta", 25f,
                new[] { new[] { 0.20f, 0.12f, 0.20f, 0.88f }, new[] { 0.80f, 0.12f, 0.80f, 0.88f }, new[] { 0.20f, 0.88f, 0.80f, 0.12f, 0.80f, 0.88f, 0.20f, 0.12f } }),
            Make("othala", "Othala", 7, 2, "ls", 0.04f, "hp", 25f,
                new[] { new[] { 0.28f, 0.66f, 0.50f, 0.92f, 0.72f, 0.66f }, new[] { 0.72f, 0.66f, 0.28f, 0.12f }, new[] { 0.28f, 0.66f, 0.72f, 0.12f } }),
        };

        // ------------------------------------------------------------------ the words they make

        /// <summary>
        /// One set word: the runes in cut order and the bundle it adds. <see cref="Power"/> marks a word
        /// that also names a power of its own in the tooltip.
        /// </summary>
        internal sealed class Word
        {
            internal string Code;
            internal string[] Runes;
            internal bool OnWeapon;
            internal string[] Codes;   // the keys the bundle adds
            internal float[] Worths;
            internal bool Power;
        }

        private static Word Speak(string code, bool onWeapon, bool power, string[] runes, string[] codes, float[] worths)
        {
            return new Word { Code = code, OnWeapon = onWeapon, Power = power, Runes = runes, Codes = codes, Worths = worths };
        }

        internal static readonly Word[] Words = new Word[]
        {
            // on a weapon
            Speak("victory",   true,  true,
                new[] { "tiwaz", "sowilo" }, new[] { "crc", "crd" }, new[] { 0.05f, 0.20f }),
            Speak("wildhunt",  true,  true,
                new[] { "raido", "ehwaz" }, new[] { "atk", "drw" }, new[] { 0.06f, 0.06f }),
            Speak("fenrir",    true,  true,
                new[] { "uruz", "thurisaz", "hagalaz" }, new[] { "brs", "exe" }, new[] { 0.10f, 0.10f }),
            Speak("dawn",      true,  true,
                new[] { "dagaz", "sowilo", "kaunan" }, new[] { "crd", "bos" }, new[] { 0.15f, 0.08f }),
            Speak("bloodoath", true,  false,
                new[] { "naudiz", "uruz" }, new[] { "ls", "brs" }, new[] { 0.05f, 0.05f }),
            Speak("allfather", true,  false,
                new[] { "ansuz", "perth" }, new[] { "sdm", "ecs" }, new[] { 0.10f, 0.10f }),
            Speak("giantsbane",true,  false,
                new[] { "thurisaz", "tiwaz", "ingwaz" }, new[] { "bos", "crc", "crd" }, new[] { 0.15f, 0.04f, 0.10f }),
            // on armour
            Speak("hearthward",false, true,
                new[] { "algiz", "eihwaz", "othala" }, new[] { "hp", "blk" }, new[] { 30f, 0.10f }),
            Speak("rimewall",  false, true,
                new[] { "isa", "hagalaz" }, new[] { "blk", "thn" }, new[] { 0.12f, 0.08f }),
            Speak("mending",   false, true,
                new[] { "berkanan", "laguz", "jera" }, new[] { "hrg", "srg" }, new[] { 0.10f, 0.06f }),
            Speak("valhalla",  false, true,
                new[] { "ingwaz", "dagaz", "othala" }, new[] { "hp", "avd" }, new[] { 40f, 0.03f }),
            Speak("longroad",  false, false,
                new[] { "raido", "fehu" }, new[] { "cw", "run", "sta" }, new[] { 40f, 0.10f, 15f }),
            Speak("kinship",   false, false,
                new[] { "mannaz", "wunjo" }, new[] { "skl", "rst" }, new[] { 0.08f, 0.25f }),
            Speak("stillwater",false, false,
                new[] { "laguz", "isa" }, new[] { "eit", "erg", "fal" }, new[] { 25f, 0.10f, 0.40f }),
        };

        private static readonly Dictionary<string, Rune> ByCode = new Dictionary<string, Rune>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Rune> ByToken = new Dictionary<string, Rune>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string[]> Parsed = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, SlotMemo> Memos = new ConditionalWeakTable<ItemDrop.ItemData, SlotMemo>();
        private static readonly ConditionalWeakTable<Player, Sheet> Sheets = new ConditionalWeakTable<Player, Sheet>();
        private static readonly string[] Bare = new string[0];
        private static readonly List<Word> Found = new List<Word>(4);
        private static readonly List<Rune> Pool = new List<Rune>(24);

        /// <summary>
        /// The keys a flat number is written with, so the tooltip writes them as points and not as a percent.
        /// </summary>
        private static readonly string[] FlatCodes = { "hp", "sta", "eit", "cw" };

        private static readonly string[] AettColours = { "#ffb347", "#7fd6ff", "#ff6b5a" };

        /// <summary>The words a player's equipped gear speaks, gathered once a frame.</summary>
        private sealed class Sheet
        {
            internal int Frame = -1;
            internal readonly HashSet<string> Words = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>The slots last read off a piece, and what they were read from.</summary>
        private sealed class SlotMemo
        {
            public string Raw;
            public int Rolled;
            public int Parsed;
            public string[] Slots;
        }

        internal static Rune Find(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            if (ByCode.Count == 0)
            {
                foreach (Rune r in All)
                {
                    ByCode[r.Code] = r;
                }
            }
            Rune rune;
            ByCode.TryGetValue(code, out rune);
            return rune;
        }

        /// <summary>Which rune a loose runestone is, from its name.</summary>
        internal static Rune RuneOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name))
            {
                return null;
            }
            if (ByToken.Count == 0)
            {
                foreach (Rune r in All)
                {
                    ByToken[r.Token] = r;
                }
            }
            Rune rune;
            ByToken.TryGetValue(item.m_shared.m_name, out rune);
            return rune;
        }

        internal static string NameOf(string code)
        {
            Rune rune = Find(code);
            return rune != null ? Loc.T("lrune_" + rune.Code) : (code ?? "");
        }

        internal static string Colour(Rune rune)
        {
            return AettColours[Mathf.Clamp(rune == null ? 0 : rune.Aett, 0, AettColours.Length - 1)];
        }

        internal static string Painted(string code)
        {
            Rune rune = Find(code);
            return rune == null ? (code ?? "") : "<color=" + Colour(rune) + ">" + NameOf(code) + "</color>";
        }

        // ------------------------------------------------------------------ registration

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            LootMarks.Adders += AddWorth;

            string icon = FirstBase();
            if (icon == null)
            {
                Plugin.Log.LogWarning("Could not find a stone to build the elder runes from, so no rune will drop. Rune sockets still show.");
                return;
            }
            for (int i = 0; i < All.Length; i++)
            {
                Rune rune = All[i];
                try
                {
                    Color colour;
                    ItemConfig config = new ItemConfig
                    {
                        Name = rune.Token,
                        Description = Loc.Token("lrune_" + rune.Code + "_desc"),
                        Amount = 1,
                        Enabled = false,   // no recipe; runes only drop
                        StackSize = 50,
                        Weight = 0.1f,
                        Icon = LootRunesArt.Draw(rune.Title, rune.Strokes,
                            ColorUtility.TryParseHtmlString(Colour(rune), out colour) ? colour : Color.white, i + 1),
                    };
                    CustomItem custom = new CustomItem(rune.PrefabName, icon, config);
                    if (!ItemManager.Instance.AddItem(custom))
                    {
                        Plugin.Log.LogWarning("The rune " + rune.Title + " could not be added to the game.");
                        continue;
                    }
                    rune.Prefab = custom.ItemPrefab;
                    ItemDrop drop = custom.ItemPrefab != null ? custom.ItemPrefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        drop.m_itemData.m_shared.m_maxStackSize = 50;
                        drop.m_itemData.m_shared.m_weight = 0.1f;
                        drop.m_itemData.m_shared.m_teleportable = true;
                    }
                    _built++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("The rune " + rune.Title + " could not be made: " + ex.Message);
                }
            }
            Plugin.Log.LogInfo("Registered " + _built + " elder runes for rune sockets.");
        }

        /// <summary>Which stone the runes borrow a model from, since each rune is drawn on top of it.</summary>
        private static string FirstBase()
        {
            string[] tried = { "Flint", "Thunderstone", "Stone" };
            foreach (string name in tried)
            {
                if (PrefabManager.Instance.GetPrefab(name) != null)
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// The sockets a piece is born with, which is the piece's own place on the rarity ladder: the
        /// sockets name the rung, so a player knows how good a piece is before they know what it does.
        /// </summary>
        internal static int SocketsFor(int tier)
        {
            // Tier 4 and above gives three sockets, 3 gives two, 2 gives one and anything lower
            // none.
            if (tier >= 4) return 3;
            if (tier == 3) return 2;
            return tier == 2 ? 1 : 0;
        }

        /// <summary>The sockets a piece was born with, which lasts and never changes after.</summary>
        private static int Rolled(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || !LootRarity.CanCarry(item) || SupporterLegendaries.Is(item))
            {
                return 0;
            }
            return SocketsFor(LootRarity.TierOf(item));
        }

        // ------------------------------------------------------------------ slots and their memo

        /// <summary>
        /// The runes a piece has fitted, read once per (piece, stored string, sockets) and served from a memo
        /// after.
        /// </summary>
        internal static string[] Slots(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return Bare;
            }
            string raw = null;
            if (item.m_customData != null)
            {
                item.m_customData.TryGetValue(Key, out raw);
            }
            int rolled = Rolled(item);
            if (string.IsNullOrEmpty(raw) && rolled == 0)
            {
                return Bare;
            }
            SlotMemo memo = Memos.GetOrCreateValue(item);
            // The memo is only trusted when it was read from the very same string instance, the
            // same rolled count and the same cache age; a changed string, a tier change or a
            // cleared cache all force a fresh read.
            if (memo.Slots != null && ReferenceEquals(memo.Raw, raw) && memo.Rolled == rolled && memo.Parsed == _parsedAge)
            {
                return memo.Slots;
            }
            // Keyed by the string and the sockets, so two pieces of one item share one array. The array is
            // handed out and shared and must never be written: Put and Pull copy before they edit.
            string key = raw + "#" + rolled.ToString(CultureInfo.InvariantCulture);
            string[] from;
            if (Parsed.TryGetValue(key, out from))
            {
                memo.Raw = raw;
                memo.Rolled = rolled;
                memo.Parsed = _parsedAge;
                memo.Slots = from;
                return from;
            }
            int stored = 0;
            string[] runes = null;
            if (!string.IsNullOrEmpty(raw))
            {
                int bar = raw.IndexOf('|');
                // The stored form is "<count>|<code>,<code>,..."; a string with no bar, a bar at
                // the start or a count that does not parse is read as holding nothing, and every
                // socket starts empty.
                if (bar > 0 && int.TryParse(raw.Substring(0, bar), NumberStyles.Integer, CultureInfo.InvariantCulture, out stored))
                {
                    runes = raw.Substring(bar + 1).Split(',');
                }
                else
                {
                    stored = 0;
                }
            }

            // The socket count is the larger of what was stored and what the rarity gives, capped
            // at three, so a piece never loses sockets it was written with, e.g. stored 2 and
            // rolled 1 gives 2, stored 5 gives 3.
            int count = Mathf.Clamp(Mathf.Max(stored, rolled), 0, 3);
            string[] slots = new string[count];
            for (int i = 0; i < count; i++)
            {
                // A code the futhark does not know, or a slot beyond the stored list, becomes an
                // empty socket, so later lookups only ever meet a known code or "".
                slots[i] = runes != null && i < runes.Length && Find(runes[i]) != null ? runes[i] : "";
            }
            // Past 512 entries the whole cache is dropped and the age is raised, which makes every
            // memo pointing at an old array read again instead of keeping a stale one.
            if (Parsed.Count > 512)
            {
                Parsed.Clear();   // a raid mints many pieces and holds onto none of the strings
                _parsedAge++;
            }
            Parsed[key] = slots;
            memo.Raw = raw;
            memo.Rolled = rolled;
            memo.Parsed = _parsedAge;
            memo.Slots = slots;
            return slots;
        }

        internal static int Filled(string[] slots)
        {
            int filled = 0;
            foreach (string code in slots)
            {
                if (!string.IsNullOrEmpty(code))
                {
                    filled++;
                }
            }
            return filled;
        }

        private static void Store(ItemDrop.ItemData item, string[] slots)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }
            // Writes e.g. "3|fehu,,tiwaz" for three sockets with the middle one empty; empty
            // sockets keep their place so indices stay stable.
            item.m_customData[Key] = slots.Length.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", slots);
            LootMarks.Touch();
        }

        /// <summary>Fit the rune in a socket. The caller takes the rune out of the bag.</summary>
        internal static bool Put(ItemDrop.ItemData item, int index, string code)
        {
            string[] slots = Slots(item);
            if (index < 0 || index >= slots.Length || !string.IsNullOrEmpty(slots[index]) || Find(code) == null)
            {
                return false;
            }
            // The array from Slots is shared with every piece of the same string, so it is copied
            // before a socket is set.
            string[] next = (string[])slots.Clone();
            next[index] = code;
            Store(item, next);
            return true;
        }

        /// <summary>Lever a rune back out of a socket and return its code, null if there was none to pull.</summary>
        internal static string Pull(ItemDrop.ItemData item, int index)
        {
            string[] slots = Slots(item);
            if (index < 0 || index >= slots.Length || string.IsNullOrEmpty(slots[index]))
            {
                return null;
            }
            string code = slots[index];
            // Copied for the same reason as in Put: the cached array must stay untouched.
            string[] next = (string[])slots.Clone();
            next[index] = "";
            Store(item, next);
            return code;
        }

        /// <summary>Whether a piece is a weapon, which decides which of a rune's two properties it gives.</summary>
        internal static bool WeaponSide(ItemDrop.ItemData item)
        {
            return (LootMarks.FitOf(item) & LootMarks.Fit.Weapon) != 0;
        }

        // ------------------------------------------------------------------ the words

        /// <summary>The words a piece is cut for, left in cut order. The arrays are shared; read and move on.</summary>
        internal static List<Word> WordsOn(ItemDrop.ItemData item, string[] slots, List<Word> into)
        {
            into.Clear();
            // No word is shorter than two runes, so one socket or none can never speak a word.
            if (slots.Length < 2)
            {
                return into;
            }
            bool weapon = WeaponSide(item);
            foreach (Word word in Words)
            {
                if (word.OnWeapon != weapon || word.Runes.Length > slots.Length)
                {
                    continue;
                }
                // Each word is matched as a run of adjacent sockets in cut order; the first
                // matching window is enough and the word is added once.
                for (int at = 0; at + word.Runes.Length <= slots.Length; at++)
                {
                    bool match = true;
                    for (int i = 0; i < word.Runes.Length; i++)
                    {
                        if (slots[at + i] != word.Runes[i])
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        // Found and the caller's list are reused, so the words returned here are
                        // only valid until the next call with the same list.
                        into.Add(word);
                        break;
                    }
                }
            }
            return into;
        }

        /// <summary>The rune that would go on toward a word that can still be finished, or nothing if none can.</summary>
        private static string NextFor(Word word, string[] slots)
        {
            string next = null;
            // Only a window with at least one right rune already in place and no wrong rune
            // counts; an all-empty window gives no hint, so a hint is never offered for a word not
            // yet begun.
            for (int at = 0; at + word.Runes.Length <= slots.Length; at++)
            {
                int have = 0;
                bool clash = false;
                string take = null;
                for (int i = 0; i < word.Runes.Length; i++)
                {
                    string here = slots[at + i];
                    if (string.IsNullOrEmpty(here))
                    {
                        if (take == null)
                        {
                            // The hint names the first empty spot in the window, not necessarily
                            // the rune next to one already fitted, e.g. "_ sowilo" for victory
                            // hints tiwaz.
                            take = word.Runes[i];   // the first one still to be done in this window
                        }
                        continue;
                    }
                    if (here == word.Runes[i])
                    {
                        have++;
                    }
                    else
                    {
                        clash = true;
                        break;
                    }
                }
                if (!clash && have > 0 && take != null)
                {
                    next = take;
                    break;
                }
            }
            return next;
        }

        /// <summary>
        /// Whether a word is spoken by the gear a player has equipped, or whether any word is when none is
        /// named. Gathered once a frame.
        /// </summary>
        internal static bool Speaks(Player player, string word)
        {
            if (!On || player == null)
            {
                return false;
            }
            Sheet sheet = Sheets.GetOrCreateValue(player);
            int frame = Time.frameCount;
            // The sheet is rebuilt at most once per frame per player, so many calls in a frame
            // cost one pass over the bag.
            if (sheet.Frame != frame)
            {
                sheet.Frame = frame;
                sheet.Words.Clear();
                Inventory inventory = player.GetInventory();
                if (inventory != null)
                {
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (item == null || !item.m_equipped)
                        {
                            continue;
                        }
                        string[] slots = Slots(item);
                        if (slots.Length < 2)
                        {
                            continue;
                        }
                        // WordsOn fills the shared Found list; the codes are copied into the sheet
                        // straight away, before anything else reuses it.
                        foreach (Word heard in WordsOn(item, slots, Found))
                        {
                            sheet.Words.Add(heard.Code);
                        }
                    }
                }
            }
            return word != null ? sheet.Words.Contains(word) : sheet.Words.Count > 0;
        }

        // ------------------------------------------------------------------ what fitting it does

        /// <summary>What every rune and word on the equipped gear adds, into the sums keyed by property.</summary>
        private static void AddWorth(Player player, Dictionary<string, float> sums)
        {
            if (!On || player == null)
            {
                return;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_equipped)
                {
                    continue;
                }
                string[] slots = Slots(item);
                if (slots.Length == 0)
                {
                    continue;
                }
                bool weapon = WeaponSide(item);
                foreach (string code in slots)
                {
                    Rune rune = Find(code);
                    if (rune != null)
                    {
                        // A weapon adds the rune's weapon property and anything else its guard
                        // property; worths are fractions, or points for the codes in FlatCodes.
                        LootMarks.Give(sums, weapon ? rune.Weapon : rune.Guard, weapon ? rune.WeaponWorth : rune.GuardWorth);
                    }
                }
                foreach (Word word in WordsOn(item, slots, Found))
                {
                    for (int i = 0; i < word.Codes.Length; i++)
                    {
                        LootMarks.Give(sums, word.Codes[i], word.Worths[i]);
                    }
                }
            }
        }

        /// <summary>A property's number with its sign, as points or as a percent.</summary>
        internal static string Amount(string code, float worth)
        {
            if (Array.IndexOf(FlatCodes, code) >= 0)
            {
                // Flat codes round to whole points, e.g. 15 gives "+15".
                return "+" + Mathf.RoundToInt(worth).ToString(CultureInfo.InvariantCulture);
            }
            float percent = worth * 100f;
            // A whole percent is written without decimals, e.g. 0.10 gives "+10%", and otherwise
            // to one place, e.g. 0.025 gives "+2.5%"; Approximately keeps float noise such as
            // 9.9999 from showing as 10.0.
            string number = Mathf.Approximately(percent, Mathf.Round(percent))
                ? Mathf.RoundToInt(percent).ToString(CultureInfo.InvariantCulture)
                : percent.ToString("0.#", CultureInfo.InvariantCulture);
            return "+" + number + "%";
        }

        internal static string Power(string code, float worth)
        {
            return Loc.T("lrune_c_" + code, Amount(code, worth));
        }

        internal static string WordBundle(Word word)
        {
            List<string> parts = new List<string>(word.Codes.Length);
            for (int i = 0; i < word.Codes.Length; i++)
            {
                parts.Add(Power(word.Codes[i], word.Worths[i]));
            }
            return string.Join(", ", parts.ToArray());
        }

        internal static string WordName(Word word)
        {
            return Loc.T("lrune_w_" + word.Code);
        }

        // ------------------------------------------------------------------ the tooltip

        /// <summary>
        /// Every line a socketed piece adds: its sockets and what fills them, the words it speaks, and up to
        /// two words it could still be cut for.
        /// </summary>
        internal static void Describe(ItemDrop.ItemData item, StringBuilder text)
        {
            string[] slots = Slots(item);
            if (slots.Length == 0)
            {
                return;
            }
            bool weapon = WeaponSide(item);
            text.Append('\n');
            text.Append("<color=").Append(Dim).Append('>').Append(Loc.T("lrune_tip_sockets", Filled(slots), slots.Length)).Append("</color>");
            foreach (string code in slots)
            {
                Rune rune = Find(code);
                text.Append('\n');
                if (rune == null)
                {
                    text.Append("<color=").Append(Dim).Append(">  ").Append(Loc.T("lrune_tip_empty")).Append("</color>");
                    continue;
                }
                text.Append("  ").Append(Painted(rune.Code)).Append(": ")
                    .Append(weapon ? Power(rune.Weapon, rune.WeaponWorth) : Power(rune.Guard, rune.GuardWorth));
            }
            // A fresh list is used here, since spoken is still read in the hint loop below after
            // other calls could refill Found.
            List<Word> spoken = WordsOn(item, slots, new List<Word>(2));
            foreach (Word word in spoken)
            {
                text.Append('\n');
                text.Append("<color=").Append(WordColour).Append('>').Append(Loc.T("lrune_tip_word", WordName(word), WordBundle(word))).Append("</color>");
                if (word.Power)
                {
                    text.Append('\n');
                    text.Append("<color=").Append(WordColour).Append(">  ").Append(Loc.T("lrune_w_" + word.Code + "_power")).Append("</color>");
                }
            }
            // The words that can still be finished, at most two.
            int shown = 0;
            foreach (Word word in Words)
            {
                // Spoken words are skipped and no more than two hints are shown.
                if (shown >= 2 || word.OnWeapon != weapon || word.Runes.Length > slots.Length || spoken.Contains(word))
                {
                    continue;
                }
                string want = NextFor(word, slots);
                if (want == null)
                {
                    continue;
                }
                shown++;
                text.Append('\n');
                text.Append("<color=").Append(Dim).Append('>').Append(Loc.T("lrune_tip_hint", WordName(word), NameOf(want))).Append("</color>");
            }
        }

        /// <summary>
        /// The rune item itself and a socketed piece both get their lines here. A failure leaves the tooltip
        /// as it was.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
        })]
        [HarmonyPriority(Priority.Low)]
        private static void TellTheSockets(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // The appending form of the tooltip is left alone, so the lines are added once only.
            if (appending || !On || item == null || item.m_shared == null)
            {
                return;
            }
            try
            {
                // A loose rune gets both its properties and where it can be set, and no socket
                // lines.
                Rune loose = RuneOf(item);
                StringBuilder text = new StringBuilder(__result ?? "");
                if (loose != null)
                {
                    text.Append('\n');
                    text.Append("<color=").Append(Colour(loose)).Append('>').Append(Loc.T("lrune_tip_weapon", Power(loose.Weapon, loose.WeaponWorth))).Append("</color>");
                    text.Append('\n');
                    text.Append("<color=").Append(Colour(loose)).Append('>').Append(Loc.T("lrune_tip_armour", Power(loose.Guard, loose.GuardWorth))).Append("</color>");
                    text.Append('\n');
                    text.Append("<color=").Append(Dim).Append('>').Append(Loc.T("lrune_tip_set_at")).Append("</color>");
                    __result = text.ToString();
                    return;
                }
                if (Slots(item).Length == 0)
                {
                    return;
                }
                Describe(item, text);
                __result = text.ToString();
            }
            catch (Exception ex)
            {
                Plugin.Detail("Rune sockets: the tooltip lines could not be written: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ drops and levels

        /// <summary>
        /// Which land a spot is in by its biome, from 0 the Meadows to 7 the Deep North. A spot nothing
        /// names counts as the Meadows.
        /// </summary>
        private static int LandAt(Vector3 at)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(at);
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: case Heightmap.Biome.Ocean: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0;
            }
        }

        /// <summary>Chance per kill by land, before the creature's level raises it.</summary>
        private static readonly float[] LandChance = { 0.030f, 0.030f, 0.025f, 0.025f, 0.020f, 0.020f, 0.015f, 0.015f };

        /// <summary>A random rune of one land, or of that land and every easier one when <paramref name="upTo"/> is set.</summary>
        private static Rune PickIn(int land, bool upTo)
        {
            Pool.Clear();
            foreach (Rune r in All)
            {
                if (r.Prefab == null)
                {
                    continue;
                }
                if (upTo ? r.Land <= land : r.Land == land)
                {
                    Pool.Add(r);
                }
            }
            return Pool.Count > 0 ? Pool[UnityEngine.Random.Range(0, Pool.Count)] : null;
        }

        /// <summary>Bosses of ours that the game does not mark as bosses.</summary>
        private static readonly HashSet<string> OurBosses = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_Vordr", "MP_Gravejarl", "MP_RedOne", "MP_Ulfarr", "MP_Hraevengr", "MP_Bokr", "MP_Thogn", "MP_Mosskin",
        };

        private static bool IsBoss(Character who)
        {
            return who.IsBoss() || OurBosses.Contains(Utils.GetPrefabName(who.gameObject));
        }

        /// <summary>
        /// Rune drops, added to each creature's own drop list: a boss drops one to three runes, any other
        /// creature one by chance.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void RunesFromCreatures(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __instance == null || !Live || _built == 0)
            {
                return;
            }
            try
            {
                Character character = __instance.GetComponent<Character>();
                if (character == null || character.IsPlayer() || character.IsTamed())
                {
                    return;
                }
                int land = LandAt(character.transform.position);
                if (IsBoss(character))
                {
                    // Range with ints excludes the top, so a boss drops one to three runes.
                    int howMany = UnityEngine.Random.Range(1, 4);
                    for (int i = 0; i < howMany; i++)
                    {
                        // Six times in ten the pick is from the boss's own land, otherwise from
                        // that land or any easier one; if the own land has no built rune the wider
                        // pool is tried.
                        Rune pick = PickIn(land, UnityEngine.Random.value >= 0.6f) ?? PickIn(land, true);
                        if (pick != null)
                        {
                            __result.Add(new KeyValuePair<GameObject, int>(pick.Prefab, 1));
                        }
                    }
                    return;
                }
                // Each level above the first adds half the land chance, e.g. 0.03 in the Meadows
                // at level 3 gives 0.03 × 2 = 0.06.
                float chance = LandChance[Mathf.Clamp(land, 0, LandChance.Length - 1)] * (1f + 0.5f * Mathf.Max(0, character.GetLevel() - 1));
                if (UnityEngine.Random.value < chance)
                {
                    Rune pick = PickIn(land, false);
                    if (pick != null)
                    {
                        __result.Add(new KeyValuePair<GameObject, int>(pick.Prefab, 1));
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Detail("Rune sockets: a rune drop was skipped: " + ex.Message);
            }
        }

        /// <summary>What taking a rune out costs: one more than a reseal.</summary>
        internal static int TakePrice { get { return Enchanting.RerollPrice + 1; } }

        /// <summary>How many runestones breaking a piece of each rarity gives.</summary>
        internal static int Yield(int tier)
        {
            // Each rung doubles the yield from uncommon up, e.g. tier 3 gives 4 and tier 4 gives
            // 8; a tier below 1 gives nothing and cannot be broken.
            switch (Mathf.Clamp(tier, 0, 4))
            {
                case 1: return 1;
                case 2: return 2;
                case 3: return 4;
                case 4: return 8;
                default: return 0;
            }
        }

        /// <summary>How many of each rune the player is carrying.</summary>
        internal static List<Carry> Carried(Player player)
        {
            List<Carry> carried = new List<Carry>();
            if (player?.GetInventory() == null)
            {
                return carried;
            }
            foreach (Rune rune in All)
            {
                int have = Enchanting.Have(player, rune.Token);
                if (have > 0)
                {
                    carried.Add(new Carry { Rune = rune, Count = have });
                }
            }
            return carried;
        }
        internal sealed class Carry { internal Rune Rune; internal int Count; }

        // ------------------------------------------------------------------ the socketing itself

        private static void Refuse(Player player, Transform where, string text)
        {
            EnchantEffects.Refused(player, where);
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>The checks every action at the table shares.</summary>
        private static bool Ready(Player player, ItemDrop.ItemData item, out Transform where)
        {
            where = null;
            if (player == null || item == null || item.m_shared == null)
            {
                return false;
            }
            CraftingStation table = Enchanting.AtTable(player);
            if (table == null)
            {
                Refuse(player, null, Loc.T("rarity_enchant_no_table"));
                return false;
            }
            where = table.transform;
            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item))
            {
                Refuse(player, where, Loc.T("ench_not_in_bag"));
                return false;
            }
            // A named legendary cannot be changed.
            Legend named = SupporterLegendaries.Of(item);
            if (named != null)
            {
                Refuse(player, where, Loc.T("legend_enchant_refused", SupporterLegendaries.NameOf(named)));
                return false;
            }
            return true;
        }

        /// <summary>Put items in the bag, dropping what does not fit in front of the player.</summary>
        private static void Hand(Player player, GameObject prefab, int amount)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Inventory inventory = player.GetInventory();
            if (drop == null || drop.m_itemData?.m_shared == null || inventory == null)
            {
                return;
            }
            // Items are added a stack at a time, and whatever the bag cannot take is dropped one
            // step in front of the player at chest height.
            int cap = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int step = Mathf.Min(amount, cap);
                amount -= step;
                if (inventory.CanAddItem(prefab, step) && inventory.AddItem(prefab, step))
                {
                    continue;
                }
                ItemDrop.ItemData loose = drop.m_itemData.Clone();
                loose.m_dropPrefab = prefab;
                loose.m_stack = step;
                ItemDrop.DropItem(loose, step,
                    player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>
        /// Fit a rune from the bag into an empty socket, spending one of it, and announce any word the new
        /// rune completes.
        /// </summary>
        internal static bool SetRune(Player player, ItemDrop.ItemData item, int index, string code)
        {
            Transform where;
            if (!On || !Ready(player, item, out where))
            {
                return false;
            }
            Rune want = Find(code);
            string[] slots = Slots(item);
            if (index < 0 || index >= slots.Length)
            {
                Refuse(player, where, Loc.T("lrune_why_no_sockets"));
                return false;
            }
            if (!string.IsNullOrEmpty(slots[index]))
            {
                Refuse(player, where, Loc.T("lrune_socket_taken"));
                return false;
            }
            if (want == null || Enchanting.Have(player, want.Token) <= 0)
            {
                Refuse(player, where, Loc.T("lrune_need_rune", NameOf(code)));
                return false;
            }
            // The words before the change are copied out, because WordsOn fills the given list and
            // only newly spoken words should be announced.
            List<Word> before = new List<Word>(WordsOn(item, slots, new List<Word>(2)));
            // Put re-checks the socket and the code, so the rune is spent only once it has truly
            // been fitted.
            if (!Put(item, index, code))
            {
                Refuse(player, where, Loc.T("lrune_socket_taken"));
                return false;
            }
            Enchanting.Spend(player, want.Token, 1);
            LootMarks.Forget(player);
            EnchantEffects.Rerolled(player, where);
            RarityGlow.Flourish(where.position, item);
            player.Message(MessageHud.MessageType.Center, Loc.T("lrune_set_done", NameOf(code)));
            foreach (Word word in WordsOn(item, Slots(item), new List<Word>(2)))
            {
                if (!before.Contains(word))
                {
                    EnchantEffects.Raised(player, where, 4);
                    player.Message(MessageHud.MessageType.Center, Loc.T("lrune_word_spoken", WordName(word)));
                }
            }
            return true;
        }

        /// <summary>
        /// Take the rune out, paying stones the way a reseal does and giving the rune back to be fitted
        /// again somewhere else.
        /// </summary>
        internal static bool TakeRune(Player player, ItemDrop.ItemData item, int index)
        {
            Transform where;
            if (!On || !Ready(player, item, out where))
            {
                return false;
            }
            string[] slots = Slots(item);
            if (index < 0 || index >= slots.Length || string.IsNullOrEmpty(slots[index]))
            {
                Refuse(player, where, Loc.T("lrune_socket_bare"));
                return false;
            }
            int price = TakePrice;
            if (Enchanting.Afford(player) < price)
            {
                Refuse(player, where, Loc.Plural("rarity_enchant_need", price));
                return false;
            }
            // The stones are spent only after the rune has been pulled, so a failed pull costs
            // nothing.
            string code = Pull(item, index);
            Rune rune = Find(code);
            if (rune == null)
            {
                Refuse(player, where, Loc.T("lrune_socket_bare"));
                return false;
            }
            Enchanting.Spend(player, Enchanting.StoneToken, price);
            Hand(player, rune.Prefab, 1);
            LootMarks.Forget(player);
            EnchantEffects.Rerolled(player, where);
            player.Message(MessageHud.MessageType.Center, Loc.T("lrune_taken", NameOf(code)));
            return true;
        }

        // ------------------------------------------------------------------ breaking one down

        /// <summary>
        /// Break a piece down into runestones by its rarity, and give back the runes that were fitted in it.
        /// </summary>
        internal static bool BreakDown(Player player, ItemDrop.ItemData item)
        {
            Transform where;
            if (!SalvageOn || !Ready(player, item, out where))
            {
                return false;
            }
            int yield = Yield(LootRarity.TierOf(item));
            if (yield <= 0 || SupporterLegendaries.Is(item))
            {
                Refuse(player, where, Loc.T("lrune_cannot_break"));
                return false;
            }
            GameObject runestone = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_Runestone") : null;
            if (runestone == null)
            {
                Refuse(player, where, Loc.T("lrune_cannot_break"));
                return false;
            }
            // The slots are copied before the piece leaves the bag, so the fitted runes can still
            // be given back after it is gone.
            string[] slots = (string[])Slots(item).Clone();
            if (item.m_equipped)
            {
                // The piece is unequipped first, so removing it does not leave the player wearing
                // an item no longer in the bag.
                player.UnequipItem(item, true);
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.RemoveItem(item))
            {
                Refuse(player, where, Loc.T("lrune_cannot_break"));
                return false;
            }
            // The runestones and runes are handed out only after the piece has been removed, so a
            // failed removal gives nothing away.
            Hand(player, runestone, yield);
            foreach (string code in slots)
            {
                Rune rune = Find(code);
                if (rune != null && rune.Prefab != null)
                {
                    Hand(player, rune.Prefab, 1);
                }
            }
            LootMarks.Forget(player);
            EnchantEffects.Rerolled(player, where);
            string parts = Loc.Plural("ench_cost", yield);
            player.Message(MessageHud.MessageType.Center, Loc.T("lrune_broken", parts));
            return true;
        }
    }
}
