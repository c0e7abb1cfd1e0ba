// Stand-in for the game's own types that the plug-in touches: the vending machine, roach wallet,
// console, player, interaction and item types, level root and asset database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class ENV_VendingMachine : MonoBehaviour
{
    public Renderer meshRenderer;
    public VendingButton[] buttons = new VendingButton[0];
    public Transform spawnSpot;
    public List<Purchase> purchaseList = new List<Purchase>();
    public bool randomGeneration;
    public bool fillFromPurchaseListInOrder;
    public bool ignoreRequirements;
    public string vendorId = "";
    public Color availableColor = Color.white;
    public Color unaffordableColor = Color.grey;
    public Sprite destroyedButtonSprite;
    public int destroyedMaterialIndex;
    // Private as in the game; the plug-in reads them through field refs, tests set them by
    // reflection.
#pragma warning disable CS0649
    private bool dead;
    private bool isBlocked;
#pragma warning restore CS0649

    [Serializable]
    public class Purchase
    {
        public string name;
        public Item_Object itemObject;
        public List<GameObject> spawnAssets = new List<GameObject>();
        public SpawnSettings spawnSettings = new SpawnSettings();
        public Sprite purchaseSprite;
        public int price;
        public float chance = 1f;
        public string requiredItemTag = "";
        public bool competitive;
    }

    // How the item leaves the machine; only carried along here.
    [Serializable]
    public class SpawnSettings
    {
        public float launchSpeed = 1f;
    }

    [Serializable]
    public class VendingButton
    {
        public SpriteRenderer sprite;
        public TMP_Text text;
        public Purchase purchase;
        public bool available;
    }

    // Patched by the plug-in, so it must stay a real call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (randomGeneration) GenerateOptions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateOptions()
    {
        if (purchaseList == null || purchaseList.Count == 0) return;
        for (int b = 0; b < buttons.Length; b++)
        {
            var button = buttons[b];
            if (button == null) continue;
            var p = fillFromPurchaseListInOrder ? purchaseList[b % purchaseList.Count] : PickWeighted();
            button.purchase = p;
            button.available = true;
            if (button.sprite != null)
                button.sprite.sprite = p.purchaseSprite != null ? p.purchaseSprite
                    : p.itemObject != null && p.itemObject.itemData != null ? p.itemObject.itemData.normalSprite : null;
            if (button.text != null) button.text.text = p.price.ToString(CultureInfo.InvariantCulture);
        }
    }

    Purchase PickWeighted()
    {
        float total = 0;
        foreach (var p in purchaseList) total += p.chance;
        float roll = UnityEngine.Random.value * total;
        foreach (var p in purchaseList)
            if ((roll -= p.chance) < 0) return p;
        return purchaseList[purchaseList.Count - 1];
    }

    // Wired to the display buttons; the plug-in's patch reads "force" by name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Buy(int i, bool force, bool free)
    {
        var sounds = GetComponent<UT_AudioClipHandler>();
        var button = i >= 0 && i < buttons.Length ? buttons[i] : null;
        var p = button?.purchase;
        bool ok = p != null && (force || (button.available && !dead && !isBlocked))
            && (free || CL_GameManager.GetRoaches(false) >= p.price);
        if (!ok)
        {
            if (sounds != null) sounds.PlaySound("vending:deny", 1f);
            return;
        }
        if (!free) CL_GameManager.AddRoaches(-p.price, false);

        var spawns = p.spawnAssets != null && p.spawnAssets.Count > 0
            ? p.spawnAssets : new List<GameObject> { p.itemObject != null ? p.itemObject.gameObject : null };
        var spot = spawnSpot != null ? spawnSpot : transform;
        foreach (var prefab in spawns)
            if (prefab != null) Instantiate(prefab, spot.position, spot.rotation, transform.parent);
        if (sounds != null) sounds.PlaySound("vending:kaching", 1f);
    }
}

