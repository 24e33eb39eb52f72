using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// Items left on the ground long enough go into a nearby built chest that has room for them.
	/// </summary>
	internal static class GroundStore
	{
		/// <summary>
		/// The game's list of every item drop in the world.
		/// </summary>
		internal static readonly FieldInfo Instances =
			AccessTools.Field(typeof(ItemDrop), "s_instances");

		/// <summary>How long ago a drop was spawned (seconds).</summary>
		private static readonly Func<ItemDrop, double> SinceSpawned =
			SafeAccess.Call<Func<ItemDrop, double>>(typeof(ItemDrop), "GetTimeSinceSpawned");

		/// <summary>
		/// Whether a container is a built chest (not a cart's or a ship's), kept per container.
		/// </summary>
		private static readonly Dictionary<Container, bool> Fitting =
			new Dictionary<Container, bool>();

		/// <summary>
		/// Reused every tick so that no new list is made each time.
		/// </summary>
		private static readonly System.Collections.Generic.List<ItemDrop> Scratch =
			new System.Collections.Generic.List<ItemDrop>();

		/// <summary>
		/// Drops that were looked at and found no chest, with when to look again and how long the
		/// last wait was; the wait doubles each time, up to LongestWait.
		/// </summary>
		private static readonly Dictionary<ItemDrop, Wait> Waiting =
			new Dictionary<ItemDrop, Wait>();
		private static readonly List<ItemDrop> Gone = new List<ItemDrop>();

		private struct Wait
		{
			internal float At;
			internal float Gap;
		}

		private static float _next;

		private const int MostLooksPerTick = 80;
		private const float LongestWait = 20f;
		/// <summary>Answers kept in Fitting before it is cleared.</summary>
		private const int MostHolders = 4096;

		/// <summary>
		/// Takes the waits of items that no longer exist out of the list.
		/// </summary>
		private static void Forget()
		{
			if (Waiting.Count == 0)
				return;

			Gone.Clear();
			foreach (var pair in Waiting)
			{
				// A destroyed Unity object compares equal to null, so such drops are removed here
				// even though the key is still held.
				if (pair.Key == null)
					Gone.Add(pair.Key);
			}

			foreach (var drop in Gone)
				Waiting.Remove(drop);
			Gone.Clear();
		}

		/// <summary>
		/// Every two seconds: looks through the items on the ground that this client owns and that
		/// are old enough, and puts each into the nearest chest in range with room for it.
		/// </summary>
		internal static void Tick()
		{
			if (Plugin.GroundCollectEnabled == null || !Plugin.GroundCollectEnabled.Value ||
				ZNetScene.instance == null || Time.time < _next)
				return;

			_next = Time.time + 2f;

			var list = Instances?.GetValue(null) as List<ItemDrop>;
			if (list == null || list.Count == 0)
				return;

			// The range is clamped between 1 and LongestWait, so it is never more than twenty.
			float range = Mathf.Clamp(Plugin.GroundCollectRange.Value, 1f, LongestWait);
			// The delay is clamped between 2 and 900 seconds.
			double delay = Mathf.Clamp(Plugin.GroundCollectDelay.Value, 2f, 900f);
			bool onlyHeld = Plugin.GroundCollectOnlyHeld.Value;
			int done = 0, looked = 0;
			float now = Time.time;

			Forget();

			// The list is walked out of a copy of it: storing items takes them off it as it runs.
			Scratch.Clear();
			Scratch.AddRange(list);

			foreach (var drop in Scratch)
			{
				// At most forty stored every two seconds.
				if (done >= 40)
					break;

				// And at most eighty looked at a tick; the rest wait for the next one.
				if (looked >= MostLooksPerTick)
					break;

				try
				{
					if (drop == null) continue;

					// A waited one is left alone until its wait is over, unless the wait is longer
					// than the wait is allowed to be.
					if (Waiting.TryGetValue(drop, out var wait) && now < wait.At &&
						wait.At - now <= LongestWait)
					{
						continue;
					}

					// Only drops that count against the eighty looks are those owned here and old
					// enough; skipped ones cost nothing.
					if (!Ours(drop) || SinceSpawned == null || SinceSpawned(drop) < delay) continue;
					looked++;

					var chest = ChestFor(drop, drop.transform.position, range, onlyHeld);
					if (chest != null && Put(drop, chest))
					{
						done++;
						Waiting.Remove(drop);
					}
					else
					{
						// No chest in range or no room: try again in a while, longer each time:
						// 2 s, 4 s, 8 s, at most twenty.
						float gap = Mathf.Min(LongestWait, wait.Gap > 0f ? wait.Gap * 2f : 2f);
						Waiting[drop] = new Wait { At = now + gap, Gap = gap };
					}
				}
				catch (Exception exception)
				{
					Plugin.Log.LogDebug("Could not put a dropped item in a chest: " + exception.Message);
				}
			}

			Scratch.Clear();
		}

		/// <summary>True when the item went into a chest close enough.</summary>
		internal static bool StoreNow(ItemDrop drop, Vector3 around, float range)
		{
			if (!Ours(drop))
				return false;

			// A chest that already holds the item first, then any chest.
			var chest = ChestFor(drop, around, range, true) ?? ChestFor(drop, around, range, false);
			return chest != null && Put(drop, chest);
		}

		/// <summary>
		/// A drop this client owns, that is not a piece and that the game would let be picked up.
		/// </summary>
		private static bool Ours(ItemDrop drop)
		{
			if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ||
				ZNetScene.instance == null)
			{
				return false;
			}

			var view = drop.GetComponent<ZNetView>();
			return view != null && view.IsValid() && view.IsOwner() &&
				!drop.IsPiece() && drop.CanPickup(false);
		}

		/// <summary>
		/// False while the chest is in use anywhere, and for another's chest this client is only a
		/// guest of.
		/// </summary>
		private static bool Writable(Container container)
		{
			if (container.IsInUse() || SharedChests.InUseAnywhere(container))
				return false;

			return container.IsOwner() || !SharedChests.IsGuest(container);
		}

		/// <summary>
		/// Takes ownership of the chest if needed, adds a copy of the item when the whole stack fits,
		/// and only then removes the drop.
		/// </summary>
		private static bool Put(ItemDrop drop, Container chest)
		{
			if (!chest.IsOwner())
			{
				InventoryTools.ClaimOwnership(chest);
				// When ownership does not come at once, the drop stays where it is for this pass.
				if (!chest.IsOwner())
					return false;
			}

			// One inventory fetch serves the room and the write below.
			var inventory = chest.GetInventory();
			// Only a whole stack is stored; a partial fit leaves the drop untouched rather than
			// splitting it.
			if (inventory == null || RoomIn(chest, inventory, drop.m_itemData) < drop.m_itemData.m_stack ||
				!inventory.AddItem(drop.m_itemData.Clone()))
			{
				return false;
			}

			// Only once it is in there.
			ZNetScene.instance.Destroy(drop.gameObject);
			return true;
		}

		/// <summary>
		/// The room a chest has for something (through the drawer's own limit where the chest is an
		/// item drawer).
		/// </summary>
		private static int RoomIn(Container container, Inventory inventory,
			ItemDrop.ItemData item)
		{
			return ItemDrawers.IsDrawer(container)
				? ItemDrawers.Room(container, inventory, item)
				: InventoryTools.Room(inventory, item);
		}

		/// <summary>
		/// The nearest built chest in range that is not private, can be written to, accepts the item
		/// and has room for the whole stack; with onlyHeld, only chests that already hold that item.
		/// </summary>
		internal static Container ChestFor(ItemDrop drop, Vector3 around, float range, bool onlyHeld)
		{
			// Range is compared squared, like the distances.
			float best = range * range;
			Container chest = null;
			float nearest = float.MaxValue;

			foreach (var container in ContainerRegistry.Live())
			{
				if (container == null) continue;
				float distance = (container.transform.position - around).sqrMagnitude;
				// Only one nearer than the nearest found yet can win.
				if (distance > best || distance >= nearest ||
					!FitsChest(container) || container.m_privacy == Container.PrivacySetting.Private ||
					!Writable(container) || ItemDrawers.Refuses(container, drop.m_itemData))
				{
					continue;
				}
				var contents = container.GetInventory();
				// onlyHeld matches by the item's shared name, so any stack of the same item
				// counts.
				if (contents == null || onlyHeld && !contents.ContainsItemByName(drop.m_itemData.m_shared.m_name) ||
					RoomIn(container, contents, drop.m_itemData) < drop.m_itemData.m_stack)
				{
					continue;
				}
				chest = container;
				nearest = distance;
			}

			return chest;
		}

		/// <summary>
		/// Built pieces only, not a cart's or a ship's container; the answer is kept.
		/// </summary>
		private static bool FitsChest(Container container)
		{
			if (Fitting.TryGetValue(container, out bool answer))
				return answer;

			answer = container.m_wagon == null &&
				container.GetComponentInParent<Piece>() != null && container.GetComponentInParent<Ship>() == null;

			// Clearing everything at the limit keeps the cache bounded; the answers are worked out
			// again as needed.
			if (Fitting.Count >= MostHolders)
				Fitting.Clear();
			Fitting[container] = answer;
			return answer;
		}
	}
}
