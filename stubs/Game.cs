// Stand-in for the game the plug-in is loaded into: its inventory (three hotbar slots, the
// backpack slot 3 and the temporary slot 250), item database and instance data, the inventory
// sync payload, characters with their input, items and afflictions, and the HUD with its
// hotbar and bag wheel. Plain forms of the game's code, enough for the plug-in's jobs to run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
    }

    public class SingletonAsset<T> : UnityEngine.Object where T : SingletonAsset<T>, new()
    {
        static T instance;
        public static T Instance => instance ??= new T();
    }
}

namespace Zorro.Core.Serizalization
{
    public class BinarySerializer
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public BinarySerializer() { writer = new BinaryWriter(stream); }
        public void WriteByte(byte value) => writer.Write(value);
        public void WriteUshort(ushort value) => writer.Write(value);
        public void WriteGuid(Guid value) => writer.Write(value.ToByteArray());
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    // Reading past the end throws.
    public class BinaryDeserializer
    {
        readonly BinaryReader reader;
        public BinaryDeserializer(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public byte ReadByte() => reader.ReadByte();
        public ushort ReadUShort() => reader.ReadUInt16();
        public Guid ReadGuid() => new Guid(reader.ReadBytes(16));
    }

    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            var serializer = new BinarySerializer();
            value.Serialize(serializer);
            return serializer.ToArray();
        }

        static T GetFromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            var value = new T();
            value.Deserialize(new BinaryDeserializer(data));
            return value;
        }
    }
}

// ---- items and their data ----

public enum ItemState { Ground, Held }

public class ItemUIData
{
    public string itemName;
    public Texture icon;
    public bool canBackpack = true, canDrop = true;
    public Texture GetIcon() => icon;
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public int CarryWeight;
    public ItemUIData UIData;
    public ItemInstanceData data;
    public float progress;
    public ItemState itemState;

    void SetItemInstanceDataRPC(ItemInstanceData instanceData) => data = instanceData;
}

public class Backpack : Item
{
    public int slotCount;
    public BackpackSlot.BackpackType backpackType;
}

// Drawing the bag and its pockets belongs to the renderer, which is not here.
public class BackpackVisuals : MonoBehaviour
{
    public void RefreshVisuals() { }
    public void RefreshPocketBehaviors(Player player) { }
}

public struct BackpackReference
{
    public Item item;
    public static BackpackReference GetFromBackpackItem(Item item) => new BackpackReference { item = item };

    public BackpackData GetData() =>
        item.data != null && item.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData d) ? d : null;
}

public static class ItemDatabase
{
    static List<Item> items;

    static List<Item> Items
    {
        get
        {
            if (items != null) return items;
            items = new List<Item>
            {
                Bag("Backpack", 2, 4, BackpackSlot.BackpackType.Normal),
                Bag("Fannypack", 1, 2, BackpackSlot.BackpackType.Fanny),
                Make<Item>("Rope", 3),
                Make<Item>("Apple", 1),
                Make<Item>("Lantern", 2, canBackpack: false),
                Make<Item>("Passport", 0, canDrop: false),
            };
            for (int i = 0; i < items.Count; i++) items[i].itemID = (ushort)i;
            return items;
        }
    }

    // A prefab: kept out of play. Art is missing, so the icon is a blank texture.
    static T Make<T>(string name, int weight, bool canBackpack = true, bool canDrop = true) where T : Item
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var item = go.AddComponent<T>();
        item.CarryWeight = weight;
        item.UIData = new ItemUIData { itemName = name, icon = new Texture { name = name }, canBackpack = canBackpack, canDrop = canDrop };
        return item;
    }

    static Backpack Bag(string name, int weight, int slotCount, BackpackSlot.BackpackType type)
    {
        var bag = Make<Backpack>(name, weight);
        bag.slotCount = slotCount;
        bag.backpackType = type;
        bag.gameObject.AddComponent<BackpackVisuals>();
        return bag;
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = itemID < Items.Count ? Items[itemID] : null;
        return item != null;
    }

    public static bool TryGetItem(string name, out Item item)
    {
        item = Items.FirstOrDefault(i => i.name == name);
        return item != null;
    }
}

public enum DataEntryKey : byte { BackpackData }

public abstract class DataEntry
{
    public abstract void Serialize(BinarySerializer serializer);
    public abstract void Deserialize(BinaryDeserializer deserializer);
}

public class BackpackData : DataEntry
{
    public ItemSlot[] itemSlots = Enumerable.Range(0, 4).Select(i => new ItemSlot((byte)i)).ToArray();

