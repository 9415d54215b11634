// The start: plays the hosts' part. It loads the plug-in as BepInEx does, makes an offline room
// where this client is the master, the local player with its character, the HUD and one other
// client's copy of the local player, then runs one frame for each line read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public class Host
{
    /// <summary>
    /// Both clients are made once by Load and kept for the whole process. Here is the client this
    /// program plays, and Other is entered through PhotonNetwork.RunAs.
    /// </summary>
    public static LoadBalancingClient Here, Other;
    /// <summary>
    /// It is static, so the next Host's constructor can destroy every object the last game made.
    /// The plug-in's manager is never added to it, so the manager survives a new game.
    /// </summary>
    static readonly List<GameObject> world = new List<GameObject>();
    public readonly Character Local;
    /// <summary>
    /// This is the other client's Player. Show prints its slot, so the inventory sync sent by the
    /// local Player's AddItem can be checked from the other side.
    /// </summary>
    public Player Copy;
    /// <summary>
    /// This is the scout made on the other client. "carry on" hands it to CarryPlayer, and "carry
    /// off" passes null.
    /// </summary>
    Character carried;

    // BepInEx puts each plug-in class of the loaded assembly on a GameObject of its own.
    public static void Load()
    {
        // Load runs once per process: a second Host reuses the clients and does not add the
        // plug-in components again.
        if (Here != null) return;
        Here = PhotonNetwork.JoinOfflineRoom();
        Other = PhotonNetwork.JoinOfflineRoom();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        // Only types that both derive from BaseUnityPlugin and carry BepInPlugin are added,
        // because BaseUnityPlugin's constructor reads that attribute's Name and GUID for its
        // logger and config file.
        foreach (var t in typeof(DoubleUp).Assembly.GetTypes())
            if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(t);
    }

    // A new game: the last one's objects and items on the ground go.
    public Host()
    {
        Load();
        // Items lying on the ground are not kept in world, so they are found and destroyed here.
        foreach (var item in Object.FindObjectsOfType<Item>()) Object.Destroy(item.gameObject);
        world.ForEach(Object.Destroy);
        world.Clear();
        // The pause flag and the mouse buttons are process-wide. Without this reset, a pause or a
        // held button from the last game would carry into this one.
        GUIManager.InPauseMenu = false;
        foreach (var b in new[] { Mouse.current.leftButton, Mouse.current.rightButton }) b.Set(false);

        world.Add(new GameObject("GUIManager", typeof(GUIManager)));
        var player = NewPlayer();
        // The component order matters. Character's Awake fetches the PhotonView, and
        // CharacterInput, CharacterItems and CharacterAfflictions each fetch the Character in
        // Awake and write themselves into it.
        var go = new GameObject("Character You", typeof(PhotonView), typeof(Character), typeof(CharacterInput), typeof(CharacterAfflictions), typeof(CharacterItems));
        world.Add(go);
        Local = go.GetComponent<Character>();
        Local.player = player;
        player.character = Local;
        // Both statics must point here. IsLocal, and with it input sampling and slot switching,
        // depends on localCharacter, and the HUD draws observedCharacter's slots.
        Character.localCharacter = Character.observedCharacter = Local;

        // The other client holds a copy of the local player, and a scout the local one can carry.
        PhotonNetwork.RunAs(Other, () =>
        {
            Copy = NewPlayer();
            var view = Copy.GetComponent<PhotonView>();
            // The copy gets the same view ID as the local Player's view and is owned by Here's
            // local player, so both clients refer to one networked player.
            view.ViewID = player.GetComponent<PhotonView>().ViewID;
            view.Owner = Here.LocalPlayer;
            // The scout has no Player, input or afflictions, so the carry weight refresh passes
            // over it.
            var scout = new GameObject("Scout", typeof(PhotonView), typeof(Character));
            world.Add(scout);
            carried = scout.GetComponent<Character>();
        });
    }

    static Player NewPlayer()
    {
        var go = new GameObject("Player You", typeof(PhotonView), typeof(Player));
        world.Add(go);
        return go.GetComponent<Player>();
    }

    public void Frames(int count)
    {
        // Each frame advances a fixed 1/60 s, so 60 frames make one second of game time, as "wait
        // 1" does.
        for (int i = 0; i < count; i++) EngineLoop.Frame(1f / 60f);
    }

    // Applies one input line, runs its frames, and answers what is to be printed.
    public string Run(string line)
    {
        // Runs of spaces count as one. A blank line returns null, runs no frame and prints
        // nothing.
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return null;
        var mouse = Mouse.current;
        var keys = Keyboard.current;
        // arg is set only when the line has exactly two words, and "mouse" reads w itself. Any
        // case whose guard fails falls to default and is reported as an unknown line.
        string arg = w.Length == 2 ? w[1] : null, output = null;
        ButtonControl tap = null;
        int frames = 1;
        switch (w[0])
        {
            case "pickup" when arg != null: output = Pickup(arg); break;
            // "key n" taps digit key n, key 5 included. A number outside 1 to 5, or one that does
            // not parse, makes the line unknown.
            case "key" when arg != null && int.TryParse(arg, out int n) && n >= 1 && n <= 5:
                tap = new[] { keys.digit1Key, keys.digit2Key, keys.digit3Key, keys.digit4Key, keys.digit5Key }[n - 1];
                break;
            // Up gives +1, which CharacterInput.Sample reads as a step back to the previous slot.
            // Down gives -1, which selects the next slot.
            case "scroll" when arg == "up" || arg == "down": mouse.scroll.Set(new Vector2(0f, arg == "up" ? 1f : -1f)); break;
            case "mouse" when w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                              && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                mouse.delta.Set(new Vector2(x, y) - mouse.position.ReadValue());
                mouse.position.Set(new Vector2(x, y));
                break;
            // Unlike a tap, the left button stays as set across lines until "left up" or a new
            // Host.
            case "left" when arg == "down" || arg == "up": mouse.leftButton.Set(arg == "down"); break;
            case "right" when arg == null: tap = mouse.rightButton; break;
            case "esc" when arg == null: tap = keys.escapeKey; break;
            case "passout" when arg == null: Local.PassOut(); break;
            case "dropall" when arg == null: Local.refs.items.DropAllItems(true); break;
            case "carry" when arg == "on" || arg == "off": Local.CarryPlayer(arg == "on" ? carried : null); break;
            case "wait" when arg != null && float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) && s >= 0f:
                // Seconds become whole frames: "wait 0.5" gives 30, while "wait 0.001" rounds to 0
                // and runs no frame.
                frames = (int)Math.Round(s * 60f);
                break;
            // Show still runs its one frame first, so the printout reflects that frame.
            case "show" when arg == null: break;
            default: return "unknown line: " + line.Trim();
        }
        // A tap is held down for exactly this line's frames and released before the next line, so
        // it counts as pressed for this line only.
        tap?.Set(true);
        Frames(frames);
        tap?.Set(false);
        // Only show and a failed pickup give text; every other line gives null.
        return w[0] == "show" ? Show() : output;
    }

    // The pickup request reaches the master, which places the item and tells the owner.
    string Pickup(string name)
    {
        // The name must match an item prefab's name exactly, for example Rope or Fannypack.
        if (!ItemDatabase.TryGetItem(name, out var item)) return "no item named " + name;
        var p = Local.player;
        // HasEmptySlot is asked first. AddItem then picks the same free slot, makes fresh instance
        // data because null is passed, and sends the sync RPC to the others.
        if (!p.HasEmptySlot(item.itemID) || !p.AddItem(item.itemID, null, out var slot)) return "no room for " + name;
        // This refreshes every character's carry weight and then equips the new slot, so the item
        // is in hand after this line's frame.
        Local.refs.items.OnPickupAccepted(slot.itemSlotID);
        return null;
    }

    /// <summary>
    /// The bag's pockets are added in brackets only when the slot's instance data holds
    /// BackpackData. The list covers every entry of its itemSlots array, for example " [Apple, -]"
    /// for an apple and one empty entry.
    /// </summary>
    static string Contents(ItemSlot slot) =>
        slot != null && slot.data != null && slot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bag)
            ? " [" + string.Join(", ", bag.itemSlots.Select(s => s.IsEmpty() ? "-" : s.prefab.name)) + "]" : "";

    /// <summary>
    /// A missing or empty slot prints "-", so an id with no slot still gives a line.
    /// </summary>
    static string Slot(ItemSlot slot) => (slot == null || slot.IsEmpty() ? "-" : slot.prefab.name) + Contents(slot);

    // The centre and size of a UI element, in screen pixels.
    public static (Vector2 centre, Vector2 size) OnScreen(Transform t)
    {
        var c = new Vector3[4];
        ((RectTransform)t).GetWorldCorners(c);
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so c[0] and
        // c[2] are opposite corners. Corners (100, 20) and (160, 80) give centre (130, 50) and
        // size 60x60.
        return (((Vector2)c[0] + (Vector2)c[2]) * 0.5f, (Vector2)c[2] - (Vector2)c[0]);
    }

    static string Place(Transform t)
    {
        var (centre, size) = OnScreen(t);
        return $"({centre.x:0}, {centre.y:0}) size {size.x:0}x{size.y:0}";
    }

    public string Show()
    {
        var sb = new StringBuilder();
        var p = Local.player;
        // Slot ids 0 to 4 print as slot 1 to 5.
        for (byte i = 0; i < 5; i++) sb.AppendLine($"slot {i + 1}: {Slot(p.GetItemSlot(i))}");
        var sel = Local.refs.items.currentSelectedSlot;
        var held = Local.data.currentItem;
        sb.AppendLine($"selected: {(sel.IsSome ? "slot " + (sel.Value + 1) : "none")}, in hand: {(held != null ? held.name : "nothing")}");
        // The format keeps up to four decimals and drops trailing zeros, so 0.125 prints as 0.125
        // and 0.1 as 0.1.
        sb.AppendLine($"weight: {Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight):0.####}");
        sb.AppendLine($"other client's copy, slot 5: {Slot(Copy.GetItemSlot(DoubleUp.FannySlotId))}");
        // Only items on the ground are listed. The copy that EquipSlot puts in hand is Held and is
        // left out.
        foreach (var item in Object.FindObjectsOfType<Item>().Where(i => i.itemState == ItemState.Ground))
            sb.AppendLine($"on the ground: {item.name} at {item.transform.position}");
        // The HUD line is written only when an object with this name exists and has an
        // InventoryItemUI.
        var ui = GameObject.Find("DoubleUp_FannypackSlot")?.GetComponent<InventoryItemUI>();
        if (ui != null)
        {
            var label = ui.gameObject.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Key");
            // The icon is reported only when it is both enabled and textured; its alpha is shown
            // to two decimals.
            var icon = ui.icon.enabled && ui.icon.texture != null ? $"{ui.icon.texture.name} alpha {ui.icon.color.a:0.##}" : "none";
            sb.AppendLine($"HUD slot 5: label {label?.text}, icon {icon}, at {Place(ui.transform)}");
        }
        sb.AppendLine("bag panel: " + (BagPanel.IsOpen ? "open" : "shut"));
        var panel = GameObject.Find("DoubleUp_WheelHotbarCanvas");
        if (BagPanel.IsOpen && panel != null)
        {
            foreach (var slot in panel.GetComponentsInChildren<InventoryItemUI>())
                sb.AppendLine($"  hotbar {slot.name} at {Place(slot.transform)}");
            // Null, hidden and wear slices are skipped. backpackSlot is 0-based, so the first
            // pocket prints as bag slot 1.
            foreach (var slice in GUIManager.instance.backpackWheel.slices.Where(s => s != null && s.gameObject.activeSelf && !s.isBackpackWear))
                sb.AppendLine($"  bag slot {slice.backpackSlot + 1} at {Place(slice.image.transform)}");
            var drop = panel.GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(i => i.name == "DropBox");
            if (drop != null) sb.AppendLine($"  DROP at {Place(drop.transform)}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}

public static class Program
{
    public static void Main()
    {
        var host = new Host();
        Console.WriteLine("Double Up example: one line a frame (pickup NAME, key N, scroll up|down, mouse X Y, left down|up, right, esc, passout, dropall, carry on|off, wait S, show).");
        string line;
        // The loop runs until standard input ends. Lines that return null or empty text print
        // nothing.
        while ((line = Console.ReadLine()) != null)
        {
            var output = host.Run(line);
            if (!string.IsNullOrEmpty(output)) Console.WriteLine(output);
        }
    }
}
