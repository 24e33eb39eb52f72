using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CysaRa.Content
{
    // a saved world gives every leveled spawner a number, so several spawners lined up to the same
    // thing can never deal out the same level twice. the game makes those numbers up again every
    // time the world saves, so a leveled spawner's number moves and it deals that same run of
    // levels again. this keeps a link's number from moving while the link is there. Fix broken
    // spawner links
    [HarmonyPatch]
    internal static class StabilitySpawnerLinks
    {
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, ZDOConnection>> Connections =
            SafeAccess.StaticFieldRef<Dictionary<ZDOID, ZDOConnection>>(typeof(ZDOExtraData), "s_connections");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, ZDOConnectionHashData>> HashData =
            SafeAccess.StaticFieldRef<Dictionary<ZDOID, ZDOConnectionHashData>>(typeof(ZDOExtraData), "s_connectionsHashData");
        private static readonly AccessTools.FieldRef<HashSet<int>> UsedHashes =
            SafeAccess.StaticFieldRef<HashSet<int>>(typeof(ZDOExtraData), "s_usedHashes");

        private static Dictionary<ZDOID, Link> _remembered = new Dictionary<ZDOID, Link>();
        private static readonly HashSet<int> Taken = new HashSet<int>();
        private static readonly HashSet<int> Reserved = new HashSet<int>();
        private static uint _counter;

        internal static int Kept;
        internal static int Fresh;
        internal static int Remembered { get { return _remembered.Count; } }
        internal static int Learned;

        internal struct Link
        {
            public ZDOExtraData.ConnectionType Type;
            public ZDOID Target;
            public int Hash;
        }

        // the link map and the number for each link have to be there. if either is missing the fix
        // stands down.
        internal static bool Ready
        {
            get { return Connections != null && HashData != null; }
        }

        internal static bool Applies
        {
            get { return StabilityFixes.On(StabilityFixes.SpawnerLinks) && StabilityFixes.Server && Ready; }
        }

        // a link counts only when it still has a place to start from and an object to point at.
        internal static bool Counts(ZDOExtraData.ConnectionType type, ZDOID key, ZDOID target, Func<ZDOID, bool> exists)
        {
            if (type == ZDOExtraData.ConnectionType.None) return false;
            // The None key is allowed only for portals. For a portal, a missing target also does
            // not stop the link from counting.
            if (key == ZDOID.None && type != ZDOExtraData.ConnectionType.Portal) return false;
            if (!exists(key)) return false;
            return exists(target) || type == ZDOExtraData.ConnectionType.Portal;
        }

        // the number a link goes back to: the one it was just handed, while it points at the same thing
        // and nothing else took it this time; otherwise a number nobody is using.
        internal static int Pick(ZDOID key, ZDOExtraData.ConnectionType type, ZDOID target, Dictionary<ZDOID, Link> before,
                                 HashSet<int> taken, HashSet<int> reserved, Func<int> fresh)
        {
            Link prior;
            // A remembered number comes back only if the link is the same kind, points at the same
            // target, is not zero, and no link earlier in this pass already took it. Changing the
            // kind or the target of a link gets it a fresh number.
            if (before.TryGetValue(key, out prior) && prior.Type == type && prior.Target == target &&
                prior.Hash != 0 && !taken.Contains(prior.Hash))
            {
                return prior.Hash;
            }
            int hash;
            // Zero is never handed out, because a remembered zero is never kept. A fresh pick also
            // skips every number taken in this pass and every number remembered from before. The
            // loop only ends when the generator gives a number outside both sets.
            do { hash = fresh(); }
            while (hash == 0 || taken.Contains(hash) || reserved.Contains(hash));
            return hash;
        }

        private static int NextHash()
        {
            _counter += 1;
            // The session id is folded to 32 bits with both halves, and the counter is multiplied
            // by an odd constant. Each call therefore gives a different input, even inside one
            // session.
            uint v = (uint)ZDOMan.GetSessionID() ^ (uint)(ZDOMan.GetSessionID() >> 32) ^ (_counter * 2654435761u);
            // These shift-and-multiply rounds spread neighbouring counter values across the whole
            // int range. Consecutive picks then do not land on neighbouring numbers.
            v = (v ^ (v >> 15)) * 2246822519u;
            return (int)(v ^ (v >> 13));
        }

        // stands in for the game's own renumbering while the fix applies. if anything goes wrong the
        // game's pass runs instead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOExtraData), "RegenerateConnectionHashData")]
        private static bool KeepLinkNumbers()
        {
            if (!Applies || ZDOMan.instance == null) return true;
            try
            {
                Rebuild();
                // Returning false skips the game's own renumbering, so only the numbers written by
                // Rebuild stand.
                return false;
            }
            catch (Exception ex)
            {
                StabilityFixes.WarnOnce("spawner_links", "Fix broken spawner links could not keep the link numbers for this save, so the game numbers them fresh: " + ex.Message);
                // Returning true lets the game's pass run. The postfix then learns the numbers the
                // game made.
                return true;
            }
        }

        // when the game's own pass did the numbering, take the numbers it made as the ones to keep.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOExtraData), "RegenerateConnectionHashData")]
        private static void FollowTheGame(bool __runOriginal)
        {
            // __runOriginal is false when KeepLinkNumbers already did the work. Learning again
            // then would only reread what Rebuild wrote.
            if (__runOriginal) Learn();
        }

        private static void Rebuild()
        {
            var connections = Connections();
            var hashData = HashData();
            var world = ZDOMan.instance;
            Func<ZDOID, bool> exists = delegate(ZDOID id) { return world.GetZDO(id) != null; };

            var next = new Dictionary<ZDOID, Link>(_remembered.Count + 16);
            var used = UsedHashes != null ? UsedHashes() : null;
            Taken.Clear();
            Reserved.Clear();
            // a number that was out before is held back from fresh picks, so a link that is not
            // counted this time never finds its number handed to someone else.
            foreach (Link kept in _remembered.Values) Reserved.Add(kept.Hash);
            // The used set and the hash table are emptied before the loop, so every number in them
            // after the pass belongs to a link counted in this pass.
            if (used != null) used.Clear();
            hashData.Clear();

            int kept_ = 0, fresh_ = 0;
            foreach (KeyValuePair<ZDOID, ZDOConnection> pair in connections)
            {
                ZDOConnection connection = pair.Value;
                if (connection == null || !Counts(connection.m_type, pair.Key, connection.m_target, exists))
                {
                    continue;
                }

                int hash = Pick(pair.Key, connection.m_type, connection.m_target, _remembered, Taken, Reserved, NextHash);
                Link before;
                // A link counts as kept only if it had a number before and got that same number
                // back. Everything else is counted as fresh, including links seen for the first
                // time.
                if (_remembered.TryGetValue(pair.Key, out before) && before.Hash == hash) kept_++; else fresh_++;
                // The number is marked as taken before the next link is picked. This is how two
                // links that remembered the same number end up with one keeping it and the other
                // getting a fresh one.
                Taken.Add(hash);
                if (used != null) used.Add(hash);

                next[pair.Key] = new Link { Type = connection.m_type, Target = connection.m_target, Hash = hash };
                hashData[pair.Key] = new ZDOConnectionHashData(connection.m_type, hash);
                if (connection.m_target != ZDOID.None)
                {
                    // The target gets the same number, with Associated added to its kind. The
                    // start and the end of a link then share one number.
                    hashData[connection.m_target] = new ZDOConnectionHashData(connection.m_type | ZDOExtraData.ConnectionType.Associated, hash);
                }
            }
            // Links that were not counted this time are dropped from the remembered map here.
            // Their numbers stay reserved only for the pass that just ran.
            _remembered = next;
            Kept = kept_;
            Fresh = fresh_;
            Plugin.Detail("Links for this save: " + kept_ + " kept the number they had, " + fresh_ + " are new or changed and got a new one.");
        }

        // before a world loads its spawners, the previous world's numbers have to be gone first, or
        // a link from another world keeps a number out. both entry points forget.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), "LoadChunks")]
        private static void ForgetBeforeChunks()
        {
            _remembered = new Dictionary<ZDOID, Link>();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), "Load")]
        private static void ForgetBeforeLoad()
        {
            _remembered = new Dictionary<ZDOID, Link>();
        }

        // once a world has loaded anything, take each link's number back from what the game saves
        // with it, so the numbers this save uses are ones the links actually carry.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "LoadChunks")]
        private static void LearnAfterChunks() { Learn(); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "Load")]
        private static void LearnAfterLoad() { Learn(); }

        // reads what the two link tables say right now, and makes those the numbers this save uses.
        // runs every time anything loads. two tables have to say the same kind of link, or that link
        // is not remembered.
        internal static void Learn()
        {
            if (!Ready) return;
            try
            {
                var connections = Connections();
                var hashData = HashData();
                var learned = new Dictionary<ZDOID, Link>();
                foreach (KeyValuePair<ZDOID, ZDOConnection> pair in connections)
                {
                    ZDOConnection connection = pair.Value;
                    ZDOConnectionHashData data;
                    if (connection == null || connection.m_type == ZDOExtraData.ConnectionType.None ||
                        !hashData.TryGetValue(pair.Key, out data) || data == null || data.m_type != connection.m_type)
                    {
                        continue;
                    }
                    learned[pair.Key] = new Link { Type = connection.m_type, Target = connection.m_target, Hash = data.m_hash };
                }
                // The remembered map is replaced whole, not merged. Anything from before this load
                // that is not in the tables now is forgotten.
                _remembered = learned;
                Learned = learned.Count;
            }
            catch (Exception ex)
            {
                StabilityFixes.WarnOnce("spawner_links_learn", "Fix broken spawner links could not read the links this world loaded with, so they get new numbers at the next save: " + ex.Message);
            }
        }
    }
}
