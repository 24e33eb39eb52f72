using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Companions say a line or two about what is happening: a raid, entering a biome, night or
    // rain falling, the owner or the companion getting badly hurt, their own bag filling, a home
    // being set, and now and then an idle line for their role. Text only.
    internal static class CompanionVoice
    {
        private const float EarshotMetres = 28f;
        private const float BubbleSeconds = 7f;
        /// <summary>
        /// Applies to Tick's lines; Battle and Remark use their own limits but still push LastLine
        /// forward.
        /// </summary>
        private const float MinGapSeconds = 18f;                // never two lines back to back

        /// <summary>
        /// Idle interval in seconds; any setting other than Sparse or Chatty, including a missing
        /// config, gives 150.
        /// </summary>
        private static float IdleEvery() => (Plugin.CompanionTalk != null ? Plugin.CompanionTalk.Value : "Normal") switch
        {
            "Sparse" => 300f,
            "Chatty" => 60f,
            _ => 150f,
        };

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        private static bool Enabled() => Plugin.CompanionTalk == null || Plugin.CompanionTalk.Value != "Off";

        // What each companion was last seen doing, per instance.
        private sealed class State
        {
            public float NextIdle;
            public float LastLine;
            public Heightmap.Biome Biome;
            public bool Night;
            public bool Raid;
            public bool Rain;
            public bool Hurt;
            public bool PlayerHurt;
            public bool Home;
            public bool BagFull;
        }

        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        private static readonly List<int> Gone = new List<int>();
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static float _nextScan;
        private static readonly Dictionary<int, float> NextCry = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextRemark = new Dictionary<int, float>();
        private static readonly Dictionary<int, string> LastRemark = new Dictionary<int, string>();
        private static bool _playerWasDead;

        internal static void Tick()
        {
            // Scans at most once a second whatever the frame rate.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 1f;
            if (!Enabled() || Chat.instance == null) return;
            Player self = Player.m_localPlayer;
            if (self == null) return;
            // Death is remembered so the first scan after respawn greets with PlayerReturned.
            if (self.IsDead()) { _playerWasDead = true; return; }

            bool night = EnvMan.IsNight();
            bool rain = EnvMan.IsWet();
            bool raid = RandEventSystem.HaveActiveEvent();
            bool playerHurt = self.GetHealthPercentage() < 0.3f;
            Heightmap.Biome biome = Heightmap.FindBiome(self.transform.position);
            string owner = self.GetPlayerName();
            float idleEvery = IdleEvery();
            Seen.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                // Only this mod's own tamed companions, within earshot and owned by the local
                // player, speak.
                if (character == null || character.IsDead() || !character.IsTamed() || character.m_group != "CysaRaCompanion") continue;
                if (Vector3.Distance(character.transform.position, self.transform.position) > EarshotMetres) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (!CompanionDismiss.BelongsTo(zdo, self)) continue;

                int key = character.GetInstanceID();
                Seen.Add(key);
                bool fresh = !States.TryGetValue(key, out State last);
                if (fresh)
                {
                    // The first sighting takes the present surroundings as already known, so it
                    // does not remark on them at once. The first idle line comes on its own clock
                    // rather than straight away.
                    last = new State { Biome = biome, Night = night, Raid = raid, Rain = rain, Hurt = false, PlayerHurt = playerHurt,
                        NextIdle = Time.time + idleEvery * UnityEngine.Random.Range(0.5f, 1f), LastLine = Time.time - MinGapSeconds };
                    States[key] = last;
                }

                Role role = CompanionRole.Read(view);
                bool hasHome = zdo.GetVec3("MP_Home", Vector3.zero) != Vector3.zero;
                Container carrying = character.GetComponent<Container>();
                bool bagFull = role == Role.Gatherer && carrying != null && carrying.GetInventory() != null
                               && !carrying.GetInventory().HaveEmptySlot();
                bool hurt = character.GetHealthPercentage() < 0.35f;
                if (fresh) { last.Hurt = hurt; last.Home = hasHome; last.BagFull = bagFull; }

                string[] pick = null;
                // A single line has to win when several things change at once; this order is the answer to that.
                if (_playerWasDead) pick = Saga.PlayerReturned;                                        // coming back matters more than anything else
                else if (raid && !last.Raid) pick = Saga.Raid;
                else if (biome != last.Biome && Saga.ByBiome.TryGetValue(biome, out string[] arrived)) pick = arrived;
                else if (night && !last.Night) pick = Saga.Night;
                else if (playerHurt && !last.PlayerHurt) pick = Saga.PlayerHurt;
                else if (hurt && !last.Hurt) pick = Saga.CompanionHurt;
                else if (bagFull && !last.BagFull) pick = Saga.BagFull;
                else if (hasHome && !last.Home) pick = Saga.StayingHome;                               // a home has just been set
                else if (rain && !last.Rain) pick = Saga.Rain;
                else if (Time.time >= last.NextIdle) pick = (role) switch
                {
                    Role.Gatherer => Saga.GathererIdle,
                    Role.Builder => Saga.BuilderIdle,
                    Role.Gardener => Saga.GardenerIdle,
                    Role.Healer => Saga.HealerIdle,
                    _ => Saga.WarriorIdle,
                };

                // State is updated even when the line is dropped by the gap, so a missed change is
                // never said late.
                last.Biome = biome; last.Night = night; last.Raid = raid; last.Rain = rain;
                last.Hurt = hurt; last.PlayerHurt = playerHurt; last.Home = hasHome; last.BagFull = bagFull;
                if (pick == null || pick.Length == 0 || Time.time - last.LastLine < MinGapSeconds) continue;

                Say(character, Loc.T(pick[UnityEngine.Random.Range(0, pick.Length)]));
                last.LastLine = Time.time;
                // Next idle is 0.7 to 1.3 times the interval after any line, so event lines also
                // delay idle chatter.
                last.NextIdle = Time.time + idleEvery * UnityEngine.Random.Range(0.7f, 1.3f);
            }
            // Cleared after the loop, so every companion in earshot gets the returned greeting on
            // the same scan.
            _playerWasDead = false;

            // Forget companions that are no longer around, so a new one with a reused id gets its turn.
            Gone.Clear();
            // Collected into Gone first, since a dictionary cannot be changed while being
            // enumerated.
            foreach (KeyValuePair<int, State> pair in States) if (!Seen.Contains(pair.Key)) Gone.Add(pair.Key);
            foreach (int key in Gone) States.Remove(key);
        }

        // A single shout as the first blow lands. Rate-limited per companion.
        internal static void Battle(Character character)
        {
            if (character == null || !Enabled() || Chat.instance == null) return;
            Player self = Player.m_localPlayer;
            if (self == null || Vector3.Distance(character.transform.position, self.transform.position) > EarshotMetres) return;
            int key = character.GetInstanceID();
            if (NextCry.TryGetValue(key, out float when) && Time.time < when) return;
            // Crude size cap: past 256 entries all cooldowns are dropped rather than grow without
            // bound.
            if (NextCry.Count > 256) NextCry.Clear();
            // One battle cry per companion every 30 s; the bubble lasts 3 s.
            NextCry[key] = Time.time + 30f;
            Say(character, Loc.T(Saga.BattleCry[UnityEngine.Random.Range(0, Saga.BattleCry.Length)]), 3f);
            if (States.TryGetValue(key, out State state)) state.LastLine = Time.time;
        }

        // A line handed in from elsewhere. Bypasses the role clock, but allows at most one per
        // companion every 20 seconds, none within 8 seconds of another line, and does not repeat
        // the same text soon after it was said.
        internal static void Remark(Character character, string text)
        {
            if (character == null || string.IsNullOrEmpty(text) || !Enabled() || Chat.instance == null) return;
            Player self = Player.m_localPlayer;
            if (self == null || Vector3.Distance(character.transform.position, self.transform.position) > EarshotMetres) return;
            int key = character.GetInstanceID();
            if (NextRemark.TryGetValue(key, out float again) && Time.time < again) return;
            // The same text again is held back until 90 s after the 20 s cooldown ends, 110 s
            // after it was said.
            if (LastRemark.TryGetValue(key, out string last) && last == text
                && NextRemark.TryGetValue(key, out float earliest) && Time.time < earliest + 90f) return;
            // state stays null for a companion not seen by Tick, which then skips this check.
            if (States.TryGetValue(key, out State state) && Time.time - state.LastLine < 8f) return;
            // Both maps are cleared together so the repeat check never sees one without the other.
            if (NextRemark.Count > 256) { NextRemark.Clear(); LastRemark.Clear(); }
            NextRemark[key] = Time.time + 20f;
            LastRemark[key] = text;
            Say(character, text, 5f);
            if (state != null) state.LastLine = Time.time;
        }

        internal static void Introduce(Character character)
        {
            if (character == null || !Enabled() || Chat.instance == null) return;
            // Unknown names get no introduction and leave LastLine untouched.
            Saga.Companion? companion = Saga.Find(character.m_name);
            if (companion == null) return;
            Say(character, Loc.T(companion.Value.Line), 10f);
            // This one is saying who it is; the idle lines leave it alone for a while rather than
            // adding their own line on top.
            int key = character.GetInstanceID();
            if (States.TryGetValue(key, out State state)) state.LastLine = Time.time;
        }

        private static void Say(Character character, string text, float seconds = BubbleSeconds)
        {
            // Per-companion preference can mute every line, and the callers still count it as
            // said.
            if (!CompanionPrefs.Talks(character)) return;
            // Errors from the chat bubble are logged at debug level only, so a failed line never
            // breaks the caller.
            try { Chat.instance.SetNpcText(character.gameObject, Vector3.up * 1.7f, 32f, seconds, "", text, false); }
            catch (Exception ex) { Plugin.Log.LogDebug("Companion line not shown: " + ex.Message); }
        }
    }
}
