using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static CysaRa.Loc;
using PickSpecial = CysaRa.Content.FishSpecial;

namespace CysaRa.Content;

// Your hand on the rod. Walking along the shore is the vanilla business: cast, wait, and
// when the bobber dips the bite is read. A bite takes the line out of the game's hands. The
// rod bends, the rod holds, the fish pulls, and the line around you gives.
[HarmonyPatch]
internal static class FishingFight
{
    internal const float Centre = 0.55f;
    internal const float MaxLine = 30f;

    internal static FishFightState Current;
    internal static FishingFloat Waiting;  // the bobber at the waterline, awaiting a take
    internal static float BiteAt = -100f;  // when the bobber last dipped
    internal static float BiteWindow = 0.5f;

    private static float _steer;            // strafe this physics step, from Player.SetControls
    private static float _seenNibble = -100f;
    private static bool _reelHeld;          // block held, or toggled on when tapping to reel
    private static bool _toggled;
    private static float _inputTime = -10f; // last step that handled controls
    private static int _shownMeters = -1;
    private static FishKind _liveBait;      // a creature kept alive as bait for the next cast
    private static float _liveUntil;
    private static float _waitXp;
    private static Transform _rod;          // the equipped rod, bent while you fight
    private static Quaternion _rodRest;
    private static bool _broken;

    private static readonly AccessTools.FieldRef<FishingFloat, float> LineLength =
        SafeAccess.FieldRef<FishingFloat, float>("m_lineLength");
    private static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler =
        SafeAccess.FieldRef<FishingFloat, Fish>("m_nibbler");
    private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime =
        SafeAccess.FieldRef<FishingFloat, float>("m_nibbleTime");
    private static readonly AccessTools.FieldRef<FishingFloat, Rigidbody> Body =
        SafeAccess.FieldRef<FishingFloat, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<FishingFloat, ZNetView> View =
        SafeAccess.FieldRef<FishingFloat, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<FishingFloat, bool> BaitConsumed =
        SafeAccess.FieldRef<FishingFloat, bool>("m_baitConsumed");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly Func<FishingFloat, Character> GetOwner =
        SafeAccess.Call<Func<FishingFloat, Character>>(typeof(FishingFloat), "GetOwner");
    private static readonly Func<FishingFloat, Character, Transform> GetRodTop =
        SafeAccess.Call<Func<FishingFloat, Character, Transform>>(typeof(FishingFloat), "GetRodTop");
    private static readonly Action<FishingFloat, Fish> SetCatch =
        SafeAccess.Call<Action<FishingFloat, Fish>>(typeof(FishingFloat), "SetCatch");
    private static readonly Action<FishingFloat> ReturnBait =
        SafeAccess.Call<Action<FishingFloat>>(typeof(FishingFloat), "ReturnBait");
    private static readonly Action<Fish> Jump =
        SafeAccess.Call<Action<Fish>>(typeof(Fish), "Jump");

    private static bool Ready =>
        LineLength != null && Nibbler != null && NibbleTime != null &&
        Body != null && View != null && GetOwner != null && GetRodTop != null &&
        SetCatch != null && ReturnBait != null;

    internal static bool Active => Current != null && Current.Float != null;

    // The clenched hand, released or not as the controller asked. Hold or tap picks which one.
    private static bool Reel => _reelHeld && Time.time - _inputTime < 0.25f;

    // Control arrives here once per frame. Block is the reel, strafing steers, and while a
    // fish is on the player stays put.
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static void Controls(Player __instance, ref Vector3 movedir, ref bool run,
        ref bool autoRun, bool block, bool blockHold)
    {
        if (__instance == null || __instance != Player.m_localPlayer || !Fishing.On) return;
        if (Fishing.TapToReel != null && Fishing.TapToReel.Value)
        {
            // In tap mode each block press flips the toggle, so one tap starts reeling and the
            // next stops it. Done() clears the toggle when a fight ends, so the next fight starts
            // released.
            if (block) _toggled = !_toggled;
            _reelHeld = _toggled;
        }
        else
        {
            _reelHeld = block || blockHold;
        }
        _inputTime = Time.time;
        _steer = Mathf.Clamp(movedir.x, -1f, 1f);
        if (Active)
        {
            // Zeroing movement after steer is read keeps the strafe value for the fight while the
            // player stands still.
            movedir = Vector3.zero;
            run = false;
            autoRun = false;
        }
    }