    // The contents travel in the inventory sync form.
    public override void Serialize(BinarySerializer serializer) => new InventorySyncData(itemSlots, null, null).Serialize(serializer);

    public override void Deserialize(BinaryDeserializer deserializer)
    {
        var contents = default(InventorySyncData);
        contents.Deserialize(deserializer);
        for (int i = 0; i < itemSlots.Length; i++) contents.slots[i].ApplyTo(itemSlots[i]);
    }
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntry> data = new Dictionary<DataEntryKey, DataEntry>();
    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T entry) where T : DataEntry
    {
        entry = data.TryGetValue(key, out var e) ? e as T : null;
        return entry != null;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntry, new()
    {
        var entry = new T();
        data[key] = entry;
        return entry;
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteByte((byte)data.Count);
        foreach (var entry in data)
        {
            serializer.WriteByte((byte)entry.Key);
            entry.Value.Serialize(serializer);
        }
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        for (int n = deserializer.ReadByte(); n > 0; n--)
        {
            var key = (DataEntryKey)deserializer.ReadByte();
            // BackpackData is the only kind of entry.
            if (!data.TryGetValue(key, out var entry)) data[key] = entry = new BackpackData();
            entry.Deserialize(deserializer);
        }
    }
}

public static class ItemInstanceDataHandler
{
    // Each client of the room keeps its own instance data.
    static readonly Dictionary<object, Dictionary<Guid, ItemInstanceData>> stores = new Dictionary<object, Dictionary<Guid, ItemInstanceData>>();

    static Dictionary<Guid, ItemInstanceData> Store
    {
        get
        {
            object client = PhotonNetwork.NetworkingClient ?? (object)stores;
            if (!stores.TryGetValue(client, out var store)) stores[client] = store = new Dictionary<Guid, ItemInstanceData>();
            return store;
        }
    }

    public static void AddInstanceData(ItemInstanceData data) => Store[data.guid] = data;
    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData data) => Store.TryGetValue(guid, out data);
}

// ---- the inventory ----

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public Player player;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }
    public bool IsEmpty() => prefab == null;
    public void SetItem(Item item, ItemInstanceData instanceData) { prefab = item; data = instanceData; }
    public void EmptyOut() { prefab = null; data = null; }
    public string GetPrefabName() => prefab != null ? prefab.name : "";
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Normal, Fanny }
    public BackpackType backpackType;
    public BackpackSlot(byte slotID) : base(slotID) { }
}

public struct InventorySyncData : IBinarySerializable
{
    const ushort NoItem = ushort.MaxValue;

    public struct SlotData
    {
        public ushort itemID;
        public ItemInstanceData data;

        public SlotData(ItemSlot slot)
        {
            itemID = slot == null || slot.IsEmpty() ? NoItem : slot.prefab.itemID;
            data = slot?.data;
        }

        public void Serialize(BinarySerializer serializer)
        {
            serializer.WriteUshort(itemID);
            if (itemID == NoItem) return;
            serializer.WriteGuid(data.guid);
            data.Serialize(serializer);
        }

        // Instance data this client already knows by guid is updated in place.
        public static SlotData Read(BinaryDeserializer deserializer)
        {
            var slot = new SlotData { itemID = deserializer.ReadUShort() };
            if (slot.itemID == NoItem) return slot;
            var guid = deserializer.ReadGuid();
            if (!ItemInstanceDataHandler.TryGetInstanceData(guid, out slot.data))
                ItemInstanceDataHandler.AddInstanceData(slot.data = new ItemInstanceData(guid));
            slot.data.Deserialize(deserializer);
            return slot;
        }

        public void ApplyTo(ItemSlot slot)
        {
            if (itemID != NoItem && ItemDatabase.TryGetItem(itemID, out var item)) slot.SetItem(item, data);
            else slot.EmptyOut();
        }
    }

    public SlotData[] slots;
    public SlotData backpackSlot, tempSlot;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempSlot)
    {
        this.slots = slots.Select(s => new SlotData(s)).ToArray();
        this.backpackSlot = new SlotData(backpackSlot);
        this.tempSlot = new SlotData(tempSlot);
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteByte((byte)slots.Length);
        foreach (var slot in slots) slot.Serialize(serializer);
        backpackSlot.Serialize(serializer);
        tempSlot.Serialize(serializer);
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        slots = new SlotData[deserializer.ReadByte()];
        for (int i = 0; i < slots.Length; i++) slots[i] = SlotData.Read(deserializer);
        backpackSlot = SlotData.Read(deserializer);
        tempSlot = SlotData.Read(deserializer);
    }
}

