/*
 * Spawns and runs a hired steward NPC who stands at a Hall Board and works its errands. Register
 * builds the networked prefab once; Hire spawns a copy, writes his home spot and paid day into his
 * ZDO, and LetGo removes him. Each frame, only the instance that owns the ZDO thinks and moves:
 * Update loads his carried items, runs Think every half second to find the board, collect the wage
 * and choose an errand through HallPlanner, then Move walks him and hands each arrival to
 * HallWork. His carried inventory, home, paid day and dress flag all live in the ZDO, so another
 * owner can take over where he stopped. The Harmony patches send the game's own Character hover
 * name and text to this component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The steward. He is hired at a Hall Board that has no steward already - for 50 Coins - and he stands in front of it from then on.
    /// He works through the board's list one errand at a time: lighting and putting out fires, fuelling them, feeding the tames and hauling.
    /// He takes a daily wage in Coins, or in food when the Coins run short, out of the Hall's chests.
    /// </summary>
    internal sealed class Bryti : MonoBehaviour, Hoverable, Interactable
    {
        internal const string PrefabName = "MP_Bryti";
        /// <summary>
        /// ZDO key holding the last in-game day his wage was taken; Paid compares it against Today.
        /// </summary>
        internal const string PaidKey = "MP_BrytiPaid";
        internal const string Group = "CysaRaBryti";
        internal const int HireFee = 50;
        private const float Life = 300f;
        /// <summary>
        /// Coins are counted and removed by this shared item name.
        /// </summary>
        private const string CoinShared = "$item_coins";

        internal static Synced<bool> Allowed;
        internal static Synced<int> Wage;

        internal const HallHands Hands = HallHands.Lights | HallHands.Fuel | HallHands.Tames | HallHands.Haul;

        /// <summary>
        /// Both this feature's synced switch and the Hall Board feature must be on; a missing
        /// config reads as off.
        /// </summary>
        internal static bool On => Allowed != null && Allowed.Value && HallBoard.On;
        /// <summary>
        /// Clamped to 1..100, with 10 when the config is missing: a synced 250 pays 100, a synced 0
        /// pays 1.
        /// </summary>
        internal static int DailyWage => Mathf.Clamp(Wage != null ? Wage.Value : 10, 1, 100);
        /// <summary>
        /// The `this != null` test uses Unity's null check, so a destroyed steward reads as not
        /// standing.
        /// </summary>
        internal bool Standing => this != null && _view != null && _view.IsValid();
        internal string Name => FullName(Zdo());
        internal string Doing => _doing;

        /// <summary>
        /// Live instances, added in Awake and removed in OnDestroy; At scans this list to find the
        /// steward of a board.
        /// </summary>
        internal static readonly List<Bryti> All = new List<Bryti>();
        /// <summary>
        /// FullName picks one by the ZDO id modulo this length, so a given steward keeps his name
        /// across loads.
        /// </summary>
        private static readonly string[] Names =
        {
            "Ketil", "Hallvard", "Bjarni", "Grim", "Arnbjorn", "Thorir", "Eyvind", "Hrafn"
        };
        // What he wears.
        private static readonly string[] Wear = { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeLinen" };

        /// <summary>
        /// Set only when Register succeeds; Hire refuses while it is null.
        /// </summary>
        private static GameObject _prefab;
        private ZNetView _view;
        private Character _character;
        private BaseAI _ai;
        private Rigidbody _rigid;
        /// <summary>
        /// Created in LoadCarry as a 4 by 2 inventory and stored base64 in the ZDO items field.
        /// </summary>
        private Inventory _carry;
        private HallErrand _errand;
        private HallBoardPost _board;
        private float _nextBoard;
        private float _nextThink;
        /// <summary>
        /// Zero means the carried items still need reading from the ZDO; LoadCarry sets it to
        /// float.MaxValue once read, and Update puts it back to zero while another client owns him.
        /// </summary>
        private float _nextLoad;
        private float _restUntil;
        /// <summary>
        /// Set by the carried inventory's change event and cleared by SaveCarry, so the ZDO is
        /// rewritten only after a change.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Starts at -1 so the first unpaid day always gets spoken.
        /// </summary>
        private int _toldDay = -1;
        private string _doing = "";

        /// <summary>
        /// The prefab, built when the mod loads: a Viking body, or a clone of the Dverger's when that cannot be built, made to keep the hall rather than fight.
        /// </summary>
        internal static void Register()
        {
            // VikingBody is tried first; the Dverger clone is only the fallback when it yields
            // nothing.
            GameObject go = VikingBody.Build(PrefabName);
            if (go == null)
            {
                try
                {
                    go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Dverger");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not clone the Dverger for the Bryti: " + e.Message);
                    go = null;
                }
            }

            // Without a Humanoid there is nothing to configure, so the prefab stays unset and Hire
            // will refuse.
            Humanoid humanoid = go != null ? go.GetComponent<Humanoid>() : null;
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("Could not build the Bryti, so he will be unavailable.");
                return;
            }

            humanoid.m_name = Loc.Token("bryti_name");
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_group = Group;
            humanoid.m_boss = false;
            humanoid.m_health = Life;
            humanoid.m_staggerDamageFactor = 0f;
            humanoid.m_tolerateFire = true;
            humanoid.m_tolerateWater = true;
            humanoid.m_tolerateSmoke = true;
            humanoid.m_tolerateTar = true;
            // A steward keeps house, he does not fight over it.
            humanoid.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Immune,
                m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune
            };
            // Empty item lists keep the spawned body from equipping or carrying any default or
            // random gear.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            // The MonsterAI is kept but disabled; walking comes from Move through
            // CompanionFight.Walk instead of its own thinking.
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_idleSoundChance = 0f;
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_attackPlayerObjects = false;
                ai.m_aggravatable = false;
                ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                ai.m_avoidFire = false;
                ai.m_afraidOfFire = false;
                ai.enabled = false;
            }

            // Stripping removes taming, companion, talk and build-piece behaviour that the cloned
            // body may carry.
            Strip<Tameable>(go);
            Strip<CompanionBehaviour>(go);
            Strip<NpcTalk>(go);
            Strip<Piece>(go);
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
            {
                // Clearing the drop table means nothing falls out when he is removed.
                drop.m_drops.Clear();
            }
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.mass = 200f;
            }
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent so his ZDO, and with it his home, wage day and items, survives zone
                // unloads and restarts.
                view.m_persistent = true;
            }

            go.AddComponent<Bryti>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            _prefab = go;

            Plugin.Log.LogInfo("Registered the Bryti.");
        }

        private static void Strip<T>(GameObject body) where T : Component
        {
            // Inactive children are included, and DestroyImmediate with asset destruction allowed
            // is used because this runs on the prefab rather than on a scene object.
            foreach (T c in body.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(c, true);
            }
        }

        /// <summary>
        /// Returns the first standing steward whose home lies within 4 m of the board, or null;
        /// Hire uses it to allow one steward per board.
        /// </summary>
        internal static Bryti At(HallBoardPost board)
        {
            if (board == null)
            {
                return null;
            }
            foreach (Bryti bryti in All)
            {
                if (bryti != null && bryti.Standing && Vector3.Distance(bryti.Home(), board.transform.position) < 4f)
                {
                    return bryti;
                }
            }
            return null;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            _rigid = GetComponent<Rigidbody>();
            All.Add(this);
            if (_character != null)
            {
                // NpcGuard is registered here and unregistered in OnDestroy, the pair Update
                // relies on for Refill.
                NpcGuard.Register(_character);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Releases whatever target his current errand had claimed, so the planner can hand it
            // to someone else.
            HallPlanner.Free(_errand == null ? null : _errand.Target);
            if (_character != null)
            {
                NpcGuard.Unregister(_character);
            }
        }

        private ZDO Zdo()
        {
            return _view != null && _view.IsValid() ? _view.GetZDO() : null;
        }

        /// <summary>
        /// Falls back to his current position when no home is stored, since an unset Vec3 reads as
        /// zero.
        /// </summary>
        internal Vector3 Home()
        {
            ZDO zdo = Zdo();
            Vector3 home = zdo != null ? zdo.GetVec3("MP_StewardHome", Vector3.zero) : Vector3.zero;
            return home == Vector3.zero ? base.transform.position : home;
        }

        /// <summary>
        /// A missing key reads -1, which is never at or above a day: paid on day 12 with today 12
        /// is paid, with today 13 it is not.
        /// </summary>
        internal bool Paid()
        {
            ZDO zdo = Zdo();
            return zdo != null && zdo.GetInt(PaidKey, -1) >= Today();
        }

        /// <summary>
        /// Reads the stored items at most once per stretch of ownership; later calls only make sure
        /// the inventory exists.
        /// </summary>
        private void LoadCarry()
        {
            if (_carry == null)
            {
                _carry = new Inventory("Bryti", null, 4, 2);
                _carry.m_onChanged += delegate { _dirty = true; };
            }
            ZDO zdo = Zdo();
            if (zdo == null || Time.time < _nextLoad)
            {
                return;
            }
            _nextLoad = float.MaxValue;
            string items = zdo.GetString(ZDOVars.s_items, string.Empty);
            if (items.Length > 0)
            {
                try
                {
                    _carry.Load(new ZPackage(items));
                }
                catch (Exception e)
                {
                    TamerSteward.Warn("The Bryti could not read what he carries", e);
                }
            }
            // Cleared after loading so the state just read is not counted as a change to write
            // back.
            _dirty = false;
        }

        /// <summary>
        /// Does nothing unless something changed since the last load or save.
        /// </summary>
        private void SaveCarry()
        {
            ZDO zdo = Zdo();
            if (!_dirty || zdo == null || _carry == null)
            {
                return;
            }
            _dirty = false;
            ZPackage package = new ZPackage();
            _carry.Save(package);
            zdo.Set(ZDOVars.s_items, package.GetBase64());
        }

        private void Say(string text)
        {
            // Only a local player within 25 m sees the speech bubble; elsewhere it is skipped.
            if (Chat.instance == null || string.IsNullOrEmpty(text) || Player.m_localPlayer == null
                || Vector3.Distance(Player.m_localPlayer.transform.position, base.transform.position) > 25f)
            {
                return;
            }
            Chat.instance.SetNpcText(base.gameObject, Vector3.up * 2.1f, 20f, 6f, "", text, false);
        }

        private void Update()
        {
            if (_character == null || !Standing)
            {
                return;
            }
            // A client that does not own him forgets his errand and frees its target, and marks
            // the carry for rereading so that it starts from the ZDO if ownership comes back.
            if (!_view.IsOwner())
            {
                _nextLoad = 0f;
                if (_errand != null)
                {
                    HallPlanner.Free(_errand.Target);
                    _errand = null;
                }
                return;
            }
            try
            {
                LoadCarry();
                NpcGuard.Refill(_character);
                // Planning runs twice a second, while movement and saving run every frame.
                if (Time.time >= _nextThink)
                {
                    _nextThink = Time.time + 0.5f;
                    Think();
                }
                Move(Time.deltaTime);
                SaveCarry();
            }
            catch (Exception e)
            {
                // Any exception pauses thinking for five seconds rather than repeating every half
                // second.
                _nextThink = Time.time + 5f;
                TamerSteward.Warn("The Bryti tripped over his work", e);
            }
        }

        /// <summary>
        /// The order matters: dressing, then finding the board, then checking the switches, then
        /// the wage, and only then the errand. Without a board, with the feature off or unpaid, he
        /// drops his errand and stands idle.
        /// </summary>
        private void Think()
        {
            ZDO zdo = Zdo();
            Dress(zdo);

            // The Hall Board is looked for again every five seconds, and at once when it is gone.
            if (Time.time >= _nextBoard || _board == null || !_board.Standing)
            {
                _nextBoard = Time.time + 5f;
                _board = HallBoard.Nearest(Home(), 4f);
            }

            if (!On || _board == null)
            {
                Drop();
                _doing = Loc.T(_board == null ? "bryti_doing_no_board" : "bryti_doing_off");
                return;
            }
            if (!Paid() && !Pay(zdo))
            {
                Drop();
                // The wage tried is the clamped DailyWage, and the same number appears in his
                // status and his speech.
                _doing = Loc.T("bryti_doing_unpaid", DailyWage);
                // Once a day, not every half second.
                if (_toldDay != Today())
                {
                    _toldDay = Today();
                    Say(Loc.T("bryti_say_unpaid", DailyWage));
                }
                return;
            }

            if (_errand != null)
            {
                // A finished errand is settled here, not in Move, so Move only stops walking until
                // the next Think.
                if (_errand.Phase == HallPhase.Done || _errand.Phase == HallPhase.Failed)
                {
                    if (_errand.Phase == HallPhase.Failed && _errand.Target != null)
                    {
                        // A failed target is passed over for 45 seconds so he does not retry it at
                        // once.
                        HallPlanner.Skip(_errand.Target, 45f);
                    }
                    HallWork.Finish(_errand);
                    _errand = null;
                }
                else
                {
                    // An errand still in progress is left to Move.
                    return;
                }
            }
            if (Time.time < _restUntil)
            {
                return;
            }
            // The planner is given his hands, position and carried items, and picks what he can do
            // next.
            _errand = HallPlanner.Next(_board, Hands, base.transform.position, _carry);
            if (_errand == null)
            {
                // With nothing to do he rests three seconds before asking again, and puts whatever
                // he still carries back through HallWork.Dump.
                _restUntil = Time.time + 3f;
                _doing = Loc.T("bryti_doing_idle");
                if (_carry != null && _carry.NrOfItems() > 0)
                {
                    HallWork.Dump(_carry, _board, _character);
                }
                return;
            }
            _doing = Describe(_errand);
        }

        private void Drop()
        {
            if (_errand != null)
            {
                HallPlanner.Free(_errand.Target);
                _errand = null;
            }
        }

        /// <summary>
        /// Turns an errand into a localized status line; the three fuel acts share one text, and
        /// unknown acts read as idle.
        /// </summary>
        internal static string Describe(HallErrand errand)
        {
            string name = HallBoard.ItemName(errand.Item);
            switch (errand.Act)
            {
                case HallAct.Light: return Loc.T("hall_task_light");
                case HallAct.PutOut: return Loc.T("hall_task_putout");
                case HallAct.FuelFire:
                case HallAct.SmelterFuel:
                case HallAct.OvenFuel: return Loc.T("hall_task_fuel", name);
                case HallAct.Ore: return Loc.T("hall_task_ore", name);
                case HallAct.CookAdd: return Loc.T("hall_task_cook", name);
                case HallAct.CookTake: return Loc.T("hall_task_take");
                case HallAct.Repair: return Loc.T("hall_task_repair");
                case HallAct.Haul: return Loc.T("hall_task_haul", name);
                case HallAct.Feed: return Loc.T("hall_task_feed", name);
                case HallAct.Tidy: return Loc.T("hall_task_tidy");
                default: return Loc.T("bryti_doing_idle");
            }
        }

        /// <summary>
        /// Takes the day's wage out of the Hall's chests: Coins if there are enough, else two pieces of food.
        /// </summary>
        private bool Pay(ZDO zdo)
        {
            // Coins come first: the total across the Hall's chests must cover the wage and
            // CoinsReady must find enough in chests this client can write to. Then each writable
            // chest gives up to what is still owed. With a wage of 10 and writable chests holding
            // 6 and 5, he takes 6 and then 4. If coins do not settle it, food is tried.
            List<Container> chests = HallChests.Of(_board);
            int wage = DailyWage;
            if (HallChests.Count(chests, CoinShared) >= wage && CoinsReady(chests, wage))
            {
                int owed = wage;
                foreach (Container chest in chests)
                {
                    Inventory inventory = chest.GetInventory();
                    int take = Mathf.Min(owed, inventory.CountItems(CoinShared, -1, true));
                    // A chest is touched only if ownership for writing is gained; CoinsReady has
                    // already made sure the chests held for writing cover the whole wage.
                    if (take > 0 && Nearby.OwnForWrite(chest))
                    {
                        inventory.RemoveItem(CoinShared, take, -1, true);
                        owed -= take;
                        if (owed <= 0)
                        {
                            break;
                        }
                    }
                }
                if (owed <= 0)
                {
                    return Settle(zdo, Loc.T("bryti_say_paid_coins", wage));
                }
            }
            // Two pieces of food, taken across stacks and chests: a stack of 1 then a stack of 5
            // gives 1 and then 1.
            int food = 2;
            foreach (Container chest in chests)
            {
                Inventory inventory = chest.GetInventory();
                // The item list is copied first, because removing items changes the inventory's
                // own list while it is being walked.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (food <= 0)
                    {
                        break;
                    }
                    if (CompanionFeeder.IsFood(item) && Nearby.OwnForWrite(chest))
                    {
                        int take = Mathf.Min(food, item.m_stack);
                        inventory.RemoveItem(item, take);
                        food -= take;
                    }
                }
                // He counts as paid as soon as a chest brings the food taken to two.
                if (food <= 0)
                {
                    return Settle(zdo, Loc.T("bryti_say_paid_food"));
                }
            }
            return false;
        }

        /// <summary>
        /// Adds up coins only in chests that can be owned for writing, stopping as soon as the wage
        /// is reached.
        /// </summary>
        private static bool CoinsReady(List<Container> chests, int wage)
        {
            int ready = 0;
            foreach (Container chest in chests)
            {
                int have = chest.GetInventory().CountItems(CoinShared, -1, true);
                if (have > 0 && Nearby.OwnForWrite(chest))
                {
                    ready += have;
                    if (ready >= wage)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writing today's day number is what makes Paid true until the next in-game day.
        /// </summary>
        private bool Settle(ZDO zdo, string said)
        {
            zdo.Set(PaidKey, Today());
            Say(said);
            Plugin.Log.LogInfo(Name + " took his pay for day " + Today().ToString(CultureInfo.InvariantCulture) + ".");
            return true;
        }

        internal static string FullName(ZDO zdo)
        {
            string name = Names[0];
            if (zdo != null)
            {
                // The ZDO id modulo the eight names picks the name; without a ZDO the first name
                // is used.
                name = Names[(int)(zdo.m_uid.ID % (uint)Names.Length)];
            }
            return Loc.T("bryti_full_name", name);
        }

        internal static int Today()
        {
            // Returns 0 while the environment or network is not ready.
            if (EnvMan.instance == null || ZNet.instance == null)
            {
                return 0;
            }
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        /// <summary>
        /// Checks run in this order: the feature is on, the board has no steward, the player can
        /// pay the fee. The fee is removed only after all three pass.
        /// </summary>
        internal static bool Hire(HallBoardPost board, Player player)
        {
            if (board == null || !board.Standing || player == null || _prefab == null)
            {
                return false;
            }
            if (!On)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("bryti_off"));
                return false;
            }
            if (At(board) != null)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("bryti_already"));
                return false;
            }
            Inventory purse = player.GetInventory();
            if (purse == null || purse.CountItems(CoinShared, -1, true) < HireFee)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("bryti_need_fee", HireFee));
                return false;
            }
            purse.RemoveItem(CoinShared, HireFee, -1, true);

            // The spot is 1.8 m in front of the board, inside the 4 m that At and Think use to tie
            // him to it.
            Vector3 spot = board.transform.position + board.transform.forward * 1.8f;
            float solid;
            // He is dropped to solid ground only when it lies within 3 m of the board's height, so
            // a deep drop or a roof does not move him.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out solid, 1000) && Mathf.Abs(solid - spot.y) < 3f)
            {
                spot.y = solid;
            }
            // Spawned 0.1 m up to clear the ground, facing the same way as the board.
            GameObject host = Instantiate(_prefab, spot + Vector3.up * 0.1f, Quaternion.LookRotation(board.transform.forward));
            ZNetView view = host.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set("MP_StewardHome", spot);
                // The hiring day counts as paid, so the first wage is taken from the chests on a
                // later day.
                zdo.Set(PaidKey, Today());
                Dress(zdo);
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("bryti_hired", FullName(zdo)));
                Plugin.Log.LogInfo(FullName(zdo) + " was hired at a Hall Board for " + HireFee + " coins.");
            }
            return true;
        }

        /// <summary>
        /// Takes ownership so the ZDO writes and the network destroy come from this client. Carried
        /// items go back into the board's chests where possible, the rest is dropped at his feet,
        /// and then he is destroyed.
        /// </summary>
        internal void LetGo()
        {
            if (!Standing || ZNetScene.instance == null)
            {
                return;
            }
            _view.ClaimOwnership();
            HallWork.Finish(_errand);
            _errand = null;
            LoadCarry();
            if (_board != null)
            {
                HallWork.Dump(_carry, _board, _character);
            }
            if (_carry != null)
            {
                foreach (ItemDrop.ItemData item in _carry.GetAllItems())
                {
                    if (item != null && item.m_dropPrefab != null)
                    {
                        ItemDrop.DropItem(item, item.m_stack, base.transform.position + Vector3.up * 1f, Quaternion.identity);
                    }
                }
                // Emptied after dropping, so nothing is written back or dropped twice.
                _carry.RemoveAll();
            }
            ZNetScene.instance.Destroy(base.gameObject);
        }

        /// <summary>
        /// The body and model index are set once, marked by a flag in the ZDO, while the leather
        /// chest, legs and linen cape, and the empty helmet and hands, are set again on every call.
        /// </summary>
        internal static void Dress(ZDO zdo)
        {
            if (zdo == null || ObjectDB.instance == null)
            {
                return;
            }
            if (zdo.GetInt("MP_StewardDress", 0) != 1)
            {
                VikingBody.Dress(zdo, FullName(zdo));
                zdo.Set(ZDOVars.s_modelIndex, 0);
                zdo.Set("MP_StewardDress", 1);
            }
            zdo.Set(ZDOVars.s_chestItem, CompanionSteward.ItemHash(Wear[0]));
            zdo.Set(ZDOVars.s_legItem, CompanionSteward.ItemHash(Wear[1]));
            zdo.Set(ZDOVars.s_shoulderItem, CompanionSteward.ItemHash(Wear[2]));
            zdo.Set(ZDOVars.s_helmetItem, 0);
            zdo.Set(ZDOVars.s_leftItem, 0);
            zdo.Set(ZDOVars.s_rightItem, 0);
        }

        /// <summary>
        /// With no errand he walks home and, once within 1.2 m, stops and turns to face the board,
        /// unless he already stands almost on it.
        /// </summary>
        private void Move(float dt)
        {
            if (_ai == null)
            {
                return;
            }
            if (_errand == null)
            {
                Vector3 home = Home();
                if (Utils.DistanceXZ(base.transform.position, home) > 1.2f)
                {
                    CompanionFight.Walk(_ai, dt, home, 0.8f, false);
                }
                else
                {
                    _ai.StopMoving();
                    if (_board != null)
                    {
                        Vector3 toBoard = _board.transform.position - base.transform.position;
                        toBoard.y = 0f;
                        if (toBoard.sqrMagnitude > 0.1f)
                        {
                            _character.SetLookDir(toBoard.normalized, 0f);
                        }
                    }
                }
            }
            else if (_errand.Phase == HallPhase.Done || _errand.Phase == HallPhase.Failed)
            {
                _ai.StopMoving();
            }
            else
            {
                Vector3 at = base.transform.position;
                // On arrival HallWork.Step does the work and may move the errand to Done or
                // Failed, which Think then settles.
                if (HallWork.Arrived(_errand, at))
                {
                    _ai.StopMoving();
                    HallWork.Step(_errand, _character, _carry);
                    if (_errand.Phase != HallPhase.Done && _errand.Phase != HallPhase.Failed)
                    {
                        _doing = Describe(_errand);
                    }
                }
                else if (HallWork.Stalled(_errand, at))
                {
                    // HallWork judges a stall from the errand and his position, and HallWork.Stuck
                    // deals with the errand and his carried items.
                    HallWork.Stuck(_errand, _carry);
                }
                else
                {
                    float reach = Utils.DistanceXZ(at, _errand.Point);
                    // He stops at 60% of the errand's reach and runs when more than 8 m away.
                    CompanionFight.Walk(_ai, dt, _errand.Point, _errand.Reach * 0.6f, reach > 8f);
                }
            }
        }

        public string GetHoverName()
        {
            return Name;
        }

        /// <summary>
        /// Shows name and title, then only an off notice when disabled; otherwise his current
        /// status, the paid or unpaid line with the wage, and the use key.
        /// </summary>
        public string GetHoverText()
        {
            string text = Name + "\n<color=#C8A24A>" + Loc.T("bryti_title") + "</color>";
            if (!On)
            {
                return text + "\n" + Loc.T("bryti_off");
            }
            if (!string.IsNullOrEmpty(_doing))
            {
                text = text + "\n" + _doing;
            }
            text = text + "\n" + Loc.T(Paid() ? "bryti_hover_paid" : "bryti_hover_unpaid", DailyWage);
            string open = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") : "[E] ";
            return text + "\n" + open + Loc.T("bryti_hover_open");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Only a tap by the local player opens anything; holding the key does nothing.
            if (hold || player == null || player != Player.m_localPlayer || !Standing)
            {
                return false;
            }
            // The board is found again from his home, not from the cached one.
            HallBoardPost board = HallBoard.Nearest(Home(), 4f);
            if (board == null || !HallBoard.On)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T(board == null ? "bryti_doing_no_board" : "hall_off"));
                // Returning true marks the interaction as handled even when only a message is
                // shown.
                return true;
            }

            AdminPanel.OpenHall(board);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    [HarmonyPatch]
    internal static class BrytiPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void HoverText(Character __instance, ref string __result)
        {
            // The group check is cheap and comes first, so GetComponent runs only for characters
            // in the steward's group.
            Bryti bryti = __instance != null && __instance.m_group == Bryti.Group ? __instance.GetComponent<Bryti>() : null;
            if (bryti != null)
            {
                __result = bryti.GetHoverText();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static void HoverName(Character __instance, ref string __result)
        {
            Bryti bryti = __instance != null && __instance.m_group == Bryti.Group ? __instance.GetComponent<Bryti>() : null;
            if (bryti != null)
            {
                __result = bryti.GetHoverName();
            }
        }
    }
}