    // FixedUpdate is the game's own step; the caster who owns the float runs it here.
    // Returning false stops the original.
    [HarmonyPrefix, HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
    private static bool TakeOver(FishingFloat __instance)
    {
        // Any missing reflected member, or an earlier failure this session, leaves the game's own
        // FixedUpdate in charge.
        if (!Fishing.On || !Ready || _broken || __instance == null) return true;
        try
        {
            ZNetView view = View(__instance);
            // Only the network owner of the float drives it; other clients keep the vanilla step
            // and see the result synced.
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            Character baseOwner = GetOwner(__instance);
            if (baseOwner == null || baseOwner != (Character)Player.m_localPlayer) return true;
            var owner = (Player)baseOwner;
            // The physics step length is used, since this runs inside FixedUpdate.
            Step(__instance, owner, Time.fixedDeltaTime);
            return false;
        }
        catch (Exception e)
        {
            // Hand the rod back to the vanilla game rather than leave a float that no longer
            // answers.
            _broken = true;
            // End runs before logging so the HUD and rod pose are cleared even if the warning
            // itself throws.
            End();
            Plugin.Log.LogWarning("The fishing minigame tripped up, so this session fishes the " +
                                  "game's own way. " + e);
            return true;
        }
    }

    private static void Step(FishingFloat f, Player owner, float dt)
    {
        ZNetView view = View(f);
        Transform rodTop = GetRodTop(f, owner);
        // Without a rod tip there is nothing to pull toward, so the float is removed outright.
        if (rodTop == null) { End(); view.Destroy(); return; }
        Fish got = f.GetCatch();

        // Holding an attack is the game's own way of packing the rod up.
        if (owner.InAttack() || owner.IsDrawingBow())
        {
            ReturnBait(f);
            // Passing null unhooks the fish so it swims free before the float goes.
            if (got != null) got.OnHooked(null);
            End();
            view.Destroy();
            return;
        }

        if (got == null)
        {
            // Before a fish is hooked, wait for a bite.
            if (Current != null && Current.Float == f) End();
            Wait(f, owner, rodTop, dt);
            return;
        }

        // A new fight begins whenever the float or fish differs from the stored one, so a catch
        // set elsewhere still gets a state.
        if (Current == null || Current.Float != f || Current.Fish != got) Begin(f, owner, got);
        Fight(f, owner, got, rodTop, dt);
    }

    // ------------------------------------------------------------------
    // Waiting for a bite, and playing one.
    // ------------------------------------------------------------------

    // The game's own bite logic, reused: FishingFloat and Fish run the nibble and the chase and
    // decide what nibbles. What is added here is that reeling *at* a bite counts.
    private static void Wait(FishingFloat f, Player owner, Transform rodTop, float dt)
    {
        Waiting = f;
        Rigidbody body = Body(f);
        float fishing = owner.GetSkillFactor(Skills.SkillType.Fishing);
        float nibble = NibbleTime(f);

        // The time allowed to strike after a nibble grows with skill and with the rod.
        BiteWindow = 0.5f + 0.4f * fishing +
                     0.05f * (FishingRod.Level(owner) - 1) + Fishing.Tune.BiteExtra;

        Fish nibbler = Nibbler(f);
        // Each nibble is recorded once, by its timestamp, so BiteAt only moves forward.
        if (nibbler != null && nibble > _seenNibble)
        {
            _seenNibble = nibble;
            BiteAt = nibble;
        }

        // Reeling within the window after a nibble hooks the fish.
        if (nibbler != null && Time.time - nibble < BiteWindow && Reel)
        {
            Hook(f, owner, nibbler);
            return;
        }

        float dist = (rodTop.position - f.transform.position).magnitude;

        ref float maxLine = ref LineLength(f);
        if (Reel && owner.HaveStamina())
        {
            // Reeling in while waiting costs stamina and trains the skill, as in the game's own loop.
            float use = Mathf.Lerp(f.m_pullStaminaUse, f.m_pullStaminaUse *
                                   f.m_pullStaminaUseMaxSkillMultiplier, fishing);
            owner.UseStamina(use * dt);
            // Line is only taken in while it is longer than the current distance less 0.2, so
            // reeling cannot drag the float through the rod.
            if (maxLine > dist - 0.2f)
            {
                maxLine -= dt * Mathf.Lerp(f.m_pullLineSpeed, f.m_pullLineSpeedMaxSkill, fishing);
                _waitXp += dt;
                // One skill raise per second of reeling line in while waiting.
                if (_waitXp > 1f) { _waitXp = 0f; owner.RaiseSkill(Skills.SkillType.Fishing, 1f); }
                int meters = (int)maxLine;
                // The length message is sent only when the whole metre changes, not every step.
                if (meters != _shownMeters)
                {
                    _shownMeters = meters;
                    owner.Message(MessageHud.MessageType.Center, maxLine.ToString("0m"), 0, null);
                }
            }
            // Reeled all the way in with no bite: the bait goes back and the float is removed.
            if (maxLine <= 0.5f) { ReturnBait(f); View(f).Destroy(); Waiting = null; return; }
        }

        // Slack fades from full at half the line length to none at full length.
        f.m_rodLine.SetSlack((1f - Utils.LerpStep(maxLine / 2f, maxLine, dist)) * f.m_maxLineSlack);
        // The line breaks when the float sits further past the line length than the break
        // distance, or beyond the float's absolute range.
        if (dist - maxLine > f.m_breakDistance || dist > f.m_maxDistance)
        {
            owner.Message(MessageHud.MessageType.Center, T("fish_snap"), 0, null);
            f.m_lineBreakEffect.Create(f.transform.position, Quaternion.identity);
            View(f).Destroy();
            Waiting = null;
            return;
        }
        Utils.Pull(body, rodTop.position, maxLine, f.m_moveForce, 1f, 0.3f);
        FishingSpots.Help(f, owner);
    }

    // Struck in time: the game's own catch is set, and the fight begins.
    private static void Hook(FishingFloat f, Player owner, Fish nibbler)
    {
        SetCatch(f, nibbler);
        // Clearing the nibbler stops the same nibble from hooking again on the next step.
        Nibbler(f) = null;
        BiteAt = -100f;
        Game.instance?.IncrementPlayerStat(PlayerStatType.Fish, 1f);
        Begin(f, owner, nibbler);
    }

    private static void Begin(FishingFloat f, Player owner, Fish fish)
    {
        // End is called first so any earlier fight's dressing and rod pose are undone before the
        // new state is built.
        End();
        Waiting = null;
        FishKind kind = FishingKinds.Of(fish.gameObject);
        var item = fish.GetComponent<ItemDrop>();
        int quality = item != null ? Mathf.Max(1, item.m_itemData.m_quality) : 1;
        FishPlace place = Fishing.PlaceAt(f.transform.position, owner, f.GetBait());
        // Live bait is read once and cleared here, so it applies to a single hooked fish even if
        // time remains.
        bool live = _liveBait != null && Time.time < _liveUntil;
        if (live) place.Live = true;
        _liveBait = null;
        FishCatch made = FishingKinds.Roll(kind, quality, place);
        float fishing = place.Skill;
        int rodLevel = FishingRod.Level(owner);
        FishTune tune = Fishing.Tune;
        // The tuning row for the catch's kind; specials use the first.
        int class_ = made.Special == PickSpecial.None ? FishingTune.Index(made.Kind) : 0;
        var state = new FishFightState
        {
            Float = f, Fish = fish, Catch = made, Place = place,
            Line = LineLength(f),
            Rod = rodLevel,
            MaxLine = MaxLine + 6f * (rodLevel - 1),
            Zone = Mathf.Clamp(tune.ZoneBase + tune.ZoneSkill * fishing + 0.012f * (rodLevel - 1),
                               0.07f, tune.ZoneMax),
            Phases = new[] { made.Style },
            Tune = tune,
            ReelMul = tune.Reel[class_],
            Saves = tune.Saves,
            QuickTime = tune.Quick[class_],
        };

        // Specials are one-offs: the size scaling below applies to ordinary fish only.
        if (made.Special == PickSpecial.None && made.Kind != null)
        {
            // The catch's own weight read against its kind's size range.
            float mid = Mathf.Max(0.05f, (made.Kind.MinKg + made.Kind.MaxKg) * 0.5f);
            // Example: a 3 kg catch of a 1 to 3 kg kind reads 3 / 2 = 1.5. The clamp keeps extreme
            // rolls between 0.4 and 2.5.
            float vast = Mathf.Clamp(made.Kg / mid, 0.4f, 2.5f);
            state.SizeFactor = vast;
            // Heavier drags harder, and more stars pull harder too.
            float root = Mathf.Sqrt(vast);
            // Example: size 1.5 with 3 stars gives 0.8 + 0.2 × 1.22 + 0.08, about 1.12.
            state.PullMul = 0.8f + 0.2f * root + 0.04f * (made.Stars - 1);
            state.EndMul = 0.8f + 0.3f * root;
            // The top fish pull harder, last longer and run further.
            if (made.Kind.Rarity == FishRarity.Legendary)
            {
                state.PullMul *= 1.3f;
                state.EndMul *= 1.4f;
                // Only legendary fish scale RunMul; everything else keeps the state's starting
                // value.
                state.RunMul *= 1.4f;
            }
            // Rare fish get a middling boost.
            else if (made.Kind.Rarity == FishRarity.Rare) { state.PullMul *= 1.12f; state.EndMul *= 1.15f; }
            // Every phase of the kind is fought, not only the first.
            state.Phases = FishingKinds.PhasesOf(made.Kind);
            // A kind that isn't the game's own is dressed onto the hooked fish.
            if (!made.Kind.Vanilla && !ReferenceEquals(kind, made.Kind)) FishingItems.Dress(fish.gameObject, made.Kind);
        }

        // The kind's endurance row applies to specials too, after the size scaling.
        state.EndMul *= tune.Endurance[class_];
        state.Profile = FishingTune.Soften(
            FishProfile.Scaled(state.Phases[0], state.PullMul, state.EndMul, state.RunMul), tune);
        // The first run waits 0.8 to 2 seconds, so the fish never bolts the instant it is hooked.
        state.RunGap = UnityEngine.Random.Range(0.8f, 2f);
        // Specials and rare fish are heavy; deep water or night hides what is on the line.
        bool heavyFish = made.Special != PickSpecial.None ||
                         (made.Kind != null && made.Kind.Rarity >= FishRarity.Rare);
        bool deep = place.Deep || EnvMan.IsNight();
        state.Dread = deep;
        // A fish counts as seen from the start only in shallow daylight, when it is ordinary and
        // closer than 14 m.
        state.Revealed = !deep && !heavyFish && state.Line < 14f;
        Current = state;

        owner.Message(MessageHud.MessageType.Center,
            T(live ? "fish_hooked_live" : heavyFish ? "fish_hooked_heavy" : "fish_hooked"));
        // A flick up as the fish takes, so the strike reads through the hand before the first pull lands.
        Fishing.Nudge(f.transform.position, 0.08f);
        FishingHud.Show();
    }

    // ------------------------------------------------------------------
    // The physical story.
    // ------------------------------------------------------------------
    // Tension is what the fish's pull meets, driven toward a target each frame. Played tight
    // and patient the fish tires; done badly the line snaps or the fish gets away. The speed
    // and the reach of the zone, the endurance, the jumps and the runs come from the catch
    // itself, so a big fish plays harder and a small one is worth having.
    private static void Fight(FishingFloat f, Player owner, Fish fish, Transform rodTop, float dt)
    {
        FishFightState s = Current;
        FishProfile p = s.Profile;
        Rigidbody body = Body(f);
        float fishing = s.Place.Skill;
        bool canPull = owner.HaveStamina();
        bool reeling = Reel && canPull;
        s.Assist = Fishing.SteerAssist != null && Fishing.SteerAssist.Value;
        // With assist on, reeling is suppressed while the fish is airborne, which keeps the jump
        // from spiking the tension.
        if (s.Assist && s.JumpPhase == 2) reeling = false;
        if (Reel && !canPull && Time.time > s.BreathAt)
        {
            s.BreathAt = Time.time + 3f;
            owner.Message(MessageHud.MessageType.Center, T("fish_breath"));
        }
        s.Reeling = reeling;
        // With steering assist on, the rod is turned against a run for you.
        s.Steer = s.Assist && s.Running && s.Side != 0 ? -s.Side : _steer;

        // Now and then the fish runs, to one side or, for a diver, straight down.
        if (!s.Running)
        {
            s.RunGap -= dt;
            // A nearly spent fish, below 0.08 stamina, no longer starts runs, and no run begins
            // during a jump.
            if (s.RunGap <= 0f && p.RunRate > 0f && s.Stamina > 0.08f && s.JumpPhase == 0)
            {
                s.Running = true;
                s.Side = p.Dive ? 0 : (UnityEngine.Random.value < 0.5f ? -1 : 1);
                s.RunLeft = UnityEngine.Random.Range(p.RunMin, p.RunMax);
                // A powerful run is felt through the hand as it starts.
                if (p.RunPower > 1.9f)
                    Fishing.Nudge(f.transform.position, 0.12f);
            }
        }
        else
        {
            s.RunLeft -= dt;
            if (s.RunLeft <= 0f)
            {
                s.Running = false;
                // The next gap shrinks as the run rate rises. The 0.05 floor keeps the division
                // bounded.
                s.RunGap = UnityEngine.Random.Range(0.5f, 1.5f) / Mathf.Max(0.05f, p.RunRate);
            }
        }

        if (s.JumpPhase == 0)
        {
            // The chance is scaled by dt, so on average JumpRate jumps start per second.
            if (p.JumpRate > 0f && s.Stamina > 0.15f && !s.Running &&
                UnityEngine.Random.value < p.JumpRate * dt)
            {
                s.JumpPhase = 1;
                // Phase 1 is a 0.45 s wind-up, then phase 2 is 0.8 s in the air.
                s.JumpLeft = 0.45f;
                // Time spent easing off the reel while the fish is in the air.
                s.JumpEase = 0f;
            }
        }
        else
        {
            s.JumpLeft -= dt;
            if (s.JumpPhase == 2 && !reeling) s.JumpEase += dt;
            if (s.JumpLeft <= 0f)
            {
                if (s.JumpPhase == 1)
                {
                    s.JumpPhase = 2;       // airborne
                    s.JumpLeft = 0.8f;
                    s.Revealed = true;
                    if (Jump != null && fish != null)
                    {
                        // The game's own jump is cosmetic here, so a failure in it must not end
                        // the fight.
                        try { Jump(fish); }
                        catch { }
                    }
                }
                else
                {
                    s.JumpPhase = 0;
                    // Easing off for at least the tuned time in the air tires the fish by 0.1.
                    // Otherwise the jump is not clean and the tension spikes.
                    if (s.JumpEase >= s.Tune.JumpEase) s.Stamina = Mathf.Max(0f, s.Stamina - 0.1f);
                    else { s.JumpsClean = false; s.Tension = Mathf.Min(1.15f, s.Tension + s.Tune.JumpSpike); }
                }
            }
        }

        // The turn you take, wherever the fish went. Steering against its run takes load off
        // the line and tires the fish faster; steering with it adds to the pull.
        float dodge = s.Running && s.Side != 0 ? -s.Side * s.Steer : 0f;
        // A fish keeps 40% of its pull even at zero stamina.
        float basePull = p.Pull * (0.4f + 0.6f * s.Stamina) * s.Tune.Pull;
        if (s.Running) basePull *= p.RunPower;
        if (dodge > 0.4f) basePull *= 0.65f;
        else if (dodge < -0.4f) basePull *= 1.2f;
        // A little jitter on what the line carries, so the fight is read off the rod and not off a
        // number sitting on the screen.
        basePull += p.Jitter * (Mathf.PerlinNoise(Time.time * 3f, 0.37f) - 0.5f) * 0.3f;
        basePull = Mathf.Max(0f, basePull);
        s.Pull = basePull;
        float target = reeling ? basePull + 0.42f : basePull * 0.5f;
        // Reeling while it jumps spikes the tension.
        if (s.JumpPhase == 2 & reeling) target += 0.6f;
        // Tension eases toward the target at a tuned rate and may rise past 1 up to 1.15, so the
        // overload check has headroom.
        s.Tension = Mathf.Clamp(Mathf.MoveTowards(s.Tension, target, s.Tune.TensionSpeed * dt),
            0f, 1.15f);
        float hi = Centre + s.Zone;
        float lo = Centre - s.Zone;
        bool inZone = s.Tension >= lo && s.Tension <= hi;
        // Holding the zone builds a streak that sharpens the rest of the fight.
        s.Streak = inZone ? s.Streak + dt : Mathf.Max(0f, s.Streak - 2f * dt);
        // Flow comes from the state; the tuned Streak weight scales how much it speeds reeling and
        // draining.
        float flow = 1f + s.Tune.Streak * s.Flow;

        ref float line = ref LineLength(f);
        if (reeling)
        {
            // Skill and a better rod reel a little quicker. Reeling past the zone strains
            // the line and gains little, and a tired fish comes in faster.
            float reel = (1f + 1.5f * fishing) * (1f + 0.08f * (s.Rod - 1)) *
                         s.ReelMul * flow * (s.Tension > hi ? 0.4f : 1f) *
                         (s.Stamina < 0.25f ? 1.4f : 1f);
            line -= reel * dt;
            // A pull above 1 gives line back even while reeling, so a strong fish can out-pull the
            // reel.
            if (basePull > 1f) line += (basePull - 1f) * 1.5f * dt;
            float staminaUse = (3f + 5f * basePull) * (1f - 0.6f * fishing) * s.Tune.StaminaUse;
            owner.UseStamina(staminaUse * dt);
            s.XpTimer += dt;
            // Skill ticks come faster when rewards are enabled.
            if (s.XpTimer > (Fishing.RewardsOn ? 0.35f : 0.5f))
            {
                s.XpTimer = 0f;
                owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
            }
        }
        else
        {
            // Line given back while you hold off; a running fish takes more of it.
            line += (0.3f + 2.2f * basePull * (s.Running ? 1.6f : 1f)) * 0.5f * s.Tune.LineOut * dt;
        }

        // Endurance drains while the line is held at or above the zone, slower below it and
        // faster when you lean against a run; a slack line lets the fish recover a little.
        if (p.Endurance > 0f)
        {
            // Endurance is in seconds of full drain; at 20 the fish empties in 20 s held in or
            // above the zone.
            float drain = 1f / p.Endurance * (s.Tension >= lo ? 1f : 0.35f) *
                          (dodge > 0.4f ? 1.8f : 1f) * flow;
            s.Stamina = Mathf.Clamp01(s.Stamina - drain * dt +
                                      (s.Tension < 0.15f ? 0.04f * dt : 0f));
        }
        else s.Stamina = 0f;

        // A tired fish with another phase left starts it.
        if (s.Phases != null && s.Phase < s.Phases.Length - 1 && s.Stamina <= 0.25f)
            NextPhase(s, owner, fish);

        s.Total += dt;
        if (inZone) s.InZone += dt;

        // Over-tight line: after a moment at the limit it goes.
        if (s.Tension >= 1f)
        {
            s.Overload += dt;
            s.OverloadTotal += dt;
            // Skill and a better rod stretch the time before it snaps.
            if (s.Overload > s.Tune.SnapAfter + 0.4f * fishing + 0.15f * (s.Rod - 1))
            {
                if (s.Saves > 0)
                {
                    // A spare line on the rod: lost for the fish, with the pressure let off.
                    s.Saves--;
                    s.Overload = 0f;
                    // A save drops the tension to halfway up the zone and pays out 1.5 m, so the
                    // snap does not repeat at once.
                    s.Tension = Centre + s.Zone * 0.5f;
                    line += 1.5f;
                    owner.Message(MessageHud.MessageType.Center, T("fish_save_snap"));
                    Fishing.Sound("sfx_bow_draw", rodTop.position, 0.25f);
                }
                else
                {
                    Snap(f, owner, fish, "fish_snap");
                    return;
                }
            }
        }
        else s.Overload = Mathf.Max(0f, s.Overload - dt * 2f);

        // The rod creaks before it strains, so the fight is audible and not only in the HUD.
        if (s.Tension > hi + 0.08f && Time.time > s.CreakAt)
        {
            s.CreakAt = Time.time + UnityEngine.Random.Range(0.5f, 0.9f);
            Fishing.Sound("sfx_bow_draw", rodTop.position,
                0.3f + 0.4f * Mathf.Clamp01((s.Tension - hi) / 0.3f));
        }

        // Slack line while the fish isn't running lets it shake the hook; specials are exempt.
        if (s.Tension < s.Tune.SlackUnder && !s.Running && s.Catch.Special == PickSpecial.None)
        {
            s.Slack += dt;
            // A run forgives slack, but a slack line otherwise counts toward losing the fish.
            if (s.Slack > p.SlackLimit)
            {
                if (s.Saves > 0)
                {
                    s.Saves--;
                    s.Slack = 0f;
                    owner.Message(MessageHud.MessageType.Center, T("fish_save_slack"));
                }
                else
                {
                    Lost(f, owner, fish);
                    return;
                }
            }
        }
        else s.Slack = Mathf.Max(0f, s.Slack - dt);

        // The line is never shorter than the distance to the float, and a line run out past
        // the rod's limit is lost.
        var pos = f.transform.position;
        float dist = (rodTop.position - pos).magnitude;
        // The float being further away than the line means the fish took line, so the line follows
        // and the tension rises a little.
        if (dist > line + 0.5f) { line = dist - 0.5f; s.Tension = Mathf.Min(1.15f, s.Tension + 0.2f * dt); }
        // Beyond the rod's spare line the reel is spooled and the line goes.
        if (line > s.MaxLine) { Snap(f, owner, fish, "fish_spooled"); return; }
        s.Line = line;
        if (line < 8f) s.Revealed = true;

        // At 0.8 m or less the fish is at the rod.
        if (line <= 0.8f)
        {
            // Down to nothing on the reel is not always the end of it: a fish with a further phase
            // left goes on from there rather than handing over, and only then is there anything to land.
            if (s.Phases != null && s.Phase < s.Phases.Length - 1 &&
                s.Catch.Special == PickSpecial.None)
            {
                NextPhase(s, owner, fish);
                // The extra 6 m gives the new phase room to fight before it can land.
                line += 6f;
            }
            else
            {
                Land(f, owner, fish);
                return;
            }
        }

        // Slack is full at zero tension and gone by 0.5.
        f.m_rodLine.SetSlack((1f - Mathf.Clamp01(s.Tension / 0.5f)) * f.m_maxLineSlack);
        // The float is held near the fish first, then kept within line length of the rod tip.
        Utils.Pull(body, fish.transform.position, 0.5f, f.m_moveForce, 0.5f, 0.3f);
        Utils.Pull(body, rodTop.position, line, f.m_moveForce, 1f, 0.3f);

        // A run drags the float sideways, less so when you steer against it; a diving fish
        // pulls it down.
        Vector3 rel = pos - rodTop.position;
        rel.y = 0f;
        if (rel.sqrMagnitude > 0.01f && s.Running)
        {
            Vector3 side = Vector3.Cross(Vector3.up, rel.normalized);
            // Steering against the run cuts the sideways drag, fully at dodge 1. Steering with it
            // never adds to the drag.
            if (s.Side != 0) body.AddForce(side * s.Side * (1f - Mathf.Max(0f, dodge)) * 3f,
                ForceMode.Acceleration);
            if (p.Dive) body.AddForce(Vector3.down * 5f, ForceMode.Acceleration);
        }
    }

    // ------------------------------------------------------------------
    // How it ends, and where it files away.
    // ------------------------------------------------------------------
    private static void NextPhase(FishFightState s, Player owner, Fish fish)
    {
        s.Phase++;
        FishStyle style = s.Phases[s.Phase];
        s.Profile = FishingTune.Soften(
            FishProfile.Scaled(style, s.PullMul, s.EndMul, s.RunMul), s.Tune);
        // Fish with three or more phases come back stronger for each later phase.
        s.Stamina = s.Phases.Length >= 3 ? 0.75f : 0.6f;
        s.Running = false;
        s.RunGap = 0.4f;
        s.JumpPhase = 0;
        s.Revealed = true;
        s.Tension = Mathf.Min(1.15f, s.Tension + 0.12f);
        owner.Message(MessageHud.MessageType.Center,
            T("fish_phase_" + style.ToString().ToLowerInvariant(), s.Catch.Name));
        if (fish != null)
        {
            Fishing.Nudge(fish.transform.position, 0.18f);
            try { fish.m_jumpEffects.Create(fish.transform.position, Quaternion.identity); }
            catch { }
        }
    }

    private static void Snap(FishingFloat f, Player owner, Fish fish, string why)
    {
        owner.Message(MessageHud.MessageType.Center, T(why));
        f.m_lineBreakEffect.Create(f.transform.position, Quaternion.identity);
        Fishing.Nudge(f.transform.position, 0.2f);
        // Unhook before Done, which clears the state that still refers to the fish.
        if (fish != null) fish.OnHooked(null);
        Game.instance?.IncrementPlayerStat(PlayerStatType.FishLost, 1f);
        Done();
        View(f).Destroy();
    }

    private static void Lost(FishingFloat f, Player owner, Fish fish)
    {
        // Unhooking is what lets the fish swim again.
        owner.Message(MessageHud.MessageType.Center, T("fish_lost"));
        // Clearing the catch keeps the float in play, so waiting resumes rather than the float
        // being destroyed.
        SetCatch(f, null);
        if (fish != null) fish.OnHooked(null);
        Game.instance?.IncrementPlayerStat(PlayerStatType.FishLost, 1f);
        Done();
    }

    private static void Land(FishingFloat f, Player owner, Fish fish)
    {
        FishFightState s = Current;
        bool perfect = s.Perfect;
        // Perfect outranks quick, so a catch is never both.
        bool quick = !perfect && s.Quick;
        FishCatch made = s.Catch;
        Vector3 at = fish.transform.position;

        SetCatch(f, null);
        // Bait is read before anything is destroyed, for the perfect-catch refund.
        string bait = f.GetBait();
        // Crouching as a small bait fish lands keeps it alive for the next cast.
        bool live = made.Special == PickSpecial.None && made.Kind != null &&
                    made.Kind.Bait && made.Kind.Rarity <= FishRarity.Uncommon && owner.IsCrouching();

        if (made.Special != PickSpecial.None) FishingItems.GiveSpecial(owner, made.Special, s.Place);
        else if (live)
        {
            _liveBait = made.Kind;
            _liveUntil = Time.time + 180f;
            Game.instance?.IncrementPlayerStat(PlayerStatType.FishCaught, 1f);
        }
        else
        {
            FishingItems.GiveFish(owner, made, fish);
            try
            {
                if (!fish.m_extraDrops.IsEmpty())
                    foreach (ItemDrop.ItemData d in fish.m_extraDrops.GetDropListItems())
                        FishingItems.Give(owner, d.m_dropPrefab, d.m_stack);
            }
            catch { }
            Game.instance?.GetPlayerProfile()?.IncrementStatPickable(fish.GetHoverName());
            Game.instance?.IncrementPlayerStat(PlayerStatType.FishCaught, 1f);
            // Star stats run Fish1Star upward by offset, so only 1 to 6 stars map to a stat.
            if (made.Stars >= 1 && made.Stars <= 6)
                Game.instance?.IncrementPlayerStat(PlayerStatType.Fish1Star + (made.Stars - 1), 1f);
            FishingRewards.Double(owner, made, fish, s, perfect);
        }

        // The fish itself is claimed and removed from the world.
        var nview = fish.GetComponent<ZNetView>();
        fish.OnHooked(null);
        try { fish.m_jumpEffects.Create(at, Quaternion.identity); } catch { }
        // Ownership is claimed first, because only the owner of a networked object can destroy it.
        if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); nview.Destroy(); }

