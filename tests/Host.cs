// Does the host's part for the tests: loads the plug-in once, as BepInEx does, builds a fresh
// stand-in level for each test and pulls levers through the example's player.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VelraRa;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    static readonly StringWriter Out = new StringWriter();
    static Action restoreSettings;
    public static string LoadLog, BeforeDatabase;

    // Everything printed since the level was built.
    public static string Log => Out.ToString();

    public static StandInLevel.Refs Level(Action<StandInLevel.Refs> beforeStart = null)
    {
        Console.SetOut(Out);
        if (restoreSettings == null) Load();
        Engine.Reset();
        var refs = StandInLevel.Build();
        restoreSettings();
        Out.GetStringBuilder().Clear();
        beforeStart?.Invoke(refs);
        CL_GameManager.InitializeCommands();
        Steps(3);
        return refs;
    }

    // The user's config file sets SpinCost and an out-of-range ReplaceChance; the asset database
    // arrives two seconds after the plug-in.
    static void Load()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/" + Plugin.Guid + ".cfg", "[General]\nReplaceChance = 5\n\n[Odds]\n# cost\nSpinCost = 3\n");
        StandInLevel.Build();
        var database = CL_AssetManager.baseDatabase;
        CL_AssetManager.baseDatabase = null;
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
        Steps(120);
        BeforeDatabase = Log;
        CL_AssetManager.baseDatabase = database;
        Steps(70);
        LoadLog = Log;
        string extras = Plugin.ExtraPrizeList.Value;
        restoreSettings = () =>
        {
            Plugin.Enabled.Value = true;
            Plugin.ReturnToPlayer.Value = 0.9f;
            Plugin.MaxWinChance.Value = 0.9f;
            Plugin.JackpotChance.Value = 0.01f;
            Plugin.ExtraPrizeList.Value = extras;
            SlotMachine.ForceJackpot = false;
        };
    }

    public static void Steps(int frames)
    {
        for (int i = 0; i < frames; i++) Engine.Step();
    }

    public static Clickable Grab(SlotMachine sm) => Player.Grab(sm.GetComponentInChildren<SlotHandle>());

    public static void Pull(SlotMachine sm) => Player.Pull(sm.GetComponentInChildren<SlotHandle>());

    public static Sprite[] Reels(ENV_VendingMachine vm)
        => vm.GetComponentsInChildren<SpriteRenderer>(true).Where(r => r.name.StartsWith("Display") && r.enabled)
            .Select(r => r.sprite).ToArray();

    public static void SetPrivate(object target, string field, object value)
        => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);
}
