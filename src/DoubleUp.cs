using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Debug = UnityEngine.Debug;

/// <summary>
/// Double Up: the character keeps a SECOND worn bag in a new inventory
/// slot (slot index 4). The existing backpack (slot 3) is untouched; the
/// new slot is synced with the same mechanisms: instance-data handlers
/// and the network inventory sync RPC.
/// </summary>
[BepInPlugin("zenvimex.peak.doubleup", "Double Up", "1.0.0")]
public class DoubleUp : BaseUnityPlugin
{
    public const byte FannySlotId = 4;   // new slot index for the 2nd backpack
    private const ushort NoItem = 65535;

    // Per-player extension slot (ConditionalWeakTable so players are not
    // kept alive by it).
    private static readonly ConditionalWeakTable<Player, BackpackSlot> fannySlots =
        new ConditionalWeakTable<Player, BackpackSlot>();

    internal static ManualLogSource Log;
    internal static ConfigEntry<float> PackWeightMultiplier;
    internal static ConfigEntry<float> ContentsWeightMultiplier;
    internal static ConfigEntry<bool> SpawnTestPacks;
    internal static ConfigEntry<float> WheelHotbarOffset;

    // ToManagedArray<InventorySyncData>, resolved by reflection.
    private static readonly MethodInfo toManagedArray = AccessTools.Method(
        AccessTools.TypeByName("Zorro.Core.Serizalization.IBinarySerializable"), "ToManagedArray")
        .MakeGenericMethod(typeof(InventorySyncData));

    private static InventoryItemUI fannyUI;

    void Awake()
    {
        PackWeightMultiplier = Config.Bind("General", "PackWeightMultiplier", 0.5f,
            "Weight multiplier for the worn bags themselves (1 = vanilla, 0 = weightless).");
        ContentsWeightMultiplier = Config.Bind("General", "ContentsWeightMultiplier", 0.7f,
            "Weight multiplier for items stored inside a worn bag: 0.7 = each item is 30% lighter (1 = vanilla, 0 = weightless).");
        WheelHotbarOffset = Config.Bind("UI", "WheelHotbarOffset", 0f,
            "Extra distance (UI pixels) between the bag wheel and the hotbar shown under it. Negative moves it up.");
        SpawnTestPacks = Config.Bind("Debug", "SpawnTestPacks", false,
            "Testing aid: spawn a backpack and a fanny pack in front of you each time you load into a level (host only).");
        Log = Logger;
        new Harmony("zenvimex.peak.doubleup").PatchAll();
        var panel = new GameObject("DoubleUp_BagPanel");
        DontDestroyOnLoad(panel);
        panel.hideFlags = HideFlags.HideAndDontSave;
        panel.AddComponent<BagPanel>();
        Logger.LogInfo("Double Up loaded");
    }

    public static BackpackSlot Fanny(Player p)
    {
        // Created on first use for each player; all later calls return the same slot.
        return fannySlots.GetValue(p, _ => new BackpackSlot(FannySlotId));
    }

    private static bool IsFanny(Item prefab)
    {
        var bp = prefab as Backpack;
        return bp != null && bp.backpackType == BackpackSlot.BackpackType.Fanny;
    }

    // After a change to slot 5, send the inventory sync payload to the
    // other players.
    internal static void BroadcastInventory(Player p)
    {
        var d = new InventorySyncData(p.itemSlots, p.backpackSlot, p.tempFullSlot);
        // The payload goes through the same binary form the game uses, so the Serialize postfix
        // appends slot 5 to it.
        var bytes = (byte[])toManagedArray.Invoke(null, new object[] { d });
        // RpcTarget.Others: the sender already holds the new state locally.
        Traverse.Create(p).Field("view").GetValue<PhotonView>().RPC("SyncInventoryRPC", RpcTarget.Others, bytes, false);
    }

    // Weight of a bag's contents (CarryWeight each) and of the bag itself,
    // read from the slot's instance data.
    private static void PackWeight(BackpackSlot slot, out int contents, out int self)
    {
        contents = 0;
        self = 0;
        // A missing slot, empty slot or missing bag data gives 0 for both.
        if (slot == null || slot.IsEmpty() || slot.data == null
            || !slot.data.TryGetDataEntry<BackpackData>(DataEntryKey.BackpackData, out var d)) return;
        foreach (var s in d.itemSlots)
            if (!s.IsEmpty()) contents += s.prefab.CarryWeight;
        if (ItemDatabase.TryGetItem(slot.GetPrefabName(), out var proto))
            self = proto.CarryWeight;
    }