public class CL_GameManager : MonoBehaviour
{
    // The player's wallet; the host sets it directly.
    public static int roaches;
    // Tests swap in a competitive mode here.
    public static GameMode currentGamemode = new GameMode();

    public class GameMode
    {
        public bool competitive;
        public bool IsCompetitive() => competitive;
    }

    public static int GetRoaches(bool includeBanked) => roaches;
    public static void AddRoaches(int amount, bool silent) => roaches += amount;
    public static GameMode GetCurrentGamemode() => currentGamemode;

    // The game calls this at start (here the host does); the plug-in adds its commands after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeCommands()
    {
    }
}

public static class CommandConsole
{
    public class Command
    {
        public string name;
        public Action<string[]> action;
        public string description = "";

        public Command Description(string text)
        {
            description = text;
            return this;
        }
    }

    public static readonly Dictionary<string, Command> commands =
        new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

    public static Command BuildCommand(string name, Action<string[]> action)
    {
        var c = new Command { name = name, action = action };
        commands[name] = c;
        return c;
    }

    public static void RemoveCommand(string name) => commands.Remove(name);

    public static void Log(string message) => Console.WriteLine("[Console] " + message);

    // Stand-in only: what typing a line into the console does.
    public static void Execute(string line)
    {
        var words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out var c))
        {
            Log("Unknown command: " + words[0]);
            return;
        }
        var args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        c.action(args);
    }
}

public class ENT_Player : MonoBehaviour
{
    static ENT_Player instance;
    public LayerMask interactMask;

    public class Hand { }

    public static ENT_Player GetPlayer() => instance;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public interface Clickable
{
    public class InteractionInfo
    {
        public Vector3 interactionPoint;
    }

    void Interact(InteractionInfo info);
    bool CanInteract(Interaction info);
    void StartInteract(ENT_Player p, string s);
    void StopInteract(ENT_Player p, string s);
    void StopInteract(ENT_Player p, ENT_Player.Hand hand, string s);
    ObjectTagger GetTagger();
    GameObject GetGameObject();
    Sprite GetSprite();
}

public class Interaction { }

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public void AddTag(string tag)
    {
        if (!tags.Contains(tag)) tags.Add(tag);
    }

    public bool HasTag(string tag) => tags.Contains(tag);
}

public class UT_HoverInfo : MonoBehaviour
{
    public string infoText = "";
}

public class UT_AudioClipHandler : MonoBehaviour
{
    // What would have been heard, for hosts and tests to read.
    public List<string> played = new List<string>();

    public void PlaySound(string name, float volume)
    {
        Console.WriteLine("[Audio] " + name + " (" + volume.ToString("0.##", CultureInfo.InvariantCulture) + ")");
        played.Add(name);
    }
}

public class CL_Button : MonoBehaviour
{
    public UnityEvent activeEvent = new UnityEvent();
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    // Tags of the items the player holds.
    public List<string> heldTags = new List<string>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasItemWithTag(string tag) => heldTags.Contains(tag);
}

public class Item_Object : MonoBehaviour
{
    public ItemData itemData = new ItemData();
}

[Serializable]
public class ItemData
{
    public Sprite normalSprite;
    public bool unlocked = true;
    public bool IsUnlocked() => unlocked;
}

public static class WorldLoader
{
    // Set by the level that is loaded.
    public static Transform levelRoot;
    public static Transform GetCurrentLevelParentRoot() => levelRoot;
}

public static class CL_AssetManager
{
    public class PrefabDatabase
    {
        public List<GameObject> prefabs = new List<GameObject>();
    }

    // Null until the game has loaded its assets.
    public static PrefabDatabase baseDatabase;

    public static GameObject GetAssetGameObject(string name)
    {
        if (baseDatabase == null) return null;
        foreach (var prefab in baseDatabase.prefabs)
            if (prefab != null && prefab.name == name) return prefab;
        return null;
    }
}
