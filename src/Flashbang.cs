using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// A throwable made in the forge.
    ///
    /// It bursts with a bright light and a bang. Players near it, and looking at it, get a white
    /// screen, a ringing tone and muffled sound that fade over a few seconds. Creatures near it that
    /// this machine owns are dazed for a while: they lose their target and keep staggering.
    /// </summary>
    internal static class Flashbang
    {
        /// <summary>
        /// Prefab name of the thrown item; Register clones BombOoze under it.
        /// </summary>
        internal const string ItemName = "MP_Flashbang";
        /// <summary>
        /// IsFlashbang tells this projectile from the base bomb's by this prefab name, so it must
        /// match the clone made in Register.
        /// </summary>
        internal const string ProjectileName = "MP_Flashbang_projectile";
        /// <summary>
        /// Routed RPC name for a burst; every machine must register OnFlash under this same string.
        /// </summary>
        internal const string Rpc = "CysaRa_Flashbang";

        private const string BaseBomb = "BombOoze";
        /// <summary>
        /// Metres from the burst, raised 0.3 above the landing point, within which players are
        /// flashed and creatures dazed.
        /// </summary>
        private const float Reach = 20f;

        /// <summary>How long the picture is gone for at its brightest, before it comes back.</summary>
        private const float Hold = 0.35f;

        /// <summary>And how long coming back takes after that - a few seconds, not a blink.</summary>
        private const float Fade = 3f;

        /// <summary>Seconds between staggers of a dazed creature.</summary>
        private const float ShakeEvery = 0.6f;

        // ------------------------------------------------------------------
        // Shaking off what is on you.
        // ------------------------------------------------------------------

        /// <summary>
        /// A creature dazed by <see cref="Daze(Vector3)"/>.
        /// </summary>
        private sealed class Dazed
        {
            internal Character Who;
            /// <summary>
            /// Time.time at which the daze ends. Keep only ever raises it.
            /// </summary>
            internal float Until;

            /// <summary>When the next stagger comes.</summary>
            internal float NextShake;

            /// <summary>
            /// What we need off it, asked once rather than every tick.
            /// </summary>
            internal ZNetView View;
            internal BaseAI Ai;
            /// <summary>
            /// Set once View and Ai have been fetched, so a missing component is not looked up
            /// again each frame.
            /// </summary>
            internal bool Looked;
        }

        /// <summary>Who it dazed, and how long each one stays dazed.</summary>
        private static readonly List<Dazed> Dazing = new List<Dazed>();

        // The monster's target creature and the static target it was hitting.
        private static readonly AccessTools.FieldRef<MonsterAI, Character> HuntedBy =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// These field refs may be null, so Reel checks each one before writing through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> WallOf =
            SafeAccess.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");

        /// <summary>
        /// Its alert state, cleared while it is dazed.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, bool> AlertOf =
            SafeAccess.FieldRef<BaseAI, bool>("m_alerted");

        /// <summary>Base game effects tried in order for the bang.</summary>
        private static readonly string[] BangCandidates =
        {
            "fx_Lightning",
            "sfx_lightning_hit",
            "fx_eikthyr_stomp",
            "sfx_bomb_explode",
            "fx_fireball_staff_explosion"
        };

        // Found once, by name, and fired as a one-shot where the flashbang burst.
        private static EffectList _bang;
        /// <summary>
        /// Set once the lookup has run with a scene loaded, so a failed search is not repeated on
        /// every burst.
        /// </summary>
        private static bool _bangLooked;

        private static GameObject _overlay;
        private static Image _image;
        private static AudioSource _ring;
        private static AudioClip _ringClip;
        /// <summary>
        /// Peak brightness of the current flash, from 0 to 1.
        /// </summary>
        private static float _strength;
        /// <summary>
        /// True while AudioListener.volume is lowered and _savedVolume holds the value Clear must
        /// restore.
        /// </summary>
        private static bool _volumeHeld;
        private static bool _sceneHooked;
        /// <summary>
        /// Share of the ring that is heard, from 0 to 1. It scales the ring volume in Show.
        /// </summary>
        private static float _ringShare = 1f;
        /// <summary>
        /// Time.unscaledTime when the current flash began, or -1 when none is running. Unscaled
        /// time keeps the fade going while the game is paused.
        /// </summary>
        private static float _started = -1f;
        /// <summary>
        /// Volume before the first flash. Overlapping flashes keep this first value and never save
        /// the already muffled one.
        /// </summary>
        private static float _savedVolume = 1f;

        /// <summary>The recipes registered here, so <see cref="Apply"/> can switch them on and off.</summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>();

        internal static void Register()
        {
            GameObject original = PrefabManager.Instance.GetPrefab(BaseBomb);
            GameObject projectile =
                original != null ? original.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
            // Without the base bomb's projectile there is nothing to clone, so nothing is
            // registered and Apply finds no recipe.
            if (projectile == null)
            {
                Plugin.Log.LogWarning("Could not find 'BombOoze' or its projectile; the Flashbang will be unavailable.");
                return;
            }

            // Cloned, so the game's own bomb is left as it is.
            GameObject flying = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, projectile);
            GameObject bomb = PrefabManager.Instance.CreateClonedPrefab(ItemName, original);
            if (flying == null || bomb == null)
            {
                Plugin.Log.LogWarning("Could not clone 'BombOoze'; the Flashbang will be unavailable.");
                return;
            }

            // The in-flight bomb does no harm and spawns nothing of its own.
            Projectile hurls = flying.GetComponent<Projectile>();
            if (hurls != null)
            {
                // The damage struct is reset to default, so every damage type is zero.
                hurls.m_damage = default;
                hurls.m_aoe = 0f;
                hurls.m_statusEffect = "";
                hurls.m_attackForce = 0f;
                hurls.m_spawnOnHit = null;
                // Set to an empty list rather than null, so code that loops over it still works.
                hurls.m_randomSpawnOnHit = new List<GameObject>();
                hurls.m_spawnOnTtl = false;
                hurls.m_spawnItem = null;
                hurls.m_respawnItemOnHit = false;
                hurls.m_hitEffects = new EffectList();
                hurls.m_spawnOnHitEffects = new EffectList();
            }
            // Only the projectile is added here. The item prefab is added by AddItem below.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(flying, false));

            // The thrown item's own damage and status effect are cleared too, so the cloned bomb's
            // values cannot apply.
            ItemDrop.ItemData.SharedData attack = bomb.GetComponent<ItemDrop>().m_itemData.m_shared;
            attack.m_damages = default;
            attack.m_attackStatusEffect = null;
            attack.m_attackForce = 0f;
            attack.m_attack.m_attackProjectile = flying;

            CustomItem item = new CustomItem(bomb, false, new ItemConfig
            {
                Name = Loc.Token("featb_flashbang_name"),
                Description = Loc.Token("featb_flashbang_desc"),
                Icons = Art.Icons(ItemName),
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Amount = 3,

                // A surtling core for the burst, resin for the wrap, and bronze to hold it.
                Requirements = new[]
                {
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1 },
                    new RequirementConfig { Item = "Resin", Amount = 2 },
                    new RequirementConfig { Item = "Bronze", Amount = 1 }
                }
            });
            // The recipe is kept even if AddItem fails, so Apply can still switch it.
            CustomRecipe made = item.Recipe;
            if (made?.Recipe != null)
            {
                Recipes.Add(made.Recipe);
            }

            // ItemManager.AddItem registers the prefab itself; AddPrefab here would only ever
            // warn about it already being in.
            if (ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogInfo("Registered the Flashbang.");
            }
        }

        /// <summary>Shows the flashbang recipe only when the config allows it.</summary>
        internal static void Apply()
        {
            // When the setting has not been bound yet, flashbangs count as enabled.
            bool enabled = Plugin.FlashbangsEnabled == null || Plugin.FlashbangsEnabled.Value;
            foreach (Recipe recipe in Recipes)
            {
                if (recipe != null)
                {
                    recipe.m_enabled = enabled;
                }
            }
        }

        /// <summary>Whether this in-flight projectile is ours. The base bomb reports the same Projectile type.</summary>
        internal static bool IsFlashbang(Projectile projectile)
        {
            return projectile != null && Utils.GetPrefabName(projectile.gameObject) == ProjectileName;
        }

        // ------------------------------------------------------------------
        // Landing: whoever is near it sees it.
        // ------------------------------------------------------------------

        /// <summary>
        /// A flashbang just burst here. Every machine is told, and each one dazes the creatures
        /// it owns and flashes its own screen.
        /// </summary>
        internal static void Landed(Vector3 position)
        {
            // Checked on the thrower's machine before anything is sent. Each receiver checks its
            // own setting again.
            if (Plugin.FlashbangsEnabled != null && !Plugin.FlashbangsEnabled.Value)
            {
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(position);
            // Sent to Everybody, and that includes this machine, so the thrower's own screen and
            // creatures go through OnFlash as well.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
        }

        internal static void OnFlash(long sender, ZPackage package)
        {
            // A Vector3 is the only thing in the package, written in Landed.
            Vector3 position = package.ReadVector3();

            // Before the headless guard, so a dedicated server dazes the creatures it owns too.
            Daze(position);

            // A headless server has no screen, camera or player to flash.
            if (GUIManager.IsHeadless())
            {
                return;
            }

            // The light itself is for a screen this machine owns.
            if (Plugin.FlashbangsEnabled != null && !Plugin.FlashbangsEnabled.Value)
            {
                return;
            }

            // The burst itself is drawn where it lands, for everyone, blinded or not.
            Burst(position);

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            Camera camera = Utils.GetMainCamera();
            // Falls back to the player's eye when there is no main camera.
            Vector3 eye = camera != null ? camera.transform.position : player.GetEyePoint();
            Vector3 facing = camera != null ? camera.transform.forward : player.GetLookDir();

            // Raised 0.3, the same point Daze measures from, so a burst flat on the ground is not
            // hidden by the terrain under it.
            Vector3 flash = position + Vector3.up * 0.3f;
            Vector3 toward = flash - eye;
            float dist = toward.magnitude;

            if (dist > Reach)
            {
                return;
            }

            // Held back by the world's geometry between the eye and the burst.
            if (dist > 0.5f &&
                Physics.Linecast(eye, flash, LayerMask.GetMask("terrain", "piece", "static_solid", "Default")))
            {
                return;
            }

            // Full strength within 2 m, falling linearly to 0 at Reach. At 11 m, 1 - 9/18 = 0.5.
            float nearness = 1f - Mathf.Clamp01((dist - 2f) / (Reach - 2f));
            // The cosine between the view and the burst. Below 0.5 m it counts as looking straight
            // at it, which also avoids dividing by nearly zero.
            float looking = dist > 0.5f ? Vector3.Dot(facing.normalized, toward / dist) : 1f;
            // A burst from behind still gives 0.25. The value climbs to 1 as looking goes from
            // -0.1 to 0.6, so about 53 degrees off-axis is already full.
            float squareOn = Mathf.Lerp(0.25f, 1f, Mathf.InverseLerp(-0.1f, 0.6f, looking));

            float ours = Plugin.FlashbangStrength != null
                ? Mathf.Clamp01(Plugin.FlashbangStrength.Value)
                : 1f;

            float charge = nearness * squareOn * ours;
            // A flash too faint to notice is skipped, so it neither lowers the volume nor builds
            // the overlay.
            if (charge <= 0.01f)
            {
                return;
            }

            // Only takes over when it is stronger than what is already running.
            if (_started >= 0f && charge < Current())
            {
                return;
            }

            // A burst sent by a legend sender plays the ring at LegendSound's share. Every other
            // burst plays it in full.
            Start(charge, LegendSound.FromLegend(sender) ? LegendSound.RingShare() : 1f);
        }

        /// <summary>
        /// Dazes the creatures this machine owns that are within reach of a flashbang bursting at
        /// <paramref name="position"/> and not hidden from it. Players and tamed creatures are left
        /// alone, and bosses unless the config allows them.
        /// </summary>
        private static void Daze(Vector3 position)
        {
            // A missing setting or a value of 0 turns the daze off entirely.
            float seconds = Plugin.FlashbangDaze != null ? Plugin.FlashbangDaze.Value : 0f;
            if (seconds <= 0f ||
                Plugin.FlashbangsEnabled != null && !Plugin.FlashbangsEnabled.Value)
            {
                return;
            }

            bool boss = Plugin.FlashbangDazeBosses != null && Plugin.FlashbangDazeBosses.Value;
            Vector3 flash = position + Vector3.up * 0.3f;
            int landed = 0;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer() ||
                    character.IsTamed())
                {
                    continue;
                }

                if (character.IsBoss() && !boss)
                {
                    continue;
                }

                // Only what this machine owns.
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                Vector3 at = character.GetCenterPoint();
                float dist = Vector3.Distance(at, flash);
                if (dist > Reach)
                {
                    continue;
                }

                // Held back by the world's own geometry between the creature and the burst.
                if (dist > 0.5f &&
                    Physics.Linecast(at, flash,
                        LayerMask.GetMask("terrain", "piece", "static_solid")))
                {
                    continue;
                }

                // A creature already dazed keeps whichever end time is later.
                Keep(character, seconds);
                landed++;
            }

            if (landed != 0)
            {
                Plugin.Log.LogInfo($"A flashbang left {landed} creature{(landed == 1 ? "" : "s")} dazed for {seconds:0.#} seconds.");
            }
        }

        /// <summary>
        /// Some time dazed, never less than what it already had.
        /// </summary>
        private static void Keep(Character character, float seconds)
        {
            float until = Time.time + seconds;
            foreach (Dazed existing in Dazing)
            {
                if (existing != null && existing.Who == character)
                {
                    existing.Until = Mathf.Max(existing.Until, until);
                    // Reset to 0 so a fresh burst staggers it again on the next frame.
                    existing.NextShake = 0f;
                    return;
                }
            }

            Dazing.Add(new Dazed { Who = character, Until = until, NextShake = 0f });
        }

        /// <summary>
        /// Once a frame, for the creatures this machine still owns: their target and alert state
        /// are cleared, and they are staggered every <see cref="ShakeEvery"/> seconds until the
        /// daze runs out.
        /// </summary>
        private static void Reel()
        {
            if (Dazing.Count == 0)
            {
                return;
            }

            float now = Time.time;
            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = Dazing.Count - 1; i >= 0; i--)
            {
                Dazed dazed = Dazing[i];
                Character creature = dazed != null ? dazed.Who : null;
                // An entry is dropped when its creature is destroyed, is dead, or its daze has run
                // out.
                if (dazed == null || creature == null || creature.IsDead() || now >= dazed.Until)
                {
                    Dazing.RemoveAt(i);
                    continue;
                }

                if (!dazed.Looked)
                {
                    dazed.Looked = true;
                    dazed.View = creature.GetComponent<ZNetView>();
                    dazed.Ai = creature.GetComponent<BaseAI>();
                }

                ZNetView view = dazed.View;
                // Ownership can move to another machine while the creature is dazed. The entry is
                // then dropped here, and the daze does not travel with it.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    Dazing.RemoveAt(i);
                    continue;
                }

                BaseAI ai = dazed.Ai;
                if (ai != null)
                {
                    // A monster forgets the creature it was hunting and what it was hitting.
                    if (ai is MonsterAI monster)
                    {
                        // Cleared again every frame, because the AI picks a new target on its own.
                        if (HuntedBy != null)
                        {
                            HuntedBy(monster) = null;
                        }
                        if (WallOf != null)
                        {
                            WallOf(monster) = null;
                        }
                    }

                    if (AlertOf != null)
                    {
                        AlertOf(ai) = false;
                    }
                }

                // Only every few moments, not each tick.
                if (now >= dazed.NextShake && !creature.IsStaggering())
                {
                    dazed.NextShake = now + ShakeEvery;
                    creature.Stagger(Vector3.zero);
                }
            }
        }

        /// <summary>A short bright light where it burst, and the bang.</summary>
        private static void Burst(Vector3 position)
        {
            GameObject glow = new GameObject("CysaRaFlashbangLight");
            glow.transform.position = position + Vector3.up * 0.5f;

            Light light = FxCalm.Calm(glow.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = Color.white;
            light.intensity = 8f;
            light.range = 30f;
            light.shadows = LightShadows.None;
            // The light lives for a quarter second, then goes with its object.
            UnityEngine.Object.Destroy(glow, 0.25f);

            // The bang is a local, non-networked one-shot, since every machine plays its own.
            Bang()?.Create(position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }

        private static EffectList Bang()
        {
            if (_bangLooked)
            {
                return _bang;
            }

            if (ZNetScene.instance == null)
            {
                return null;
            }

            _bangLooked = true;
            foreach (string name in BangCandidates)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                // Networked prefabs are skipped, because creating one locally would spawn a synced
                // object.
                if (prefab == null || prefab.GetComponent<ZNetView>() != null)
                {
                    continue;
                }

                _bang = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } } };
                Plugin.Log.LogInfo($"Flashbang bang uses '{name}'.");
                return _bang;
            }

            Plugin.Log.LogInfo("No bang effect found for the Flashbang; it flashes without one.");
            return null;
        }

        /// <summary>What is applied right now: none before the first throw, <see cref="_strength"/> for a while, then the fade.</summary>
        private static float Current()
        {
            if (_started < 0f)
            {
                return 0f;
            }

            float age = Time.unscaledTime - _started;
            if (age <= Hold)
            {
                return _strength;
            }

            // Holds at full strength for Hold seconds, then fades linearly over Fade. With
            // strength 1, 1.85 s after the start gives 1 - 1.5/3 = 0.5.
            return _strength * Mathf.Clamp01(1f - (age - Hold) / Fade);
        }

        /// <summary>
        /// Brightest thing on screen for a moment, with the sound pushed down and a ringing tone.
        ///
        /// <paramref name="ring"/> is how much of the ringing is heard; none stops a ring that is
        /// already playing.
        /// </summary>
        private static void Start(float strength, float ring)
        {
            HookScene();

            // The volume is saved only when no flash is holding it, so a second flash keeps the
            // original value.
            if (!_volumeHeld)
            {
                _savedVolume = AudioListener.volume;
                _volumeHeld = true;
            }

            _strength = strength;
            _ringShare = Mathf.Clamp01(ring);
            // Restarting the timer also restarts the hold, which is why OnFlash lets only a flash
            // as strong or stronger take over.
            _started = Time.unscaledTime;

            EnsureOverlay();
            if (_ringShare > 0f)
            {
                EnsureRing();
            }
            else if (_ring != null)
            {
                _ring.Stop();
            }

            Show(strength);
        }

        /// <summary>A new world means a new UI root, so drop the ones we made in the old one.</summary>
        private static void HookScene()
        {
            if (_sceneHooked)
            {
                return;
            }

            _sceneHooked = true;
            // Subscribed only once. Any scene change clears the effect and restores the volume.
            SceneManager.activeSceneChanged += (from, to) => Clear();
        }

        private static void EnsureOverlay()
        {
            if (_overlay != null)
            {
                // Drawn last, so a HUD being rebuilt under it cannot go on top of it.
                _overlay.transform.SetAsLastSibling();
                return;
            }

            // Prefers Jotunn's front GUI canvas and falls back to the HUD. With neither, there is
            // no overlay, but the sound is still muffled.
            Transform parent = GUIManager.CustomGUIFront != null
                ? GUIManager.CustomGUIFront.transform
                : Hud.instance != null ? Hud.instance.transform : null;
            if (parent == null)
            {
                return;
            }

            _overlay = new GameObject("CysaRaFlashbang", typeof(RectTransform));
            RectTransform rect = (RectTransform)_overlay.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.SetAsLastSibling();

            _image = _overlay.AddComponent<Image>();
            _image.color = new Color(1f, 1f, 1f, 0f);
            // It is not a raycast target, so the white layer does not swallow clicks on the UI
            // under it.
            _image.raycastTarget = false;
        }

        private static void EnsureRing()
        {
            if (_ring == null)
            {
                GameObject source = new GameObject("CysaRaFlashbangRing");
                // Kept across scene loads. Clear only stops it and never destroys it.
                UnityEngine.Object.DontDestroyOnLoad(source);
                _ring = source.AddComponent<AudioSource>();
                _ring.spatialBlend = 0f;
                _ring.loop = true;
                _ring.playOnAwake = false;
                // The ring ignores the listener volume, otherwise it would be muffled along with
                // everything else.
                _ring.ignoreListenerVolume = true;
                _ring.ignoreListenerPause = true;
            }

            if (_ringClip == null)
            {
                const int Rate = 44100;
                const float ToneHz = 3600f;
                const float BeatHz = 40f;

                int written = 0;
                // A one-second streamed looping clip. The callback keeps a running sample count so
                // each chunk continues the waveform.
                _ringClip = AudioClip.Create("CysaRaFlashbangRing", Rate, 1, Rate, false,
                    data =>
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            // t wraps every Rate samples. Both tones, 3600 Hz and 3640 Hz, finish
                            // whole cycles in one second, so the loop has no click.
                            float t = (float)((written + i) % Rate) / Rate;
                            // Two tones 40 Hz apart beat 40 times a second. Their weights add up
                            // to 1.0, so the sum stays within -1 to 1.
                            data[i] = Mathf.Sin(2f * Mathf.PI * ToneHz * t) * 0.6f +
                                      Mathf.Sin(2f * Mathf.PI * (ToneHz + BeatHz) * t) * 0.4f;
                        }

                        written += data.Length;
                    });
            }

            if (_ring.clip != _ringClip)
            {
                _ring.clip = _ringClip;
            }

            if (!_ring.isPlaying)
            {
                _ring.Play();
            }
        }

        private static void Show(float level)
        {
            if (_image != null)
            {
                _image.color = new Color(1f, 1f, 1f, level);
            }

            // The ring ignores the listener volume, so it is scaled by the saved one instead.
            if (_ring != null)
            {
                // At level 1, full share and saved volume 1, the ring plays at 0.12.
                _ring.volume = 0.12f * level * _savedVolume * _ringShare;
            }

            // At full level everything else drops to 10% of the saved volume. At level 0.5 it
            // drops to 55%.
            AudioListener.volume = _savedVolume * (1f - 0.9f * level);
        }

        /// <summary>Runs the dazing and the fade; called once a frame.</summary>
        internal static void Tick()
        {
            // Runs before the flash check, because creatures can be dazed without any flash on
            // this machine.
            Reel();

            if (_started < 0f)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // A dead or missing player, or leaving the world, ends the flash early and restores
            // the volume.
            if (player == null || player.IsDead() || ZNet.instance == null)
            {
                Clear();
                return;
            }

            float level = Current();
            if (level <= 0f)
            {
                Clear();
                return;
            }

            Show(level);
        }

        /// <summary>
        /// Stops the effect and puts the volume back, stops the ring and destroys the overlay.
        /// The overlay is destroyed rather than hidden so there is no object left behind.
        /// </summary>
        internal static void Clear()
        {
            _started = -1f;
            _strength = 0f;

            if (_volumeHeld)
            {
                AudioListener.volume = _savedVolume;
                _volumeHeld = false;
            }

            if (_ring != null)
            {
                _ring.Stop();
            }

            if (_overlay != null)
            {
                UnityEngine.Object.Destroy(_overlay);
            }

            // Cleared even when Unity has already destroyed the overlay, so the next flash builds
            // a new one.
            _overlay = null;
            _image = null;
        }
    }
}