    // A copy of the backpack slot UI, always flagged ignore-layout so it
    // never joins the hotbar LayoutGroup: its position is set by hand
    // (PlaceFannyUI) and the hotbar slots laid next to it stay untouched.
    // The bag's own input icon is replaced by the key 5 label.
    private static InventoryItemUI MakeFannyUI(InventoryItemUI src)
    {
        var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
        go.name = "DoubleUp_FannypackSlot";
        go.transform.SetAsLastSibling();   // drawn on top of the hotbar slots
        var le = go.GetComponent<LayoutElement>();
        if (le == null) le = go.AddComponent<LayoutElement>();
        le.ignoreLayout = true;
        // Drop any nested slot UIs (the copy is a single UI in-game).
        foreach (var child in go.GetComponentsInChildren<InventoryItemUI>(true))
            if (child.gameObject != go)
                UnityEngine.Object.Destroy(child.gameObject);
        foreach (var icon in go.GetComponentsInChildren<InputIcon>(true))
        {
            if (icon.action != InputSpriteData.InputAction.BackpackSlot) continue;
            var label = icon.GetComponent<TMP_Text>();
            // DestroyImmediate removes the icon in the same frame, so it cannot rewrite the label
            // before the key 5 text is set.
            UnityEngine.Object.DestroyImmediate(icon);
            if (label == null) continue;
            // Pin key 5 to this slot.
            string tag = null;
            // Any failure during the lookup leaves tag null, which falls back to the digit.
            try
            {
                tag = SingletonAsset<InputSpriteData>.Instance
                    .GetSpriteTagFromInputPathKeyboard("<Keyboard>/" + (FannySlotId + 1));
            }
            catch (Exception) { }
            // Both a missing tag and this tag fall back to the plain digit.
            label.text = string.IsNullOrEmpty(tag) || tag == "<sprite=124 tint=1>"
                ? (FannySlotId + 1).ToString() : tag;
        }
        return go.GetComponent<InventoryItemUI>();
    }

    // Placed one slot to the right of the backpack slot; the hotbar's
    // layout is moved one slot position left, once.
    private static RectTransform shiftedLayout;
    private static InventoryItemUI sizedFanny;
    private static Vector2 slotBaseSize;
    private static Vector2 restPos;
    private static bool hasRestPos;

    private static void PlaceFannyUI(GUIManager gui)
    {
        var bpRT = (RectTransform)gui.backpack.transform;
        var fannyRT = (RectTransform)fannyUI.transform;
        var layout = bpRT.parent as RectTransform;
        var lg = layout != null ? layout.GetComponent<HorizontalLayoutGroup>() : null;
        // 10 is used only when the parent has no HorizontalLayoutGroup.
        float spacing = lg != null ? lg.spacing : 10f;

        // Adopt the live slot's size. Re-adopt whenever the instance is
        // replaced.
        if (sizedFanny != fannyUI)
        {
            slotBaseSize = Traverse.Create(gui.backpack).Field("startingSizeDelta").GetValue<Vector2>();
            // A stored size under one pixel counts as unset, and the live rect size is used
            // instead.
            if (slotBaseSize.x < 1f) slotBaseSize = bpRT.rect.size;
            fannyRT.anchorMin = bpRT.anchorMin; fannyRT.anchorMax = bpRT.anchorMax;
            fannyRT.pivot = bpRT.pivot;
            fannyRT.localScale = bpRT.localScale;
            fannyRT.sizeDelta = slotBaseSize;
            // The copy's own starting size is overwritten too, so its own resize code works from
            // the same base as the backpack slot.
            Traverse.Create(fannyUI).Field("startingSizeDelta").SetValue(slotBaseSize);
            sizedFanny = fannyUI;
            // A new UI instance must learn its rest position again.
            hasRestPos = false;
        }

        // One slot width plus the layout spacing.
        float adv = slotBaseSize.x + spacing;

        // Shift each hotbar layout left only once.
        if (layout != null && shiftedLayout != layout)
        {
            // The layout is moved left by half of one slot plus spacing, so the row with the extra
            // slot stays centered. With a 60 wide slot and spacing 10 the shift is 35. It is skipped
            // when the same layout comes back, so the shift is never applied twice.
            layout.anchoredPosition -= new Vector2(adv * 0.5f, 0f);
            shiftedLayout = layout;
        }

        // The backpack slot changes size while hovered/selected: the rest
        // position is only learned at full size.
        bool full = Mathf.Abs(bpRT.rect.width - slotBaseSize.x) < 0.5f;
        // A shrunk or grown backpack slot would give a wrong rest position. Until one full-size
        // reading exists, the current reading is used but not kept; the first full-size reading is
        // kept.
        if (full || !hasRestPos)
        {
            restPos = bpRT.anchoredPosition + new Vector2(adv, 0f);
            hasRestPos = full;
        }
        fannyRT.anchoredPosition = restPos;
    }

