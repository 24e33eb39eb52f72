/*
 * Keeps one scene object that tracks which non-player characters carry traits and acts on them on
 * fixed timers. Begin creates the single instance. Its Update runs five independent clocks:
 * scanning, owner work, the frost aura, the near list, and looks upkeep. Scan and Note feed Read,
 * which creates, updates or drops a TraitBody. Every body lives in three shared static
 * collections, Bodies, All and Near, and Drop removes it from all three. Speed changes go through
 * Steady, which records a monster's base speeds once and multiplies from them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The eyes of a trait, shared by both axes. Four times a second it reads a
    // slice of the monsters for their Affix mask, boss affixes and TraitKin
    // kind, and twice a second it spends that knowledge: pace, powers and the
    // frost around the player.
    internal sealed class TraitWatch : MonoBehaviour
    {
        /// <summary>
        /// Set by Begin. OnDestroy clears it only if it still points at the instance being
        /// destroyed.
        /// </summary>
        internal static TraitWatch Instance;

        /// <summary>
        /// At 32 characters every 0.25 s, the scan reaches up to 128 characters a second. A world
        /// with 300 characters takes about 2.3 s to pass through fully.
        /// </summary>
        const int ScanEach = 32;
        const float ScanEvery = 0.25f;
        const float OwnEvery = 0.5f;
        const float AuraEvery = 0.5f;
        const float NearEvery = 0.2f;
        const float LooksEvery = 0.5f;

        /// <summary>
        /// All three reaches are compared against squared distances, so no square roots are taken.
        /// </summary>
        internal const float FrostReach = 5f;
        internal const float NearReach = 16f;
        internal const float BossReach = 110f;
        // Enraged below a third of its health.
        internal const float RageBelow = 1f / 3f;

        /// <summary>
        /// The round-robin cursor persists across scans. Scan wraps it back to 0 whenever it runs
        /// past the current list length.
        /// </summary>
        int _scan;
        /// <summary>
        /// Every due time starts at 0, so each clock fires on the first active Update.
        /// </summary>
        float _nextScan;
        float _nextOwn;
        float _nextAura;
        float _nextNear;
        float _nextLooks;

        /// <summary>
        /// Maps a character to its body. All holds the same bodies as a list for looping, and Near
        /// holds a subset of them.
        /// </summary>
        static readonly Dictionary<Character, TraitBody> Bodies =
            new Dictionary<Character, TraitBody>();
        internal static readonly List<TraitBody> All = new List<TraitBody>(64);
        internal static readonly List<TraitBody> Near = new List<TraitBody>(16);

        internal static bool Active => Affixes.On || BossAffixes.On;

        internal static void Begin()
        {
            // Calling Begin again while an instance exists does nothing.
            if (Instance != null) return;
            GameObject go = new GameObject("MP_TraitWatch");
            Instance = go.AddComponent<TraitWatch>();
        }

        void OnDestroy()
        {
            // Releases looks for each tracked body, then empties all three collections.
            for (int i = 0; i < All.Count; i++) TraitLooks.Release(All[i]);
            All.Clear();
            Bodies.Clear();
            Near.Clear();
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!Active)
            {
                // Both turned off mid-session: let go of everything that was
                // found and dressed, so no speed is left set on a monster.
                if (All.Count > 0) Clear();
                return;
            }
            float now = Time.time;
            if (now >= _nextScan)
            {
                // The next due time is counted from now, not from the missed time, so a slow frame
                // never triggers a burst of catch-up runs.
                _nextScan = now + ScanEvery;
                Scan();
            }
            if (now >= _nextOwn)
            {
                _nextOwn = now + OwnEvery;
                Own(now);
            }
            if (now >= _nextAura)
            {
                _nextAura = now + AuraEvery;
                Aura(now);
            }
            if (now >= _nextNear)
            {
                _nextNear = now + NearEvery;
                FindNear();
            }
            if (now >= _nextLooks)
            {
                _nextLooks = now + LooksEvery;
                TraitLooks.Tend();
            }
        }

        // Lets go of everything that was found and dressed. The speed is set
        // back through the same Steady that kept it there.
        static void Clear()
        {
            // Walks backwards because Drop removes each body from All.
            for (int i = All.Count - 1; i >= 0; i--) Drop(All[i]);
            All.Clear();
            Bodies.Clear();
            Near.Clear();
        }

        void Scan()
        {
            List<Character> chars = Character.GetAllCharacters();
            int n = chars.Count;
            // Never visits more than the list holds. With 10 characters, each is read once per
            // scan. Players are skipped but still use up a slot.
            for (int c = 0; c < ScanEach && c < n; c++)
            {
                if (_scan >= n) _scan = 0;
                Character one = chars[_scan++];
                if (one == null || one.IsPlayer()) continue;
                Read(one);
            }
            // Unity's null check is true for destroyed characters, so bodies whose monster is gone
            // get dropped here.
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i].Who == null) Drop(All[i]);
        }

        // Reads one character at once, rather than waiting for the round robin.
        internal static void Note(Character one)
        {
            if (one == null || one.IsPlayer() || !Active) return;
            Read(one);
        }

        static void Read(Character one)
        {
            ZNetView zv = one.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid()) return;
            // The affix mask is forced to 0 when affixes are off, but boss affixes and kin kind
            // are read either way.
            int mask = Affixes.On ? Affixes.Mask(one) : 0;
            int boss = BossAffixes.Of(one);
            KinKind kind = TraitKin.KindOf(zv.GetZDO());
            TraitBody body;
            Bodies.TryGetValue(one, out body);
            // A character with no trait of any kind is dropped, which also sets its speed back to
            // the base.
            if (mask == 0 && boss == 0 && kind == KinKind.None)
            {
                if (body != null) Drop(body);
                return;
            }
            if (body == null)
            {
                body = new TraitBody
                {
                    Who = one,
                    View = zv,
                    Mind = one.GetComponent<MonsterAI>()
                };
                Bodies[one] = body;
                All.Add(body);
            }
            // The values are overwritten on every read, so traits gained or lost later are picked
            // up.
            body.Mask = mask;
            body.Boss = boss;
            body.Kin = kind;
        }

        static void Drop(TraitBody body)
        {
            TraitLooks.Release(body);
            // A factor of 1 writes the recorded base speeds back onto the monster.
            Steady(body, 1f);
            All.Remove(body);
            Near.Remove(body);
            // The object cast skips Unity's null override, so a destroyed character's key is still
            // removed from Bodies.
            if ((object)body.Who != null) Bodies.Remove(body.Who);
        }

        internal static TraitBody BodyOf(Character one)
        {
            // Returns null for a null character and for any character that is not tracked.
            if (one == null) return null;
            TraitBody body;
            Bodies.TryGetValue(one, out body);
            return body;
        }

        internal static bool Raging(Character one)
        {
            TraitBody body = BodyOf(one);
            return body != null && body.Raging;
        }

        // Notes when a trait monster was last hurt.
        internal static void Hurt(Character one)
        {
            TraitBody body = BodyOf(one);
            if (body != null) body.LastHurt = Time.time;
        }

        // Pace is set on every instance; powers run only on the owning one.
        static void Own(float now)
        {
            // Falls back to 0 when there is no network instance.
            double timeOfDay = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                // Fade drops a body during the loop, and powers may also change All, so an index
                // can end up past the end. Those indices are skipped.
                if (i >= All.Count) continue;
                TraitBody body = All[i];
                Character who = body.Who;
                if (who == null || body.View == null || !body.View.IsValid() || who.IsDead()) continue;

                Pace(body);
                if (!body.View.IsOwner()) continue;

                // Only the owner checks expiry, so only one instance destroys an expired kin.
                if (body.Kin != KinKind.None && TraitKin.Expired(body.View.GetZDO(), timeOfDay))
                {
                    Fade(body);
                    continue;
                }

                if (body.Mask != 0) TraitPowers.Own(body, now);
                if (body.Boss != 0) BossAffixes.Own(body, timeOfDay);
            }
        }

        // A kin whose time has run out dissolves and is destroyed.
        static void Fade(TraitBody body)
        {
            Character who = body.Who;
            // The effect is sent from the character's centre while it still exists, and the body
            // is dropped before the object is destroyed.
            TraitFx.Send(7, who.GetCenterPoint(), ZDOID.None);
            Drop(body);
            if (ZNetScene.instance != null)
                ZNetScene.instance.Destroy(who.gameObject);
        }

        // A monster's pace is rebuilt from its own base every visit, so nothing
        // accumulates from one visit to the next.
        static void Pace(TraitBody body)
        {
            Character who = body.Who;
            float max = who.GetMaxHealth();
            // Raging needs Berserk and health below a third of max. For example, 90 of 300 gives
            // 0.3, which counts as raging. A max of 0 never rages.
            body.Raging = Affixes.Has(body.Mask, Affix.Berserk)
                          && max > 0f && who.GetHealth() / max < RageBelow;

            // With Affixes.Scale 1, Swift gives 1.3 and raging adds another ×1.35, making 1.755.
            // The boss factor then multiplies that, and the result is clamped to between 0.5 and
            // 3.
            float factor = 1f;
            if (Affixes.Has(body.Mask, Affix.Swift))
                factor *= 1f + 0.3f * Affixes.Scale;
            if (body.Raging)
                factor *= 1f + 0.35f * Affixes.Scale;
            factor *= BossAffixes.SpeedFactor(body.Boss);

            Steady(body, Mathf.Clamp(factor, 0.5f, 3f));
        }

        // Only writes when the number has actually changed.
        static void Steady(TraitBody body, float factor)
        {
            Character who = body.Who;
            if (who == null || Mathf.Approximately(factor, body.SpeedNow)) return;
            // Base speeds are captured only on the first write. Every later factor multiplies
            // these stored values rather than the current ones, so factors never compound.
            if (!body.Based)
            {
                body.Based = true;
                body.Speed = who.m_speed;
                body.Run = who.m_runSpeed;
                body.Walk = who.m_walkSpeed;
                body.FlySlow = who.m_flySlowSpeed;
                body.FlyFast = who.m_flyFastSpeed;
                body.Swim = who.m_swimSpeed;
            }
            body.SpeedNow = factor;
            who.m_speed = body.Speed * factor;
            who.m_runSpeed = body.Run * factor;
            who.m_walkSpeed = body.Walk * factor;
            who.m_flySlowSpeed = body.FlySlow * factor;
            who.m_flyFastSpeed = body.FlyFast * factor;
            who.m_swimSpeed = body.Swim * factor;
        }

        static void Aura(float now)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            // Breathe runs on every aura tick, whether or not anything is chilling the player.
            TraitFx.Breathe(player, now);

            Vector3 us = player.transform.position;
            bool chilled = false;
            // The loop stops at the first source of cold. Dead and tamed monsters are ignored
            // here.
            for (int i = 0; i < All.Count && !chilled; i++)
            {
                TraitBody body = All[i];
                Character who = body.Who;
                if (who == null || who.IsDead() || who.IsTamed()) continue;
                float gap = (who.transform.position - us).sqrMagnitude;
                // Frostbound monsters chill within 5 m, while Hrimkaldr bosses reach to 12 m.
                if (Affixes.Has(body.Mask, Affix.Frostbound) && gap <= FrostReach * FrostReach)
                    chilled = true;
                else if (BossAffixes.Has(body.Boss, BossAffix.Hrimkaldr)
                         && gap <= 12f * 12f)
                    chilled = true;
            }
            if (chilled) TraitPowers.Chill(player);
        }

        // Gathers the trait monsters close to the player, and bosses from
        // further off.
        static void FindNear()
        {
            // Near is rebuilt from scratch each time and stays empty when there is no local
            // player.
            Near.Clear();
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 us = player.transform.position;
            for (int i = 0; i < All.Count; i++)
            {
                TraitBody body = All[i];
                Character who = body.Who;
                if (who == null || who.IsDead()) continue;
                float gap = (who.transform.position - us).sqrMagnitude;
                // Ordinary trait monsters count within 16 m, and any monster with a boss affix
                // counts out to 110 m. Tamed monsters are not excluded from this list.
                if (gap <= NearReach * NearReach
                    || (body.Boss != 0 && gap <= BossReach * BossReach))
                    Near.Add(body);
            }
        }
    }
}