public class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
    public Character character;
    PhotonView view;
    Action<ItemSlot[]> itemsChangedAction;

    void Awake()
    {
        view = GetComponent<PhotonView>();
        itemSlots = Enumerable.Range(0, 3).Select(i => new ItemSlot((byte)i) { player = this }).ToArray();
        backpackSlot = new BackpackSlot(3) { player = this };
        tempFullSlot = new ItemSlot(250) { player = this };
    }

    public ItemSlot GetItemSlot(byte slotID) =>
        slotID < itemSlots.Length ? itemSlots[slotID] : slotID == 3 ? backpackSlot : slotID == 250 ? tempFullSlot : null;

    // A bag goes into the empty backpack slot, anything else into the first empty hotbar slot.
    ItemSlot FreeSlot(Item item) =>
        item is Backpack && backpackSlot.IsEmpty() ? backpackSlot : itemSlots.FirstOrDefault(s => s.IsEmpty());

    public bool HasEmptySlot(ushort itemID) => ItemDatabase.TryGetItem(itemID, out var item) && FreeSlot(item) != null;

    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out var item) || (slot = FreeSlot(item)) == null) return false;
        if (instanceData == null) ItemInstanceDataHandler.AddInstanceData(instanceData = new ItemInstanceData(Guid.NewGuid()));
        slot.SetItem(item, instanceData);
        itemsChangedAction?.Invoke(itemSlots);
        var payload = IBinarySerializable.ToManagedArray(new InventorySyncData(itemSlots, backpackSlot, tempFullSlot));
        view.RPC("SyncInventoryRPC", RpcTarget.Others, payload, false);
        return true;
    }

    // The master reads every payload but applies only forced ones.
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        var inventory = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
        if (PhotonNetwork.IsMasterClient && !forceSync) return;
        for (int i = 0; i < itemSlots.Length; i++) inventory.slots[i].ApplyTo(itemSlots[i]);
        inventory.backpackSlot.ApplyTo(backpackSlot);
        inventory.tempSlot.ApplyTo(tempFullSlot);
        itemsChangedAction?.Invoke(itemSlots);
    }
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters() => Character.AllCharacters;
}

// ---- characters ----

public class CharacterData
{
    public bool fullyConscious = true, isClimbing, isRopeClimbing;
    public StickyItemComponent currentStickyItem;
    public Item currentItem;
    public Character carriedPlayer;
}

public class CharacterBackpackHandler { public BackpackVisuals activeBackpackVisuals; }

public class CharacterRefs
{
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterBackpackHandler backpackHandler = new CharacterBackpackHandler();
}

public class StickyItemComponent : MonoBehaviour
{
    public static readonly List<StickyItemComponent> ALL_STUCK_ITEMS = new List<StickyItemComponent>();
    public Character stuckToCharacter;
    public float addWeightToStuckPlayer;
    void Awake() => ALL_STUCK_ITEMS.Add(this);
}

public class Character : MonoBehaviour
{
    public static Character localCharacter, observedCharacter;
    internal static readonly List<Character> AllCharacters = new List<Character>();
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public Player player;
    public PhotonView photonView;
    float wakeAt;

    public bool IsLocal => this == localCharacter;
    public Vector3 Center => transform.position + Vector3.up;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        AllCharacters.Add(this);
    }

    void Update()
    {
        if (wakeAt > 0f && Time.time >= wakeAt)
        {
            data.fullyConscious = true;
            wakeAt = 0f;
        }
        if (IsLocal) input.Sample();
    }

    internal bool CanDoInput() => GUIManager.instance == null || !GUIManager.instance.windowBlockingInput;

    // Out for five seconds; what is in hand falls.
    public void PassOut()
    {
        data.fullyConscious = false;
        wakeAt = Time.time + 5f;
        refs.items.DropAllItems(false);
    }

    public void CarryPlayer(Character other)
    {
        data.carriedPlayer = other;
        refs.items.RefreshAllCharacterCarryWeight();
    }
}

public class CharacterInput : MonoBehaviour
{
    public static InputAction[] hotbarActions =
    {
        new InputAction(Keyboard.current.digit1Key), new InputAction(Keyboard.current.digit2Key),
        new InputAction(Keyboard.current.digit3Key), new InputAction(Keyboard.current.digit4Key),
    };

