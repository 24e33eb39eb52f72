using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Coins can be kept in a wallet instead of the inventory. The count is stored in the player's custom data under its
    // own key, so it travels with the character. The inventory window gets a button: a left click puts the coins from the
    // bag into the wallet, a right click takes a stack back out. Coins picked up, taken from containers or earned by
    // selling go straight into the wallet. When the game counts, checks or removes coins from the player's inventory, the
    // wallet's coins are included.
    //
    // With the weightless setting on, coins weigh nothing. With it off, the wallet adds the weight of its coins to the
    // player's inventory. When the wallet is switched off, its coins are paid back into the inventory as room allows.
    [HarmonyPatch]
    internal static class CoinWallet
    {
        internal const string SettingKey = "9 - Crafting and inventory/Coin wallet";

        // The held count, in the player's custom data.
        private const string DataKey = "CysaRa.Wallet";

        // Coins that were paid out of the wallet into the inventory for a save. Tick takes them back into the wallet
        // and then drops the mark.
        private const string InBagKey = "CysaRa.WalletInBag";

        private const string CoinPrefab = "Coins";

        internal static Synced<bool> Enabled;
        internal static Synced<bool> Weightless;
        private static string _coinName;
        private static float _coinWeight;
        private static ItemDrop.ItemData.SharedData _coinShared;
        private static float _vanillaCoinWeight = -1f;
        private static int _coinStack;
        /// <summary>
        /// -1 forces the label to be written the first time.
        /// </summary>
        private static int _shown = -1;
        /// <summary>
        /// Below zero means no weight has been set yet.
        /// </summary>
        private static float _appliedWeight = -1f;
        private static bool _raw;
        private static float _nextPayout;
        private static bool _toldBack;
        private static GameObject _button;
        private static TMP_Text _label;
        private static InventoryGui _owner;
        private const float MarkKept = 30f;
        private static Player _markFor;
        private static float _markSeen;
        private static int _priorMark;
        private static string _heldText;
        private static int _heldCount;

        internal static bool Active => Enabled != null && Enabled.Value;

        // A setting that is not loaded counts as on.
        internal static bool WeighsNothing => Weightless == null || Weightless.Value;

        // In a remote session the setting counts only once the server controls it.
        private static bool Settled() => Enabled != null && (!ConfigSync.RemoteSession || Enabled.IsServerControlled);

        // Coins that add-ons put straight into the wallet.
        internal static int GivenByAddOns;

        internal static int Give( Player player, int amount )
        {
            // Only the local player has a wallet this code can change. A zero or negative amount
            // gives nothing.
            if ( !Active || player == null || player != Player.m_localPlayer || amount <= 0 ) return 0;
            var inventory = player.GetInventory();
            if ( inventory == null || !Coins() ) return 0;
            Set( player, Held( player ) + amount );
            GivenByAddOns += amount;
            Changed( inventory );
            return amount;
        }

        // Looks the coin item up once: its name, its weight and its stack size.
        private static bool Coins()
        {
            if ( _coinName != null ) return true;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab( CoinPrefab ) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if ( itemDrop == null ) return false;
            _coinName = itemDrop.m_itemData.m_shared.m_name;
            FindCoinShared();
            // Weight is clamped at zero, which also covers a failed lookup that left -1.
            _coinWeight = Mathf.Max( 0f, _vanillaCoinWeight );
            _coinStack = Mathf.Max( 1, itemDrop.m_itemData.m_shared.m_maxStackSize );
            return true;
        }

        // The coin's shared data, and the weight it had before it was first changed.
        private static bool FindCoinShared()
        {
            if ( _coinShared != null ) return true;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab( CoinPrefab ) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if ( itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null ) return false;
            _coinShared = itemDrop.m_itemData.m_shared;
            // Recorded only the first time. After an ObjectDB rebuild the shared data may already
            // carry the changed weight, which would otherwise be taken as the game's own.
            if ( _vanillaCoinWeight < 0f ) _vanillaCoinWeight = _coinShared.m_weight;
            return true;
        }

        internal static float VanillaCoinWeight => _vanillaCoinWeight;

        private static float WantedCoinWeight => WeighsNothing ? 0f : _vanillaCoinWeight;

        // Sets the coin's shared weight, and weighs the loaded inventories again when the wanted weight has changed.
        internal static void KeepCoinWeight()
        {
            if ( !FindCoinShared() ) return;
            float want = WantedCoinWeight;
            // The prefab's shared data is changed directly, so every coin item that shares it
            // changes weight with it.
            if ( _coinShared.m_weight != want ) _coinShared.m_weight = want;
            if ( _appliedWeight == want ) return;
            // The first time the weight is set, the inventories are not weighed again. A reweigh
            // is only needed when a weight already in use changes.
            bool changed = _appliedWeight >= 0f;
            _appliedWeight = want;
            if ( changed ) ReweighLoaded();
        }

        // Coins whose shared data is not the prefab's get the wanted weight as well.
        private static void FixCoins( Inventory inventory, float want )
        {
            if ( inventory == null || _coinName == null ) return;
            var items = inventory.GetAllItems();
            for ( int i = 0; i < items.Count; i++ )
            {
                var shared = items[ i ]?.m_shared;
                if ( shared != null && shared.m_weight != want && shared.m_name == _coinName ) shared.m_weight = want;
            }
        }

        // An inventory keeps its last total, so the player's inventory and every loaded container are weighed again.
        private static void ReweighLoaded()
        {
            if ( Reweigh == null ) return;
            var player = Player.m_localPlayer;
            if ( player != null && player.GetInventory() != null ) Reweigh.Invoke( player.GetInventory(), null );
            var containers = UnityEngine.Object.FindObjectsOfType<Container>();
            for ( int i = 0; i < containers.Length; i++ )
            {
                var box = containers[ i ] != null ? containers[ i ].GetInventory() : null;
                if ( box != null ) Reweigh.Invoke( box, null );
            }
        }

        // The item database is rebuilt on Awake and on CopyOtherDB, so the weight is set again after both.
        [HarmonyPatch( typeof( ObjectDB ), "Awake" ), HarmonyPostfix]
        private static void CoinWeightOnAwake() { _coinShared = null; KeepCoinWeight(); }

        [HarmonyPatch( typeof( ObjectDB ), "CopyOtherDB" ), HarmonyPostfix]
        private static void CoinWeightOnCopy() { _coinShared = null; KeepCoinWeight(); }

        // Before an inventory is totalled, its coins carry the wanted weight.
        [HarmonyPatch( typeof( Inventory ), "UpdateTotalWeight" ), HarmonyPrefix]
        private static void CoinWeightBeforeTotal( Inventory __instance )
        {
            KeepCoinWeight();
            // Coins whose shared data is a copy, for example from a loaded save, do not follow the
            // prefab, so each one is set as well.
            if ( _vanillaCoinWeight >= 0f && Coins() ) FixCoins( __instance, WantedCoinWeight );
        }

        [HarmonyPatch( typeof( Player ), "Update" ), HarmonyPostfix]
        private static void CoinWeightOnUpdate( Player __instance )
        {
            // This reacts to a change of the weightless setting while the game runs. It does
            // nothing until the coin's shared data has been found.
            if ( __instance == Player.m_localPlayer && _coinShared != null && _appliedWeight != WantedCoinWeight ) KeepCoinWeight();
        }

        // Only the local player's own inventory, so a chest, a grave, or another player's inventory is never counted
        // as the wallet's.
        private static bool Mine( Inventory inventory )
        {
            var player = Player.m_localPlayer;
            return player != null && inventory != null && inventory == player.GetInventory();
        }

        private static bool IsCoin( string name )
        {
            return name != null && Coins() && name == _coinName;
        }

        // --- the wallet itself ----------------------------------------------------

        internal static int Held( Player player )
        {
            if ( player?.m_customData == null || !player.m_customData.TryGetValue( DataKey, out var text ) || text == null )
                return 0;
            // Parsing is skipped while the stored text is the same as last time.
            if ( text == _heldText ) return _heldCount; // read each time the inventory is weighed
            int held = 0;
            // Unreadable or negative values count as an empty wallet.
            if ( int.TryParse( text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n ) ) held = Mathf.Max( 0, n );
            _heldText = text;
            _heldCount = held;
            return held;
        }

        internal static void Set( Player player, int count )
        {
            if ( player?.m_customData == null ) return;
            // Clearing the cache makes the next Held parse the new value even if the string
            // happens to match.
            _heldText = null; // the next Held has to read what was just written
            if ( count <= 0 )
                player.m_customData.Remove( DataKey );
            else
                player.m_customData[ DataKey ] = count.ToString( CultureInfo.InvariantCulture );
            // The inventory is weighed again so the wallet's share shows at once.
            var inventory = player.GetInventory();
            if ( inventory != null ) Reweigh?.Invoke( inventory, null );
        }

        // What is in the player's own bag right now, summed over every stack.
        private static int Raw( Inventory inventory )
        {
            int total = 0;
            foreach ( var item in inventory.GetAllItems() )
                if ( item?.m_shared != null && item.m_shared.m_name == _coinName )
                    total += item.m_stack;
            return total;
        }

        // The inventory's Changed call, both flags off.
        private static void Changed( Inventory inventory )
        {
            ChangedCall?.Invoke( inventory, new object[] { false, false } );
        }

        // Moves up to the given amount from the bag into the wallet and reports what was moved. The removal is made
        // with the wallet patches looking away, so it takes only from the bag.
        private static int Deposit( Player player, int amount )
        {
            var inventory = player.GetInventory();
            if ( inventory == null || !Coins() ) return 0;
            amount = Mathf.Min( amount, Raw( inventory ) );
            if ( amount <= 0 ) return 0;
            // Raised so the RemoveItem prefix and the CountItems and HaveItem postfixes leave this
            // call alone; otherwise the wallet would pay part of its own deposit and the amount
            // moved would be wrong.
            _raw = true;
            // The finally clears the flag even if RemoveItem throws, so a failure here cannot
            // leave every later payment skipping the wallet.
            try { inventory.RemoveItem( _coinName, amount, -1, false ); }
            finally { _raw = false; }
            Set( player, Held( player ) + amount );
            Changed( inventory );
            return amount;
        }

        // Pays out only what the inventory has room for, and takes from the wallet only what actually arrived in the bag.
        private static int PayOut( Player player, int amount )
        {
            var inventory = player.GetInventory();
            if ( inventory == null || !Coins() ) return 0;
            amount = Mathf.Min( amount, Held( player ) );
            // Room means the free space left in coin stacks already in the bag, plus a full stack
            // per empty slot. With a stack size of 999, two empty slots and 100 free in an
            // existing stack, the room is 100 + 2 * 999 = 2098.
            int room = inventory.FindFreeStackSpace( _coinName, Game.m_worldLevel ) + inventory.GetEmptySlots() * _coinStack;
            int want = Mathf.Min( amount, room );
            if ( want <= 0 ) return 0;
            int before = Raw( inventory );
            // Set around AddItem for the same reason as in Deposit. The bag count before and after
            // then has no wallet coins mixed into it.
            _raw = true;
            try { inventory.AddItem( CoinPrefab, want, 1, 0, 0L, "", new Vector2i( -1, -1 ), false, false, false ); }
            finally { _raw = false; }
            // The wallet is charged only for the coins that really arrived, so a partly failed
            // AddItem costs nothing extra. For example, asking for 300 while only 200 land takes
            // 200 from the wallet.
            int given = Mathf.Max( 0, Raw( inventory ) - before );
            Set( player, Held( player ) - given );
            Changed( inventory );
            return given;
        }

        // --- housekeeping ------------------------------------------------------

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if ( player == null || player.m_customData == null || !Coins() )
            {
                Button( null, 0 );
                return;
            }

            bool owned = Settled();

            // Coins marked as paid out for a save are taken back into the wallet. The mark is kept for a while after the
            // player appears, and is dropped once nothing is left of it, the wallet is off or that time has passed.
            if ( player != _markFor ) { _markFor = player; _markSeen = Time.time; }
            // Only once the server controls the setting, so a client-side default cannot deposit
            // or drop the mark before the server has sent its value.
            if ( owned && player.m_customData.TryGetValue( InBagKey, out var bagText ) )
            {
                int mark = int.TryParse( bagText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var marked ) ? marked : 0;
                if ( Active && mark > 0 ) mark -= Deposit( player, mark );
                // The mark is dropped once it is used up, once the wallet is off, or once MarkKept
                // seconds have passed since this player appeared. After that, coins left in the
                // bag stay there.
                if ( !Active || mark <= 0 || Time.time - _markSeen > MarkKept )
                    player.m_customData.Remove( InBagKey );
                else
                    player.m_customData[ InBagKey ] = mark.ToString( CultureInfo.InvariantCulture );
            }

            int held = Held( player );

            // The payout when the wallet is off is tried at most every two seconds and never while
            // the player is dead, so there is no message spam and no fighting with the grave.
            if ( owned && !Active && held > 0 && Time.time >= _nextPayout && !player.IsDead() )
            {
                _nextPayout = Time.time + 2f;
                int paid = PayOut( player, held );
                // A message is shown for every payout that moves coins, but a failed payout is
                // reported only once.
                if ( paid > 0 || !_toldBack )
                {
                    _toldBack = true;
                    int left = Held( player );
                    player.Message( MessageHud.MessageType.TopLeft, left > 0 ? Loc.T( "wallet_back_part", paid, left ) : Loc.T( "wallet_back", paid ) );
                }
            }

            // -1 hides the button. It shows while the wallet is on, or while it still holds coins
            // that are owed back.
            Button( InventoryGui.instance, Active || Held( player ) > 0 ? Held( player ) : -1 );
        }

        // The button is built from the take-all button so it matches the window, and its label is written only when
        // the count has changed.
        private static void Button( InventoryGui gui, int held )
        {
            if ( gui == null || held < 0 || !InventoryGui.IsVisible() || gui.m_player == null )
            {
                if ( _button != null && _button.activeSelf ) _button.SetActive( false );
                return;
            }
            if ( _button == null || _owner != gui )
            {
                Build( gui );
                if ( _button == null ) return;
            }
            if ( !_button.activeSelf ) _button.SetActive( true );
            if ( held != _shown && _label != null )
            {
                _shown = held;
                _label.text = WalletText( held );
            }
        }

        // What the wallet's coins weigh, in the kilograms the inventory is measured in.
        internal static float WeightOf( int held )
        {
            return held <= 0 || WeighsNothing || !Coins() ? 0f : held * _coinWeight;
        }

        internal static string WalletText( int held )
        {
            // Thousands are grouped with spaces, so 12345 shows as "12 345".
            string count = held.ToString( "N0", CultureInfo.InvariantCulture ).Replace( ',', ' ' );
            float weight = WeightOf( held );
            // A weight under 0.05 would round to 0, so only the count is shown.
            return weight < 0.05f
                ? Loc.T( "wallet_button", count )
                : Loc.T( "wallet_button_weight", count, weight.ToString( "0.#", CultureInfo.InvariantCulture ) );
        }

        private static void Build( InventoryGui gui )
        {
            // The button is rebuilt when the inventory window is a new instance, and the old copy
            // is removed first.
            if ( _button != null ) UnityEngine.Object.Destroy( _button );
            _button = null;
            _label = null;
            _owner = gui;
            _shown = -1;

            var takeAll = gui.m_takeAllButton;
            if ( takeAll == null ) return;

            var button = UnityEngine.Object.Instantiate( takeAll.gameObject, gui.m_player, false );
            button.name = "MP_CoinWallet";
            // The copy brings along the take-all button's controller hint, its localization and its layout entry. The
            // first two are removed, and the layout entry is told to ignore the layout.
            foreach ( var gamepad in button.GetComponentsInChildren<UIGamePad>( true ) )
            {
                // DestroyImmediate is used so the copy stops responding to the take-all gamepad
                // hint before this frame ends.
                if ( gamepad.m_hint != null ) UnityEngine.Object.DestroyImmediate( gamepad.m_hint );
                UnityEngine.Object.DestroyImmediate( gamepad );
            }
            foreach ( var comp in button.GetComponentsInChildren<Component>( true ) )
                if ( comp != null && comp.GetType().Name == "Localize" ) UnityEngine.Object.DestroyImmediate( comp );
            // Ignoring the layout lets the hand-set anchors below take effect inside a layout
            // group.
            foreach ( var layout in button.GetComponents<LayoutElement>() ) layout.ignoreLayout = true;

            var uiButton = button.GetComponent<Button>();
            if ( uiButton == null )
            {
                UnityEngine.Object.Destroy( button );
                return;
            }

            // Replacing the event drops the take-all listeners that came with the copy.
            uiButton.onClick = new Button.ButtonClickedEvent();
            uiButton.onClick.AddListener( PutIn );
            uiButton.interactable = true;
            uiButton.navigation = new Navigation { mode = Navigation.Mode.None };
            // Right clicking takes coins out.
            button.AddComponent<Clicks>();

            // Placed at the top left corner of the player's inventory panel.
            var rt = (RectTransform)button.transform;
            rt.anchorMin = new Vector2( 0f, 1f );
            rt.anchorMax = new Vector2( 0f, 1f );
            rt.pivot = new Vector2( 0f, 0f );
            rt.sizeDelta = new Vector2( 150f, 30f );
            rt.anchoredPosition = new Vector2( 0f, 4f );
            button.transform.localScale = Vector3.one;

            // The label sizes itself to the button's width rather than being cut.
            _label = button.GetComponentInChildren<TMP_Text>( true );
            if ( _label != null )
            {
                _label.textWrappingMode = TextWrappingModes.NoWrap;
                _label.overflowMode = TextOverflowModes.Ellipsis;
                _label.enableAutoSizing = true;
                _label.fontSizeMin = 10f;
                _label.fontSizeMax = Mathf.Max( 12f, _label.fontSize );
            }

            _button = button;
        }

        private static void PutIn()
        {
            var player = Player.m_localPlayer;
            if ( player == null || !Active ) return;
            Deposit( player, int.MaxValue );
            // The selection would otherwise be left on the button, and a second press of the space bar or the trigger
            // would fire it again at once.
            if ( EventSystem.current != null ) EventSystem.current.SetSelectedGameObject( null );
        }

        // --- taking coins back out ----------------------------------------------

        private static void TakeOut()
        {
            var player = Player.m_localPlayer;
            if ( player == null || !Coins() ) return;
            // Coins taken out by hand are no longer waiting to go back into the wallet.
            player.m_customData?.Remove( InBagKey );
            // One stack at a time.
            if ( PayOut( player, _coinStack ) <= 0 && Held( player ) > 0 )
            {
                player.Message( MessageHud.MessageType.TopLeft, Loc.T( "wallet_full" ) );
                return;
            }
        }

        // Right clicking the button takes coins out.
        internal sealed class Clicks : MonoBehaviour, IPointerClickHandler
        {
            public void OnPointerClick( PointerEventData eventData )
            {
                if ( eventData != null && eventData.button == PointerEventData.InputButton.Right ) TakeOut();
            }
        }

        // --- counting the wallet's coins as the player's own -------------------------

        [HarmonyPatch( typeof( Inventory ), "CountItems" ), HarmonyPostfix]
        private static void CountWallet( Inventory __instance, string name, ref int __result )
        {
            // CountItems reports the bag plus the wallet, so shops and recipes see all the
            // player's coins. _raw turns this off while the wallet moves coins itself.
            if ( _raw || !IsCoin( name ) || !Mine( __instance ) ) return;
            __result += Held( Player.m_localPlayer );
        }

        // Only when the bag has none, since a bag with coins already answered yes.
        [HarmonyPatch( typeof( Inventory ), "HaveItem", new[] { typeof( string ), typeof( bool ) } ), HarmonyPostfix]
        private static void HaveWallet( Inventory __instance, string name, ref bool __result )
        {
            // This only turns a no into a yes, and only when the wallet holds coins.
            if ( __result || _raw || !IsCoin( name ) || !Mine( __instance ) || Held( Player.m_localPlayer ) <= 0 ) return;
            __result = true;
        }

        // --- paying: a removal by name takes from the wallet what the bag does not have ---------------------

        [HarmonyPatch( typeof( Inventory ), "RemoveItem", new[] { typeof( string ), typeof( int ), typeof( int ), typeof( bool ) } ), HarmonyPrefix]
        private static void PayFromWallet( Inventory __instance, string name, ref int amount )
        {
            if ( _raw || amount <= 0 || !IsCoin( name ) || !Mine( __instance ) ) return;
            var player = Player.m_localPlayer;
            int held = Held( player );
            if ( held <= 0 ) return;
            int raw = Raw( __instance );
            // A bag that can cover the whole payment pays alone, and the wallet is left untouched.
            if ( amount <= raw ) return;
            // The wallet covers only the shortfall, and RemoveItem then takes the rest from the
            // bag. With 30 in the bag, 100 in the wallet and 80 asked for, the wallet gives 50 and
            // the bag gives 30.
            int taken = Mathf.Min( held, amount - raw );
            Set( player, held - taken );
            // amount is passed by ref, so the original RemoveItem sees only what is left for the
            // bag to pay.
            amount -= taken;
        }

        // --- the wallet's weight -------------------------------------------------

        // The player's inventory total gets the weight of the wallet's coins added.
        [HarmonyPatch( typeof( Inventory ), "UpdateTotalWeight" ), HarmonyPostfix]
        private static void WalletWeight( Inventory __instance )
        {
            if ( TotalWeight == null || !Mine( __instance ) || !Coins() ) return;
            // This writes straight into the private total that UpdateTotalWeight has just set, so
            // the wallet's weight is added once on every weighing and never piles up.
            ref float total = ref TotalWeight( __instance );
            total += WeightOf( Held( Player.m_localPlayer ) );
        }

        // --- picking coins up puts them straight into the wallet ------------------

        [HarmonyPatch( typeof( Humanoid ), "Pickup" ), HarmonyPrefix]
        private static void BeforePickup( Humanoid __instance, GameObject go, out int __state )
        {
            // -1 marks a pickup that was not coins or happened while the wallet was off, and the
            // postfix then does nothing.
            __state = -1;
            if ( !Active || __instance == null || __instance != Player.m_localPlayer || go == null || !Coins() ) return;
            var drop = go.GetComponent<ItemDrop>();
            if ( drop?.m_itemData?.m_shared != null && IsCoin( drop.m_itemData.m_shared.m_name ) )
                __state = Raw( Player.m_localPlayer.GetInventory() );
        }

        [HarmonyPatch( typeof( Humanoid ), "Pickup" ), HarmonyPostfix]
        private static void AfterPickup( int __state )
        {
            var player = Player.m_localPlayer;
            if ( __state < 0 || !Active || player == null || player.GetInventory() == null ) return;
            int before = __state;
            // Only the rise in the bag is deposited, so coins that were already in the bag before
            // the pickup stay there.
            int given = Raw( player.GetInventory() ) - before;
            if ( given > 0 ) Deposit( player, given );
        }

        // --- selling at a trader pays into the wallet ---------------------------

        [HarmonyPatch( typeof( StoreGui ), "SellItem" ), HarmonyPrefix]
        private static void BeforeSell( out int __state )
        {
            // -1 tells the postfix that the wallet was off when the sale began.
            __state = -1;
            var player = Player.m_localPlayer;
            if ( Active && player != null && Coins() ) __state = Raw( player.GetInventory() );
        }

        [HarmonyPatch( typeof( StoreGui ), "SellItem" ), HarmonyPostfix]
        private static void AfterSell( int __state )
        {
            var player = Player.m_localPlayer;
            if ( __state < 0 || player == null ) return;
            int earned = Raw( player.GetInventory() ) - __state;
            if ( earned > 0 ) Deposit( player, earned );
        }

        // --- a death: the wallet is emptied into the bag that goes into the grave -------------

        [HarmonyPatch( typeof( Player ), "CreateTombStone" ), HarmonyPrefix, HarmonyPriority( Priority.First )]
        private static void IntoTheGrave( Player __instance )
        {
            // A world without graves is skipped, so the coins stay in the wallet instead of
            // dropping on the ground.
            if ( __instance == null || __instance != Player.m_localPlayer || Held( __instance ) <= 0 || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey( GlobalKeys.NoGravesObjects ) ) return;
            try
            {
                // Coins that do not fit stay in the wallet and survive the death.
                int moved = PayOut( __instance, Held( __instance ) );
                Plugin.Detail( "Coin wallet put " + moved + " coins in the bag for the grave, " + Held( __instance ) + " did not fit and stay in the wallet." );
            }
            catch ( Exception err ) { Plugin.Log.LogWarning( "Coin wallet could not empty into the grave: " + err.Message ); }
        }

        private static readonly MethodInfo ChangedCall = AccessTools.Method( typeof( Inventory ), "Changed", new[] { typeof( bool ), typeof( bool ) } );

        private static readonly AccessTools.FieldRef<Inventory, float> TotalWeight =
            SafeAccess.FieldRef<Inventory, float>( "m_totalWeight" );

        private static readonly MethodInfo Reweigh = AccessTools.Method( typeof( Inventory ), "UpdateTotalWeight" );

        // --- saving: the wallet's coins are written as real coins -------------------

        // Before the save the wallet pays out into the inventory, so the saved character carries its coins as coins, and
        // the amount is marked so it goes back into the wallet later.
        [HarmonyPatch( typeof( Player ), "Save", new[] { typeof( ZPackage ) } ), HarmonyPrefix]
        private static void SaveAsCoins( Player __instance, out int __state )
        {
            __state = 0;
            // Reset at the start of every save, so the finalizer never restores a mark left over
            // from an earlier save.
            _priorMark = 0;
            if ( __instance == null || __instance != Player.m_localPlayer || __instance.m_customData == null || Held( __instance ) <= 0 ) return;
            try
            {
                // A mark that is already there is added to.
                if ( __instance.m_customData.TryGetValue( InBagKey, out var priorText ) && int.TryParse( priorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var prior ) && prior > 0 ) _priorMark = prior;
                int moved = PayOut( __instance, Held( __instance ) );
                if ( moved > 0 )
                {
                    // The mark is written before the save runs, so the saved data holds it. If the
                    // game stops before the finalizer, Tick takes those coins back into the wallet
                    // on the next load.
                    __instance.m_customData[ InBagKey ] = ( _priorMark + moved ).ToString( CultureInfo.InvariantCulture );
                    __state = moved;
                }
            }
            catch ( Exception err ) { Plugin.Log.LogWarning( "Coin wallet could not write its coins into the save: " + err.Message ); }
        }

        // After the save the mark is put back as it was and the coins go back into the wallet.
        [HarmonyPatch( typeof( Player ), "Save", new[] { typeof( ZPackage ) } ), HarmonyFinalizer]
        private static Exception SavedAsCoins( Player __instance, int __state, Exception __exception )
        {
            if ( __state > 0 && __instance != null && __instance.m_customData != null )
            {
                // The mark is put back to its value from before the save because the deposit below
                // takes this save's coins back straight away.
                if ( _priorMark > 0 ) __instance.m_customData[ InBagKey ] = _priorMark.ToString( CultureInfo.InvariantCulture );
                else __instance.m_customData.Remove( InBagKey );
                _priorMark = 0;
                // This deposits only what this save paid out, and never more than the bag holds.
                // Wallet coins that did not fit stayed in the wallet the whole time.
                try { Deposit( __instance, __state ); }
                catch ( Exception err ) { Plugin.Log.LogWarning( "Coin wallet could not take its coins back after saving: " + err.Message ); }
            }
            // The exception is passed on unchanged, so a failed save still fails. The coins have
            // already been taken back before that.
            return __exception;
        }

        // Coins that reach the player's bag through taking, moving or trading go into the wallet.
        [HarmonyPatch]
        private static class TakenIn
        {
            // These calls nest, so the bag is counted only at the outermost call and the gain is deposited when it ends.
            private static int _depth;
            private static int _before;

            private static IEnumerable<MethodBase> TargetMethods()
            {
                var methods = new MethodBase[]
                {
                    AccessTools.Method( typeof( Container ), "TakeAll" ),
                    AccessTools.Method( typeof( InventoryGui ), "OnTakeAll" ),
                    AccessTools.Method( typeof( InventoryGui ), "OnSelectedItem" ),
                    AccessTools.Method( typeof( Inventory ), "MoveAll" ),
                    AccessTools.Method( typeof( InventoryGrid ), "DropItem" ),
                    AccessTools.Method( typeof( SharedChests ), "FinishTake" ),
                    AccessTools.Method( typeof( ItemDrawers ), "Give" ),
                    AccessTools.Method( typeof( VillageTrade ), "OnSellResult" ),
                    AccessTools.Method( typeof( Diplomacy ), "GiveCoins" ),
                    AccessTools.Method( typeof( VillageLife ), "GiveCoins" ),
                };
                // Methods that do not exist, for example when another add-on is not loaded, come
                // back as null and are skipped.
                foreach ( var method in methods )
                    if ( method != null ) yield return method;
                // Every overload of MoveItemToThis is patched, because the method is looked up by
                // name only.
                foreach ( var method in typeof( Inventory ).GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance ) )
                    if ( method.Name == "MoveItemToThis" ) yield return method;
            }

            [HarmonyPriority( Priority.First )]
            private static void Prefix( out bool __state )
            {
                __state = false;
                var player = Player.m_localPlayer;
                if ( !Active || player == null || player.GetInventory() == null || !Coins() ) return;
                // true means this call raised _depth, so only those calls lower it again in the
                // finalizer.
                __state = true;
                // Only the outermost call records the bag. Nested calls such as TakeAll leading to
                // MoveItemToThis would otherwise overwrite _before in the middle of the operation.
                if ( _depth++ == 0 ) _before = Raw( player.GetInventory() );
            }

            [HarmonyPriority( Priority.Last )]
            private static Exception Finalizer( bool __state, Exception __exception )
            {
                if ( !__state ) return __exception;
                // Kept at zero or above, so an unmatched finalizer cannot leave the next outermost
                // call skipping its count.
                _depth = Mathf.Max( 0, _depth - 1 );
                if ( _depth > 0 ) return __exception;
                try
                {
                    var player = Player.m_localPlayer;
                    var inventory = player?.GetInventory();
                    // If the wallet was switched off during the call, nothing is deposited. A
                    // negative result, such as after moving coins into a chest, is never taken
                    // back from the wallet.
                    int taken = inventory != null && Active ? Raw( inventory ) - _before : 0;
                    // Only a gain is deposited.
                    if ( taken > 0 ) Deposit( player, taken );
                }
                catch ( Exception err ) { Plugin.Log.LogWarning( "Coin wallet could not take the coins you picked up: " + err.Message ); }
                return __exception;
            }
        }
    }
}
