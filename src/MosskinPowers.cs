using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // What MP_Mosskin does beyond his prefab, each behind its own switch:
    //
    //   - Rage, at two health thresholds: his swings land harder, he comes
    //     at you more often, and he runs faster.
    //   - The earthquake: the ground around him shakes when one of his two
    //     overhead blows lands.
    //   - The vine cage: a ring of roots under a player near him, which
    //     holds whoever stands in it still.
    internal sealed class MosskinPowers : MonoBehaviour
    {
        const string PhaseKey = "MP_MosskinPhase";
        const string RageCall = "MP_MosskinRage";

        const string SlamArea = "troll_groundslam_aoe";
        const string SlamDust = "vfx_troll_groundslam";
        const string SlamThud = "sfx_troll_attack_hit";
        const string RageCry = "sfx_gdking_scream";
        const string VineBurst = "fx_gdking_rootspawn";
        const string RootHold = "Immobilized";
        const string SlamAnimation = "attack";
        const string SmashAnimation = "swing_logv";

        // The wind-ups of the two overhead swings, and of the vines.
        const float SlamWindup = 1.3f;
        const float SmashWindup = 1.45f;
        const float SlamCutOff = 3f;
        const float VineCast = 1.4f;
        const float VineRing = 3f;
        internal const float RootFor = 2f;
        const string SweepAnimation = "swing_logh";

        // What he does when he goes up a step.
        const string RageAnimation = "swing_logv";

        internal static Synced<bool> Rage;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<float> DamageStep;
        internal static Synced<float> SpeedStep;
        internal static Synced<float> RateStep;
        internal static Synced<bool> Quake;
        internal static Synced<float> QuakeBite;
        internal static Synced<float> QuakeReach;
        internal static Synced<float> QuakeRest;
        internal static Synced<bool> Vines;
        internal static Synced<float> VineRest;
        internal static Synced<float> VineReach;

        /// <summary>
        /// A stable hash gives the same value on every client, and MosskinPatches matches against
        /// it.
        /// </summary>
        internal static readonly int RootHash = RootHold.GetStableHashCode();
        static readonly int UpdateTiming = Timing.Part("MosskinPowers.Update, every one of them");

        Character _character;
        Humanoid _humanoid;
        MonsterAI _ai;
        ZNetView _view;
        ZSyncAnimation _zanim;

        // His items with their own SharedData, and the damage and wait each
        // came with: taken once, and every phase is scaled from these, never
        // from the previous step.
        readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();
        readonly List<float> _mineWait = new List<float>();
        static FieldInfo[] _sharedFields;
        static bool _saidNoArea;
        static bool _saidNoRoot;

        float _baseWalk;
        float _baseRun;
        float _baseCrouch;
        bool _took;
        bool _hooked;
        /// <summary>
        /// Local copy of the phase. Oftener reads it, so cooldowns follow the phase this copy last
        /// saw.
        /// </summary>
        int _phase = 1;
        int _shown;
        float _nextQuake;
        float _nextVines;
        bool _quakeArmed;
        float _quakeArmedAt;

        // Where the vines will come up, decided once, and when.
        Vector3 _vineSpot;
        float _vineAt;

        static bool RageOn { get { return Rage != null && Rage.Value; } }
        static bool QuakeOn { get { return Quake != null && Quake.Value; } }
        static bool VinesOn { get { return Vines != null && Vines.Value; } }

        // Where the two turns are, and how much each step brings, kept
        // within what the control is allowed to say.
        static int SecondAt { get { return SecondPhase == null ? 50 : Mathf.Clamp(SecondPhase.Value, 5, 95); } }
        /// <summary>
        /// The third turn is never set above the second. For example, second 40 and third 60 gives
        /// third 40, so he goes straight from 1 to 3.
        /// </summary>
        static int ThirdAt { get { return Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95)); } }
        static float HitStep { get { return DamageStep == null ? 1f : Mathf.Clamp(DamageStep.Value, 1f, 3f); } }
        static float WalkStep { get { return SpeedStep == null ? 1f : Mathf.Clamp(SpeedStep.Value, 1f, 2f); } }
        static float OftenStep { get { return RateStep == null ? 1f : Mathf.Clamp(RateStep.Value, 1f, 3f); } }
        /// <summary>
        /// Clamped so a stray setting cannot go negative or grow huge. Null falls back to the
        /// listed default.
        /// </summary>
        static float QuakeDamage { get { return QuakeBite == null ? 60f : Mathf.Clamp(QuakeBite.Value, 0f, 500f); } }
        static float QuakeRadius { get { return QuakeReach == null ? 8f : Mathf.Clamp(QuakeReach.Value, 2f, 30f); } }
        static float QuakeWait { get { return QuakeRest == null ? 18f : Mathf.Clamp(QuakeRest.Value, 3f, 120f); } }
        static float VineWait { get { return VineRest == null ? 25f : Mathf.Clamp(VineRest.Value, 3f, 120f); } }
        static float VineRadius { get { return VineReach == null ? 20f : Mathf.Clamp(VineReach.Value, 5f, 60f); } }

        void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _zanim = GetComponent<ZSyncAnimation>();

            if (_character != null)
            {
                _baseWalk = _character.m_walkSpeed;
                _baseRun = _character.m_runSpeed;
                _baseCrouch = _character.m_crouchSpeed;
            }

            // Registers the RPC once per component.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(RageCall, Told);
            }

            // Phase 1 is the prefab as it comes, so it is marked as already shown and never
            // applied.
            _shown = 1;
            // The first quake can come no sooner than 8 s after he appears, the first vines no
            // sooner than 14 s.
            _nextQuake = Time.time + 8f;
            _nextVines = Time.time + 14f;
        }

        void Update()
        {
            long started = Timing.Begin();
            try
            {
                if (_character == null || _view == null || !_view.IsValid())
                {
                    return;
                }

                if (!RageOn && !QuakeOn && !VinesOn)
                {
                    return;
                }

                if (_character.IsDead())
                {
                    return;
                }

                ZDO zdo = _view.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                bool owner = _view.IsOwner();

                int found = zdo.GetInt(PhaseKey, 0);
                // A ZDO without the key gives 0, which is read as phase 1.
                int phase = found < 1 ? 1 : found;

                // The owner decides the turn and stores it, so everyone sees
                // the same one; the phase never goes back.
                if (owner && RageOn)
                {
                    int wanted = Wanted();
                    // Only a higher phase is written, so healing never lowers it.
                    if (wanted > phase)
                    {
                        phase = wanted;
                        zdo.Set(PhaseKey, phase);
                        Announce(phase);
                    }
                }

                // Every copy applies a new phase when it sees it.
                if (phase != _shown)
                {
                    _shown = phase;
                    // Phase 1 needs nothing applied, because the base values were never changed.
                    if (phase > 1)
                    {
                        Apply(phase);
                    }
                }

                _phase = phase;

                if (!owner)
                {
                    return;
                }

                Powers(phase);
            }
            finally
            {
                Timing.Add(UpdateTiming, started);
            }
        }

        int Wanted()
        {
            // Health as a percentage. At 45% with the defaults 50 and 30, this gives phase 2.
            float percent = _character.GetHealthPercentage() * 100f;
            if (percent <= ThirdAt)
            {
                return 3;
            }
            if (percent <= SecondAt)
            {
                return 2;
            }
            return 1;
        }

        void Announce(int phase)
        {
            // Sent to everybody, the owner included, so the owner sees the message and hears the
            // music too.
            _view.InvokeRPC(ZNetView.Everybody, RageCall, phase);

            // The roots burst where the trees are, if they have not grown yet.
            MosskinTrees trees = MosskinTrees.On(gameObject);
            if (trees != null && !trees.Grown)
            {
                Effect(VineBurst, trees.transform.position);
            }

            Effect(RageCry, transform.position);

            // A swing he is in the middle of finishes as it is.
            if (!_character.InAttack() && !_character.IsStaggering())
            {
                Fire(RageAnimation);
            }
        }

        // Every client shows the turn.
        void Told(long sender, int phase)
        {
            if (MessageHud.instance == null)
            {
                return;
            }

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(phase >= 3 ? "mosskin_rage_three" : "mosskin_rage_two"));

            // The turns bring his own music too.
            if (phase >= 2)
            {
                MosskinMusic.Frenzy();
            }
        }

        // Taken once, the first time there is a phase worth taking.
        void Own()
        {
            if (_took || _humanoid == null)
            {
                return;
            }

            Inventory inv = _humanoid.GetInventory();
            if (inv == null)
            {
                return;
            }

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null || items.Count == 0)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData copy = CopyOf(item.m_shared);
                if (copy == null)
                {
                    continue;
                }

                // The item is given its own copy, so scaling touches only this boss and not every
                // creature sharing the prefab.
                item.m_shared = copy;
                _mine.Add(item);
                _mineDamage.Add(copy.m_damages);
                _mineWait.Add(copy.m_aiAttackInterval);
            }

            // If nothing could be copied, _took stays false and the next Apply tries again.
            _took = _mine.Count > 0;
        }

        // SharedData is shared by every copy of the prefab in the world, so
        // each of his items gets its own, carried over field by field.
        static ItemDrop.ItemData.SharedData CopyOf(ItemDrop.ItemData.SharedData from)
        {
            if (_sharedFields == null)
            {
                _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }

            if (_sharedFields == null || _sharedFields.Length == 0)
            {
                return null;
            }

            var copy = new ItemDrop.ItemData.SharedData();
            foreach (FieldInfo field in _sharedFields)
            {
                // Constants and statics are skipped. The copy is shallow, so arrays and objects
                // are still shared with the prefab.
                if (field == null || field.IsStatic || field.IsLiteral)
                {
                    continue;
                }

                field.SetValue(copy, field.GetValue(from));
            }
            return copy;
        }

        // Each attack is scaled from the copy taken once, never from the
        // previous step.
        void Apply(int phase)
        {
            // The trees grow first.
            MosskinTrees trees = MosskinTrees.On(gameObject);
            if (trees != null)
            {
                trees.Grow();
            }

            // Each step past the first multiplies by the setting once more.
            int steps = Mathf.Max(0, phase - 1);
            float speedX = Mathf.Pow(WalkStep, steps);
            if (_baseWalk > 0f)
            {
                _character.m_walkSpeed = _baseWalk * speedX;
            }
            if (_baseRun > 0f)
            {
                _character.m_runSpeed = _baseRun * speedX;
            }
            if (_baseCrouch > 0f)
            {
                _character.m_crouchSpeed = _baseCrouch * speedX;
            }

            Own();

            float hitsX = Mathf.Pow(HitStep, steps);
            float oftenX = Mathf.Pow(OftenStep, steps);
            for (int i = 0; i < _mine.Count; i++)
            {
                ItemDrop.ItemData item = _mine[i];
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                // From the damage the copy came with.
                HitData.DamageTypes damage = _mineDamage[i];
                damage.Modify(hitsX);
                item.m_shared.m_damages = damage;

                // His wait between attacks, shortened.
                item.m_shared.m_aiAttackInterval = _mineWait[i] / oftenX;
            }

            Plugin.Detail("Mosskin steps into phase " + phase + ": blows up " + Mathf.RoundToInt((hitsX - 1f) * 100f) + " percent, swings " + Mathf.RoundToInt((oftenX - 1f) * 100f) + " percent oftener, moves " + Mathf.RoundToInt((speedX - 1f) * 100f) + " percent faster, over " + _mine.Count + " of his own attacks.");
        }

        // How much more often he acts at this phase.
        float Oftener
        {
            get { return Mathf.Pow(OftenStep, Mathf.Max(0, _phase - 1)); }
        }

        // The owner's only: sets off a due vine trap, and starts the next one
        // when he has a target and is free to.
        void Powers(int phase)
        {
            // A trap that is already due goes off even if he has lost his target.
            if (_vineAt > 0f && Time.time >= _vineAt)
            {
                _vineAt = 0f;
                VineTrap();
            }

            // An armed quake whose blow has not landed within 3 s is dropped, so the vines are not
            // blocked by it forever.
            if (_quakeArmed && Time.time > _quakeArmedAt + SlamCutOff)
            {
                _quakeArmed = false;
            }

            if ((_ai != null ? _ai.GetTargetCreature() : null) == null || !VinesOn || _vineAt > 0f || _quakeArmed || Time.time < _nextVines)
            {
                return;
            }

            if (_character.InAttack() || _character.IsStaggering() || !_character.IsOnGround())
            {
                return;
            }

            Player target = Caught();
            if (target == null)
            {
                return;
            }

            // The vine cooldown shrinks with the phase. With defaults 25 s and rate 2 at phase 2,
            // it is 12.5 s.
            _nextVines = Time.time + VineWait / Oftener;
            _vineSpot = Ground(target.transform.position);
            // The roots come up 0.2 s after the cast ends.
            _vineAt = Time.time + VineCast + 0.2f;

            Vector3 toIt = _vineSpot - transform.position;
            toIt.y = 0f;
            // Skips turning when the spot is almost under him, where the direction would be near
            // zero.
            if (toIt.sqrMagnitude > 0.01f)
            {
                _character.SetLookDir(toIt.normalized, 0f);
            }

            // The boss holds still for the cast.
            BossHold.Hold(_ai, _character, VineCast + 0.3f);
            Fire(SweepAnimation);
            BossDirector.Mark(_character, "MP_Mosskin", _vineSpot, VineRing, VineCast);
        }

        // Arms the earthquake when he starts one of the two overhead swings,
        // and marks where it will land.
        internal void Swung(Attack attack)
        {
            // Only the owner arms the quake, and only once its cooldown is over.
            if (!QuakeOn || attack == null || _view == null || !_view.IsValid() || !_view.IsOwner() || Time.time < _nextQuake)
            {
                return;
            }

            bool slam = attack.m_attackAnimation == SlamAnimation;
            if (!slam && attack.m_attackAnimation != SmashAnimation)
            {
                return;
            }

            _quakeArmed = true;
            _quakeArmedAt = Time.time;
            BossDirector.Mark(_character, "MP_Mosskin", Ground(transform.position), QuakeRadius, slam ? SlamWindup : SmashWindup);
        }

        // When the overhead blow it was armed for has actually come down.
        internal void Landed(Attack attack)
        {
            if (!_quakeArmed || attack == null || _character == null || _character.IsDead())
            {
                return;
            }

            if (attack.m_attackAnimation != SlamAnimation && attack.m_attackAnimation != SmashAnimation)
            {
                return;
            }

            _quakeArmed = false;
            // The quake cooldown also shrinks with the phase. 18 s with a rate of 1.5 at phase 2
            // gives 12 s.
            _nextQuake = Time.time + QuakeWait / Oftener;

            Earthquake(_phase);
        }

        // Down to the solid ground under a point.
        static Vector3 Ground(Vector3 at)
        {
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out height, 2))
            {
                at.y = height;
            }

            return at;
        }

        // The game's own slam area, with damage and radius from the settings,
        // the damage scaled by the phase.
        void Earthquake(int phase)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SlamArea) : null;
            if (prefab == null)
            {
                if (!_saidNoArea)
                {
                    _saidNoArea = true;
                    Plugin.Log.LogWarning("Mosskin looked for the game's own " + SlamArea + " to shake the ground with and it is not in this world, so his earthquake stays off. Nothing else is affected.");
                }
                return;
            }

            Vector3 at = transform.position;
            GameObject shake = Instantiate(prefab, at, Quaternion.identity);
            Aoe area = shake != null ? shake.GetComponent<Aoe>() : null;
            if (area != null)
            {
                float hitsX = Mathf.Pow(HitStep, Mathf.Max(0, phase - 1));
                // Blunt damage is scaled like his blows. 60 with a step of 1.5 at phase 3 gives
                // 135.
                area.m_damage = new HitData.DamageTypes { m_blunt = QuakeDamage * hitsX };
                area.m_damagePerLevel = new HitData.DamageTypes();
                area.m_radius = QuakeRadius;
                // The area does not hit Mosskin himself, and hits each target only once.
                area.m_hitOwner = false;
                area.m_hitSame = false;

                area.Setup(_character, Vector3.zero, 0f, null, null, null);
            }

            Effect(SlamDust, at);
            Effect(SlamThud, at);
        }

        // Roots up where he aimed, and the game's own hold on every player
        // standing inside the ring.
        void VineTrap()
        {
            if (_character == null || _character.IsDead())
            {
                return;
            }

            Vector3 at = _vineSpot;
            Effect(VineBurst, at);

            int hash = RootHold.GetStableHashCode();
            StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            if (effect == null)
            {
                if (!_saidNoRoot)
                {
                    _saidNoRoot = true;
                    Plugin.Log.LogWarning("Mosskin looked for the game's own " + RootHold + " effect to hold a player still with and it is not in this world's list, so his vines are only a show. Nothing else is affected.");
                }
                return;
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }

                Vector3 them = player.transform.position;
                // A player must be 0.3 m inside the edge of the ring across the ground, and within
                // 3 m above or below it.
                if (Utils.DistanceXZ(them, at) > VineRing - 0.3f || Mathf.Abs(them.y - at.y) > VineRing)
                {
                    continue;
                }

                SEMan man = player.GetSEMan();
                if (man != null)
                {
                    // The hold lasts as long as the game's effect says. On each player's own
                    // client, ShortRoot cuts it to RootFor.
                    man.AddStatusEffect(hash, true, 0, 0f, -1);
                }
            }
        }

        // The nearest living player within his reach.
        Player Caught()
        {
            Player best = null;
            // The search starts at VineRadius, so no one beyond it is picked. With equal
            // distances, the later player wins.
            float bestAt = VineRadius;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }

                float at = Vector3.Distance(player.transform.position, transform.position);
                if (at <= bestAt)
                {
                    bestAt = at;
                    best = player;
                }
            }

            return best;
        }

        void Fire(string animation)
        {
            if (_zanim == null)
            {
                return;
            }

            _zanim.SetTrigger(animation);
        }

        static void Effect(string name, Vector3 at)
        {
            BossFx.Everyone(name, at);
        }
    }
}
