using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {
    // "Trajan's Hrodvitnir": a rooted fire wolf rises between the archer and the
    // prey, turns to whatever it is hunting and breathes fire over it, and the
    // same bow can write a name in fire in the air. Marked prey takes more of the
    // breath, and the bow can draw its shot from the archer's blood.
    [HarmonyPatch]
    internal static class AllarixHrodvitnir {
        private const string Call = "MP_Hrodvitnir_Fire";
        private const string BreathName = "MP_Hrodvitnir_Breath";
        private const string EmberName = "MP_Hrodvitnir_Ember";

        // The cast kinds, and how far from the wolf the archer can go before the
        // breath ends.
        private const int KindBreath = 1;
        private const int KindName = 2;
        private const int KindPuff = 3;
        private const float LeftBehind = 40f;

        // Most shapes a name is made of, and most embers a name carries.
        private const int MostShapes = 240;
        private const int MostEmbers = 40;

        // The rim lies just behind the iron's own plane, wide enough to show as an
        // outline around each letter.
        private const float RimWidth = 0.32f;
        private const float RimBack = 0.12f;
        private const float CoreDepth = 0.5f;
        private const int RimQueue = 2995;
        private const int IronQueue = 3001;
        private const int EmberParticles = 6;
        // How many looks are built before the existing ones are reused.
        private const int MostLooks = 24;
        private static GameObject _breathLook;
        private static GameObject _ember;
        private static bool _emberShipped;
        private static FireName _nameLook;
        private static Material _iron;
        private static bool _warned;

        private static FenrirBreath _rule;
        private static Character _body;
        private static ItemDrop.ItemData _item;
        private static Legend _legend;
        private static Vector3 _facing;
        private static float _until;
        private static float _tickAt;
        private static int _caught;
        private static bool _jetTick;

        private static float _pressed;
        private static bool _tried;
        private static float _signPressed;
        private static bool _signTried;
        private static float _signReady;

        private static ItemDrop.ItemData.SharedData _armed;

        internal static bool Breathing {
            get {
                return _body != null;
            }
        }

        internal static void Forget() {
            Marks.Clear();
        }

        internal static bool Marked(Character who) {
            Scent scent;
            // Expired marks read as unmarked even before Prune drops them.
            return who != null && Marks.TryGetValue(who, out scent) && Time.time < scent.Until;
        }

        private static T Power<T>(Legend legend, string name) where T : class {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        private static Legend Held(Player player, out ItemDrop.ItemData held) {
            held = player != null ? player.GetCurrentWeapon() : null;
            if (held != null) {
                return SupporterLegendaries.Of(held);
            }
            return null;
        }

        // --- setup -----------------------------------------------------------------

        // The wolf. Made once from the game's own wolf, given a larger body and a
        // red look, rooted in place and made untamable.
    internal static GameObject BuildWolf(Legend legend, FenrirBreath rule) {
        string name = legend.Prefab + "_Wolf";
        // Built once per legend. Later calls return the registered prefab.
        GameObject wolf = PrefabManager.Instance.GetPrefab(name);
        if (wolf != null) {
            return wolf;
        }

        GameObject copy = LegendKit.Prefab(
            rule.Wolf);
        if (copy == null || copy.GetComponent<Character>() == null) {
            // The warning is given once in total, however many legends fail.
            if (!_warned) {
                _warned = true;
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + rule.Wolf
                    + " to shape " + name + " from, so the fire breath stays bound."
                    + " Everything else is unaffected.");
            }
            return null;
        }

        wolf = PrefabManager.Instance.CreateClonedPrefab(name, copy);
        if (wolf == null) {
            return null;
        }
        // Without these, the wolf would drop loot, breed and be tamable.
        Strip<CharacterDrop>(wolf);
        Strip<Procreation>(wolf);
        Strip<Tameable>(wolf);
        // A Size of 1.5 makes it one and a half times the source wolf's frame.
        wolf.transform.localScale = copy.transform.localScale * rule.Size;

        Character character = wolf.GetComponent<Character>();
        if (character != null) {
            character.m_name = Loc.Token(
                "legend_allarix_hrodvitnir_wolf_name");
            character.m_health = rule.Health;
            character.m_faction = Character.Faction.Players;
            // Rooted: it turns only where the breath points it
            character.m_speed = 0f;
            character.m_walkSpeed = 0f;
            character.m_runSpeed = 0f;
            character.m_turnSpeed = 0f;
            character.m_runTurnSpeed = 0f;
            character.m_tolerateFire = true;
        }

        MonsterAI ai = wolf.GetComponent<MonsterAI>();
        if (ai != null) {
            // Sensing ranges of 0 and an empty diet keep its AI from finding targets or eating.
            // Its facing is set only by Breathe.
            ai.m_alertRange = 0f;
            ai.m_viewRange = 0f;
            ai.m_hearRange = 0f;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_consumeItems = new List<ItemDrop>();
        }

        Dye(wolf, rule);
        Lantern(wolf, rule);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(wolf, false));
        Plugin.Log.LogInfo("Supporter legendaries: " + name + " is shaped from " + rule.Wolf + " at "
            + rule.Size.ToString("0.00", CultureInfo.InvariantCulture) + " of its frame, rooted to breathe fire and untamable.");
        return wolf;
    }

    // Fur tinted, with a red glow only where the material maps emission; every
    // other emissive material is turned dark.
    private static void Dye(GameObject made, FenrirBreath rule) {
        LegendKit.Paint(made, rule.Eyes, rule.Glow, 3.5f);
        int dyed = 0;
        foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true)) {
            // Only mesh renderers are tinted. Particle and other renderers keep their look.
            if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) {
                continue;
            }
            foreach (Material material in renderer.sharedMaterials) {
                if (material == null) {
                    continue;
                }
                LegendKit.Tint(material, rule.Fur, 1f);
                if (material.HasProperty("_EmissionColor")) {
                    if (FxCalm.Mapped(material)) {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", FxCalm.Emit(
                            rule.Eyes * rule.Glow * 0.6f, material));
                    } else {
                        material.SetColor("_EmissionColor", Color.black);
                    }
                }
                dyed++;
            }
        }
        Plugin.Detail("Supporter legendaries: " + made.name + " is dyed, " + dyed
            + " fur material(s) darkened with a red glow.");
    }

    // One calmed, shadowless point light on the wolf, which lasts as long as the
    // wolf does.
    private static void Lantern(GameObject made, FenrirBreath rule) {
        // A Lamp of 0 or less means no light.
        if (rule.Lamp <= 0f) {
            return;
        }
        GameObject lamp = new GameObject("MP_Hrodvitnir_Glow");
        lamp.transform.SetParent(made.transform, false);
        lamp.transform.localPosition = new Vector3(0f, 0.8f, 0.3f);
        Light light = FxCalm.Calm(lamp.AddComponent<Light>());
        light.type = LightType.Point;
        light.color = rule.Eyes;
        light.range = rule.Lamp;
        light.intensity = 0.9f;
        light.shadows = LightShadows.None;
    }

    // The fire coming out of the wolf, a look with nothing that can hit.
    internal static void BuildBreath(FenrirBreath rule) {
        if (_breathLook != null) {
            return;
        }
        _breathLook = Quiet(BreathName, rule.Look, rule.Flame, rule.Glow, 0);
    }

    // A written name's own ember. The first rule handed in, or any shipped one,
    // becomes the look a name falls back to.
    internal static void BuildEmber(FireName rule) {
        if (rule == null) {
            return;
        }
        // A shipped rule (Vault false) always replaces the fallback, so the last one handed in
        // wins. A vault rule only fills an empty fallback.
        if (_nameLook == null || !rule.Vault) {
            _nameLook = rule;
        }
        rule.Ember = Ember(rule.Look, rule.Tint, rule.Glow, !rule.Vault);
        if (!string.IsNullOrEmpty(rule.Key)) {
            // A later rule with the same key replaces the earlier one.
            Signs[rule.Key] = rule;
        }
    }

    // Take a prefix out of the live set once its own rule is gone, so its key
    // cannot keep stamping the next cast with colours that are no longer there.
    internal static void Unsign(FireName rule) {
        FireName seen;
        // Removed only when the registered rule is this exact one, so a newer rule under the same
        // key stays.
        if (rule != null && !string.IsNullOrEmpty(rule.Key) && Signs.TryGetValue(rule.Key, out seen) && seen == rule) {
            Signs.Remove(rule.Key);
        }
    }

    // What an ember's look, tint and glow round to, so one already built can be
    // recognised rather than rebuilt.
    internal static string LookOf(string look, Color tint, float glow) {
        // The tint is six hex digits of its packed colour, and glow is rounded to three decimals:
        // 1.23456 becomes 1.235.
        return look + "|" + LegendKit.Rgb(tint).ToString("X6", CultureInfo.InvariantCulture)
            + "|" + glow.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // Embers are kept per look. The shipped ember becomes the shared reserve;
    // once too many looks exist the reserve is used instead of building more.
    private static GameObject Ember(string look, Color tint, float glow, bool shipped) {
        string key = LookOf(look, tint, glow);
        GameObject made;
        if (Embers.TryGetValue(key, out made) && made != null) {
            // The first shipped request becomes the reserve, even if its ember was first built for
            // a non-shipped look.
            if (shipped && !_emberShipped) {
                _ember = made;
                _emberShipped = true;
            }
            return made;
        }
        // Past 24 looks the reserve is returned, which is null if none has been built yet.
        if (Embers.Count >= MostLooks) {
            return _ember;
        }
        // Only the first shipped ember takes the plain name. Every other one is named after its
        // look, so a prefab already registered under that name is reused.
        string search = shipped && !_emberShipped
            ? EmberName
            : "MP_Hrodvitnir_Ember_" + VaultShots.Mark(key);
        made = PrefabManager.Instance.GetPrefab(search);
        if (made == null) {
            made = Quiet(search, look, tint, glow, EmberParticles);
        }
        if (made == null) {
            return _ember;
        }

        Embers[key] = made;
        // The first ember made serves as the reserve until a shipped one arrives.
        if (_ember == null || (shipped && !_emberShipped)) {
            _ember = made;
            _emberShipped = shipped;
        }
        return made;
    }

    // A clone of a vanilla effect stripped of everything that can hit, sync or
    // time itself out. With `most` above zero it also loses its sound and lights
    // and every particle system is capped at that many particles.
    private static GameObject Quiet(string name, string source, Color tone, float glow, int most) {
        GameObject taken = LegendKit.Prefab(
            source);
        if (taken == null) {
            Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " to make " + name
                + " from, so that fire is not shown. Everything else is unaffected.");
            return null;
        }
        GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, taken);
        if (made == null) {
            return null;
        }

        // Each client instances this look under its own parent, so it must not hit, sync over the
        // network, or remove itself on its own timer.
        Strip<Aoe>(made);
        Strip<Projectile>(made);
        Strip<ZSyncTransform>(made);
        Strip<ZNetView>(made);
        Strip<Collider>(made);
        Strip<TimedDestruction>(made);

        if (most > 0) {
            Strip<ZSFX>(made);
            Strip<AudioSource>(made);
            foreach (Light spent in made.GetComponentsInChildren<Light>(true)) {
                foreach (LightLod automatic in spent.GetComponents<LightLod>()) {
                    UnityEngine.Object.DestroyImmediate(automatic);
                }
                foreach (LightFlicker dancing in spent.GetComponents<LightFlicker>()) {
                    UnityEngine.Object.DestroyImmediate(dancing);
                }
                UnityEngine.Object.DestroyImmediate(spent);
            }
            foreach (ParticleSystem shedder in made.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = shedder.main;
                // The cap only ever lowers: a system already below most keeps its own limit.
                main.maxParticles = Mathf.Min(main.maxParticles, most);
            }
        }
        LegendKit.Paint(made, tone, glow, 0f);
        Plugin.Detail("Supporter legendaries: " + name + " is made from " + source
            + " as a quiet look with nothing that can hit.");
        return made;
    }

    private static void Strip<T>(GameObject made) where T : Component {
        foreach (T component in made.GetComponentsInChildren<T>(true)) {
            UnityEngine.Object.DestroyImmediate(component);
        }
    }

    // --- the wolf -------------------------------------------------------------

    internal static void Tick() {
        Player player = Player.m_localPlayer;
        if (player == null) {
            return;
        }

        try {
            // Death ends any breath and forgets every mark, as Fallen does.
            if (player.IsDead()) {
                Stop(null, false);
                Marks.Clear();
                return;
            }

            if (Marks.Count > 0) {
                Prune();
            }

            // Arm and Breathe run before the power check, so a burning breath keeps ticking and
            // ends itself even after the bow is put away.
            Legend legend = Held(player, out ItemDrop.ItemData held);
            Arm(player, legend, held);
            if (_body != null) {
                Breathe(player, held);
            }

            FenrirBreath breath = Power<FenrirBreath>(legend, "fenrir_breath");
            FireName sign = Power<FireName>(legend, "fire_name");
            if (breath == null && sign == null) {
                _pressed = 0f;
                _signPressed = 0f;
                return;
            }

            // Releasing the key, or being busy, resets both holds. A new full hold is needed for
            // the next try.
            if (!LegendHold.Key() || LegendKit.Busy(player)) {
                _pressed = 0f;
                _tried = false;
                _signPressed = 0f;
                _signTried = false;
                return;
            }

            // Crouching writes a name and clears the breath's hold, so the two never charge at the
            // same time.
            if (player.IsCrouching()) {
                _pressed = 0f;
                if (sign != null) {
                    Show(player, sign);
                }
                return;
            }

            // Standing clears the name's hold.
            _signPressed = 0f;
            // Holding the key while the breath is already burning does not redraw it.
            if (breath != null && _body == null) {
                Gather(player, held, legend, breath);
            }
        } catch (Exception exception) {
            LegendKit.Warn("Hrodvitnir could not keep up", exception);
        }
    }

    // With the blood draw the bow takes arrows from the bag when it carries some,
    // and its own blood shaft otherwise. Only switched while no attack is drawn.
    private static void Arm(Player player, Legend legend, ItemDrop.ItemData held) {
        BloodDraw drawn = Power<BloodDraw>(legend, "blood_draw");
        // Null when the held bow has no blood_draw. In that case any shared data changed earlier
        // is reset below.
        ItemDrop.ItemData.SharedData armName = drawn != null && held != null ? held.m_shared : null;
        // _armed remembers which shared data had its ammo type changed, so it can be emptied again
        // when the bow leaves the hand.
        if (_armed != null && _armed != armName) {
            _armed.m_ammoType = "";
            _armed = null;
        }
        // Switched only between attacks, so a draw in progress keeps the ammo it started with.
        if (armName == null || player.InAttack()
            || player.GetAttackDrawPercentage() > 0f) {
            return;
        }
        // Arrows are borrowed only when blood draw is on, the next shot is not a beam, and arrows
        // are carried. Otherwise the ammo type is emptied, which Bled reads as a blood shaft.
        bool borrow = BloodDraw.On && !LegendPowers.BeamNext(armName) && drawn.Carrying(player);
        string keep = borrow ? drawn.Ammo : "";
        if (armName.m_ammoType != keep) {
            armName.m_ammoType = keep;
            Plugin.Detail("Supporter legendaries: " + legend.Prefab
                + (borrow ? " now draws on the arrows in the bag." : " now looses its own blood shaft."));
        }
        // Only a bow set to borrow is remembered for reset. An emptied one stays empty.
        _armed = borrow ? armName : null;
    }

    private static void Gather(Player player, ItemDrop.ItemData held,
        Legend legend, FenrirBreath rule) {
        if (_tried) {
            return;
        }
        _pressed += Time.deltaTime;
        if (_pressed < rule.Hold) {
            return;
        }
        // Set before the charge check, so a hold that finds no charge does not retry every frame.
        // The key must be released first.
        _tried = true;

        if (!LegendCharge.Ready) {
            Plugin.Detail("Supporter legendaries: Hrodvitnir felt the form key held to the end, but "
                + LegendHold.Bar() + ", so the wolf stays in the dark.");
            return;
        }

        bool loosed = Loose(player, held, legend, rule);
        LegendHold.Loosed("AllarixHrodvitnir", loosed);
        if (loosed) {
            LegendCharge.Spend();
        }
    }

    // The nearest live, unexpired marked foe in reach.
    private static Character Prey(Player player, Vector3 from, float reach) {
        Character best = null;
        // Starts at reach squared, so nothing farther than reach is picked. On a tie, the first
        // one found is kept.
        float bestSq = reach * reach;
        foreach (KeyValuePair<Character, Scent> mark in Marks) {
            Character who = mark.Key;
            // Expired marks are skipped here even before Prune removes them.
            if (who == null || who.IsDead() || Time.time >= mark.Value.Until
                || !LegendPowers.Foe(player, who)) {
                continue;
            }
            float sq = (who.transform.position - from).sqrMagnitude;
            if (sq < bestSq) {
                best = who;
                bestSq = sq;
            }
        }
        return best;
    }

    // The wolf stood up beside the archer, turned to face what it is hunting.
    private static bool Loose(Player player, ItemDrop.ItemData held, Legend legend, FenrirBreath rule) {
        if (rule.Made == null) {
            LegendKit.Say(player, "legend_allarix_hrodvitnir_wolf_gone");
            return false;
        }

        Vector3 facing = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
        // Up crossed with facing points to the archer's right. With Reach 2, the wolf rises 2 to
        // the right and 0.8 ahead.
        Vector3 to = Vector3.Cross(Vector3.up, facing).normalized;
        Vector3 spot = LegendKit.Ground(player.transform.position + to * rule.Reach + facing * 0.8f);
        Character prey = Prey(player, spot, rule.Seek);
        // With no prey within rule.Seek of that spot, the wolf faces where the archer aims.
        Vector3 beam = prey != null ? JarlPowers.Flat(prey.transform.position - spot, facing) : facing;

        Character body = Gelgja.Rise(rule.Made, player, spot, beam, rule.Health);
        if (body == null) {
            LegendKit.Say(player, "legend_allarix_hrodvitnir_wolf_gone");
            return false;
        }
        _rule = rule;
        _body = body;
        _item = held;
        _legend = legend;
        _facing = beam;
        _until = Time.time + rule.Lasts;
        // The first burn comes 0.35 s after rising. Later ones come every rule.Every.
        _tickAt = Time.time + 0.35f;
        _caught = 0;

        Send(KindPuff, ZDOID.None, spot, beam, LegendFx.Big(0.9f, 1.4f),
            5f, rule.Rise);
        OdinsTwinBlades.Show(rule.Howl, spot);

        ZNetView view = body.GetComponent<ZNetView>();
        // A wolf without a valid view is sent as ZDOID.None, and Flames then shows no breath.
        ZDOID id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        float look = rule.LookOf(held);
        Send(KindBreath, id, spot, beam, look, rule.Lasts, rule.Start);

        // The rising blast lands 55% of the breath's range out from the mouth.
        Erupt(player, held, Mouth(body, beam, rule) + beam * (rule.RangeOf(held) * 0.55f),
            beam, rule);
        Supporters.Run(Watch(body, player));
        LegendKit.Shout(player, "legend_allarix_hrodvitnir_breath_loosed");
        Plugin.Detail("Supporter legendaries: Hrodvitnir rose " + (prey != null
            ? "facing the marked " + prey.m_name : "facing ahead")
            + " to breathe fire for " + rule.Lasts.ToString("0.#", CultureInfo.InvariantCulture)
            + " s over " + Mathf.RoundToInt(rule.RangeOf(held)) + " m, grown "
            + Mathf.RoundToInt(rule.Growth(held) * 100f) + "%.");
        return true;
    }

    // Half a second after rising, logs whether the wolf is still there and how
    // it is drawn. No behaviour.
    private static IEnumerator Watch(Character body, Player player) {
        yield return new WaitForSeconds(0.5f);
        if (body == null) {
            Plugin.Detail("Supporter legendaries: half a second after rising, the Hrodvitnir wolf is already gone.");
            yield break;
        }
        int drawn = 0;
        int seen = 0;
        foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true)) {
            if (renderer.enabled && renderer.gameObject.activeInHierarchy) {
                drawn++;
            }
            if (renderer.isVisible) {
                seen++;
            }
        }
        float away = player != null ? Vector3.Distance(player.transform.position, body.transform.position) : -1f;
        Plugin.Detail("Supporter legendaries: half a second after rising, the Hrodvitnir wolf is "
            + (body.gameObject.activeInHierarchy ? "active" : "inactive") + ", "
            + (body.IsDead() ? "dead" : "at " + Mathf.RoundToInt(body.GetHealth()) + " health")
            + ", " + away.ToString("0.0", CultureInfo.InvariantCulture) + " m away, scale "
            + body.transform.lossyScale.x.ToString("0.00", CultureInfo.InvariantCulture)
            + ", " + drawn + " part(s) switched on and "
            + seen + " on screen, still held " + (_body == body) + ".");
    }

    // A blast of fire where the breath lands first, striking and burning every
    // foe within its reach; the look grows with the blast actually reached.
    private static void Erupt(Player player, ItemDrop.ItemData held, Vector3 at, Vector3 facing,
        FenrirBreath rule) {
        Vector3 foot = LegendKit.Ground(at);
        float reach = rule.BlastOf(held);
        // The effect size follows the blast actually reached against its base radius: BlastOf 6
        // with BlastRadius 4 scales by 1.5. The 0.5 floor keeps a tiny radius from inflating the
        // scale.
        float width = reach / Mathf.Max(0.5f, rule.BlastRadius);
        GameObject jet = LegendFx.Show(rule.Blast, foot, Quaternion.LookRotation(facing),
            LegendFx.Big(0.8f, 1.2f) * width, 4f, FxNear.Ground);
        if (jet != null) {
            LegendKit.Repaint(jet, rule.Flame, rule.Glow);
        }
        LegendFx.Show(rule.Jet, foot + Vector3.up, Quaternion.LookRotation(facing),
            LegendFx.Big(0.8f, 1.3f) * width, 3f, FxNear.Ground);

        OdinsTwinBlades.Around(player, foot + Vector3.up, reach, Near);
        int caught = 0;
        foreach (Character other in Near) {
            if (other == null || other == player || other.IsDead()) {
                continue;
            }
            HitData.DamageTypes shot = JarlPowers.Of(HitData.DamageType.Fire,
                LegendKit.Roll(player, held, rule.BlastShare));
            JarlPowers.Strike(player, held, other, shot, rule.Push * 2f, 0.8f,
                other.GetCenterPoint() - foot);
            OdinsTwinBlades.Ail(other, rule.Burn);
            caught++;
        }
        // Near is shared with Breathe, so it is emptied after each use.
        Near.Clear();
        Plugin.Detail("Supporter legendaries: Hrodvitnir's rising blast struck " + caught
            + " foe(s) over " + reach.ToString("0.0", CultureInfo.InvariantCulture) + " m.");
    }

    // Jet waves running from the mouth out along the breath.
    private static void Jets(Character body, Vector3 facing, FenrirBreath rule, ItemDrop.ItemData held) {
        Vector3 mouth = Mouth(body, facing, rule);
        float reach = rule.RangeOf(held);
        float scale = Mathf.Lerp(0.55f, 1.3f, rule.Growth(held)) * LegendFx.Big(0.7f, 1f);
        Quaternion look = Quaternion.LookRotation(facing);
        // Waves sit at 30%, 60% and 90% of the range, at 0.85, 1.0 and 1.15 times the base scale.
        foreach (float along in Alongs) {
            Vector3 spot = mouth + facing * (reach * along);
            GameObject wave = LegendFx.Show(rule.Jet, spot, look, scale * (0.7f + along * 0.5f),
                1.5f, FxNear.Push);
            if (wave != null) {
                LegendKit.Repaint(wave, rule.Flame, rule.Glow);
            }
        }
    }

    // The breath leaves the mouth: a little above the body and ahead of it,
    // scaled with the wolf's size.
    private static Vector3 Mouth(Character body, Vector3 facing, FenrirBreath rule) {
        return body.transform.position + Vector3.up * (0.45f * rule.Size)
            + facing * (0.55f * rule.Size);
    }

    // Keeps the wolf pointed at the prey while the breath lasts, burns whatever
    // is in its angle each beat, and ends the breath when any condition fails.
    private static void Breathe(Player player, ItemDrop.ItemData held) {
        FenrirBreath rule = _rule;
        Character body = _body;
        if (rule == null || body == null || body.IsDead() || held != _item
            || Time.time >= _until || Vector3.Distance(player.transform.position, body.transform.position) > LeftBehind) {
            Plugin.Detail("Supporter legendaries: the Hrodvitnir wolf goes because " + (rule == null ? "it has no rule"
                : body == null ? "its body is gone" : body.IsDead() ? "it died"
                : held != _item ? "the bow left the hand" : Time.time >= _until ? "its time ran out" : "it was left behind") + ".");
            // finished is true only when the breath ran its full time with the bow still held and
            // the wolf alive.
            Stop(player, rule != null && body != null && !body.IsDead() && held == _item && Time.time >= _until);
            return;
        }

        float reach = rule.RangeOf(_item);
        // Prey is sought a fifth beyond the burn range, so the wolf turns toward it before it is
        // in reach.
        Character prey = Prey(player, body.transform.position, reach * 1.2f);
        if (prey != null) {
            // Turns a share of deltaTime × 4 each frame, about 7% at 60 fps.
            _facing = Vector3.Slerp(_facing, JarlPowers.Flat(
                prey.transform.position - body.transform.position, _facing),
                Mathf.Clamp01(Time.deltaTime * 4f)).normalized;
        }
        body.transform.rotation = Quaternion.LookRotation(_facing);

        if (Time.time < _tickAt) {
            return;
        }
        _tickAt = Time.time + rule.Every;
        // Jets show on every second beat only. Damage is dealt on every beat.
        _jetTick = !_jetTick;
        if (_jetTick) {
            Jets(body, _facing, rule, _item);
        }

        Vector3 mouth = Mouth(body, _facing, rule);
        float half = rule.AngleOf(_item) * 0.5f;
        MarkedPrey mark = Power<MarkedPrey>(_legend, "marked_prey");
        OdinsTwinBlades.Around(player, mouth, reach, Near);
        int caught = 0;
        foreach (Character other in Near) {
            if (other == body || other == player) {
                continue;
            }
            Vector3 to = other.GetCenterPoint() - mouth;
            // The angle is taken on the flattened direction, so height above or below the mouth
            // never takes a target out of the cone.
            if (Vector3.Angle(_facing, JarlPowers.Flat(to, _facing)) > half) {
                continue;
            }
            // Marked prey takes more: a Share of 0.3 with a Bonus of 0.5 gives 0.45.
            float share = rule.Share * (mark != null && Marked(other) ? 1f + mark.Bonus : 1f);
            HitData.DamageTypes shot = JarlPowers.Of(HitData.DamageType.Fire,
                LegendKit.Roll(player, _item, share));
            JarlPowers.Strike(player, _item, other, shot, rule.Push, 0.4f, to);
            OdinsTwinBlades.Ail(other, rule.Burn);
            caught++;
        }
        Near.Clear();
        _caught += caught;
    }

    // Ends the breath. The wolf's body goes, with a small puff where it stood and
    // the ending note.
    internal static void Stop(Player player, bool finished) {
        Character body = _body;
        FenrirBreath rule = _rule;
        Vector3 facing = _facing;

        // State is cleared before anything else, so Breathing already reads false and a new breath
        // can start.
        _body = null;
        _rule = null;
        _item = null;
        _legend = null;
        _until = 0f;

        if (body == null) {
            return;
        }
        Vector3 spot = body.transform.position;
        if (rule != null) {
            Send(KindPuff, ZDOID.None, spot, facing, LegendFx.Big(0.8f, 1.2f),
                4f, rule.Vanish);
            OdinsTwinBlades.Show(rule.End, spot);
        }
        ZNetView view = body.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) {
            // Ownership is claimed first, so the destroy removes the shared object and not only
            // this client's copy.
            if (!view.IsOwner()) {
                view.ClaimOwnership();
            }
            ZNetScene.instance.Destroy(body.gameObject);
        }
        // _caught is read here for the log, then zeroed. Loose also zeroes it.
        Plugin.Detail("Supporter legendaries: Hrodvitnir's breath burned " + _caught
            + " time(s) before the wolf went.");
        _caught = 0;
    }

    // --- names in the air -----------------------------------------------------

    // Holding the key while crouched writes the rule's text in front of the
    // player, at the rule's height, once per cooldown.
    private static void Show(Player player, FireName sign) {
        if (_signTried) {
            return;
        }
        _signPressed += Time.deltaTime;
        if (_signPressed < sign.Hold) {
            return;
        }
        _signTried = true;

        // While the cooldown runs, a full hold only reports the seconds left, rounded up: 2.3 s
        // shows 3.
        if (Time.time < _signReady) {
            LegendKit.Say(player, sign.Rest, Mathf.CeilToInt(_signReady - Time.time));
            return;
        }
        _signReady = Time.time + sign.Cooldown;

        // Flattened forward, falling back to world forward when looking straight up or down.
        Vector3 facing = JarlPowers.Flat(player.transform.forward, Vector3.forward);
        Vector3 spot = player.transform.position + facing * sign.Ahead + Vector3.up * sign.Lift;
        Send(KindName, ZDOID.None, spot, facing, sign.Scale, sign.Lasts,
            sign.Runes ? FireLetters.Runes(sign.Text) : sign.Text, sign);
        LegendKit.Say(player, sign.Said);
        Plugin.Detail("Supporter legendaries: " + (string.IsNullOrEmpty(sign.Key) ? "Hrodvitnir" : sign.Key)
            + " wrote " + sign.Text + " in fire for "
            + sign.Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
    }

    // --- the cast -------------------------------------------------------------

    // One routed call carries all three kinds; each machine builds the look
    // locally.
    private static void Send(int kind, ZDOID id, Vector3 at, Vector3 dir,
        float scale, float lasts, string text) {
        Send(kind, id, at, dir, scale, lasts, text, null);
    }

    // A name also carries its own look: the prefix key, the tint and the glow.
    private static void Send(int kind, ZDOID id, Vector3 at, Vector3 dir,
        float scale, float lasts, string text, FireName sign) {
        // Written in a fixed order that Heard and Signed read back: kind, id, position, direction,
        // scale, lasts, text, then key, tint and glow only when a name carries them. The tint's
        // alpha is not sent.
        ZPackage package = new ZPackage();
        package.Write(kind);
        package.Write(id);
        package.Write(at);
        package.Write(dir);
        package.Write(scale);
        package.Write(lasts);
        package.Write(text ?? "");
        if (sign != null) {
            package.Write(sign.Key ?? "");
            package.Write(new Vector3(sign.Tint.r, sign.Tint.g, sign.Tint.b));
            package.Write(sign.Glow);
        }

        // Target 0 addresses every peer. When there is no routed RPC, or the call throws, the
        // package is handed straight to Heard so this client still sees the fire.
        if (ZRoutedRpc.instance != null) {
            try {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, package);
                return;
            } catch (Exception exception) {
                LegendKit.Warn("the fire did not reach everyone", exception);
            }
        }
        package.SetPos(0);
        // Writing left the read position at the end, which is why it is rewound just above. Heard
        // reads from the kind onward.
        Heard(0, package);
    }

    private static void Heard(long sender, ZPackage pkg) {
        // With Blind set, the package is dropped unread.
        if (pkg == null || LegendFx.Blind) {
            return;
        }
        try {
            int kind = pkg.ReadInt();
            Plugin.Detail("Supporter legendaries: Hrodvitnir heard fire of kind " + kind + ".");
            ZDOID id = pkg.ReadZDOID();
            Vector3 at = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            // Values from another client are clamped: scale to 0.01–5 and lifetime to 0.1–20 s.
            float scale = Mathf.Clamp(pkg.ReadSingle(), 0.01f, 5f);
            float lasts = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 20f);
            string text = pkg.ReadString();
            // A zero direction gives LookRotation nothing to face, so it falls back to world
            // forward.
            if (dir.sqrMagnitude < 0.0001f) {
                dir = Vector3.forward;
            }
            dir.Normalize();

            // The text field means something different for each kind: the breath's sound for a
            // breath, the letters for a name, the effect prefab for a puff. Unknown kinds are read
            // and ignored.
            switch (kind) {
                case KindBreath:
                    Supporters.Run(Flames(id, scale, lasts, text));
                    break;
                case KindName:
                    Write(text, at, dir, scale, lasts, Signed(pkg));
                    break;
                case KindPuff:
                    GameObject plume = LegendFx.Show(text, at, Quaternion.LookRotation(dir), scale, lasts, FxNear.Ground);
                    if (plume != null) {
                        LegendKit.Repaint(plume, new Color(0.55f, 0.02f, 0.03f, 1f), 1.2f);
                    }
                    break;
            }
        } catch (Exception exception) {
            LegendKit.Warn("the fire could not be read", exception);
        }
    }

    // The look a cast carried with it, read in the order it was written. A cast
    // with no look of its own gets the pack's own look back.
    private static FireName Signed(ZPackage pkg) {
        // A name sent without a look has no bytes left after its text, which is how it is told
        // apart. The fallback is null until a rule is built, and Write then uses the reserve ember
        // in fire red.
        if (pkg == null || pkg.GetPos() >= pkg.Size()) {
            return _nameLook;
        }
        string key = pkg.ReadString();
        Vector3 rgb = pkg.ReadVector3();
        // Glow is held to 0–8 and each colour channel to 0–1.
        float glow = Mathf.Clamp(pkg.ReadSingle(), 0f, 8f);
        Color tint = new Color(Mathf.Clamp01(rgb.x), Mathf.Clamp01(rgb.y), Mathf.Clamp01(rgb.z), 1f);
        FireName shared;
        // A local rule is used only when its tint packs to the same 24-bit colour as the one sent.
        // The key alone is not enough.
        if (!string.IsNullOrEmpty(key) && Signs.TryGetValue(key, out shared)
            && shared != null && LegendKit.Rgb(shared.Tint) == LegendKit.Rgb(tint)) {
            return shared;
        }

        // A look this client has not built: written in the colour it came with.
        FireName made = new FireName { Key = key ?? "", Tint = tint, Glow = glow, Vault = true };
        // Built as not shipped, so it never takes over the shipped reserve ember. It still counts
        // toward the cap of 24 looks.
        made.Ember = Ember(made.Look, tint, glow, false);
        Plugin.Detail("Supporter legendaries: a name came in light from "
            + (string.IsNullOrEmpty(key) ? "a legend this game does not know" : key)
            + " in a colour this pack does not give it, so it is written in that colour.");
        return made;
    }

    // The fire coming out of the wolf itself. Waits a moment for the wolf,
    // because it only reaches this client's scene a few frames after it was
    // spawned elsewhere.
    private static IEnumerator Flames(ZDOID id, float scale, float lasts, string sound) {
        // A wolf sent without a valid view arrives as ZDOID.None and gets no breath here.
        if (_breathLook == null || id.IsNone()) {
            yield break;
        }
        GameObject found = null;
        // The scene is checked once a frame for up to two seconds.
        float give = Time.time + 2f;
        while (found == null && Time.time < give) {
            found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (found == null) {
                yield return null;
            }
        }
        if (found == null) {
            Plugin.Detail("Supporter legendaries: the Hrodvitnir breath found no wolf to come out of.");
            yield break;
        }
        Transform carrier = found.transform;
        // Dividing by the wolf's world scale keeps the breath at the size that was sent, even
        // though it is parented to the enlarged wolf. Scale 1 on a wolf at 1.5 gives a local scale
        // of about 0.67, before the effect-level factor. The 0.01 floor avoids dividing by zero.
        float grew = Mathf.Max(0.01f, carrier.lossyScale.x);

        if (!LegendFx.Allow()) {
            // Still heard when the look is skipped
            OdinsTwinBlades.Show(sound, carrier.position);
            yield break;
        }

        GameObject made = UnityEngine.Object.Instantiate(_breathLook, carrier);
        if (!made.activeSelf) {
            made.SetActive(true);
        }
        made.transform.localPosition = new Vector3(0f, 0.45f, 0.55f);
        made.transform.localRotation = Quaternion.identity;
        made.transform.localScale = Vector3.one * (scale * LegendFx.Big(0.85f, 1.1f) / grew);
        Kindle(made);
        LegendFx.Dim(made);
        Plugin.Detail("Supporter legendaries: the Hrodvitnir breath is lit at scale "
            + scale.ToString("0.00", CultureInfo.InvariantCulture) + " with "
            + made.GetComponentsInChildren<ParticleSystem>().Length + " fire system(s).");
        OdinsTwinBlades.Show(sound, carrier.position);
        // Removed half a second after the breath's own time, so particles still alive at the end
        // are not cut off at once.
        UnityEngine.Object.Destroy(made, lasts + 0.5f);
    }

    // Switches every particle system on and restarts it, giving systems that
    // only emit over distance a rate over time as well.
    private static void Kindle(GameObject made) {
        foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true)) {
            if (!system.gameObject.activeSelf) {
                system.gameObject.SetActive(true);
            }
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = true;
            // A system that emits only over distance would stay empty on a wolf that cannot move.
            // It gets a time rate of at least 8 to 12, or its distance rate if that is higher.
            if (emission.rateOverTimeMultiplier < 1f
                && emission.rateOverDistanceMultiplier > 0f) {
                emission.rateOverTimeMultiplier = Mathf.Max(LegendFx.Many(8, 12),
                    emission.rateOverDistanceMultiplier);
            }
            if (LegendFx.Soft) {
                emission.rateOverTimeMultiplier *= 0.6f;
            }
            // Restart here, otherwise it plays one-shot then idles
            system.Play(false);
        }
    }

    // Particles per ember at the current effect level.
    private static int Particles() {
        switch (LegendFx.Level) {
            case FxLevel.Light:
                return 2;
            case FxLevel.Tame:
                return 4;
            default:
                return EmberParticles;
        }
    }

    // --- the name in the air --------------------------------------------------

    // `rule` chooses the look the letters are written with. Null keeps the
    // original fire red with the reserve ember.
    private static void Write(string text, Vector3 center, Vector3 look, float scale, float lasts,
        FireName rule) {
        GameObject ember = rule != null && rule.Ember != null ? rule.Ember : _ember;
        if (ember == null || string.IsNullOrEmpty(text)) {
            return;
        }
        Color tone = rule != null ? rule.Tint : new Color(1f, 0.1f, 0.04f, 1f);
        List<Vector2[]> shapes = FireLetters.Shapes(text, 0f, MostShapes);
        if (shapes.Count == 0) {
            return;
        }
        // The rim is the same letters grown by RimWidth. Drawn at queue 2995, before the iron at
        // 3001, it is covered in the middle by the iron, and only the border shows.
        List<Vector2[]> rim = FireLetters.Shapes(text, RimWidth, MostShapes);

        // One letter unit in world units, so the line stands 9 × scale tall: scale 0.5 gives 4.5.
        // middle centres the line on the given point.
        float unit = scale * 9f / FireLetters.Height;
        Vector2 middle = new Vector2(FireLetters.Width(text), FireLetters.Height) * 0.5f;
        GameObject word = new GameObject("MP_Hrodvitnir_Name");
        word.transform.position = center;
        word.transform.rotation = Quaternion.LookRotation(look);

        // A coloured rim behind a dark iron solid of the same outline, so each
        // letter has thickness and reads solid edge-on.
        Part(word, "MP_Hrodvitnir_Coal",
            Solid(rim, middle, unit, -CoreDepth * 0.5f * unit + RimBack * unit,
                CoreDepth * 0.5f * unit + RimBack * unit), Coal(tone));
        Part(word, "MP_Hrodvitnir_Iron",
            Solid(shapes, middle, unit, -CoreDepth * 0.5f * unit, CoreDepth * 0.5f * unit), Iron());

        // An ember on each four-cornered part of a letter, up to the cap.
        int particles = Particles();
        int embers = 0;
        foreach (Vector2[] shape in shapes) {
            // Only four-point shapes get an ember. Once 40 exist, the remaining shapes are still
            // walked but gain none.
            if (shape.Length != 4 || embers >= MostEmbers) {
                continue;
            }
            Vector2 spot = (shape[0] + shape[1] + shape[2] + shape[3]) * 0.25f - middle;
            GameObject spark = UnityEngine.Object.Instantiate(ember, word.transform);
            spark.transform.localPosition = new Vector3(spot.x * unit, spot.y * unit, 0f);
            spark.transform.localRotation = Quaternion.identity;
            if (!spark.activeSelf) {
                spark.SetActive(true);
            }
            // Ember size follows the letters but stays between 0.1 and 1.5: a unit of 0.25 gives
            // 0.6.
            spark.transform.localScale = Vector3.one * Mathf.Clamp(unit * 2.4f, 0.1f, 1.5f);
            Kindle(spark);
            // The built ember is already capped at 6 particles, so only the lower effect levels
            // need a tighter cap here.
            if (particles < EmberParticles) {
                foreach (ParticleSystem burner in spark.GetComponentsInChildren<ParticleSystem>()) {
                    ParticleSystem.MainModule main = burner.main;
                    main.maxParticles = Mathf.Min(main.maxParticles, particles);
                }
            }
            embers++;
        }

        // One small light over the whole line.
        float width = FireLetters.Width(text) * unit;
        Light light = FxCalm.Calm(word.AddComponent<Light>());
        light.type = LightType.Point;
        light.color = tone;
        // The light reaches at least 4, or 80% of the line's width when that is more: a 10-wide
        // line gets 8.
        light.range = Mathf.Max(4f, width * 0.8f);
        light.intensity = 2f;
        light.shadows = LightShadows.None;
        LegendFx.Dim(word);
        if (rule != null) {
            OdinsTwinBlades.Show(rule.Sound, center);
        }
        Plugin.Detail("Supporter legendaries: Hrodvitnir cut " + text + " in " + shapes.Count
            + " iron piece(s) with " + embers + " ember(s) of " + ember.name + ", "
            + Vector3.Distance(center, Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : center).ToString("0.0",
                    CultureInfo.InvariantCulture) + " m from you.");
        Supporters.Run(Fade(word, lasts));
    }

    // One coloured face of the name.
    private static void Part(GameObject root, string name, Mesh mesh, Material look) {
        GameObject made = new GameObject(name);
        made.transform.SetParent(root.transform, false);
        made.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer result = made.AddComponent<MeshRenderer>();
        result.sharedMaterial = look;
        result.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        result.receiveShadows = false;
    }

    // An extrusion of every letter's outline: two planes separated in depth,
    // a fan face on each, and a strip along the side between them.
    private static Mesh Solid(List<Vector2[]> shapes, Vector2 middle, float unit,
        float front, float back) {
        List<Vector3> points = new List<Vector3>(shapes.Count * 16);
        List<int> tris = new List<int>(shapes.Count * 60);
        foreach (Vector2[] shape in shapes) {
            // The outline points must run in order around the shape. The fan from point 0 is
            // correct only where every point can be seen from it, as in the convex four-point
            // parts.
            int n = shape.Length;
            int at = points.Count;
            // The two planes share one outline, so each vertex is recorded twice.
            for (int i = 0; i < n; i++) {
                // Point i lands at index at + 2i on the front plane and at + 2i + 1 on the back.
                // Every triangle index below relies on that layout.
                Vector2 spot = (shape[i] - middle) * unit;
                points.Add(new Vector3(spot.x, spot.y, front));
                points.Add(new Vector3(spot.x, spot.y, back));
            }
            // Each face is a fan over the outline.
            for (int i = 1; i < n - 1; i++) {
                // The back face is wound opposite to the front, so each face points out on its own
                // side.
                tris.Add(at);
                tris.Add(at + (i + 1) * 2);
                tris.Add(at + i * 2);

                tris.Add(at + 1);
                tris.Add(at + i * 2 + 1);
                tris.Add(at + (i + 1) * 2 + 1);
            }
            // A strip along the side between the two planes.
            for (int i = 0; i < n; i++) {
                int f = at + i * 2;
                // The modulo closes the outline by joining the last point back to the first.
                int b = at + ((i + 1) % n) * 2;
                tris.Add(f);
                tris.Add(b);
                tris.Add(b + 1);
                tris.Add(f);
                tris.Add(b + 1);
                tris.Add(f + 1);
            }
        }
        Mesh solid = new Mesh();
        solid.name = "MP_Hrodvitnir_Letters";
        solid.SetVertices(points);
        var tintArr = new Color[points.Count];
        // White vertex colours, so a shader that multiplies by them, such as Sprites/Default,
        // shows the material colour unchanged.
        for (int ci = 0; ci < tintArr.Length; ci++) tintArr[ci] = Color.white;
        solid.colors = tintArr;
        solid.SetTriangles(tris, 0);
        solid.RecalculateNormals();
        solid.RecalculateBounds();
        return solid;
    }

    private static readonly Color IronColour = new Color(0.075f, 0.055f, 0.055f, 1f);
    // Every ember look a name has been painted with, keyed on the look string.
    private static readonly Dictionary<string, GameObject> Embers =
        new Dictionary<string, GameObject>(StringComparer.Ordinal);
    private static readonly Dictionary<int, Material> Coals =
        new Dictionary<int, Material>();
    private static readonly Dictionary<string, FireName> Signs = new Dictionary<string, FireName>(StringComparer.Ordinal);
    private static readonly Dictionary<Character, Scent> Marks = new Dictionary<Character, Scent>();
    private static readonly List<Character> Gone = new List<Character>(8);
    private static readonly List<Character> Near = new List<Character>(32);
    private static readonly float[] Alongs = new float[] { 0.3f, 0.6f, 0.9f };

    // The coal behind a name, one material per tint, reused once too many tints
    // exist.
    private static Material Coal(Color tone) {
        // Keyed on the packed 24-bit colour, so tints that round alike share one material.
        int key = LegendKit.Rgb(tone);
        if (Coals.TryGetValue(key, out Material shared) && shared != null) {
            return shared;
        }
        // Past 24 tints, a new tint is drawn with whichever existing coal comes first, not in its
        // own colour.
        if (Coals.Count >= MostLooks) {
            foreach (Material reuse in Coals.Values) {
                if (reuse != null) {
                    return reuse;
                }
            }
        }
        Material result = LegendKit.Energy(tone);
        result.name = "MP_Hrodvitnir_Coal";
        result.renderQueue = RimQueue;
        if (result.HasProperty("_Cull")) {
            // 0 turns culling off, so the rim also shows from behind.
            result.SetInt("_Cull", 0);
        }
        Coals[key] = result;
        return result;
    }

    // The dark iron solid of the letters, drawn after the rim.
    private static Material Iron() {
        if (_iron == null) {
            // Sprites/Default first, with an internal shader if it is missing. The one material is
            // shared by every name.
            _iron = new Material(
                Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"));
            _iron.name = "MP_Hrodvitnir_Iron";
            _iron.color = IronColour;
            _iron.renderQueue = IronQueue;
        }
        return _iron;
    }

    // When the name's time is up its embers stop, the letters vanish and their
    // meshes are freed, and the rest goes a moment later.
    private static IEnumerator Fade(GameObject root, float lasts) {
        yield return new WaitForSeconds(lasts);
        if (root == null) {
            yield break;
        }
        foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>()) {
            // StopEmitting lets live particles burn out during the 1.2 s before the root goes.
            system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>()) {
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (renderer != null) {
                renderer.enabled = false;
            }
            if (filter.sharedMesh != null) {
                // Meshes made with new Mesh are not freed along with their object, so each name's
                // letter meshes are destroyed here. The materials are shared and kept.
                UnityEngine.Object.Destroy(filter.sharedMesh);
            }
        }
        Light light = root.GetComponent<Light>();
        if (light != null) {
            light.intensity = 0.6f;
        }
        UnityEngine.Object.Destroy(root, 1.2f);
    }

    // --- marked prey ----------------------------------------------------------

    private static void Prune() {
        Gone.Clear();
        // Removals are gathered in Gone first, because a dictionary cannot change while it is
        // being enumerated. A destroyed character compares equal to null but can still be removed
        // by its key.
        foreach (KeyValuePair<Character, Scent> mark in Marks) {
            if (mark.Key == null || mark.Key.IsDead() || Time.time >= mark.Value.Until) {
                Gone.Add(mark.Key);
            }
        }
        foreach (Character who in Gone) {
            Marks.Remove(who);
        }
        Gone.Clear();
    }

    // Marks or refreshes a foe; the mark's look is shown at most every 1.5 s.
    private static void Mark(Character who, MarkedPrey rule) {
        Scent scent;
        if (!Marks.TryGetValue(who, out scent)) {
            // When full, expired marks go first. Only if none has expired is the one running out
            // soonest dropped, so a new mark always gets in.
            if (Marks.Count >= rule.Most) {
                Prune();
            }
            if (Marks.Count >= rule.Most) {
                Oldest();
            }
            scent = new Scent();
            Marks[who] = scent;
        }
        // Hitting a marked foe again only extends its time. The count does not grow.
        scent.Until = Time.time + rule.Lasts;
        // ShownAt starts at -10, so a new mark shows at once.
        if (Time.time - scent.ShownAt < 1.5f) {
            return;
        }
        scent.ShownAt = Time.time;
        Vector3 at = who.GetCenterPoint();
        OdinsTwinBlades.Show(rule.Look, at);
        OdinsTwinBlades.Show(rule.Sound, at);
    }

    // Drops the mark that runs out first.
    private static void Oldest() {
        Character oldest = null;
        float soonest = float.MaxValue;
        foreach (KeyValuePair<Character, Scent> mark in Marks) {
            if (mark.Value.Until < soonest) {
                soonest = mark.Value.Until;
                oldest = mark.Key;
            }
        }
        // With no marks, nothing is removed.
        if (soonest < float.MaxValue) {
            Marks.Remove(oldest);
        }
    }

    // --- patches --------------------------------------------------------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Struck(Character __instance, HitData hit) {
        Player player = Player.m_localPlayer;
        // Players are never marked.
        if (__instance == null || hit == null || player == null || __instance.IsPlayer()) {
            return;
        }
        // Only while the local player holds a bow with marked_prey, and only for that player's own
        // hits on foes.
        MarkedPrey rule = Power<MarkedPrey>(Held(player, out ItemDrop.ItemData held), "marked_prey");
        if (rule == null) {
            return;
        }
        try {
            if (GameAccess.ByLocal(hit, player) && LegendPowers.Foe(player, __instance)) {
                Mark(__instance, rule);
            }
        } catch (Exception exception) {
            LegendKit.Warn("the prey went unmarked", exception);
        }
    }

    // A blood shaft costs health, never the last point of it.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static void Bled(Humanoid __instance, bool secondaryAttack, bool __result) {
        if (!__result || secondaryAttack || !BloodDraw.On) {
            return;
        }
        Player player = __instance as Player;
        if (player == null || player != Player.m_localPlayer) {
            return;
        }
        BloodDraw rule = Power<BloodDraw>(Held(player, out ItemDrop.ItemData held), "blood_draw");
        // Health is taken only when the bow looses its own shaft. That means the ammo type is
        // empty, as Arm leaves it, and no arrows are carried.
        if (rule == null || held == null || !string.IsNullOrEmpty(held.m_shared.m_ammoType) || rule.Carrying(player)) {
            return;
        }
        float health = player.GetHealth();
        // Never the last point: at 5 health a cost of 8 takes 4 and leaves 1. At 1 health or less
        // nothing is taken.
        float cost = Mathf.Min(rule.Cost, health - 1f);
        if (cost > 0f) {
            player.SetHealth(health - cost);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    private static void Fallen(Player __instance) {
        if (__instance != null && __instance == Player.m_localPlayer) {
            Stop(null, false);
            Marks.Clear();
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static void Leaving(Player __instance) {
        if (__instance != null && __instance == Player.m_localPlayer) {
            Stop(null, false);
            Marks.Clear();
            // m_ammoType lives on the item's shared data, so it is set back to empty when the
            // local player goes.
            if (_armed != null) {
                _armed.m_ammoType = "";
                _armed = null;
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), "Start")]
    private static void Listen() {
        if (ZRoutedRpc.instance == null) {
            return;
        }
        try {
            ZRoutedRpc.instance.Register<ZPackage>(Call, Heard);
        } catch (Exception exception) {
            Plugin.Log.LogDebug("Supporter legendaries: Hrodvitnir could not listen for its fire: " + exception.Message);
        }
    }

    private sealed class Scent {
        internal float Until;
        internal float ShownAt = -10f;
    }
    }
}