    public bool itemSwitchBlocked, selectSlotForwardWasPressed, selectSlotBackwardWasPressed, interactIsPressed;
    public Vector2 lookInput;

    void Awake() => GetComponent<Character>().input = this;

    // Scrolling down selects the next slot. A window that blocks input keeps it from the character.
    public void Sample()
    {
        bool open = GUIManager.instance == null || !GUIManager.instance.windowBlockingInput;
        float scroll = Mouse.current.scroll.ReadValue().y;
        selectSlotForwardWasPressed = open && scroll < 0f;
        selectSlotBackwardWasPressed = open && scroll > 0f;
        interactIsPressed = open && Keyboard.current.eKey.isPressed;
        lookInput = Mouse.current.delta.ReadValue();
    }
}

public class CharacterItems : MonoBehaviour
{
    Character character;
    PhotonView photonView;
    public Optionable<byte> currentSelectedSlot;
    internal bool lockedFromSwitching { get; set; }

    void Awake()
    {
        character = GetComponent<Character>();
        photonView = GetComponent<PhotonView>();
        character.refs.items = this;
    }

    void Update()
    {
        if (character.IsLocal) DoSwitching();
    }

    // Keys 1-4 pick slots 0-3; scrolling steps through them.
    void DoSwitching()
    {
        if (character.input.itemSwitchBlocked || lockedFromSwitching || !character.CanDoInput()) return;
        for (byte i = 0; i < CharacterInput.hotbarActions.Length; i++)
            if (CharacterInput.hotbarActions[i].WasPressedThisFrame())
            {
                EquipSlot(Optionable<byte>.Some(i));
                return;
            }
        int cur = currentSelectedSlot.IsSome && currentSelectedSlot.Value < 4 ? currentSelectedSlot.Value : 0;
        if (character.input.selectSlotForwardWasPressed) EquipSlot(Optionable<byte>.Some((byte)((cur + 1) % 4)));
        else if (character.input.selectSlotBackwardWasPressed) EquipSlot(Optionable<byte>.Some((byte)((cur + 3) % 4)));
    }

    // Selects the slot and puts its item in hand.
    public void EquipSlot(Optionable<byte> slotID)
    {
        if (character.data.currentItem != null) Destroy(character.data.currentItem.gameObject);
        character.data.currentItem = null;
        currentSelectedSlot = slotID;
        var slot = slotID.IsSome ? character.player.GetItemSlot(slotID.Value) : null;
        if (slot == null || slot.IsEmpty()) return;
        var held = Instantiate(slot.prefab.gameObject, transform).GetComponent<Item>();
        held.gameObject.SetActive(true);
        held.data = slot.data;
        held.itemState = ItemState.Held;
        character.data.currentItem = held;
    }

    // Drops what is in hand, or with includeAllSlots the hotbar and the backpack slot too.
    public void DropAllItems(bool includeAllSlots)
    {
        var held = currentSelectedSlot;
        EquipSlot(Optionable<byte>.None);
        var ids = includeAllSlots ? new byte[] { 0, 1, 2, 3 } : held.IsSome ? new[] { held.Value } : new byte[0];
        foreach (var id in ids)
            if (character.player.GetItemSlot(id)?.IsEmpty() == false)
                photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, id, character.Center + character.transform.forward);
    }

    void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (PhotonNetwork.IsMasterClient)
            PhotonNetwork.InstantiateItemRoom(slot.GetPrefabName(), spawnPosition, Quaternion.identity, true).GetComponent<Item>().data = slot.data;
        slot.EmptyOut();
        RefreshAllCharacterCarryWeight();
    }

    public void OnPickupAccepted(byte slotID)
    {
        RefreshAllCharacterCarryWeight();
        EquipSlot(Optionable<byte>.Some(slotID));
    }

    internal void RefreshAllCharacterCarryWeight()
    {
        foreach (var c in Character.AllCharacters)
            if (c != null && c.refs.afflictions != null) c.refs.afflictions.UpdateWeight();
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Weight }
    public Character character;
    readonly float[] currentStatuses = new float[1];

    void Awake()
    {
        character = GetComponent<Character>();
        character.refs.afflictions = this;
    }

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus) => currentStatuses[(int)type] = amount;

    // Everything carried, at full weight, and 8 for a carried player.
    internal void UpdateWeight()
    {
        var p = character.player;
        if (p == null) return;
        float weight = p.itemSlots.Append(p.backpackSlot).Append(p.tempFullSlot).Where(s => !s.IsEmpty()).Sum(s => s.prefab.CarryWeight);
        if (character.data.carriedPlayer != null) weight += 8f;
        SetStatus(STATUSTYPE.Weight, 0.025f * weight, true);
    }
}