        // Kinds' tiers are clamped to 1 to 7 for the skill gain; specials count as tier 1.
        int tier = made.Kind != null ? Mathf.Clamp(made.Kind.Tier, 1, 7) : 1;
        owner.RaiseSkill(Skills.SkillType.Fishing,
            FishingRewards.SkillGain(tier, perfect, quick, s));
        if (perfect && !string.IsNullOrEmpty(bait) && ZNetScene.instance != null)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(bait);
            if (prefab != null) owner.GetInventory().AddItem(prefab, 1);
        }
        Celebrate(owner, made, perfect, live, quick);
        FishingRewards.Landed(owner, made, s, perfect, quick, bait);
        FishingShoal.Caught(at, made, s.Place);
        // A lighter flick on the way out, so the catch reads through the hand, not only in the HUD.
        Fishing.Nudge(at, 0.15f);
        Done();
        View(f).Destroy();
    }

    private static void Celebrate(Player owner, FishCatch made, bool perfect, bool keepLive,
        bool quick = false)
    {
        bool first = false, biggest = false;
        // Only ordinary fish are recorded, so specials never count as first or biggest.
        if (made.Special == PickSpecial.None) FishingRecords.Add(owner, made, perfect, out biggest, out first);
        bool notable = made.Special == PickSpecial.None && made.Kind != null &&
                       (made.Kind.Rarity >= FishRarity.Rare || first ||
                        (biggest && made.Kind.Rarity >= FishRarity.Uncommon));
        // Rare fish, first catches and new records get the trophy and a stronger cue.
        if (notable)
        {
            FishingHud.Trophy(made, biggest, perfect);
            Fishing.Sound(made.Kind.Rarity == FishRarity.Legendary || first
                              ? "sfx_achievement_unlocked"
                              : "sfx_gui_biomefound", owner.transform.position, 0.8f);
        }
        if (keepLive) owner.Message(MessageHud.MessageType.Center, T("fish_live_kept", made.Name));
        else if (!notable)
            owner.Message(MessageHud.MessageType.Center,
                T(perfect ? "fish_landed_perfect" : quick ? "fish_landed_quick" : "fish_landed",
                  made.Name, Weight(made)));
        Fishing.Sound("sfx_pickup", owner.transform.position, 0.8f);
        if (made.Special == PickSpecial.None) FishingDerby.Caught(owner, made);
    }

    // ------------------------------------------------------------------
    // Spearing.
    // ------------------------------------------------------------------
    // A speared fish has no fight to have; what is left is a better account of what you
    // brought back, rolled and filed like a landed one.
    internal static bool Speared(Player player, ItemDrop drop)
    {
        var fish = drop != null ? drop.GetComponent<Fish>() : null;
        if (fish == null) return false;           // not a fish at all: plain rubbish drops untouched
        var nview = fish.GetComponent<ZNetView>();
        // Only the owner can roll and remove the fish; otherwise the game's own pickup runs.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;

        FishKind kind = FishingKinds.Of(fish.gameObject);
        int quality = Mathf.Max(1, drop.m_itemData.m_quality);
        Vector3 at = fish.transform.position;
        FishPlace place = Fishing.PlaceAt(at, player, null);
        place.Spear = true;
        place.Lure = false;
        place.Live = false;
        FishCatch made = FishingKinds.Roll(kind, quality, place);
        // A kind the tables don't know keeps the game's own drop.
        if (made.Kind == null) return false;

        FishingItems.GiveFish(player, made, fish);
        Game.instance?.IncrementPlayerStat(PlayerStatType.FishCaught, 1f);
        try { fish.m_jumpEffects.Create(at, Quaternion.identity); } catch { }
        // Returning true tells the caller the drop was handled and removed here.
        nview.Destroy();
        Celebrate(player, made, false, false);
        return true;
    }

    private static void Done()
    {
        End();
        _toggled = false;
    }

    // The live bait stays on until it runs out.
    internal static bool LiveBaitOn => _liveBait != null && Time.time < _liveUntil;

    // The weight a landed fish is reported with: two decimals under ten kilograms, one above,
    // and the length in whole centimetres.
    internal static string Weight(FishCatch made)
    {
        if (made == null || made.Special != PickSpecial.None) return "";
        return T("fish_kg",
            made.Kg.ToString(made.Kg < 10f ? "0.00" : "0.0", System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(made.Cm));
    }

    // ------------------------------------------------------------------
    // The rod bending, given back at the end, and cleared when there is nothing to hold.
    // ------------------------------------------------------------------
    internal static void End()
    {
        if (Current != null && Current.Fish != null)
            FishingItems.Undress(Current.Fish.gameObject);
        // The rod is returned to the rotation stored when it was first bent.
        if (_rod != null) _rod.localRotation = _rodRest;
        _rod = null;
        Current = null;
        FishingHud.Hide();
    }

    internal static void Frame(Player player)
    {
        if (Current != null)
        {
            // The owner's own float vanishing under them must clear the state, or the HUD and
            // the rod pose both hang on a fight that is already over.
            if (Current.Float == null || Current.Fish == null || player.IsDead()) { End(); return; }
            Bend(player, Current);
            FishingHud.Show();
            return;
        }

        // The tap toggle and the bite marker only reset when there is no float waiting either.
        if (Waiting == null) { BiteAt = -100f; _toggled = false; }
        // Nothing hooked: the HUD shows the wait.
        FishingHud.WaitFrame();
    }

    // The game's own rod pose is untouched; this leans the whole rod as the tip bows, and
    // eases it back when the fight ends. Done on the instance transform rather than the base
    // pose so no other animation has to be taken over.
    private static void Bend(Player player, FishFightState s)
    {
        VisEquipment visEquipment = player.GetComponent<VisEquipment>();
        GameObject rod = visEquipment != null && RightItem != null
            ? RightItem(visEquipment) : null;
        if (rod == null) return;
        // When the equipped rod instance changes, the old one is restored before the new rest pose
        // is stored.
        if (_rod != rod.transform)
        {
            if (_rod != null) _rod.localRotation = _rodRest;
            _rod = rod.transform;
            _rodRest = _rod.localRotation;
        }
        // Bending reaches 9 degrees at full tension and stays there above 1.
        float bend = Mathf.Clamp01(s.Tension) * 9f;
        // A fast shiver at the limit, which is when the rod is actually under strain, and only then.
        float shiver = s.Tension >= 1f ? Mathf.Sin(Time.time * 60f) * 0.8f : 0f;
        _rod.localRotation = _rodRest *
            Quaternion.Euler(bend + shiver, 0f, s.Steer * 4f);
    }
}
