// The rules the jobs rest on: odds, which machines convert and where the handle goes, the prize
// pool's filters, the cabinet's measurement, the extra prize list and the error paths.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VelraRa;
using Xunit;

/// <summary>
/// Odds arithmetic, conversion refusals, handle placement, pool filtering, cabinet measurement,
/// extra-prize caching and pull outcomes, each tested on its own.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Odds_JackpotKeepsItsShareRegularPrizesScaleUnderTheCapAndRollWalksTheShares()
    {
        // Jackpot 0.3 split by 1/value (40 vs 80: 2 to 1); the regular prizes, a free one counted
        // as price 1, are scaled together into the 0.2 left under the 0.5 cap.
        var c = Odds.WithJackpot(new List<int> { 1, 0, 40, 80 }, new List<bool> { false, false, true, true }, 5, 3f, 0.5f, 0.3f);
        Assert.Equal(new[] { 0.1f, 0.1f, 0.2f, 0.1f }, c.Select(x => (float)System.Math.Round(x, 5)));
        // Roll walks the running totals 0.1, 0.2, 0.4, 0.5. A value equal to a boundary falls to
        // the next prize: 0.1 gives index 1 and 0.45 gives index 3. A value at or past the total,
        // here 0.5, gives -1 for no win.
        Assert.Equal(new[] { 0, 1, 2, 3, -1 }, new[] { 0f, 0.1f, 0.25f, 0.45f, 0.5f }.Select(v => Odds.Roll(c, v)));
        // A jackpot above the cap is held to it, and no big prize means no jackpot.
        Assert.Equal(new[] { 0f, 0.3f }, Odds.WithJackpot(new List<int> { 2, 30 }, new List<bool> { false, true }, 1, 1f, 0.3f, 0.5f));
        // 0.225 = 0.9 × 1 / (1 prize × price 4), the same formula as the logged table, and it
        // stays under the 0.9 cap.
        Assert.Equal(new[] { 0.225f }, Odds.WithJackpot(new List<int> { 4 }, new List<bool> { false }, 1, 0.9f, 0.9f, 0.5f));
    }

    [Fact]
    public void Convert_IneligibleUnmeasurablePrizelessAndBoxedInMachinesStayVendingMachines()
    {
        var machines = new Dictionary<string, ENV_VendingMachine>();
        Host.Level(l =>
        {
            // Clearing the extras keeps them from giving 'Empty' a winnable prize.
            Plugin.ExtraPrizeList.Value = "";
            ENV_VendingMachine Copy(string name, float x)
            {
                // Each clone goes under the level root before Start runs, so it is judged like the
                // original.
                var vm = Object.Instantiate(l.machine.gameObject, l.root.transform).GetComponent<ENV_VendingMachine>();
                vm.name = name;
                vm.transform.position = new Vector3(x, 0, 0);
                return machines[name] = vm;
            }
            Copy("InOrder", 4).fillFromPurchaseListInOrder = true;
            var flat = Copy("Flat", 8);
            // Without a renderer, a mesh or a solid collider, the cabinet has nothing to measure.
            flat.meshRenderer = null;
            flat.GetComponentInChildren<MeshFilter>().sharedMesh = null;
            foreach (var col in flat.GetComponentsInChildren<Collider>()) col.isTrigger = true;
            Copy("Empty", 12).purchaseList = new List<ENV_VendingMachine.Purchase> { new ENV_VendingMachine.Purchase { name = "Nothing", price = 1 } };
            Copy("Boxed", 16);
            // Crates at 15.3 and 16.7 flank 'Boxed' at x = 16 and block both handle sides.
            foreach (var x in new[] { 15.3f, 16.7f })
            {
                var wall = new GameObject("Crate");
                wall.transform.position = new Vector3(x, 1, 0);
                wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2, 1);
            }
        });
        Host.Steps(2);
        Assert.All(machines.Values, vm => Assert.Null(vm.GetComponent<SlotMachine>()));
        Assert.Contains("Could not measure vending machine 'Flat'; it stays a vending machine.", Host.Log);
        Assert.Contains("'Empty' has no winnable items; it stays a vending machine.", Host.Log);
        Assert.Contains("No room for a handle on either side of 'Boxed' at (16.00, 0.00, 0.00) (blocked by 'Crate'); it stays a vending machine.", Host.Log);
    }

    [Fact]
    public void Handle_GoesOnTheViewersRightUnlessBlockedThenOnTheLeft()
    {
        var level = Host.Level();
        // The player looks down -z, so the viewer's right is -x.
        Assert.True(level.machine.transform.Find("VelraRa_HandleMount").position.x < -0.5f);
        level = Host.Level(l =>
        {
            var crate = new GameObject("Crate");
            // The crate sits where the right-hand handle would go, so the mount moves to +x.
            crate.transform.position = new Vector3(-0.8f, 1.3f, 0.2f);
            crate.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        });
        Assert.True(level.machine.transform.Find("VelraRa_HandleMount").position.x > 0.5f);
    }

    [Fact]
    public void Pool_AppliesTheVendingFiltersOncePerNameThenAddsExtrasItLacks()
    {
        var vm = Host.Level(l => Plugin.Enabled.Value = false).machine;
        // Set after Level, so restoreSettings does not overwrite it.
        Plugin.ExtraPrizeList.Value = "Item_Flare=9, Item_Trinket_Beta=30";
        var p = vm.purchaseList;
        p[0].requiredItemTag = "Key";
        p[1].itemObject.itemData.unlocked = false;
        p[2].competitive = true;
        p.Add(new ENV_VendingMachine.Purchase { name = p[2].name, itemObject = p[3].itemObject, price = 1 });
        p.Add(new ENV_VendingMachine.Purchase { name = "Crate", spawnAssets = new List<GameObject> { new GameObject("Crate") }, price = 3 });
        // Ghost's only spawn asset is null, so it never enters the pool, while Crate does.
        p.Add(new ENV_VendingMachine.Purchase { name = "Ghost", spawnAssets = new List<GameObject> { null }, price = 3 });
        string[] Pool() => SlotSpawner.BuildPool(vm).Select(x => x.name).ToArray();

        // No entry name appears twice in any result, even with the duplicate named like p[2].
        // Item_Trinket_Beta is appended because the stock list lacks it.
        Assert.Equal(new[] { "Item_Bandage", "Item_Flare", "Crate", "Item_Trinket_Beta" }, Pool());
        Inventory.instance.heldTags.Add("Key");
        // Holding "Key" admits Item_Snack, the entry that requires it.
        Assert.Equal(new[] { "Item_Snack", "Item_Bandage", "Item_Flare", "Crate", "Item_Trinket_Beta" }, Pool());
        CL_GameManager.currentGamemode.competitive = true;
        // In competitive mode, even with the Key held, the pool loses Item_Snack and the stock
        // Item_Flare. Item_Flare then comes back from the extras, after Crate.
        Assert.Equal(new[] { "Item_Bandage", "Crate", "Item_Flare", "Item_Trinket_Beta" }, Pool());
    }

    [Fact]
    public void Frame_MeasuresATurnedScaledCabinetFromItsMeshAndButtons()
    {
        var vm = Host.Level(l =>
        {
            Plugin.Enabled.Value = false;
            l.machine.transform.rotation = Quaternion.Euler(0, 90, 0);
            l.machine.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
        }).machine;
        // A 90° turn about y makes the front +x and the right -z. The 1.5 scale turns the unscaled
        // 1 × 2 × 0.8 cabinet into 1.5 × 3 × 1.2, with its center at half the height.
        var f = MachineFrame.Compute(vm);
        Assert.True(f.front == Vector3.right && f.right == Vector3.back);
        Assert.Equal(new[] { 1.5f, 3f, 1.2f }, new[] { f.width, f.height, f.depth }.Select(x => (float)System.Math.Round(x, 4)));
        Assert.True(f.center == new Vector3(0, 1.5f, 0));
    }

    [Fact]
    public void ExtraPrizes_ResolveOncePerSettingAndNotBeforeTheDatabase()
    {
        Host.Level();
        // The extra prefab is registered by name only; the log below shows it is skipped.
        CL_AssetManager.baseDatabase.prefabs.Add(new GameObject("Item_Plain"));
        Plugin.ExtraPrizeList.Value = "Item_Plain=5, Item_Trinket_Beta=30";
        var first = ExtraPrizes.Get();
        Assert.Equal("Item_Trinket_Beta", first.Single().name);
        // While the setting is unchanged, Get returns the same list.
        Assert.Same(first, ExtraPrizes.Get());
        // A single skip line shows the list was resolved only once.
        Assert.Single(Host.Log.Split('\n'), l => l.Contains("'Item_Plain' skipped"));

        var database = CL_AssetManager.baseDatabase;
        CL_AssetManager.baseDatabase = null;
        Plugin.ExtraPrizeList.Value = "Item_Trinket_Chalk=5";
        // Without the database the result is empty, and it is not kept: once the database is back,
        // the same setting resolves.
        Assert.Empty(ExtraPrizes.Get());
        CL_AssetManager.baseDatabase = database;
        Assert.Equal("Item_Trinket_Chalk", ExtraPrizes.Get().Single().name);
    }

    [Fact]
    public void Pull_DenyBrokenLossAndTheLeverMustReturnBeforeFiringAgain()
    {
        var level = Host.Level(l =>
        {
            // A 1 % win cap, no jackpot and seed 3 make these pulls lose.
            Plugin.MaxWinChance.Value = 0.01f;
            Plugin.JackpotChance.Value = 0f;
        });
        var sm = level.machine.GetComponent<SlotMachine>();
        var played = level.machine.GetComponent<UT_AudioClipHandler>().played;
        UnityEngine.Random.InitState(3);
        // Held down through a whole spin it fires once.
        var lever = Host.Grab(sm);
        // Holding for 400 frames charges only once, 25 to 22; the lever must be released for 30
        // frames before the next pull costs 3 more.
        Host.Steps(400);
        Assert.Equal(22, CL_GameManager.roaches);
        lever.StopInteract(null, "");
        Host.Steps(30);
        Host.Pull(sm);
        Assert.Equal(19, CL_GameManager.roaches);
        Assert.Contains("[Audio] vending:deny (0.5)", Host.Log);
        Assert.NotEqual(1, Host.Reels(level.machine).Distinct().Count());

        // Two roaches are below the cost of 3, so the pull is denied without a charge.
        CL_GameManager.roaches = 2;
        played.Clear();
        Host.Pull(sm);
        Assert.Equal(2, CL_GameManager.roaches);
        // Ticker sounds are ignored; exactly one other sound must play.
        Assert.Equal("vending:deny", played.Single(s => s != "vending:ticker"));

        CL_GameManager.roaches = 10;
        // Setting the private "dead" field by reflection makes the machine play the broken sound
        // and take no roaches.
        Host.SetPrivate(level.machine, "dead", true);
        played.Clear();
        Host.Pull(sm);
        Assert.Equal(10, CL_GameManager.roaches);
        Assert.Equal("vending:broken", played.Single(s => s != "vending:ticker"));
    }

    [Fact]
    public void SpawnCommand_SaysWhyWithoutACameraOrAnyVendingMachine()
    {
        var level = Host.Level();
        level.camera.gameObject.SetActive(false);
        CommandConsole.Execute("spawnslotmachine");
        Assert.Contains("[Console] No camera/player found - start a run first.", Host.Log);
        level.camera.gameObject.SetActive(true);
        // Destroy takes effect at the end of the frame, hence the extra step. The hidden template
        // is destroyed too, so nothing is left to copy.
        foreach (var vm in Resources.FindObjectsOfTypeAll<ENV_VendingMachine>()) Object.Destroy(vm.gameObject);
        Host.Steps(1);
        CommandConsole.Execute("spawnslotmachine");
        Assert.Contains("[Console] No vending machine is loaded to copy from.", Host.Log);
    }
}