// ---- the HUD ----

public class InputSpriteData : SingletonAsset<InputSpriteData>
{
    public enum InputAction { BackpackSlot }

    // Sprite tags by key path. The sprite art is missing here, so there are none.
    readonly Dictionary<string, string> spriteTags = new Dictionary<string, string>();
    public string GetSpriteTagFromInputPathKeyboard(string path) => spriteTags.TryGetValue(path, out var tag) ? tag : null;
}

// Writes the key of its action (BackpackSlot: key 4) on its label every frame.
public class InputIcon : MonoBehaviour
{
    public InputSpriteData.InputAction action;

    void Update()
    {
        var label = GetComponent<TMP_Text>();
        if (label != null) label.text = SingletonAsset<InputSpriteData>.Instance.GetSpriteTagFromInputPathKeyboard("<Keyboard>/4") ?? "4";
    }
}

public class InventoryItemUI : MonoBehaviour
{
    public RawImage icon;
    public Image fill;
    public TextMeshProUGUI nameText;
    internal bool isBackpackSlot;
    Vector2 startingSizeDelta;

    void Awake() => startingSizeDelta = ((RectTransform)transform).sizeDelta;

    // The backpack slot shows the carried player, who rides on the back, in place of its item.
    public void SetItem(ItemSlot slot)
    {
        var carried = isBackpackSlot && Character.observedCharacter != null ? Character.observedCharacter.data.carriedPlayer : null;
        bool shown = carried == null && slot != null && !slot.IsEmpty();
        icon.enabled = shown;
        if (shown)
        {
            icon.texture = slot.prefab.UIData.GetIcon();
            icon.color = Color.white;
        }
        nameText.text = carried != null ? carried.name : shown ? slot.prefab.UIData.itemName : "";
    }

    public void SetSelected(bool selected)
    {
        ((RectTransform)transform).sizeDelta = startingSizeDelta * (selected ? 1.2f : 1f);
        fill.enabled = selected;
        nameText.enabled = selected;
    }
}

public class BackpackWheelSlice : MonoBehaviour
{
    public struct SliceData
    {
        public bool isBackpackWear, stashSlice, jetpackFuelSlice;
        public byte backpackSlot;
    }

    public SliceData data;
    public RawImage image;
    public bool isBackpackWear => data.isBackpackWear;
    public bool stashSlice => data.stashSlice;
    public bool jetpackFuelSlice => data.jetpackFuelSlice;
    public byte backpackSlot => data.backpackSlot;
}

public class BackpackWheel : MonoBehaviour
{
    const float Radius = 150f, DeadZone = 40f;
    public BackpackWheelSlice[] slices = new BackpackWheelSlice[0];
    public Optionable<BackpackWheelSlice.SliceData> chosenSlice;
    public RawImage currentlyHeldItem;

    // A wear slice, then a slice for each bag slot, their icons on a ring round the centre.
    public void InitWheel(BackpackReference backpack, int slotCount, BackpackSlot.BackpackType type)
    {
        foreach (var s in slices)
            if (s != null) Destroy(s.gameObject);
        var contents = backpack.GetData();
        slices = new BackpackWheelSlice[slotCount + 1];
        for (int i = 0; i <= slotCount; i++)
        {
            var go = new GameObject("Slice" + i, typeof(RectTransform), typeof(BackpackWheelSlice));
            go.transform.SetParent(transform);
            ((RectTransform)go.transform).sizeDelta = Vector2.zero;
            var slice = slices[i] = go.GetComponent<BackpackWheelSlice>();
            slice.data = new BackpackWheelSlice.SliceData { isBackpackWear = i == 0, backpackSlot = (byte)(i - 1) };
            slice.image = new GameObject("Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            slice.image.transform.SetParent(go.transform);
            var rt = (RectTransform)slice.image.transform;
            double angle = Math.PI / 2 - 2 * Math.PI * i / (slotCount + 1);
            rt.sizeDelta = new Vector2(60f, 60f);
            rt.anchoredPosition = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * Radius;
            var item = i == 0 ? backpack.item : contents?.itemSlots[i - 1].prefab;
            slice.image.texture = item != null ? item.UIData.GetIcon() : null;
        }
    }

    // Closes once interact is let go; otherwise chooses the slice in the mouse's direction.
    void Update()
    {
        var c = Character.localCharacter;
        if (c == null || !c.input.interactIsPressed)
        {
            GUIManager.instance.CloseBackpackWheel();
            return;
        }
        var m = Mouse.current.position.ReadValue() - new Vector2(Screen.width, Screen.height) * 0.5f;
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
        float best = -2f;
        foreach (var s in slices)
        {
            if (s == null || !s.gameObject.activeSelf || m.magnitude < DeadZone) continue;
            var p = ((RectTransform)s.image.transform).anchoredPosition;
            float cos = (p.x * m.x + p.y * m.y) / (p.magnitude * m.magnitude);
            if (cos <= best) continue;
            best = cos;
            chosenSlice = Optionable<BackpackWheelSlice.SliceData>.Some(s.data);
        }
    }
}

public class GUIManager : MonoBehaviour
{
    const float SlotSize = 60f, Spacing = 10f;
    public static GUIManager instance;
    public static bool InPauseMenu;
    public InventoryItemUI[] items;
    public InventoryItemUI backpack;
    public BackpackWheel backpackWheel;
    public bool wheelActive;
    public bool windowShowingCursor { get; private set; }
    public bool windowBlockingInput { get; private set; }

