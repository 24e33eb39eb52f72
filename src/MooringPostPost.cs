/*
 * Runs on each placed post, registering it in MooringPost.All and offering one use action.
 * Interact and the hover text both check first for a boat already tied at Top and then for the
 * nearest free boat. Interact casts off the tied boat, or else ties the nearest one, and tells the
 * player the result.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    /// <summary>
    /// The behaviour on the post. Interact casts off the boat tied here, or
    /// else ties the nearest boat in reach.
    /// </summary>
    internal sealed class MooringPostPost : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;

        // Height of the tie point above the post's base.
        private float _height = 1.8f;

        /// <summary>
        /// The Unity null check makes a destroyed post still listed in All read as not standing.
        /// </summary>
        internal bool Standing
        {
            get { return this != null && _nview != null && _nview.IsValid(); }
        }

        // Where the tying is done.
        internal Vector3 Top
        {
            get { return transform.position + Vector3.up * _height; }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();

            // The reshaped post ties at its peg; otherwise just under the top of its bounds.
            if (transform.Find("New/peg") != null)
            {
                _height = MooringPost.PegAt;
            }
            else
            {
                Bounds visual;
                // Otherwise, when MountSeat.Box gives bounds reaching above 0.3, the tie point
                // sits 0.15 below their top. If not, the 1.8 default stays.
                if (MountSeat.Box(transform, out visual) && visual.max.y > 0.3f)
                {
                    _height = visual.max.y - 0.15f;
                }
            }

            MooringPost.All.Add(this);
        }

        private void OnDestroy()
        {
            // Removes the post so Gone stops matching its top.
            MooringPost.All.Remove(this);
        }

        public string GetHoverName()
        {
            return Loc.T("moor_piece_name");
        }

        public string GetHoverText()
        {
            if (!Standing)
            {
                return "";
            }

            string name = Loc.T("moor_piece_name");

            if (!MooringPost.On)
            {
                return name + "\n" + Loc.T("moor_off");
            }

            string use = Localization.instance != null
                ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                : "[E] ";

            // Casting off is offered before tying, so a post with a boat already tied never ties a
            // second one.
            if (MooringPost.TiedHere(Top) != null)
            {
                return name + "\n" + use + Loc.T("moor_hover_cast");
            }

            if (MooringPost.Nearest(Top) != null)
            {
                return name + "\n" + use + Loc.T("moor_hover_tie");
            }

            return name + "\n" + Loc.T("moor_hover_none", Mathf.RoundToInt(8f));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Only the local player's tap acts; held use is ignored.
            if (hold || player == null || player != Player.m_localPlayer || !Standing)
            {
                return false;
            }

            if (!MooringPost.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("moor_off"), 0, null);
                return true;
            }

            // Inside a ward without access nothing happens, but the interaction still counts as
            // handled.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }

            Ship tied = MooringPost.TiedHere(Top);
            if (tied != null)
            {
                if (MooringPost.CastOff(tied))
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("moor_cast"), 0, null);
                }
                return true;
            }

            Ship near = MooringPost.Nearest(Top);
            if (near == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("moor_hover_none", Mathf.RoundToInt(8f)), 0, null);
                return true;
            }

            if (MooringPost.Tie(near, Top))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("moor_tied"), 0, null);
            }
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
}
