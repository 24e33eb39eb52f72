/*
 * Plays trait effects and poison clouds on every client by sending them as routed calls with
 * target 0, or by running the handler directly when no router exists. Send and Heard lead to Show,
 * which draws the effect and may post a message naming the cause. Spread and HeardCloud record a
 * short-lived cloud in a shared list of at most eight. Breathe must be called repeatedly on a
 * clock that matches Time.time, so each client poisons its own player once per cloud and then
 * drops the cloud when it expires.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Sends one message per trait event, so every nearby player sees the look and reads who caused it.
    internal static class TraitFx
    {
        internal const string Call = "MP_TraitFx";
        internal const string CloudCall = "MP_TraitCloud";

        /// <summary>
        /// Each kind below is an index into Looks, Sizes and Words, so all three arrays need one
        /// entry per kind, eight in total.
        /// </summary>
        internal const int Blink = 0;
        internal const int Called = 1;
        internal const int Split = 2;
        internal const int Echo = 3;
        internal const int Thralls = 4;
        internal const int Ward = 5;
        internal const int Reborn = 6;
        internal const int Fade = 7;

        internal const float CloudReach = 4f;
        internal const float CloudSeconds = 5f;
        internal const float CloudMost = 60f;
        private const float TellReach = 30f;

        private static readonly string[] Looks = new string[] { "vfx_ghost_death", "vfx_spawn", "vfx_spawn", "vfx_ghost_spawn", "vfx_spawn", "fx_DvergerMage_Support_start", "vfx_HealthUpgrade", "vfx_ghost_death" };

        private static readonly float[] Sizes = new float[] { 0.7f, 0.8f, 0.9f, 0.8f, 0.8f, 1f, 0.8f, 0.6f };

        /// <summary>
        /// An empty key means the event shows its effect but posts no message; this is the case for
        /// Blink and Fade.
        /// </summary>
        private static readonly string[] Words = new string[] { "", "traits1121_msg_summon", "traits1121_msg_split", "traits1121_msg_echo", "traits1121_msg_thralls", "traits1121_msg_ward", "traits1121_msg_reborn", "" };

        /// <summary>
        /// Remembers which router the handlers were registered on, so each new router instance gets
        /// registered once and the same one is never registered twice.
        /// </summary>
        private static ZRoutedRpc _rpc;

        internal static void Register()
        {
            // Registration is skipped until a router exists, so this has to be called again once
            // the network is up.
            if (ZRoutedRpc.instance == null || _rpc == ZRoutedRpc.instance)
            {
                return;
            }
            _rpc = ZRoutedRpc.instance;
            try
            {
                ZRoutedRpc.instance.Register<int, UnityEngine.Vector3, ZDOID>(Call, Heard);
                ZRoutedRpc.instance.Register<UnityEngine.Vector3, float, float>(CloudCall, HeardCloud);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Creature traits could not share their looks with other players this session: " + ex.Message);
            }
        }

        internal static void Send(int kind, UnityEngine.Vector3 at, ZDOID who)
        {
            if (ZRoutedRpc.instance == null)
            {
                Show(kind, at, who);
                return;
            }
            // Target 0L sends the call to all peers, and the sender's own Show then runs through
            // Heard.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, new object[] { kind, at, who });
        }

        private static void Heard(long sender, int kind, UnityEngine.Vector3 at, ZDOID who)
        {
            Show(kind, at, who);
        }

        private static void Show(int kind, UnityEngine.Vector3 at, ZDOID who)
        {
            // The components are added together, so a NaN in any one of them turns the sum into
            // NaN and the call is rejected.
            if (kind < 0 || kind >= Looks.Length || float.IsNaN(at.x + at.y + at.z))
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // CloudReach * 15 is 60 m, so the squared limit is 3600; players farther away skip
            // both the effect and the message.
            if (me == null || (me.transform.position - at).sqrMagnitude > CloudReach * 15f * (CloudReach * 15f))
            {
                return;
            }
            if (!LegendFx.Blind)
            {
                BossFx.Local(Looks[kind], at, Quaternion.identity, CloudReach, Sizes[kind]);
            }
            string key = Words[kind];
            // The message range is narrower than the effect range: at 45 m the effect is shown but
            // no text appears.
            if (key.Length == 0 || MessageHud.instance == null || (me.transform.position - at).sqrMagnitude > TellReach * TellReach)
            {
                return;
            }
            GameObject near = ZNetScene.instance != null && !who.IsNone() ? ZNetScene.instance.FindInstance(who) : null;
            Character was = near != null ? near.GetComponent<Character>() : null;
            // If the causing creature is not loaded on this client, the effect still plays but no
            // message is posted.
            if (was == null)
            {
                return;
            }
            string name = Localization.instance != null ? Localization.instance.Localize(was.GetHoverName()) : was.GetHoverName();
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T(key, name), 0, null, false, true);
        }

        internal static void Spread(UnityEngine.Vector3 at, float reach, float poison)
        {
            if (ZRoutedRpc.instance == null)
            {
                HeardCloud(0L, at, reach, poison);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, CloudCall, new object[] { at, reach, poison });
        }

        private static void HeardCloud(long sender, UnityEngine.Vector3 at, float reach, float poison)
        {
            if (float.IsNaN(at.x + at.y + at.z) || float.IsNaN(reach) || float.IsNaN(poison))
            {
                return;
            }
            // The reach ends up between 1 and 6 m. For example, a requested 10 becomes 6 and a
            // requested 0.2 becomes 1.
            reach = UnityEngine.Mathf.Clamp(reach, 1f, CloudReach + 2f);
            poison = UnityEngine.Mathf.Clamp(poison, 0f, CloudMost);
            Player me = Player.m_localPlayer;
            if (me == null || (me.transform.position - at).sqrMagnitude > 60f * 60f)
            {
                return;
            }
            if (!LegendFx.Blind)
            {
                GameObject boom = BossFx.Local("vfx_BombBlob_explode_poison", at, Quaternion.identity, 6f, 1f);
                if (boom != null)
                {
                    FxBurst.Calm(boom, reach, 0.6f, 0.9f);
                }
            }
            // Clouds are appended in the order they arrive, so index 0 holds the oldest cloud, and
            // a ninth arrival replaces it.
            if (Clouds.Count >= 8)
            {
                Clouds.RemoveAt(0);
            }
            Clouds.Add(new Cloud { At = at, Reach = reach, Poison = poison, Until = Time.time + CloudSeconds });
        }

        // Each client poisons only its own local player, once per cloud.
        internal static void Breathe(Player me, float now)
        {
            // The loop runs backwards so that RemoveAt does not skip the entry that would slide
            // into slot i.
            for (int i = Clouds.Count - 1; i >= 0; i--)
            {
                Cloud cloud = Clouds[i];
                if (now > cloud.Until)
                {
                    // Expired clouds are removed even while the player is dead or missing, so the
                    // list cannot grow stale.
                    Clouds.RemoveAt(i);
                    continue;
                }
                if (cloud.Done || me == null || me.IsDead())
                {
                    continue;
                }
                if ((me.transform.position - cloud.At).sqrMagnitude > cloud.Reach * cloud.Reach)
                {
                    continue;
                }
                cloud.Done = true;
                // Cloud is a struct, so the changed copy must be written back; without this the
                // cloud would hit every frame.
                Clouds[i] = cloud;
                // A cloud with zero poison is still marked done, so it never gets checked again.
                if (cloud.Poison <= 0f)
                {
                    continue;
                }
                HitData hit = new HitData();
                hit.m_damage.m_poison = cloud.Poison;
                hit.m_point = me.GetCenterPoint();
                hit.m_dir = UnityEngine.Vector3.up;
                hit.m_hitType = HitData.HitType.Poisoned;
                me.Damage(hit);
            }
        }

        internal static int CloudsNow => Clouds.Count;

        private struct Cloud
        {
            internal UnityEngine.Vector3 At;
            internal float Reach;
            internal float Poison;
            internal float Until;
            internal bool Done;
        }

        private static readonly List<Cloud> Clouds = new List<Cloud>(8);
    }
}