    // The HUD: a canvas with the hotbar row (three slots, then the backpack slot with its key
    // label) at the bottom, and the bag wheel, shut, at the centre.
    void Awake()
    {
        instance = this;
        var canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform);
        canvas.GetComponent<Canvas>().scaleFactor = 1.5f;
        var row = (RectTransform)new GameObject("Hotbar", typeof(RectTransform), typeof(HorizontalLayoutGroup)).transform;
        row.SetParent(canvas.transform);
        row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, 0f);
        row.sizeDelta = new Vector2(4 * SlotSize + 3 * Spacing, SlotSize);
        row.anchoredPosition = new Vector2(0f, 20f);
        row.GetComponent<HorizontalLayoutGroup>().spacing = Spacing;
        items = Enumerable.Range(0, 3).Select(i => MakeSlot(row, i)).ToArray();
        backpack = MakeSlot(row, 3);
        backpack.isBackpackSlot = true;
        Child<TextMeshProUGUI>(backpack.transform, "Key").gameObject.AddComponent<InputIcon>().action = InputSpriteData.InputAction.BackpackSlot;

        var wheel = new GameObject("BackpackWheel", typeof(RectTransform), typeof(BackpackWheel));
        wheel.transform.SetParent(canvas.transform);
        backpackWheel = wheel.GetComponent<BackpackWheel>();
        backpackWheel.currentlyHeldItem = Child<RawImage>(wheel.transform, "Held");
        wheel.SetActive(false);
    }

    // Placed as the row's layout group places them: left to right, spacing apart.
    static InventoryItemUI MakeSlot(RectTransform row, int i)
    {
        var rt = (RectTransform)new GameObject("ItemSlot" + (i + 1), typeof(RectTransform)).transform;
        rt.SetParent(row);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(SlotSize, SlotSize);
        rt.anchoredPosition = new Vector2(SlotSize / 2 + i * (SlotSize + Spacing), -SlotSize / 2);
        var ui = rt.gameObject.AddComponent<InventoryItemUI>();
        ui.icon = Child<RawImage>(rt, "Icon");
        ui.fill = Child<Image>(rt, "Fill");
        ui.nameText = Child<TextMeshProUGUI>(rt, "Name");
        return ui;
    }

    static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go.GetComponent<T>();
    }

    void Update()
    {
        UpdateWindowStatus();
        UpdateItems();
    }

    void LateUpdate() { }

    void UpdateWindowStatus() => windowShowingCursor = windowBlockingInput = InPauseMenu;

    void UpdateItems()
    {
        var c = Character.observedCharacter;
        if (c == null || c.player == null) return;
        var selected = c.refs.items.currentSelectedSlot;
        var slots = items.Append(backpack).ToArray();
        for (byte i = 0; i < slots.Length; i++)
        {
            slots[i].SetItem(c.player.GetItemSlot(i));
            slots[i].SetSelected(selected.IsSome && selected.Value == i);
        }
    }

    public void OpenBackpackWheel(BackpackReference backpack, int slotCount, BackpackSlot.BackpackType type)
    {
        if (InPauseMenu) return;
        backpackWheel.gameObject.SetActive(true);
        backpackWheel.InitWheel(backpack, slotCount, type);
        wheelActive = true;
    }

    public void CloseBackpackWheel()
    {
        backpackWheel.gameObject.SetActive(false);
        wheelActive = false;
    }
}
