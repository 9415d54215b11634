/*
 * Adds an inventory view on top of the game's backpack wheel. While the local player holds a bag
 * from slot 3 or the extra bag slot, a right click opens the wheel, with a copy of the hotbar
 * drawn beneath it and a drop box at the left edge. Each location is one byte: body slots use
 * their own index, bag slots are offset from 30 or 40, and 255 is the drop box. Update polls the
 * mouse each frame, turns clicks and drags into a pair of locations and raises them as a Photon
 * event. On every client, OnEvent finds the sender's Player and ApplySwap or ApplyDrop edits the
 * slots, after which RefreshAfterChange redraws them. Three Harmony patches keep the wheel open,
 * the cursor visible and looking frozen while IsOpen is set.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// Opens a carried bag's wheel with the right mouse button and lays the hotbar
/// under it, so items can be clicked or dragged between the body slots, the bag
/// and a drop box.
///
/// A click selects a slot and a second click swaps it with another; a drag swaps
/// on release. Every swap is raised as an event to all clients, which apply it to
/// the sender's player; a drop is spawned by the master client.
public class BagPanel : MonoBehaviour
{
    /// <summary>
    /// Photon event code for a [from, to, drop position] payload; OnEvent ignores every other code.
    /// </summary>
    const byte SwapEventCode = 173;
    /// <summary>
    /// Location value for the drop box; ApplySwap routes it to ApplyDrop before any slot is
    /// resolved, so it only works as a swap target.
    /// </summary>
    const byte DropLoc = 255;
    /// <summary>
    /// Screen pixels the mouse must travel with the button held before a press becomes a drag
    /// rather than a click.
    /// </summary>
    const float DragThreshold = 8f;
    /// <summary>
    /// Scale of the hotbar copies; it also widens their spacing, sizes the drag icon and pushes the
    /// hotbar further below the ring.
    /// </summary>
    const float HotbarScale = 1.4f;
    /// <summary>
    /// Drop box size in slot widths and heights; the label's font size grows with it too.
    /// </summary>
    const float DropBoxSize = 2.6f;

    /// <summary>
    /// Location picked by a first click, or -1; a second click swaps with it, and starting a drag
    /// or sending any swap clears it.
    /// </summary>
    static int selected = -1;

    /// Slots around the wheel, screen space, with the location each one drops onto.
    static readonly Vector2[] iconPos = new Vector2[8];
    /// <summary>
    /// Bag location for each iconPos entry; only the first iconCount entries of both arrays are
    /// current, and MeasureWheel refills them every frame the panel is open.
    /// </summary>
    static readonly int[] iconSlot = new int[8];
    static int iconCount;
    /// <summary>
    /// Mean of the icon positions, and the mean distance from it; BagSlotNearMouse uses both to
    /// accept only clicks inside the ring.
    /// </summary>
    static Vector2 wheelCenter;
    static float ringRadius;
    /// <summary>
    /// Scratch buffer for GetWorldCorners, reused for every slice.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];

    /// Where a press began.
    static int pressLoc = -1;

    /// Where a press began, in screen space.
    static Vector2 pressPos;

    /// The location being dragged, or -1.
    static int dragFrom = -1;

    /// <summary>
    /// Overlay objects built once by EnsureHotbar and kept across openings; Open and Close only
    /// show and hide canvasGo.
    /// </summary>
    static GameObject canvasGo;
    static Canvas canvas;
    static RectTransform hotbarRoot;
    static RawImage dragIcon;
    /// <summary>
    /// Template slot size in canvas units, falling back to 80 when the template's rect is
    /// degenerate.
    /// </summary>
    static float slotW;
    static float slotH;
    static RectTransform dropBox;
    static Image dropBoxBg;
    /// <summary>
    /// Drop box colours: idle; armed while something is selected or dragged; hover when armed and
    /// the mouse is over the box.
    /// </summary>
    static readonly Color DropIdle = new Color(0.08f, 0.09f, 0.12f, 0.75f);
    static readonly Color DropArmed = new Color(0.55f, 0.18f, 0.15f, 0.85f);
    static readonly Color DropHover = new Color(0.85f, 0.3f, 0.22f, 0.95f);

    /// <summary>
    /// Read by the Harmony patches and RefreshAfterChange; Open sets it only once the wheel really
    /// shows, and Close clears it.
    /// </summary>
    public static bool IsOpen;

    /// <summary>
    /// Pack slot the open bag came from, used with BagBase to turn wheel slices into locations.
    /// </summary>
    static byte openPack;
    static BackpackReference openRef;
    static Backpack openBag;
    /// <summary>
    /// Hotbar copies; copy i mirrors body slot i.
    /// </summary>
    static InventoryItemUI[] hotbar;
    /// <summary>
    /// Per instance: OnEvent is added to the networking client on the first Update where that
    /// client exists.
    /// </summary>
    bool subscribed;

    /// <summary>
    /// First location of a bag's slots: 30 for the bag in pack slot 3 and 40 for any other pack
    /// slot, so slot 2 of the pack-slot-3 bag is location 32.
    /// </summary>
    static byte BagBase(byte packSlot) => (byte)(packSlot == 3 ? 30 : 40);

    /// The ItemSlot holding a body slot or a carried bag's slot, and whether it lives
    /// inside a bag. `create` builds the bag's data when it has none yet.
    static ItemSlot Resolve(Player p, byte loc, bool create, out bool inBag)
    {
        // Body slots are direct indexes into itemSlots and never count as inside a bag.
        inBag = false;
        if (loc < p.itemSlots.Length)
            return p.itemSlots[loc];

        // Locations from 40 up map to the extra bag slot, 30 to 39 map to pack slot 3, and
        // anything else past the body slots maps to no bag. For example, location 33 is index 3 of
        // the pack-slot-3 bag.
        byte pack = loc >= 40 ? DoubleUp.FannySlotId : loc >= 30 ? (byte)3 : (byte)255;
        if (pack == 255) return null;
        inBag = true;

        ItemSlot packSlot = p.GetItemSlot(pack);
        BackpackData bd = GetBagData(packSlot, create);
        int index = loc - BagBase(pack);
        // Null when the bag has no data (and create is false) or the index reaches its capacity.
        if (bd == null || index >= BagCapacity(packSlot, bd)) return null;
        return bd.itemSlots[index];
    }

    static BackpackData GetBagData(ItemSlot packSlot, bool create)
    {
        // An empty pack slot, or one without instance data, yields no bag data even when create is
        // true.
        if (packSlot == null || packSlot.IsEmpty() || packSlot.data == null) return null;
        if (packSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bd)) return bd;
        // Registers a fresh BackpackData entry on the bag item's data, so a swap into a bag that
        // has never stored anything can proceed.
        return create ? packSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData) : null;
    }

    static int BagCapacity(ItemSlot packSlot, BackpackData bd)
    {
        var prefab = packSlot.prefab as Backpack;
        // Capacity is the bag prefab's slotCount, capped at the stored array length; a prefab that
        // is not a Backpack falls back to the array length.
        int count = prefab != null ? prefab.slotCount : bd.itemSlots.Length;
        return Math.Min(count, bd.itemSlots.Length);
    }

    /// Only items that may go in a backpack, and no backpacks.
    static bool AllowedInBag(ItemSlot s) =>
        s.IsEmpty() || (s.prefab.UIData.canBackpack && !(s.prefab is Backpack));

    // ---- drag and swap ----

    /// Runs on every client: swaps two locations, or drops one when the target is
    /// the drop box.
    static void ApplySwap(Player p, byte a, byte b, Vector3 dropPos)
    {
        // The drop box as target short-circuits to a drop of location a.
        if (b == DropLoc)
        {
            ApplyDrop(p, a, dropPos);
            return;
        }

        // Both sides are resolved with create, so a bag without data gets an entry before the
        // swap.
        ItemSlot sa = Resolve(p, a, true, out bool inA);
        ItemSlot sb = Resolve(p, b, true, out bool inB);
        // A swap onto itself, an unresolved location or two empty slots changes nothing.
        if (a == b || sa == null || sb == null || (sa.IsEmpty() && sb.IsEmpty())) return;

        // The bag rule is checked for the item moving into a bag: sa's item goes to b and sb's
        // item goes to a.
        if ((inB && !AllowedInBag(sa)) || (inA && !AllowedInBag(sb))) return;

        // The item in hand stays where it is.
        var selected = p.character.refs.items.currentSelectedSlot;
        // A body slot selected in hand is locked; bag locations are exempt even when their number
        // equals the selected index.
        if (selected.IsSome && ((!inA && selected.Value == a) || (!inB && selected.Value == b)))
            return;

        // Snapshot before anything is replaced.
        Item pa = sa.prefab, pb = sb.prefab;
        // Both prefabs and data are read before either SetItem; otherwise the second write would
        // copy the item just placed.
        ItemInstanceData da = sa.data, db = sb.data;

        // An empty side is emptied rather than being given a null prefab.
        if (pb != null) sa.SetItem(pb, db); else sa.EmptyOut();
        if (pa != null) sb.SetItem(pa, da); else sb.EmptyOut();

        RefreshAfterChange(p);
    }

    static void ApplyDrop(Player p, byte from, Vector3 pos)
    {
        // Resolved without create: a bag with no data has nothing to drop.
        ItemSlot s = Resolve(p, from, false, out bool inBag);
        if (s == null || s.IsEmpty() || !s.prefab.UIData.canDrop) return;

        var selected = p.character.refs.items.currentSelectedSlot;
        // As in ApplySwap, the body slot in hand cannot be dropped.
        if (!inBag && selected.IsSome && selected.Value == from) return;

        // Only the master client spawns the world item and sends it the slot's instance data by
        // RPC. Every client, the master included, then empties the slot locally, so all copies of
        // the inventory agree.
        if (PhotonNetwork.IsMasterClient)
        {
            PhotonView view = PhotonNetwork.InstantiateItemRoom(s.GetPrefabName(), pos, Quaternion.identity, true)
                .GetComponent<PhotonView>();
            view.RPC("SetItemInstanceDataRPC", RpcTarget.All, s.data);
        }
        s.EmptyOut();
        RefreshAfterChange(p);
    }

    /// Redraw the bag visuals, tell the player's listeners that the items changed
    /// and, for the local player, recompute the weight and the wheel.
    static void RefreshAfterChange(Player p)
    {
        Character c = p.character;
        var selected = c.refs.items.currentSelectedSlot;

        // A bag held in hand redraws through its own BackpackVisuals; only the master refreshes
        // the visuals, while every client refreshes the pocket behaviours.
        var held = c.data.currentItem as Backpack;
        if (held != null)
        {
            var v = held.GetComponent<BackpackVisuals>();
            if (v != null)
            {
                if (PhotonNetwork.IsMasterClient) v.RefreshVisuals();
                v.RefreshPocketBehaviors(p);
            }
        }

        // The worn bag is redrawn through the backpack handler the same way, skipped while slot 3
        // is selected.
        if (!p.backpackSlot.IsEmpty() && !(selected.IsSome && selected.Value == 3))
        {
            var v = c.refs.backpackHandler.activeBackpackVisuals;
            if (v != null)
            {
                if (PhotonNetwork.IsMasterClient) v.RefreshVisuals();
                v.RefreshPocketBehaviors(p);
            }
        }

        // The private itemsChangedAction is read by reflection and invoked with the body slots; it
        // is null when nothing is subscribed.
        var notify = Traverse.Create(p).Field("itemsChangedAction").GetValue<Action<ItemSlot[]>>();
        notify?.Invoke(p.itemSlots);

        if (c.IsLocal)
        {
            // Only the client that owns the character recomputes weight (a private method called
            // by reflection) and redraws the open wheel.
            AccessTools.Method(typeof(CharacterAfflictions), "UpdateWeight").Invoke(c.refs.afflictions, null);
            if (IsOpen) RefreshWheel();
        }
    }

    // ---- cross-client ----

    static void RequestSwap(byte a, byte b)
    {
        Character local = Character.localCharacter;
        // In front of the sender, clear of them.
        Vector3 fwd = Vector3.ProjectOnPlane(Camera.main != null ? Camera.main.transform.forward : local.transform.forward, Vector3.up).normalized;
        // Drop point: 0.8 units ahead along the horizontal forward of the camera (or the body when
        // there is no camera), and 0.3 above the centre. It is sent with every swap but used only
        // when b is the drop box.
        Vector3 pos = local.Center + fwd * 0.8f + Vector3.up * 0.3f;
        // Receivers All includes the sender, so the local inventory also changes only when the
        // event comes back through OnEvent.
        PhotonNetwork.RaiseEvent(SwapEventCode, new object[] { a, b, pos }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
    }

    static void OnEvent(EventData e)
    {
        if (e.Code != SwapEventCode) return;
        // The payload must be exactly byte, byte, Vector3; anything else is dropped silently.
        if (e.CustomData is not object[] d || d.Length != 3 || d[0] is not byte a || d[1] is not byte b || d[2] is not Vector3 pos) return;

        // The sender's character is matched by its view owner's actor number. The loop stops at
        // the first match even when the swap throws; the exception is logged and not rethrown.
        foreach (Character c in PlayerHandler.GetAllPlayerCharacters())
        {
            if (c == null || c.photonView.Owner?.ActorNumber != e.Sender || c.player == null) continue;
            try { ApplySwap(c.player, a, b, pos); }
            catch (Exception ex) { DoubleUp.Log.LogError("Bag swap failed: " + ex); }
            return;
        }
    }

    static BackpackWheel Wheel => GUIManager.instance != null ? GUIManager.instance.backpackWheel : null;

    void Update()
    {
        // Subscribes lazily because the networking client may not exist yet when the component
        // starts.
        if (!subscribed && PhotonNetwork.NetworkingClient != null)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            subscribed = true;
        }

        Character c = Character.localCharacter;
        GUIManager gui = GUIManager.instance;
        // Without a local character or GUI, any open panel closes and nothing else runs.
        if (c == null || gui == null)
        {
            if (IsOpen) Close();
            return;
        }

        var bag = c.data.currentItem as Backpack;
        // 255 here means nothing is selected.
        byte packSlot = c.refs.items.currentSelectedSlot.IsSome ? c.refs.items.currentSelectedSlot.Value : (byte)255;
        // The panel applies only to a bag held from slot 3 or the extra bag slot.
        bool carrying = bag != null && (packSlot == 3 || packSlot == DoubleUp.FannySlotId);

        var mouse = Mouse.current;
        var kb = Keyboard.current;

        if (IsOpen)
        {
            // The wheel is gone, the bag in hand changed, or Escape / right click.
            bool wheelShut = Wheel == null || !Wheel.gameObject.activeSelf;
            // Besides a shut wheel, Escape or right click, the panel also closes when the held
            // Backpack is no longer the instance that was opened.
            if (wheelShut || !carrying || bag != openBag || (kb != null && kb.escapeKey.wasPressedThisFrame) || (mouse != null && mouse.rightButton.wasPressedThisFrame))
            {
                Close();
                return;
            }

            // The hotbar and drop box are laid out before mouse handling, so hit tests use this
            // frame's positions.
            UpdateHotbar(c.player);
            if (mouse != null) HandleMouse(mouse);
            return;
        }

        // The press that opens the wheel cannot close it, because the IsOpen branch is only
        // checked from the next frame, when wasPressedThisFrame is false again.
        if (carrying && mouse != null && mouse.rightButton.wasPressedThisFrame && !gui.wheelActive && !GUIManager.InPauseMenu)
            Open(bag, packSlot);
    }

    static void Open(Backpack bag, byte packSlot)
    {
        // Opening clears any stale selection, press and drag.
        openRef = BackpackReference.GetFromBackpackItem(bag);
        openBag = bag;
        openPack = packSlot;
        selected = -1;
        pressLoc = -1;
        EndDrag();
        GUIManager.instance.OpenBackpackWheel(openRef, bag.slotCount, bag.backpackType);

        // The wheel did not open: leave it alone.
        if (Wheel == null || !Wheel.gameObject.activeSelf) return;

        // IsOpen is set even when building the overlay throws, so the wheel still works without
        // the hotbar; the error is logged.
        IsOpen = true;
        try
        {
            EnsureHotbar();
            canvasGo.SetActive(true);
        }
        catch (Exception ex)
        {
            DoubleUp.Log.LogError("Wheel hotbar setup failed: " + ex);
        }
        RefreshWheel();
    }

    static void Close()
    {
        IsOpen = false;
        selected = -1;
        pressLoc = -1;
        EndDrag();
        if (canvasGo != null) canvasGo.SetActive(false);
        // The game's wheel is closed only when still shown, since Close also runs after the wheel
        // has shut itself.
        if (Wheel != null && Wheel.gameObject.activeSelf) GUIManager.instance.CloseBackpackWheel();
    }

    /// Rebuild the wheel from the bag's contents, keep the hovered slice, hide the
    /// wear slice and show the selected item in the middle.
    static void RefreshWheel()
    {
        BackpackWheel w = Wheel;
        if (w == null) return;

        // InitWheel rebuilds the slices, so the hovered slice is saved and put back to keep hover
        // across refreshes.
        var chosen = w.chosenSlice;
        w.InitWheel(openRef, openBag.slotCount, openBag.backpackType);
        w.chosenSlice = chosen;
        foreach (BackpackWheelSlice slice in w.slices)
        {
            // The wear slice is hidden; its flag is read through reflection.
            if (slice != null && Traverse.Create(slice).Property("isBackpackWear").GetValue<bool>())
                slice.gameObject.SetActive(false);
        }

        ItemSlot s = SlotAt(selected);
        // The centre shows the selected item only while no drag is running; during a drag the
        // floating drag icon shows it instead.
        if (s != null && dragFrom < 0)
        {
            w.currentlyHeldItem.texture = s.prefab.UIData.GetIcon();
            w.currentlyHeldItem.color = Color.white;
            w.currentlyHeldItem.enabled = true;
            return;
        }
        w.currentlyHeldItem.enabled = false;
    }

    /// The local player's non-empty slot at a location, or null.
    static ItemSlot SlotAt(int loc)
    {
        Character c = Character.localCharacter;
        if (loc < 0 || c == null || c.player == null) return null;
        // Resolved without create, so merely looking at a slot never adds bag data.
        ItemSlot s = Resolve(c.player, (byte)loc, false, out _);
        return s == null || s.IsEmpty() ? null : s;
    }

    /// The drop box, a hotbar slot or a bag slot under the mouse, or -1.
    static int LocationUnderMouse()
    {
        // Priority: drop box, then hotbar copy, then the nearest bag icon inside the ring, then
        // the wheel's own chosen slice.
        if (OverDropBox()) return DropLoc;
        int loc = HotbarUnderMouse();
        if (loc >= 0) return loc;
        loc = BagSlotNearMouse();
        return loc >= 0 ? loc : HoveredBagSlot();
    }

    /// Find the bag slices' icons on screen, the wheel's centre and its radius.
    static void MeasureWheel()
    {
        // iconCount is reset first, so a missing wheel leaves no stale icons for BagSlotNearMouse.
        iconCount = 0;
        BackpackWheel w = Wheel;
        if (w == null) return;

        Canvas wheelCanvas = w.GetComponentInParent<Canvas>();
        // WorldToScreenPoint needs a null camera for a screen-space overlay canvas and the canvas
        // camera for other modes.
        Camera cam = wheelCanvas != null && wheelCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? wheelCanvas.worldCamera : null;
        Vector2 sum = Vector2.zero;
        foreach (BackpackWheelSlice slice in w.slices)
        {
            // At most 8 icons are recorded.
            if (iconCount == iconPos.Length) break;
            // Stash, fuel, wear and inactive slices are not bag slots and are skipped.
            if (slice == null || !slice.gameObject.activeInHierarchy || slice.image == null || slice.stashSlice || slice.jetpackFuelSlice || slice.isBackpackWear) continue;

            ((RectTransform)slice.image.transform).GetWorldCorners(corners);
            // The icon centre is the midpoint of corners 0 and 2, which are opposite corners.
            Vector2 pos = RectTransformUtility.WorldToScreenPoint(cam, (corners[0] + corners[2]) * 0.5f);
            iconPos[iconCount] = pos;
            iconSlot[iconCount] = BagBase(openPack) + slice.backpackSlot;
            sum += pos;
            iconCount++;
        }
        if (iconCount == 0) return;

        // For example, icons at (100,0), (0,100), (-100,0) and (0,-100) give centre (0,0) and
        // radius 100.
        wheelCenter = sum / iconCount;
        float total = 0f;
        for (int i = 0; i < iconCount; i++)
            total += (iconPos[i] - wheelCenter).magnitude;
        // With a single icon the mean distance would be zero, so the radius falls back to 1.5 slot
        // heights in screen pixels.
        ringRadius = iconCount > 1 ? total / iconCount : slotH * (canvas != null ? canvas.scaleFactor : 1f) * 1.5f;
    }

    /// The bag slot whose icon is nearest the mouse, if it is inside the ring.
    static int BagSlotNearMouse()
    {
        if (iconCount == 0 || Mouse.current == null) return -1;
        Vector2 m = Mouse.current.position.ReadValue();
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < iconCount; i++)
        {
            float d = (m - iconPos[i]).magnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        // The nearest icon counts only if it is closer than 90% of the ring radius; with radius
        // 100 that means within 90 pixels.
        return best >= 0 && bestDist < ringRadius * 0.9f ? iconSlot[best] : -1;
    }

    static void HandleMouse(Mouse mouse)
    {
        Vector2 pos = mouse.position.ReadValue();
        if (mouse.leftButton.wasPressedThisFrame)
        {
            // The press location is recorded on the frame the button goes down.
            pressLoc = LocationUnderMouse();
            pressPos = pos;
        }
        // A drag starts only from a filled location once the mouse has moved past DragThreshold; a
        // press on an empty location can still become a click.
        if (mouse.leftButton.isPressed && dragFrom < 0 && pressLoc >= 0 && SlotAt(pressLoc) != null && (pos - pressPos).magnitude > DragThreshold)
            BeginDrag(pressLoc);
        if (dragFrom >= 0) MoveDragIcon(pos);
        if (!mouse.leftButton.wasReleasedThisFrame) return;

        int loc = LocationUnderMouse();
        if (dragFrom >= 0)
        {
            // A drag released over another location requests a swap; released on nothing or where
            // it began, it just cancels. The selection is cleared either way.
            if (loc >= 0 && loc != dragFrom) RequestSwap((byte)dragFrom, (byte)loc);
            EndDrag();
            selected = -1;
        }
        else if (pressLoc >= 0 && loc == pressLoc)
        {
            // A click counts only when the button is released over the same location it was
            // pressed on.
            Click(pressLoc);
        }
        pressLoc = -1;
        RefreshWheel();
    }

    /// The first click selects a filled slot, a second click swaps with it.
    static void Click(int loc)
    {
        if (selected < 0)
        {
            // A first click on an empty location selects nothing.
            if (SlotAt(loc) != null) selected = loc;
            return;
        }
        if (selected == loc)
        {
            selected = -1;
            return;
        }
        // A second click on any other location, filled, empty or the drop box, sends the swap or
        // drop; the result arrives later through OnEvent.
        RequestSwap((byte)selected, (byte)loc);
        selected = -1;
    }

    static void BeginDrag(int loc)
    {
        dragFrom = loc;
        selected = -1;
        ItemSlot s = SlotAt(loc);
        if (dragIcon != null && s != null)
        {
            dragIcon.texture = s.prefab.UIData.GetIcon();
            dragIcon.enabled = true;
        }
        // RefreshWheel clears the centre image once dragFrom is set.
        RefreshWheel();
    }

    static void EndDrag()
    {
        dragFrom = -1;
        if (dragIcon != null) dragIcon.enabled = false;
    }

    static void MoveDragIcon(Vector2 screenPos)
    {
        // Canvas units are screen pixels divided by scaleFactor, measured from the lower-left
        // anchor; mouse (800,400) at scale 2 gives (400,200).
        if (dragIcon == null || canvas == null) return;
        ((RectTransform)dragIcon.transform).anchoredPosition = screenPos / canvas.scaleFactor;
    }

    /// The bag slot of the slice the wheel itself has chosen, or -1.
    static int HoveredBagSlot()
    {
        BackpackWheel w = Wheel;
        // Used when the mouse is near no icon: the wheel's own chosen slice, with its flags read
        // through reflection.
        if (w == null || !w.chosenSlice.IsSome) return -1;
        Traverse slice = Traverse.Create(w.chosenSlice.Value);
        if (slice.Field("isBackpackWear").GetValue<bool>() || slice.Field("stashSlice").GetValue<bool>() || slice.Field("jetpackFuelSlice").GetValue<bool>())
            return -1;
        return BagBase(openPack) + slice.Field("backpackSlot").GetValue<byte>();
    }

    // ---- hotbar ----

    /// Copy the game's hotbar slots onto an overlay canvas, with the drag icon and
    /// the drop box.
    static void EnsureHotbar()
    {
        // Built once and reused on later openings.
        if (canvasGo != null) return;
        InventoryItemUI[] items = GUIManager.instance.items;
        // The game canvas's root scale factor is copied so the copies match the HUD's size.
        Canvas gameCanvas = items[0].GetComponentInParent<Canvas>();

        canvasGo = new GameObject("DoubleUp_WheelHotbarCanvas", typeof(RectTransform), typeof(Canvas));
        canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 1000;
        canvas.scaleFactor = gameCanvas != null ? gameCanvas.rootCanvas.scaleFactor : 1f;

        hotbarRoot = new GameObject("Hotbar", typeof(RectTransform)).GetComponent<RectTransform>();
        hotbarRoot.SetParent(canvasGo.transform, false);
        hotbarRoot.anchorMin = hotbarRoot.anchorMax = Vector2.zero;
        // The root is anchored at the lower-left with a top-centre pivot, so PlaceUnderWheel can
        // position it in screen pixels divided by scale.
        hotbarRoot.pivot = new Vector2(0.5f, 1f);
        hotbarRoot.sizeDelta = Vector2.zero;

        var template = (RectTransform)items[0].transform;
        slotW = template.rect.width > 1f ? template.rect.width : 80f;
        slotH = template.rect.height > 1f ? template.rect.height : 80f;

        hotbar = new InventoryItemUI[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
            // Each copy clones the game's slot UI, so it draws items exactly as the HUD does.
            GameObject go = Instantiate(items[i].gameObject, hotbarRoot, false);
            go.name = "Slot" + (i + 1);
            go.SetActive(true);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.localScale = Vector3.one;
            rt.sizeDelta = new Vector2(slotW, slotH);
            // Copies are centred on the root; with 4 slots and slotW 80, the step is 80 × 1.25 ×
            // 1.4 = 140, giving x at -210, -70, 70 and 210.
            rt.anchoredPosition = new Vector2((i - (items.Length - 1) * 0.5f) * slotW * 1.25f * HotbarScale, 0f);
            hotbar[i] = go.GetComponent<InventoryItemUI>();
        }

        GameObject iconGo = new GameObject("DragIcon", typeof(RectTransform), typeof(RawImage));
        iconGo.transform.SetParent(canvasGo.transform, false);
        dragIcon = iconGo.GetComponent<RawImage>();
        dragIcon.raycastTarget = false;
        dragIcon.enabled = false;
        var iconRt = (RectTransform)iconGo.transform;
        iconRt.anchorMin = iconRt.anchorMax = Vector2.zero;
        // The drag icon is 0.8 × 1.4 = 1.12 slots in size and ignores raycasts, so it never hides
        // what lies under the mouse.
        iconRt.sizeDelta = new Vector2(slotW, slotH) * 0.8f * HotbarScale;

        BuildDropBox(items[0]);
        DoubleUp.Log.LogDebug("Wheel hotbar built (slot " + slotW + "x" + slotH + ", scale " + canvas.scaleFactor + ")");
    }

    static void BuildDropBox(InventoryItemUI style)
    {
        GameObject go = new GameObject("DropBox", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(canvasGo.transform, false);
        dropBox = (RectTransform)go.transform;
        dropBox.anchorMin = dropBox.anchorMax = Vector2.zero;
        dropBox.pivot = new Vector2(0.5f, 0.5f);
        dropBox.sizeDelta = new Vector2(slotW, slotH) * DropBoxSize;
        dropBoxBg = go.GetComponent<Image>();
        dropBoxBg.color = DropIdle;
        // Raycasts are off; OverDropBox does its own rectangle test.
        dropBoxBg.raycastTarget = false;

        GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelGo.transform.SetParent(dropBox, false);
        var rt = (RectTransform)labelGo.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var label = labelGo.GetComponent<TextMeshProUGUI>();
        // The label borrows the HUD slot's font when that slot has a name text.
        if (style.nameText != null) label.font = style.nameText.font;
        label.text = "DROP";
        // With slotH 80 the font size is 80 × 0.2 × 2.6 = 41.6.
        label.fontSize = slotH * 0.2f * DropBoxSize;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(1f, 1f, 1f, 0.85f);
        label.raycastTarget = false;
    }

    /// Keep the drop box at the left edge, lit while something is selected or dragged.
    static void UpdateDropBox()
    {
        if (dropBox == null) return;
        float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        // The box's left edge sits 3% of the screen width in, vertically centred; pixels are
        // divided by scale to get canvas units.
        dropBox.anchoredPosition = new Vector2(Screen.width * 0.03f + slotW * DropBoxSize * 0.5f * scale, Screen.height * 0.5f) / scale;
        bool armed = dragFrom >= 0 || selected >= 0;
        // Hover colour shows only while armed, so the box lights up only when a release or click
        // there would drop something.
        dropBoxBg.color = armed && OverDropBox() ? DropHover : armed ? DropArmed : DropIdle;
    }

    /// <summary>
    /// The null camera matches the screen-space overlay canvas.
    /// </summary>
    static bool OverDropBox() =>
        dropBox != null && Mouse.current != null &&
        RectTransformUtility.RectangleContainsScreenPoint(dropBox, Mouse.current.position.ReadValue(), null);

    static void UpdateHotbar(Player p)
    {
        if (hotbar == null || hotbarRoot == null) return;
        PlaceUnderWheel();
        UpdateDropBox();
        // Only indexes present in both arrays are updated; the selected or dragged body slot is
        // drawn 15% larger.
        for (int i = 0; i < hotbar.Length && i < p.itemSlots.Length; i++)
        {
            hotbar[i].SetItem(p.itemSlots[i]);
            hotbar[i].transform.localScale = Vector3.one * HotbarScale * (selected == i || dragFrom == i ? 1.15f : 1f);
        }
    }

    /// Put the hotbar under the wheel's ring, or low on the screen when there is none.
    static void PlaceUnderWheel()
    {
        // MeasureWheel runs here every frame, so the hit tests in BagSlotNearMouse follow the
        // wheel as it moves.
        MeasureWheel();
        float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        // With the centre at y 500 and radius 150, the hotbar top goes to 500 − 150 × 1.4 = 290
        // before the configured offset.
        Vector2 pos = iconCount > 0
            ? new Vector2(wheelCenter.x, wheelCenter.y - ringRadius * HotbarScale)
            : new Vector2(Screen.width * 0.5f, Screen.height * 0.3f);
        // The configured offset is in canvas units, so it is scaled into pixels first.
        pos.y -= DoubleUp.WheelHotbarOffset.Value * scale;
        // The hotbar hangs down from its top pivot, so its top is kept at least 1.1 slot heights
        // above the bottom of the screen.
        pos.y = Mathf.Max(pos.y, slotH * 1.1f * scale);
        hotbarRoot.anchoredPosition = pos / scale;
    }

    static int HotbarUnderMouse()
    {
        if (hotbar == null || Mouse.current == null) return -1;
        Vector2 m = Mouse.current.position.ReadValue();
        for (int i = 0; i < hotbar.Length; i++)
        {
            // The null camera matches the screen-space overlay canvas.
            if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)hotbar[i].transform, m, null))
                return i;
        }
        return -1;
    }

    /// The wheel closes once interact is let go, so interact is held down for its
    /// update while the panel is open.
    [HarmonyPatch(typeof(BackpackWheel), "Update")]
    private static class WheelUpdatePatch
    {
        /// <summary>
        /// The real interact state is saved, and the wheel's own update sees interact held; the
        /// postfix puts the saved value back afterwards.
        /// </summary>
        static void Prefix(out bool __state)
        {
            __state = false;
            Character c = Character.localCharacter;
            if (!IsOpen || c == null) return;
            __state = c.input.interactIsPressed;
            c.input.interactIsPressed = true;
        }

        static void Postfix(bool __state)
        {
            Character c = Character.localCharacter;
            if (IsOpen && c != null)
                c.input.interactIsPressed = __state;
        }
    }

    /// Show the cursor and block gameplay input while the panel is open.
    [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
    private static class WindowStatusPatch
    {
        /// <summary>
        /// Both property setters are looked up once by reflection and reused for every call.
        /// </summary>
        private static readonly MethodInfo setCursor = AccessTools.PropertySetter(typeof(GUIManager), "windowShowingCursor");
        private static readonly MethodInfo setBlocking = AccessTools.PropertySetter(typeof(GUIManager), "windowBlockingInput");
        static void Postfix(GUIManager __instance)
        {
            // Runs after the game's own window check, so an open panel overrides its result.
            if (!IsOpen) return;
            setCursor.Invoke(__instance, new object[] { true });
            setBlocking.Invoke(__instance, new object[] { true });
        }
    }

    /// No looking around while the panel is open.
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    private static class NoLookWhileOpenPatch
    {
        static void Postfix(CharacterInput __instance)
        {
            // Look input is zeroed after sampling, so moving the cursor over the panel does not
            // turn the camera.
            if (IsOpen)
                __instance.lookInput = Vector2.zero;
        }
    }
}