    // Ghost icons shown in empty bag slots.
    private static Texture backpackGhost, fannyGhost;

    private static Texture GhostIcon(string prefabName, ref Texture cache)
    {
        // Looked up once and cached; a failed lookup is tried again on the next call.
        if (cache == null && ItemDatabase.TryGetItem(prefabName, out var proto))
            cache = proto.UIData.GetIcon();
        return cache;
    }

    // Selection pop: while slot 5 is the current selection its HUD slot
    // grows a little.
    static float fannyPop;

    // ------------------------------------------------------------------
    // Inventory basics: expose slot 5 through GetItemSlot so pickup, drop,
    // put-away and the rest of the inventory code treat it like any other
    // slot.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.GetItemSlot))]
    static class GetItemSlotPatch
    {
        static bool Prefix(Player __instance, byte __0, ref ItemSlot __result)
        {
            if (__0 != FannySlotId) return true;
            __result = Fanny(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HasEmptySlot))]
    static class HasEmptySlotPatch
    {
        static void Postfix(Player __instance, ushort __0, ref bool __result)
        {
            if (__result) return;
            // A fanny pack counts as fitting when slot 5 is empty, even when every vanilla slot is
            // full.
            if (ItemDatabase.TryGetItem(__0, out var prefab) && IsFanny(prefab) && Fanny(__instance).IsEmpty())
                __result = true;
        }
    }

