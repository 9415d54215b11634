// The plug-in's jobs, played through the example's host: the plug-in is loaded once, as
// BepInEx loads it, and each test makes its own game. No parallel runs: the plug-in keeps
// static state.
using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DoubleUpTests
{
    /// <summary>
    /// Never cleared, so it holds the console output of every test run so far in this process, and
    /// the Contains checks on it can also match a line that an earlier test wrote.
    /// </summary>
    static readonly StringWriter log = new StringWriter();
    readonly Host host;
    /// <summary>
    /// Each test's own game: a fresh Host per instance, and the shorthands below always read from
    /// that host's local character.
    /// </summary>
    Player P => host.Local.player;
    CharacterItems Items => host.Local.refs.items;
    /// <summary>
    /// Maps the optional selection to an int, with -1 meaning no slot is selected. That lets the
    /// tests compare "nothing in hand" as a plain number.
    /// </summary>
    int Selected => Items.currentSelectedSlot.IsSome ? Items.currentSelectedSlot.Value : -1;
    /// <summary>
    /// The carry-weight status as a fraction. The tests below scale their weight units by 0.025,
    /// e.g. 20 units reads as 0.5.
    /// </summary>
    float Weight => host.Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);

    /// <summary>
    /// Runs once, before the first test. The console is redirected first, so the plug-in's startup
    /// message at load time is captured in the log.
    /// </summary>
    static DoubleUpTests()
    {
        Console.SetOut(log);
        Host.Load();
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a new Host while the plug-in
    /// stays loaded.
    /// </summary>
    public DoubleUpTests() { host = new Host(); }

    void Run(params string[] lines)
    {
        foreach (var line in lines) host.Run(line);
    }

    /// <summary>
    /// Null for a name the database doesn't know.
    /// </summary>
    static Item Prefab(string name) => ItemDatabase.TryGetItem(name, out var item) ? item : null;
    /// <summary>
    /// Null for an empty slot, so whole slot rows can be compared against arrays with null gaps.
    /// </summary>
    static string Name(ItemSlot slot) => slot.IsEmpty() ? null : slot.prefab.name;
    /// <summary>
    /// Null when the slot carries no bag data, e.g. it doesn't hold a bag.
    /// </summary>
    static ItemSlot[] Bag(ItemSlot slot) => slot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bag) ? bag.itemSlots : null;
    /// <summary>
    /// Only items lying on the ground, sorted by name, so assertions on several items don't depend
    /// on the order FindObjectsOfType returns them.
    /// </summary>
    static Item[] Ground() => Object.FindObjectsOfType<Item>().Where(i => i.itemState == ItemState.Ground).OrderBy(i => i.name).ToArray();
    /// <summary>
    /// Looked up by name on each use, so after the HUD slot is destroyed and rebuilt this finds the
    /// new one.
    /// </summary>
    static InventoryItemUI FannyUI => GameObject.Find("DoubleUp_FannypackSlot").GetComponent<InventoryItemUI>();
    static Vector2 Size(Component c) => ((RectTransform)c.transform).sizeDelta;

    /// <summary>
    /// Gives the slot a fresh bag entry and fills its slots from index 0 upward, in the order
    /// given, each item with a new Guid. The remaining slots stay empty.
    /// </summary>
    static void Fill(ItemSlot bagSlot, params string[] names)
    {
        var bag = bagSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
        for (int i = 0; i < names.Length; i++) bag.itemSlots[i].SetItem(Prefab(names[i]), new ItemInstanceData(Guid.NewGuid()));
    }

    /// <summary>
    /// Serializes the slots together with the player's backpack and temp slots, in the same form
    /// the sync RPC carries.
    /// </summary>
    static byte[] Payload(ItemSlot[] slots, Player p) =>
        IBinarySerializable.ToManagedArray(new InventorySyncData(slots, p.backpackSlot, p.tempFullSlot));

    /// <summary>
    /// The forced flag decides whether the master accepts the sync: unforced ones are dropped,
    /// forced ones applied (see the slot-5 sync test).
    /// </summary>
    static void Sync(Player from, byte[] payload, bool forced) =>
        from.GetComponent<PhotonView>().RPC("SyncInventoryRPC", RpcTarget.Others, payload, forced);

    // The bag panel's swap event, as a client's panel raises it.
    static void Swap(byte a, byte b) =>
        PhotonNetwork.RaiseEvent(173, new object[] { a, b, Vector3.zero }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);

    /// <summary>
    /// First throws if no part has that name, which fails the test at the lookup.
    /// </summary>
    static Transform PanelPart(string name) =>
        GameObject.Find("DoubleUp_WheelHotbarCanvas").GetComponentsInChildren<Transform>().First(t => t.name == name);

    /// <summary>
    /// Bag slot i is wheel slice i + 1.
    /// </summary>
    static Transform BagSlot(int i) => GUIManager.instance.backpackWheel.slices[i + 1].image.transform;

    /// <summary>
    /// Invariant formatting keeps a point as the decimal separator whatever the machine's culture,
    /// so the host can parse the line.
    /// </summary>
    static string MouseAt(Vector2 point) => FormattableString.Invariant($"mouse {point.x} {point.y}");
    static string MouseAt(Transform t) => MouseAt(Host.OnScreen(t).centre);
    /// <summary>
    /// A click presses and releases at one point; a drag moves the mouse between press and release.
    /// </summary>
    void Click(Transform t) => Run(MouseAt(t), "left down", "left up");
    void Drag(Transform from, Transform to) => Run(MouseAt(from), "left down", MouseAt(to), "left up");

    [Fact]
    public void LoadBindsTheSettingsPatchesAndMakesTheKeptBagPanel()
    {
        // SpawnTestPacks from the config file, the rest their defaults.
        Assert.Equal((0.5f, 0.7f, 0f, true), (DoubleUp.PackWeightMultiplier.Value, DoubleUp.ContentsWeightMultiplier.Value,
            DoubleUp.WheelHotbarOffset.Value, DoubleUp.SpawnTestPacks.Value));
        // Counts only the methods patched under the plug-in's own Harmony id.
        Assert.Equal(20, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("zenvimex.peak.doubleup")));
        var panel = GameObject.Find("DoubleUp_BagPanel");
        Assert.NotNull(panel.GetComponent<BagPanel>());
        // Kept outside the game scenes and hidden, so the panel object survives scene loads.
        Assert.Equal((HideFlags.HideAndDontSave, "DontDestroyOnLoad"), (panel.hideFlags, panel.scene.name));
        Assert.Contains("Double Up loaded", log.ToString());
    }

    [Fact]
    public void ExampleShowsAPickedUpFannyPackOnBothClientsAndReportsUnknownLines()
    {
        // Run returns the host's reply, so unknown input can be checked as text.
        Assert.Equal("unknown line: jump", host.Run("jump"));
        Run("pickup Fannypack");
        var shown = host.Run("show");
        Assert.Contains("slot 5: Fannypack", shown);
        Assert.Contains("other client's copy, slot 5: Fannypack", shown);
    }

    [Fact]
    public void Slot5IsEachPlayersOwnAndAFannyPackFitsWhileItIsEmpty()
    {
        // The same slot object on every call, but a separate one for the other client's copy of
        // the player.
        Assert.Same(P.GetItemSlot(4), P.GetItemSlot(4));
        Assert.NotSame(P.GetItemSlot(4), host.Copy.GetItemSlot(4));
        // These pickups fill the three item slots and the backpack slot. Slot 5 then takes a fanny
        // pack but nothing else.
        Run("pickup Rope", "pickup Apple", "pickup Rope", "pickup Backpack");
        Assert.False(P.HasEmptySlot(Prefab("Apple").itemID));
        Assert.True(P.HasEmptySlot(Prefab("Fannypack").itemID));
        Run("pickup Fannypack");
        Assert.Equal("Fannypack", Name(P.GetItemSlot(4)));
        Assert.False(P.HasEmptySlot(Prefab("Fannypack").itemID));
    }

    [Fact]
    public void EmptyBagSlotsAreNeverEquipped()
    {
        Run("pickup Rope", "pickup Apple", "pickup Rope");
        // With nothing selected, scrolling down lands on slot 0. Scrolling up from there wraps to
        // slot 2 and skips the empty backpack slot and slot 5.
        Run("scroll down");
        Assert.Equal(0, Selected);
        Run("scroll up");
        Assert.Equal(2, Selected);
        // Keys for the empty bag slots leave the selection where it was.
        Run("key 4", "key 5");
        Assert.Equal(2, Selected);
    }

    [Fact]
    public void MasterPutsAFannyPackIntoSlot5AndSendsTheInventory()
    {
        // The character is set to carry itself, so the carry weight isn't zero.
        host.Local.data.carriedPlayer = host.Local;
        Run("pickup Fannypack");
        var slot = P.GetItemSlot(4);
        Assert.Equal("Fannypack", Name(slot));
        // The instance data registered under the slot's guid is the very object held in the slot.
        Assert.True(ItemInstanceDataHandler.TryGetInstanceData(slot.data.guid, out var data) && data == slot.data);
        Assert.Equal("Fannypack", Name(host.Copy.GetItemSlot(4)));
        // Only the carry weight is refreshed: the pack is not equipped.
        Assert.Equal(-1, Selected);
        Assert.Equal(0.2f, Weight);
    }

    [Fact]
    public void OtherwiseTheGamePlacesTheFannyPack()
    {
        // The second pack finds slot 5 taken and goes to the backpack slot.
        Run("pickup Fannypack", "pickup Fannypack");
        Assert.Equal("Fannypack", Name(P.backpackSlot));
        P.backpackSlot.EmptyOut();
        P.GetItemSlot(4).EmptyOut();
        // Picking up as a non-master client leaves placement to the game, which uses the backpack
        // slot even though slot 5 is empty.
        PhotonNetwork.RunAs(Host.Other, () => host.Run("pickup Fannypack"));
        Assert.Equal("Fannypack", Name(P.backpackSlot));
        Assert.True(P.GetItemSlot(4).IsEmpty());
    }

    [Fact]
    public void Slot5ArrivesOnTheOtherClientWithItsBagContents()
    {
        Run("pickup Fannypack");
        var fanny = P.GetItemSlot(4);
        // The bag contents are added directly, and the next pickup carries them to the other
        // client in the sync.
        Fill(fanny, "Apple", "Rope");
        Run("pickup Lantern");
        var there = host.Copy.GetItemSlot(4);
        Assert.Equal(fanny.data.guid, there.data.guid);
        // Same guid on the other side, but its own data object, built from the payload.
        Assert.NotSame(fanny.data, there.data);
        Assert.Equal(new[] { "Apple", "Rope", null, null }, Bag(there).Select(Name));
        Assert.Equal("Lantern", Name(host.Copy.itemSlots[0]));
    }

    [Fact]
    public void NoItemEmptiesSlot5AndAMasterDropsAnUnforcedSync()
    {
        Run("pickup Fannypack");
        P.GetItemSlot(4).EmptyOut();
        // Any later sync carries the now-empty slot 5 across.
        Run("pickup Apple");
        Assert.True(host.Copy.GetItemSlot(4).IsEmpty());

        Run("pickup Fannypack");
        var copy = host.Copy;
        PhotonNetwork.RunAs(Host.Other, () =>
        {
            copy.GetItemSlot(4).EmptyOut();
            // An unforced sync from a non-master client must not empty the master's slot 5. The
            // forced one below does.
            Sync(copy, Payload(copy.itemSlots, copy), false);
        });
        Assert.Equal("Fannypack", Name(P.GetItemSlot(4)));
        PhotonNetwork.RunAs(Host.Other, () => Sync(copy, Payload(copy.itemSlots, copy), true));
        Assert.True(P.GetItemSlot(4).IsEmpty());
    }

    [Fact]
    public void APayloadWithoutTheSlot5FieldWarnsAndLeavesSlot5()
    {
        Run("pickup Fannypack");
        // Not the player's own slot array: slot 5 goes as the two-byte NoItem marker, cut off here.
        var full = Payload(P.itemSlots.ToArray(), P);
        // The last two bytes are cut, so the payload ends before the slot-5 field.
        Sync(P, full.Take(full.Length - 2).ToArray(), false);
        Assert.Contains("[DoubleUp] no fanny slot data in inventory sync", log.ToString());
        Assert.Equal("Fannypack", Name(host.Copy.GetItemSlot(4)));
    }

    [Fact]
    public void WeightCountsBothBagsAndTheirContentsWithTheMultipliers()
    {
        Run("pickup Rope", "pickup Backpack", "pickup Fannypack");
        Fill(P.backpackSlot, "Apple", "Rope");
        Fill(P.GetItemSlot(4), "Apple");
        // The temp slot counts toward weight even with null instance data.
        P.tempFullSlot.SetItem(Prefab("Lantern"), null);
        var stuck = new GameObject("Stuck").AddComponent<StickyItemComponent>();
        stuck.stuckToCharacter = host.Local;
        stuck.addWeightToStuckPlayer = 2f;
        Run("carry on");
        // The weight was already taken by "carry on", so the stuck object only has to exist until
        // then.
        Object.Destroy(stuck.gameObject);
        // Rope 3 + 0.7 x contents (1 + 3 + 1) + 0.5 x bags (2 + 1) + Lantern 2 + carrying 8 + stuck 2 = 20
        Assert.Equal(0.5, Weight, 5);
    }

    [Fact]
    public void Key5EquipsSlot5AndPutsItAway()
    {
        Run("pickup Fannypack", "key 5");
        Assert.Equal(4, Selected);
        Assert.Equal("Fannypack", host.Local.data.currentItem.name);
        Run("key 5");
        Assert.Equal(-1, Selected);
        Assert.Null(host.Local.data.currentItem);
    }

    [Fact]
    public void Key5DoesNothingWhileSwitchingIsNotAllowed()
    {
        Run("pickup Apple", "pickup Fannypack");
        var d = host.Local.data;
        var input = host.Local.input;
        var sticky = new GameObject("Sticky").AddComponent<StickyItemComponent>();
        // The lock is set through reflection, as a property the test can't assign directly.
        var locked = Traverse.Create(Items).Property("lockedFromSwitching");
        // Each pair turns one blocking condition on and back off, so each case is tried alone with
        // the apple still in hand in slot 0.
        var blocks = new (Action on, Action off)[]
        {
            (() => input.itemSwitchBlocked = true, () => input.itemSwitchBlocked = false),
            (() => d.fullyConscious = false, () => d.fullyConscious = true),
            (() => d.isClimbing = true, () => d.isClimbing = false),
            (() => d.isRopeClimbing = true, () => d.isRopeClimbing = false),
            (() => d.currentStickyItem = sticky, () => d.currentStickyItem = null),
            (() => d.currentItem.progress = 0.5f, () => d.currentItem.progress = 0f),
            (() => GUIManager.InPauseMenu = true, () => GUIManager.InPauseMenu = false),
            (() => locked.SetValue(true), () => locked.SetValue(false)),
        };
        foreach (var (on, off) in blocks)
        {
            on();
            Run("key 5");
            // Key 5 must leave the apple selected while the condition holds.
            Assert.Equal(0, Selected);
            off();
        }
        // The sticky object is made once and shared by one case, so it is destroyed only after the
        // loop.
        Object.Destroy(sticky.gameObject);
    }

    [Fact]
    public void PassingOutPutsSlot5AwayAndDropAllDropsItAboveTheCharacter()
    {
        // Passing out puts the pack back in slot 5 instead of dropping it.
        Run("pickup Fannypack", "key 5", "passout");
        Assert.Equal(-1, Selected);
        Assert.Equal("Fannypack", Name(P.GetItemSlot(4)));
        Assert.Empty(Ground());
        Run("dropall");
        var bag = Assert.Single(Ground());
        // Dropped 2.5 units up from the character, who stands at the origin in this host.
        Assert.Equal(("Fannypack", new Vector3(0f, 2.5f, 0f)), (bag.name, bag.transform.position));
        Assert.True(P.GetItemSlot(4).IsEmpty());
    }

    [Fact]
    public void PassingOutWithAnotherItemInHandDropsThatItem()
    {
        // The apple picked up last is in hand, so passing out drops it and slot 5 keeps the pack.
        Run("pickup Fannypack", "pickup Apple", "passout");
        Assert.Equal("Apple", Assert.Single(Ground()).name);
        Assert.Equal("Fannypack", Name(P.GetItemSlot(4)));
    }

    [Fact]
    public void TestPacksAppearSideBySideAheadThreeSecondsIn()
    {
        // At 2.9 s nothing has spawned yet; by 3.1 s both packs have.
        Run("wait 2.9");
        Assert.Empty(Ground());
        Run("wait 0.2");
        // 0.5 either side of centre, 1.5 up and 1.5 ahead. Ground's sort by name puts Backpack
        // first.
        Assert.Equal(new[] { ("Backpack", new Vector3(-0.5f, 1.5f, 1.5f)), ("Fannypack", new Vector3(0.5f, 1.5f, 1.5f)) },
            Ground().Select(i => (i.name, i.transform.position)));
    }

    [Fact]
    public void TestPacksComeOnlyFromTheMasterAndOncePerCharacter()
    {
        // A non-master client spawns nothing in four seconds.
        PhotonNetwork.RunAs(Host.Other, () => host.Run("wait 4"));
        Assert.Empty(Ground());
        // Eight seconds in all on the master still gives only one pair.
        Run("wait 4", "wait 4");
        Assert.Equal(2, Ground().Length);
    }

    [Fact]
    public void Slot5HudStandsRightOfTheBackpackSlotAndGrowsWhileSelected()
    {
        var row = (RectTransform)GUIManager.instance.backpack.transform.parent;
        Run("show", "show");
        var ui = FannyUI;
        // The HUD slot is placed by hand instead of by the row's layout group, and its key label
        // reads 5.
        Assert.True(ui.GetComponent<LayoutElement>().ignoreLayout);
        Assert.Equal("5", ui.gameObject.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Key").text);
        // One slot plus spacing (60 + 10) right of the backpack slot, on a canvas scaled 1.5.
        var offset = Host.OnScreen(ui.transform).centre - Host.OnScreen(GUIManager.instance.backpack.transform).centre;
        Assert.Equal((105.0, 0.0), (Math.Round(offset.x, 3), Math.Round(offset.y, 3)));
        // The row sits at -35, half of the 70-unit slot-plus-spacing step, and is back there after
        // the select and deselect below.
        Assert.Equal(-35f, row.anchoredPosition.x);

        Run("pickup Fannypack", "key 5", "wait 0.5");
        // Selected, the HUD slot grows to 72 wide, 1.2 times its resting 60.
        Assert.Equal(72.0, Size(ui).x, 3);
        Assert.True(ui.fill.enabled && ui.nameText.enabled);
        Run("key 5", "wait 0.5");
        Assert.Equal(60.0, Size(ui).x, 3);
        Assert.False(ui.fill.enabled);
        Assert.Equal(-35f, row.anchoredPosition.x);
    }

    [Fact]
    public void Slot5HudIsBuiltAgainWhenDestroyedAndSkipsTheGamesSelection()
    {
        var row = (RectTransform)GUIManager.instance.backpack.transform.parent;
        Run("show");
        Object.Destroy(FannyUI.gameObject);
        Run("show");
        Assert.Equal(-35f, row.anchoredPosition.x);
        // The game's own selection call must not resize the HUD slot (still 60), while the
        // backpack slot grows to 72 as usual.
        FannyUI.SetSelected(true);
        GUIManager.instance.backpack.SetSelected(true);
        Assert.Equal((60f, 72.0), (Size(FannyUI).x, Math.Round(Size(GUIManager.instance.backpack).x, 3)));
    }

    [Fact]
    public void EmptyBagSlotsShowGhostsAndSlot5ShowsItsBagWhileCarrying()
    {
        Run("show");
        var backpack = GUIManager.instance.backpack;
        // An empty bag slot shows its bag's icon as a faint ghost at alpha 0.22.
        Assert.Equal(("Backpack", 0.22f, true), (backpack.icon.texture.name, backpack.icon.color.a, backpack.icon.enabled));
        Assert.Equal(("Fannypack", 0.22f, true), (FannyUI.icon.texture.name, FannyUI.icon.color.a, FannyUI.icon.enabled));
        Run("pickup Fannypack", "carry on");
        Assert.Equal(("Fannypack", 1f, true), (FannyUI.icon.texture.name, FannyUI.icon.color.a, FannyUI.icon.enabled));
        // While carrying, the backpack slot shows the carried player's name with its icon hidden,
        // but slot 5 still shows its pack at full alpha.
        Assert.Equal(("Scout", false), (backpack.nameText.text, backpack.icon.enabled));
    }

    [Fact]
    public void RightClickWithAWornBagInHandOpensThePanel()
    {
        // The second backpack ends up in hand and isn't worn, so right-click there doesn't open
        // the panel. Key 4 equips the worn one and then it does.
        Run("pickup Backpack", "pickup Backpack", "right");
        Assert.False(BagPanel.IsOpen);
        Run("key 4", "right");
        Assert.True(BagPanel.IsOpen);
        var gui = GUIManager.instance;
        Assert.True(gui.windowShowingCursor && gui.windowBlockingInput);
        Run("mouse 900 500");
        // Mouse movement doesn't turn the view while the panel holds the cursor.
        Assert.Equal(Vector2.zero, host.Local.input.lookInput);
        Run("wait 1");
        // A second later the panel and the game's bag wheel are both still open.
        Assert.True(BagPanel.IsOpen && gui.backpackWheel.gameObject.activeSelf);
    }

    [Fact]
    public void PanelClosesOnEscapeRightClickWheelShutOrBagChange()
    {
        Run("pickup Fannypack");
        var closers = new Action[]
        {
            () => Run("esc"), () => Run("right"),
            () => GUIManager.instance.CloseBackpackWheel(), () => Items.EquipSlot(Optionable<byte>.None),
        };
        // Each closer is tried from a freshly opened panel. The panel's state is read after the
        // next frame ("show").
        foreach (var close in closers)
        {
            Run("key 5", "right");
            Assert.True(BagPanel.IsOpen);
            close();
            Run("show");
            Assert.False(BagPanel.IsOpen);
            // Put the pack away so the next round's key 5 equips it again instead of putting it
            // away.
            Items.EquipSlot(Optionable<byte>.None);
        }
    }

    [Fact]
    public void ClicksMoveAnItemIntoTheBagAndADragMovesItBack()
    {
        Run("pickup Rope", "pickup Backpack", "right");
        // First click picks the item slot, second click picks the target bag slot.
        Click(PanelPart("Slot1"));
        Click(BagSlot(0));
        Assert.True(P.itemSlots[0].IsEmpty());
        Assert.Equal("Rope", Name(Bag(P.backpackSlot)[0]));
        // Rope 3 at 0.7 plus the backpack 2 at 0.5 is 3.1 units, times 0.025 = 0.0775.
        Assert.Equal(0.025 * (0.7 * 3 + 0.5 * 2), Weight, 5);
        Drag(BagSlot(0), PanelPart("Slot1"));
        Assert.Equal("Rope", Name(P.itemSlots[0]));
        Assert.True(Bag(P.backpackSlot)[0].IsEmpty());
        // Past the icon ring, the slice the wheel has chosen in the mouse's direction.
        var centre = new Vector2(Screen.width, Screen.height) * 0.5f;
        // The point from screen centre toward bag slot 1, stretched to 2.5 times that distance.
        var past = centre + (Host.OnScreen(BagSlot(1)).centre - centre) * 2.5f;
        Click(PanelPart("Slot1"));
        Run(MouseAt(past), "left down", "left up");
        Assert.Equal("Rope", Name(Bag(P.backpackSlot)[1]));
    }

    [Fact]
    public void SwapsKeepTheBagRules()
    {
        Run("pickup Lantern", "pickup Backpack", "pickup Backpack", "pickup Apple", "pickup Fannypack");
        // Slot 3 (the worn backpack) is in hand, so the apple in slot 2 isn't.
        Items.EquipSlot(Optionable<byte>.Some(3));
        Swap(0, 30); // not allowed in bags
        Swap(1, 30); // a bag
        Swap(2, 42); // past the fanny pack's two slots
        // Sent by another client, the swap must not move this player's items.
        PhotonNetwork.RunAs(Host.Other, () => Swap(2, 40)); // another client's player
        Items.EquipSlot(Optionable<byte>.Some(2));
        // The apple is now in hand, so this swap is refused too, and the 255 target below moves
        // nothing and drops nothing.
        Swap(2, 40); // the item in hand
        Swap(2, 255);
        // None of the refused swaps changed the item row or put anything on the ground.
        Assert.Equal(new[] { "Lantern", "Backpack", "Apple" }, P.itemSlots.Select(Name));
        Assert.Empty(Ground());
        Items.EquipSlot(Optionable<byte>.Some(3));
        // With the apple no longer held, moving it to 41 puts it in the fanny pack's second slot.
        Swap(2, 41);
        Assert.Equal("Apple", Name(Bag(P.GetItemSlot(4))[1]));
    }

    [Fact]
    public void AnItemClickedOntoTheDropBoxLandsAheadUnlessItCannotBeDropped()
    {
        Run("pickup Rope", "pickup Passport", "pickup Backpack", "right");
        var data = P.itemSlots[0].data;
        Click(PanelPart("Slot1"));
        Click(PanelPart("DropBox"));
        var rope = Assert.Single(Ground());
        // 0.8 ahead of the character's centre and 0.3 up.
        var ahead = host.Local.Center + new Vector3(0f, 0f, 0.8f) + Vector3.up * 0.3f;
        // The grounded rope keeps the same instance data it had in the slot.
        Assert.Equal(("Rope", ahead, data), (rope.name, rope.transform.position, rope.data));
        Assert.True(P.itemSlots[0].IsEmpty());
        Click(PanelPart("Slot2"));
        Click(PanelPart("DropBox"));
        // The passport can't be dropped, so it stays in its slot and the rope remains the only
        // item on the ground.
        Assert.Equal("Passport", Name(P.itemSlots[1]));
        Assert.Single(Ground());
    }
}
