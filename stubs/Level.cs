// Stand-in for a level of the game: a floor, a wall, one stock vending machine, the player with
// the main camera, the inventory, the roach wallet and the asset database.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class StandInLevel
{
    public class Refs
    {
        public GameObject root;
        public ENV_VendingMachine machine;
        public Camera camera;
    }

    // Names from the plug-in's default ExtraPrizes that this level's database knows; the rest
    // stay unknown.
    static readonly string[] ExtraItems =
    {
        "Item_Trinket_Beta", "Item_Trinket_Chalk", "Item_Trinket_Headlamp", "Item_Artifact_Rapier", "Item_Artifact_Remote",
    };

    // Builds everything before the first Engine.Step, so the machine's Start runs after the
    // host has loaded the plug-in.
    public static Refs Build()
    {
        var refs = new Refs();
        // A fresh game: statics from an earlier level are replaced.
        CommandConsole.commands.Clear();
        CL_GameManager.roaches = 25;
        CL_GameManager.currentGamemode = new CL_GameManager.GameMode();

        refs.root = new GameObject("Level");
        WorldLoader.levelRoot = refs.root.transform;
        Block("Floor", refs.root.transform, new Vector3(0, -0.1f, 0), new Vector3(20, 0.2f, 20));
        Block("Wall", refs.root.transform, new Vector3(0, 2, -0.6f), new Vector3(20, 4, 0.2f));

        // Prefabs live out of the scene in the game, so they are kept inactive here.
        var assets = new GameObject("Assets");
        assets.SetActive(false);
        var stock = new[]
        {
            Item("Item_Snack", assets.transform, new Color32(220, 180, 60, 255)),
            Item("Item_Battery", assets.transform, new Color32(80, 200, 90, 255)),
            Item("Item_Bandage", assets.transform, new Color32(230, 230, 230, 255)),
            Item("Item_Flare", assets.transform, new Color32(230, 70, 50, 255)),
        };
        int[] prices = { 2, 4, 6, 9 };
        var database = new CL_AssetManager.PrefabDatabase();
        foreach (var item in stock) database.prefabs.Add(item.gameObject);
        foreach (var name in ExtraItems)
            database.prefabs.Add(Item(name, assets.transform, new Color32(150, 120, 200, 255)).gameObject);
        CL_AssetManager.baseDatabase = database;

        refs.machine = Machine(refs.root.transform, stock, prices);

        var playerGo = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        playerGo.transform.position = new Vector3(0, 0, 2.2f);
        playerGo.transform.rotation = Quaternion.Euler(0, 180, 0);
        var body = playerGo.AddComponent<BoxCollider>();
        body.center = new Vector3(0, 0.9f, 0);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        playerGo.AddComponent<ENT_Player>().interactMask = LayerMask.GetMask("Default", "Interactable");
        playerGo.AddComponent<Inventory>();

        var eye = new GameObject("Camera") { tag = "MainCamera" };
        eye.transform.SetParent(playerGo.transform, false);
        eye.transform.localPosition = new Vector3(0, 1.6f, 0);
        // Aimed at the middle of the displays.
        eye.transform.rotation = Quaternion.LookRotation(new Vector3(0, 1.28f, 0.41f) - eye.transform.position, Vector3.up);
        refs.camera = eye.AddComponent<Camera>();
        return refs;
    }

    static ENV_VendingMachine Machine(Transform root, Item_Object[] stock, int[] prices)
    {
        var go = new GameObject("Prop_VendingMachine");
        // Inactive while it is filled in, so nothing sees half a machine.
        go.SetActive(false);
        go.transform.SetParent(root, false);
        var vm = go.AddComponent<ENV_VendingMachine>();

        // The cabinet: 1 wide, 2 high, 0.8 deep, standing on the floor, front towards +z.
        var cabinet = new GameObject("Cabinet");
        cabinet.transform.SetParent(go.transform, false);
        cabinet.transform.localPosition = new Vector3(0, 1, 0);
        cabinet.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(1, 2, 0.8f));
        var paint = new Material(Shader.Find("Standard")) { name = "VendingMachine_Body" };
        paint.SetColor("_Color", new Color(0.75f, 0.2f, 0.2f, 1));
        // The game's body shader has a main texture slot, empty here.
        paint.SetTexture("_MainTex", null);
        var renderer = cabinet.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = paint;
        cabinet.AddComponent<BoxCollider>().size = new Vector3(1, 2, 0.8f);

        // Two rows of three displays on the front face, turned to face the player.
        int interactable = LayerMask.NameToLayer("Interactable");
        var spriteMaterial = new Material(Shader.Find("Sprites/Default"));
        var buttons = new ENV_VendingMachine.VendingButton[6];
        for (int i = 0; i < buttons.Length; i++)
        {
            var display = new GameObject("Display" + i) { layer = interactable };
            display.transform.SetParent(go.transform, false);
            display.transform.localPosition = new Vector3(-0.3f + 0.3f * (i % 3), i < 3 ? 1.45f : 1.1f, 0.41f);
            display.transform.localRotation = Quaternion.Euler(0, 180, 0);
            display.transform.localScale = new Vector3(0.22f, 0.22f, 1);
            var sprite = display.AddComponent<SpriteRenderer>();
            sprite.sharedMaterial = spriteMaterial;
            var label = new GameObject("Price") { layer = interactable };
            label.transform.SetParent(display.transform, false);
            label.transform.localPosition = new Vector3(0, -0.65f, 0);
            var text = label.AddComponent<TMP_Text>();
            display.AddComponent<CL_Button>().activeEvent.AddPersistentListener(vm, nameof(ENV_VendingMachine.Buy));
            display.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.1f);
            buttons[i] = new ENV_VendingMachine.VendingButton { sprite = sprite, text = text };
        }

        var spot = new GameObject("SpawnSpot").transform;
        spot.SetParent(go.transform, false);
        spot.localPosition = new Vector3(0, 0.3f, 0.45f);
        go.AddComponent<UT_AudioClipHandler>();

        vm.meshRenderer = renderer;
        vm.buttons = buttons;
        vm.spawnSpot = spot;
        vm.randomGeneration = true;
        vm.fillFromPurchaseListInOrder = false;
        vm.vendorId = "standin_vendor";
        vm.availableColor = Color.white;
        vm.unaffordableColor = Color.grey;
        vm.destroyedButtonSprite = MakeSprite("VendingMachine_Broken", new Color32(40, 40, 40, 255));
        vm.destroyedMaterialIndex = 0;
        vm.purchaseList = new List<ENV_VendingMachine.Purchase>();
        for (int i = 0; i < stock.Length; i++)
            vm.purchaseList.Add(new ENV_VendingMachine.Purchase
            {
                name = stock[i].name, itemObject = stock[i], price = prices[i], chance = 1,
                requiredItemTag = "", purchaseSprite = stock[i].itemData.normalSprite,
            });

        go.SetActive(true);
        return vm;
    }

    // Default-layer box colliders for the room.
    static void Block(string name, Transform root, Vector3 position, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.transform.localPosition = position;
        go.AddComponent<BoxCollider>().size = size;
    }

    static Item_Object Item(string name, Transform holder, Color32 colour)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        var item = go.AddComponent<Item_Object>();
        item.itemData = new ItemData { normalSprite = MakeSprite(name, colour) };
        go.AddComponent<Rigidbody>();
        go.AddComponent<ObjectTagger>();
        return item;
    }

    static Sprite MakeSprite(string name, Color32 colour)
    {
        var texture = new Texture2D(16, 16) { name = name, filterMode = FilterMode.Point };
        var pixels = new Color32[16 * 16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        texture.SetPixels32(pixels);
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16);
        sprite.name = name;
        return sprite;
    }

    // A closed box centred on the origin; corner i has x, y, z from bits 0, 1, 2.
    static Mesh BoxMesh(Vector3 size)
    {
        var h = size * 0.5f;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        // Each face as a quad wound clockwise seen from outside, as Unity draws front faces.
        int[] quads = { 0, 2, 3, 1, 5, 7, 6, 4, 4, 6, 2, 0, 1, 3, 7, 5, 1, 5, 4, 0, 2, 6, 7, 3 };
        var triangles = new List<int>();
        for (int q = 0; q < quads.Length; q += 4)
            triangles.AddRange(new[] { quads[q], quads[q + 1], quads[q + 2], quads[q], quads[q + 2], quads[q + 3] });
        var mesh = new Mesh { name = "StandIn_Box", vertices = corners, triangles = triangles.ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }
}
