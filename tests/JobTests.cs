// One test a job (../shared/jobs.md), each through the plug-in as BepInEx and the game drive it.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VelraRa;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Returns null when the machine stayed a vending machine, because the SlotMachine component
    /// only appears on conversion.
    /// </summary>
    static SlotMachine Slot(StandInLevel.Refs level) => level.machine.GetComponent<SlotMachine>();

    [Fact]
    public void Load_BindsSettingsFromTheConfigFileAndAppliesEveryPatch()
    {
        // The call only makes sure the one-time load has run, so LoadLog and the bound settings
        // are already in place. Every test starts the same way, so each one runs on a fresh level
        // with the default settings restored.
        Host.Level();
        Assert.Contains("[Info   :Gambling Addiction] Gambling Addiction 1.0.0 loaded.", Host.LoadLog);
        // The config file wrote SpinCost = 3 and ReplaceChance = 5. Reading 1 back shows the
        // out-of-range chance was held to its top. TintColor and BigWinMinValue are not in the
        // file, so they keep their defaults.
        Assert.Equal(3, Plugin.SpinCost.Value);
        Assert.Equal(1f, Plugin.ReplaceChance.Value);
        Assert.Equal("#FFE2A8", Plugin.TintColor.Value);
        Assert.Equal(20, Plugin.BigWinMinValue.Value);
        // Subset only demands that all four names appear, so other patched methods don't fail the
        // test.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Subset(patched.ToHashSet(), new[] { "ENV_VendingMachine.Start", "ENV_VendingMachine.GenerateOptions",
            "ENV_VendingMachine.Buy", "CL_GameManager.InitializeCommands" }.ToHashSet());
    }

    [Fact]
    public void SelfCheck_WaitsForTheAssetDatabaseThenReportsSoundAndPrizes()
    {
        Host.Level();
        // BeforeDatabase was captured after 120 frames with baseDatabase set to null, so the prize
        // report must not have run yet.
        Assert.DoesNotContain("Extra prizes:", Host.BeforeDatabase);
        Assert.Contains("Big-win sound loaded (1.5 s).", Host.LoadLog);
        Assert.Contains("Extra prizes: 5 resolved, 5 with slot icons.", Host.LoadLog);
    }

    [Fact]
    public void Convert_TurnsTheStockMachineIntoASlotMachine()
    {
        var level = Host.Level();
        var vm = level.machine;
        Assert.NotNull(Slot(level));
        Assert.Contains("Vending machine 'Prop_VendingMachine' at (0.00, 0.00, 0.00) is now a slot machine.", Host.Log);
        Assert.Contains("Slot odds (9 prizes, 3 per spin", Host.Log);
        // The top row became the reels; the bottom row is hidden and no display sells any more.
        Assert.Equal(3, Host.Reels(vm).Length);
        Assert.Empty(vm.GetComponentsInChildren<CL_Button>(true));
        var mount = vm.transform.Find("VelraRa_HandleMount");
        foreach (var part in new[] { "Housing", "Slot", "Hub", "Arm", "Knob" })
        {
            // Single fails if a part is missing or built twice.
            var go = mount.GetComponentsInChildren<MeshFilter>().Single(m => m.name == part);
            Assert.NotEmpty(go.sharedMesh.triangles);
            var texture = (Texture2D)go.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex");
            Assert.Equal(FilterMode.Point, texture.filterMode);
        }
        // 0.2 times the tint's green byte 0xE2 = 226 over 255 gives about 0.177, compared to 3
        // decimals.
        Assert.Equal(0.2f * 226 / 255, vm.meshRenderer.sharedMaterial.GetColor("_Color").g, 3);
        // FindObjectsOfTypeAll also returns inactive objects, so this finds the one hidden
        // template, which must stay unconverted.
        var template = Resources.FindObjectsOfTypeAll<ENV_VendingMachine>().Single(m => !m.gameObject.activeInHierarchy);
        Assert.Equal("Prop_VendingMachine", template.name);
        Assert.Null(template.GetComponent<SlotMachine>());
    }

    [Fact]
    public void Restock_KeepsSlotPrizesWhileVendingMachinesRestock()
    {
        var vm = Host.Level().machine;
        var reels = vm.buttons.Select(b => b.purchase).ToArray();
        // Restocking a slot machine must leave its prize snapshot unchanged.
        vm.GenerateOptions();
        Assert.Equal(reels, vm.buttons.Select(b => b.purchase));

        // Disabling in the beforeStart callback happens before the machine's Start, so this one
        // never converts.
        var plain = Host.Level(l => Plugin.Enabled.Value = false).machine;
        // Clearing every purchase first proves that GenerateOptions refilled each button from
        // purchaseList.
        foreach (var b in plain.buttons) b.purchase = null;
        plain.GenerateOptions();
        Assert.All(plain.buttons, b => Assert.Contains(b.purchase, plain.purchaseList));
    }

    [Fact]
    public void Buy_OnlyForcedPurchasesGoThroughOnASlotMachine()
    {
        var vm = Host.Level().machine;
        var played = vm.GetComponent<UT_AudioClipHandler>().played;
        // An unforced buy keeps the starting 25 roaches and plays nothing; only the forced call
        // below goes through.
        vm.Buy(0, false, false);
        Assert.Equal(25, CL_GameManager.roaches);
        Assert.Empty(played);
        vm.Buy(0, true, true);
        Assert.Equal(new[] { "vending:kaching" }, played);

        var plain = Host.Level(l => Plugin.Enabled.Value = false).machine;
        plain.Buy(0, false, false);
        Assert.Equal(25 - plain.buttons[0].purchase.price, CL_GameManager.roaches);
    }

    [Fact]
    public void SpawnCommand_StandsACopyOnTheFloorWithItsBackToWhatTheCameraSees()
    {
        Host.Level();
        CommandConsole.Execute("spawnslotmachine");
        // One frame lets the spawned copy start and log.
        Host.Steps(1);
        Assert.Contains("[Console] Slot machine spawned (model 'Prop_VendingMachine', prizes from 'Prop_VendingMachine').", Host.Log);
        var copy = Resources.FindObjectsOfTypeAll<SlotMachine>().Single(s => s.name == "VelraRa_SlotMachine");
        // The machine looked at has its front at z = 0.4; the copy's back, 0.4 behind its pivot,
        // stands 0.1 short of it, facing the camera, on the floor.
        Assert.True(copy.transform.forward == Vector3.forward);
        // Vector3 == in Unity allows a tiny tolerance, so float rounding in the placement does not
        // fail it.
        Assert.True(copy.transform.position == new Vector3(0, 0, 0.9f), copy.transform.position.ToString());
    }

    [Fact]
    public void JackpotCommand_MakesTheNextPullPayAJackpotPrizeAfterTheFanfare()
    {
        var level = Host.Level();
        CommandConsole.Execute("slotjackpot");
        Assert.Contains("[Console] The next slot machine pull will win a jackpot prize.", Host.Log);
        var lever = Host.Grab(Slot(level));
        // Holds the lever for up to 400 frames until the jackpot is announced.
        for (int f = 0; f < 400 && !Host.Log.Contains("JACKPOT"); f++) Engine.Step();
        Host.Steps(5);
        int Sparkles() => Resources.FindObjectsOfTypeAll<SpriteRenderer>().Count(r => r.name == "VelraRa_Sparkle");
        // 16 sparkles exist while the lever is held. After release and 200 frames none are left,
        // even counting inactive ones.
        Assert.Equal(16, Sparkles());
        lever.StopInteract(null, "");
        Host.Steps(200);
        string log = Host.Log;
        int jackpot = log.IndexOf("JACKPOT: Item_"), fanfare = log.IndexOf("[Audio] clip 'VelraRa_BigWin'"), paid = log.IndexOf("paid out: Item_");
        // Reading the IndexOf positions gives the order: the jackpot is announced, then the
        // fanfare plays, and only then does the payout happen.
        Assert.True(jackpot >= 0 && jackpot < fanfare && fanfare < paid, log);
        Assert.Equal(0, Sparkles());
        // The forced jackpot is used up by a single pull.
        Assert.False(SlotMachine.ForceJackpot);
    }

    [Fact]
    public void Pull_TakesTheCostSpinsAndPaysTheWinAtTheSpawnSpot()
    {
        var level = Host.Level(l =>
        {
            Plugin.ReturnToPlayer.Value = 3f;
            Plugin.MaxWinChance.Value = 1f;
            Plugin.JackpotChance.Value = 0f;
        });
        // The fixed seed makes the outcome of the pull repeatable.
        UnityEngine.Random.InitState(7);
        Host.Pull(Slot(level));
        // 25 starting roaches minus the SpinCost of 3 from the config.
        Assert.Equal(25 - 3, CL_GameManager.roaches);
        Assert.Contains("Slot machine paid out: Item_", Host.Log);
        // Single requires that exactly one prize was vended.
        var prize = Resources.FindObjectsOfTypeAll<ObjectTagger>().Single(t => t.HasTag("Vended"));
        Assert.True((prize.transform.position - level.machine.spawnSpot.position).magnitude < 0.01f);
        var reels = Host.Reels(level.machine);
        // A win shows the same sprite on every reel.
        Assert.All(reels, s => Assert.Same(reels[0], s));
    }

    [Fact]
    public void Refund_DisablingTheMachineMidSpinGivesTheRoachesBack()
    {
        var level = Host.Level();
        var sm = Slot(level);
        Host.Grab(sm);
        // Steps until the spin starts, at most 60 frames; the cost of 3 is already taken by then.
        for (int f = 0; f < 60 && !sm.Spinning; f++) Engine.Step();
        Assert.Equal(22, CL_GameManager.roaches);
        sm.enabled = false;
        Host.Steps(400);
        Assert.Equal(25, CL_GameManager.roaches);
        Assert.DoesNotContain("paid out", Host.Log);
    }

    [Fact]
    public void ExtraPrizes_EachGoodPairBecomesAPrizeWithItsIconAndBadOnesAreSkipped()
    {
        Host.Level(l => Plugin.ExtraPrizeList.Value =
            " Item_Trinket_Beta=30, Item_Trinket_Chalk, Item_Trinket_Headlamp=-4, Item_Unknown=5,Item_Artifact_Rapier=50,");
        // 6 is the stock prizes plus the two good pairs.
        Assert.Contains("Slot odds (6 prizes", Host.Log);
        Assert.Contains("Item_Trinket_Beta            price 30", Host.Log);
        Assert.Contains("Item_Artifact_Rapier         price 50", Host.Log);
        foreach (var bad in new[] { "'Item_Trinket_Chalk'", "'Item_Trinket_Headlamp=-4'", "'Item_Unknown'" })
            Assert.Contains("[Warning:Gambling Addiction] Extra prize " + bad, Host.Log);
        Assert.Equal(new[] { "VelraRa_Item_Trinket_Beta", "VelraRa_Item_Artifact_Rapier" },
            ExtraPrizes.Get().Select(p => p.purchaseSprite.name));
        Assert.Null(ModAssets.Icon("Item_Unknown"));
    }

    [Fact]
    public void Odds_TheLoggedTableFollowsTheFormulaAndTheJackpotShare()
    {
        Host.Level();
        // 0.9 * 3 / (9 prizes * 2); the three trinkets and two artifacts share 1 % by 1/value.
        Assert.Contains("Item_Snack                   price  2  ->  15.00 % per spin", Host.Log);
        Assert.Contains("Item_Trinket_Beta            price 30  ->  0.24 % per spin", Host.Log);
        // Price 50 gets about 30/50 of price 30's share, matching the 1/value split.
        Assert.Contains("Item_Artifact_Rapier         price 50  ->  0.14 % per spin", Host.Log);
    }
}