    // Pickup (master client only): a fanny pack goes into slot 5 while that
    // slot is empty; otherwise the game handles it.
    [HarmonyPatch(typeof(Player), nameof(Player.AddItem))]
    static class AddItemPatch
    {
        static bool Prefix(Player __instance, ushort __0, ItemInstanceData __1, ref ItemSlot __2, ref bool __result)
        {
            // Only the master client places pickups into slot 5; other clients learn the result
            // from the sync RPC.
            if (!PhotonNetwork.IsMasterClient || !ItemDatabase.TryGetItem(__0, out var prefab) || !IsFanny(prefab))
                return true;

            var slot = Fanny(__instance);
            if (!slot.IsEmpty()) return true; // slot 5 taken: leave it to the game

            var data = __1 ?? new ItemInstanceData(Guid.NewGuid());
            // New instance data must be registered with the handler, or sync readers could not
            // find it by guid.
            if (__1 == null) ItemInstanceDataHandler.AddInstanceData(data);
            slot.backpackType = BackpackSlot.BackpackType.Fanny;
            slot.SetItem(prefab, data);
            __2 = slot;
            __result = true;
            Log.LogDebug("Fanny pack -> slot 5 for " + __instance.name);
            // AddItem is skipped, so the slot change is broadcast here.
            BroadcastInventory(__instance);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Sync: slot 5 is appended to the inventory sync payload.
    // serializeDepth keeps the Serialize patch from stepping in again for
    // data serialized inside the bag.
    // ------------------------------------------------------------------
    static ushort lastReadId = NoItem;
    static ItemInstanceData lastReadData;
    static bool lastReadValid;
    static int serializeDepth;
    private static readonly ConditionalWeakTable<object, Player> syncOwners =
        new ConditionalWeakTable<object, Player>();

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.OnPickupAccepted))]
    static class OnPickupAcceptedPatch
    {
        static bool Prefix(CharacterItems __instance, byte __0)
        {
            // For slot 5, only the carry weight refresh is kept from the game's pickup handling.
            if (__0 != FannySlotId) return true;
            AccessTools.Method(typeof(CharacterItems), "RefreshAllCharacterCarryWeight")
                .Invoke(__instance, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventorySyncData), MethodType.Constructor,
        new Type[] { typeof(ItemSlot[]), typeof(BackpackSlot), typeof(ItemSlot) })]
    static class SyncCtorPatch
    {
        static void Postfix(ref InventorySyncData __instance, ItemSlot[] __0)
        {
            // An empty slot array yields no owner, and such a payload serializes slot 5 as NoItem.
            var owner = __0.Length > 0 ? __0[0].player : null;
            // Only payloads built from a player's own itemSlots array are tied to that player. The
            // slots array object is the key, so Serialize can find the owner without any player
            // reference in the struct.
            if (owner == null || !ReferenceEquals(__0, owner.itemSlots)) return;
            // Remove before Add because Add throws when the key is already present, which happens
            // when the same slots array is used again.
            syncOwners.Remove(__instance.slots);
            syncOwners.Add(__instance.slots, owner);
        }
    }

    [HarmonyPatch(typeof(InventorySyncData), nameof(InventorySyncData.Serialize))]
    static class SyncSerializePatch
    {
        static void Postfix(ref InventorySyncData __instance, BinarySerializer __0)
        {
            // Only the outermost Serialize writes slot 5. Bag contents serialized from inside
            // data.Serialize run at depth 1 and get only the NoItem marker, so the sender's slot 5
            // is not written again inside its own payload.
            BackpackSlot slot = serializeDepth == 0
                && __instance.slots != null
                && syncOwners.TryGetValue(__instance.slots, out var owner)
                ? Fanny(owner) : null;
            if (slot == null || slot.IsEmpty() || slot.prefab == null)
            {
                // Two bytes of NoItem are written even when there is nothing to send, so every
                // payload ends in the same field and the reader can always read one ushort.
                __0.WriteUshort(NoItem);
                return;
            }
            var data = slot.data ?? new ItemInstanceData(Guid.NewGuid());
            if (slot.data == null) ItemInstanceDataHandler.AddInstanceData(data);
            __0.WriteUshort(slot.prefab.itemID);
            __0.WriteGuid(data.guid);
            // The depth is restored in finally, so a throw inside data.Serialize does not leave
            // every later payload writing only the NoItem marker.
            serializeDepth++;
            try { data.Serialize(__0); }
            finally { serializeDepth--; }
        }
    }

    [HarmonyPatch(typeof(InventorySyncData), nameof(InventorySyncData.Deserialize))]
    static class SyncDeserializePatch
    {
        static void Postfix(BinaryDeserializer __0)
        {
            // Reset first so a payload that ends before the slot 5 fields (a sender without this
            // slot) leaves no valid read behind; the read then throws and only a warning is
            // logged.
            lastReadValid = false;
            try
            {
                ushort id = __0.ReadUShort();
                ItemInstanceData data = null;
                if (id != NoItem)
                {
                    var guid = __0.ReadGuid();
                    if (!ItemInstanceDataHandler.TryGetInstanceData(guid, out data))
                    {
                        data = new ItemInstanceData(guid);
                        ItemInstanceDataHandler.AddInstanceData(data);
                    }
                    // Instance data already known by guid is updated in place, so the bag keeps
                    // the same data object as the other references to that guid.
                    data.Deserialize(__0);
                }
                lastReadId = id; lastReadData = data; lastReadValid = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DoubleUp] no fanny slot data in inventory sync: " + e.Message);
            }
        }
    }

    // Apply the slot 5 data read during deserialization once the sync RPC
    // has run, skipping the case the master client ignores.
    [HarmonyPatch(typeof(Player), nameof(Player.SyncInventoryRPC))]
    static class SyncInventoryRpcPatch
    {
        /// <summary>
        /// Clearing the flag before the RPC runs keeps a payload read for an earlier call from
        /// being applied to this player if this call's deserialize fails or reads nothing.
        /// </summary>
        static void Prefix() => lastReadValid = false;
        static void Postfix(Player __instance, bool __1)
        {
            // The master client drops a sync that arrives without the second flag set, and the
            // slot 5 data read with it is dropped too. Every other case applies it, and the flag
            // is cleared so one read is applied at most once.
            if (!lastReadValid || !__1 && PhotonNetwork.IsMasterClient) return;
            lastReadValid = false;
            var slot = Fanny(__instance);
            if (lastReadId != NoItem && ItemDatabase.TryGetItem(lastReadId, out var prefab))
            {
                slot.backpackType = BackpackSlot.BackpackType.Fanny;
                slot.SetItem(prefab, lastReadData);
            }
            else slot.EmptyOut();
            Log.LogDebug("Sync read: slot 5 " + (slot.IsEmpty() ? "empty" : "= " + slot.prefab.name) + " for " + __instance.name);
            var ch = __instance.character;
            if (ch != null)
                AccessTools.Method(typeof(CharacterAfflictions), "UpdateWeight").Invoke(ch.refs.afflictions, null);
        }
    }

    // Weight: recount the vanilla sum + extra bag + contents with the
    // configured multipliers. Runs after the vanilla method.
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    static class UpdateWeightPatch
    {
        static void Postfix(CharacterAfflictions __instance)
        {
            Character character = __instance.character;
            Player player = character != null ? character.player : null;
            if (player == null) return;

            float item = 0f;
            foreach (ItemSlot s in player.itemSlots)
                if (s.prefab != null) item += s.prefab.CarryWeight;
            float contM = ContentsWeightMultiplier.Value, packM = PackWeightMultiplier.Value;
            PackWeight(player.backpackSlot, out int bc, out int bs);
            PackWeight(Fanny(player), out int fc, out int fs);

            // Same vanilla sources the game folds into the status total.
            float extra = 0f;
            // 250 is passed to the game's own GetItemSlot, and this patch passes it on unchanged.
            ItemSlot slot = player.GetItemSlot(250);
            if (slot != null && !slot.IsEmpty()) extra += slot.prefab.CarryWeight;
            // A carried player adds a flat 8 to the weight total.
            if (character.data.carriedPlayer != null) extra += 8f;
            foreach (StickyItemComponent o in StickyItemComponent.ALL_STUCK_ITEMS)
                if (o != null && o.stuckToCharacter == character) extra += o.addWeightToStuckPlayer;

            // Worn bags and their contents get the multipliers, while hand items and extras stay
            // at full weight. Example: items 10, contents 4+2 at 0.7, bags 3+1 at 0.5 gives
            // 10+4.2+2 = 16.2, and the status becomes 0.405.
            float total = item + contM * (bc + fc) + packM * (bs + fs) + extra;
            // The whole weight status is replaced after the game's own update, so this sum
            // includes the vanilla sources above.
            __instance.SetStatus(CharacterAfflictions.STATUSTYPE.Weight, 0.025f * total, true);
        }
    }

    // Key 5 toggles slot 5: equips it, or puts it away when it is held.
    [HarmonyPatch(typeof(CharacterItems), "DoSwitching")]
    static class DoSwitchingPatch
    {
        static readonly MethodInfo canDoInput = AccessTools.Method(typeof(Character), "CanDoInput");

        static bool Key5Pressed(Character c)
        {
            // Hotbar action 5 or the keyboard digit 5.
            if (c.input.itemSwitchBlocked) return false;
            var actions = CharacterInput.hotbarActions;
            var keyboard = Keyboard.current;
            // The action array is checked for length first, so a hotbar with fewer than five
            // actions still allows the digit key.
            return (actions != null && actions.Length > FannySlotId && actions[FannySlotId] != null
                    && actions[FannySlotId].WasPressedThisFrame())
                || (keyboard != null && keyboard.digit5Key.wasPressedThisFrame);
        }
        static void Postfix(CharacterItems __instance)
        {
            var c = Traverse.Create(__instance).Field("character").GetValue<Character>();
            if (c == null || !c.IsLocal || !Key5Pressed(c)) return;
            var d = c.data;
            if (!d.fullyConscious || d.isClimbing || d.isRopeClimbing || d.currentStickyItem) return;
            // An item in use (progress above zero) blocks switching.
            if (d.currentItem != null && d.currentItem.progress > 0f) return;
            if (!(bool)canDoInput.Invoke(c, null)) return;
            if (Traverse.Create(__instance).Property("lockedFromSwitching").GetValue<bool>()) return;
            var cur = __instance.currentSelectedSlot;
            // Pressing 5 while slot 5 is selected clears the selection.
            bool mine = cur.IsSome && cur.Value == FannySlotId;
            Log.LogDebug(mine ? "Key 5: putting slot 5 away" : "Key 5: equipping slot 5");
            __instance.EquipSlot(mine ? Optionable<byte>.None : Optionable<byte>.Some(FannySlotId));
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropAllItems))]
    static class DropAllItemsPatch
    {
        // Passing out with the fanny pack in hand puts it away instead of
        // dropping it.
        static void Prefix(CharacterItems __instance, bool __0)
        {
            var c = Traverse.Create(__instance).Field("character").GetValue<Character>();
            var cur = __instance.currentSelectedSlot;
            // Only the non-drop-all call is handled here, and only for the local character holding
            // slot 5.
            if (__0 || c == null || !c.IsLocal || !cur.IsSome || cur.Value != FannySlotId) return;
            Log.LogDebug("Passing out while holding the fanny pack: putting it away instead of dropping it");
            __instance.EquipSlot(Optionable<byte>.None);
        }

        // Drop-all must also put slot 5 on the floor.
        static void Postfix(CharacterItems __instance, bool __0)
        {
            var c = Traverse.Create(__instance).Field("character").GetValue<Character>();
            // Drop-all drops slot 5 only for the local character, and only when it is not empty.
            if (!__0 || c == null || !c.IsLocal || c.player == null || Fanny(c.player).IsEmpty()) return;
            // Dropped 1.5 units above the character's center.
            var drop = c.Center + Vector3.up * 1.5f;
            Log.LogDebug("Dropping slot 5 (drop all)");
            Traverse.Create(__instance).Field("photonView").GetValue<PhotonView>()
                .RPC("DropItemFromSlotRPC", RpcTarget.All, FannySlotId, drop);
        }
    }

    // ------------------------------------------------------------------
    // Test aid (master client only): one Backpack + one Fannypack appear
    // side by side in front of you a few seconds after each load into a
    // level.
    // ------------------------------------------------------------------
    static Character spawnTarget;
    static float spawnAt;

    [HarmonyPatch(typeof(CharacterItems), "Update")]
    static class SpawnTestPacksPatch
    {
        static void Postfix()
        {
            var c = Character.localCharacter;
            if (!SpawnTestPacks.Value || c == null || !PhotonNetwork.IsMasterClient) return;
            // A new local character resets the timer, so spawning happens once per character, 3
            // seconds after it appears.
            if (c != spawnTarget)
            {
                spawnTarget = c;
                spawnAt = Time.time + 3f;
                return;
            }
            if (spawnAt < 0f || Time.time < spawnAt) return;
            // Setting it to -1 marks the spawn as done for this character.
            spawnAt = -1f;
            var cam = Camera.main;
            var flat = Vector3.ProjectOnPlane(cam != null ? cam.transform.forward : c.transform.forward, Vector3.up).normalized;
            // The two bags are placed one unit apart across the view direction, 1.5 ahead and 0.5
            // up.
            var side = Vector3.Cross(Vector3.up, flat);
            var at = c.Center + flat * 1.5f + Vector3.up * 0.5f;
            try
            {
                PhotonNetwork.InstantiateItemRoom("Backpack", at - side * 0.5f, Quaternion.identity, true);
                PhotonNetwork.InstantiateItemRoom("Fannypack", at + side * 0.5f, Quaternion.identity, true);
                Log.LogDebug("Spawned test backpack + fanny pack at " + at);
            }
            catch (Exception e)
            {
                Log.LogError("Test pack spawn failed: " + e);
            }
        }
    }

    // Icons: the ghosts show in empty bag slots, and the extra bag's icon
    // shows in its HUD slot while carrying a player.
    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetItem))]
    static class GhostIconPatch
    {
        static void Postfix(InventoryItemUI __instance, ItemSlot __0)
        {
            var gui = GUIManager.instance;
            if (gui == null || __instance == null) return;
            // Only the HUD backpack slot and the extra slot are handled.
            bool isFannySlot = __instance == fannyUI && fannyUI != null;
            if (!isFannySlot && __instance != gui.backpack) return;
            var observed = Character.observedCharacter;
            if (observed == null) return;
            bool carried = observed.data.carriedPlayer != null;
            // While carrying a player, only the extra slot shows an icon for its item; the
            // backpack slot is left to the game.
            if (carried && !isFannySlot) return;

            var raw = __instance.icon;
            var item = __0;
            if (item != null && !item.IsEmpty())
            {
                if (carried)
                {
                    raw.texture = item.prefab.UIData.GetIcon();
                    raw.color = Color.white;
                    raw.enabled = true;
                }
                return;
            }
            var ghost = isFannySlot
                ? GhostIcon("Fannypack", ref fannyGhost) : GhostIcon("Backpack", ref backpackGhost);
            if (ghost == null) return;
            raw.texture = ghost;
            // The ghost is drawn at 22% alpha.
            raw.color = new Color(1f, 1f, 1f, 0.22f);
            raw.enabled = true;
        }
    }

    // ------------------------------------------------------------------
    // The HUD: slot 5 gets its own slot UI (tracking the observed player's
    // extra bag, ignore-layout so the hotbar slots do not move), placed
    // next to the backpack slot, growing while it is the selection.
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(GUIManager), "UpdateItems")]
    static class UpdateItemsPatch
    {
        static void Postfix(GUIManager __instance)
        {
            var c = Character.observedCharacter;
            if (c == null || __instance.backpack == null) return;
            // Built from the backpack slot the first time one exists, and built again if the copy
            // is destroyed.
            if (fannyUI == null) fannyUI = MakeFannyUI(__instance.backpack);
            fannyUI.SetItem(c.player != null ? Fanny(c.player) : null);
            PlaceFannyUI(__instance);
        }
    }

    // The extra slot UI skips the game's selection handling; its selection
    // look is drawn by FannySelectionVisualPatch.
    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetSelected))]
    static class SetSelectedPatch
    {
        /// <summary>
        /// The game's selection code never runs for the extra slot UI.
        /// </summary>
        static bool Prefix(InventoryItemUI __instance) =>
            fannyUI == null || __instance != fannyUI;
    }

    [HarmonyPatch(typeof(GUIManager), "LateUpdate")]
    static class FannySelectionVisualPatch
    {
        static void Postfix(GUIManager __instance)
        {
            // Runs only after PlaceFannyUI has sized this instance, so slotBaseSize belongs to it.
            if (fannyUI == null || sizedFanny != fannyUI) return;
            var c = Character.observedCharacter;
            if (c == null || c.player == null) return;
            var cur = c.refs.items.currentSelectedSlot;
            bool sel = cur.IsSome && cur.Value == FannySlotId && !Fanny(c.player).IsEmpty();
            fannyPop = Mathf.MoveTowards(fannyPop, sel ? 1f : 0f, Time.unscaledDeltaTime * 6f);
            var rt = (RectTransform)fannyUI.transform;
            // At full pop the slot is 1.2 times its base size. With a rate of 6 per second,
            // fannyPop takes about a sixth of a second to go from 0 to 1, using unscaled time so
            // pausing or slowing time does not freeze it.
            rt.sizeDelta = slotBaseSize * Mathf.Lerp(1f, 1.2f, Mathf.SmoothStep(0f, 1f, fannyPop));
            if (fannyUI.fill != null) fannyUI.fill.enabled = sel;
            if (fannyUI.nameText != null) fannyUI.nameText.enabled = sel;
            PlaceFannyUI(__instance);
        }
    }

    // An empty bag slot (backpack or fanny) is never equipped: scrolling
    // onto it moves on to the first or last hotbar slot instead, any other
    // selection of it does nothing.
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.EquipSlot))]
    static class NoEmptyPackSlotPatch
    {
        static bool Prefix(CharacterItems __instance, ref Optionable<byte> __0)
        {
            // Slot 3 is the backpack slot and FannySlotId the extra bag slot; every other slot is
            // left to the game.
            if (!__0.IsSome || (__0.Value != 3 && __0.Value != FannySlotId)) return true;
            var c = Traverse.Create(__instance).Field("character").GetValue<Character>();
            if (c == null || !c.IsLocal || c.player == null) return true;
            var s = c.player.GetItemSlot(__0.Value);
            if (s != null && !s.IsEmpty()) return true;
            // Scrolling forward wraps to the first slot, backward to the last.
            if (c.input.selectSlotForwardWasPressed)
            {
                __0 = Optionable<byte>.Some(0);
                return true;
            }
            if (c.input.selectSlotBackwardWasPressed)
            {
                // The last index of itemSlots, which is the last regular hotbar slot.
                __0 = Optionable<byte>.Some((byte)(c.player.itemSlots.Length - 1));
                return true;
            }
            // Returning false skips EquipSlot altogether, so the current selection stays as it
            // was.
            return false;
        }
    }
}
