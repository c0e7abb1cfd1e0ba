/*
 * Turns the game's vending machines into slot machines through BepInEx and Harmony. Awake binds
 * every setting into static config fields, patches the whole assembly and starts a self-check. A
 * postfix on vending machine Start captures a template from each machine and then converts it.
 * Prefixes skip restocking and unforced purchases on any object that has a SlotMachine component.
 * A console patch registers a spawn command and a forced-jackpot command. ReelView draws one
 * rolling reel with two sprite renderers, and SlotHandle passes lever clicks and releases on to
 * its SlotMachine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VelraRa
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID in Awake, so the patches are grouped under this
        /// identifier.
        /// </summary>
        public const string Guid = "com.gamblingaddiction.slotmachines";
        public const string Name = "Gambling Addiction";
        public const string Version = "1.0.0";

        /// <summary>
        /// All static fields below are null until Awake runs, so the patch classes depend on Awake
        /// having completed first.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> ReplaceChance;
        internal static ConfigEntry<int> SpinCost;
        internal static ConfigEntry<float> ReturnToPlayer;
        internal static ConfigEntry<float> MaxWinChance;
        internal static ConfigEntry<float> SpinDuration;
        internal static ConfigEntry<string> TintColor;
        internal static ConfigEntry<bool> LogOdds;
        internal static ConfigEntry<string> ExtraPrizeList;
        internal static ConfigEntry<int> BigWinMinValue;
        internal static ConfigEntry<float> JackpotChance;
        internal static ConfigEntry<float> BigWinVolume;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Replace vending machines with slot machines.");
            ReplaceChance = Config.Bind("General", "ReplaceChance", 1f,
                new ConfigDescription("Chance that a vending machine becomes a slot machine. 1 replaces every vending machine.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SpinCost = Config.Bind("Odds", "SpinCost", 1,
                new ConfigDescription("Roaches taken per pull of the handle.", new AcceptableValueRange<int>(1, 20)));
            // Per the formula in the description: with ReturnToPlayer 0.9, SpinCost 1 and 4
            // prizes, an item priced 5 gets 0.9*1/(4*5) = 0.045.
            ReturnToPlayer = Config.Bind("Odds", "ReturnToPlayer", 0.9f,
                new ConfigDescription(
                    "Average value paid out per roach spent. 1.0 is break-even with buying from the vending machine, lower favours the house. Win chance of an item = ReturnToPlayer * SpinCost / (number of prizes * item price).",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            MaxWinChance = Config.Bind("Odds", "MaxWinChance", 0.9f,
                new ConfigDescription("Upper limit for the total chance that a spin wins anything.",
                    new AcceptableValueRange<float>(0.01f, 1f)));

            // Default is a comma-separated list of Name=value pairs; trinkets use 30 and artifacts
            // 50, so with the default BigWinMinValue of 20 every default extra counts as a jackpot
            // prize.
            ExtraPrizeList = Config.Bind("Odds", "ExtraPrizes",
                "Item_Trinket_Beta=30, Item_Trinket_CalmingBuddy=30, Item_Trinket_Carabiner=30, "
                + "Item_Trinket_Chalk=30, Item_Trinket_ClimbingShoes=30, Item_Trinket_EmployeeID=30, "
                + "Item_Trinket_Headlamp=30, Item_Trinket_Helmet=30, Item_Trinket_MassDamper=30, "
                + "Item_Trinket_MoonRock=30, Item_Trinket_Nugget=30, Item_Trinket_PhotoOfHome=30, "
                + "Item_Trinket_Pouch=30, Item_Artifact_EVAGlove=50, Item_Artifact_Rapier=50, "
                + "Item_Artifact_Rebar_Return=50, Item_Artifact_Remote=50, Item_Artifact_Timepiece=50, "
                + "Item_Artifact_Translocator=50",
                "Prizes added to every slot machine on top of its vending stock, as "
                + "Item_Prefab_Name=value pairs separated by commas. The value is used like a vending "
                + "price in the odds (higher = rarer). Leave empty for vending stock only.");
            // Capped at 0.5 by its acceptable range.
            JackpotChance = Config.Bind("Odds", "JackpotChance", 0.01f,
                new ConfigDescription(
                    "Chance per spin of winning a jackpot prize (any prize worth BigWinMinValue or more). "
                    + "Which one is picked is weighted by 1/value, so pricier ones are rarer. Regular "
                    + "prizes keep the odds they would have without jackpots.",
                    new AcceptableValueRange<float>(0f, 0.5f)));

            // Shared threshold: the same number decides both jackpot odds membership and the
            // fanfare and effects, per its description.
            BigWinMinValue = Config.Bind("Presentation", "BigWinMinValue", 20,
                new ConfigDescription("Prizes worth at least this much are jackpot prizes: they use JackpotChance and trigger the fanfare and effects.", new AcceptableValueRange<int>(1, 1000)));
            BigWinVolume = Config.Bind("Presentation", "BigWinVolume", 1f,
                new ConfigDescription("Volume of the jackpot fanfare.", new AcceptableValueRange<float>(0f, 2f)));
            SpinDuration = Config.Bind("Presentation", "SpinDuration", 2.6f,
                new ConfigDescription("Seconds until the last reel stops.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            TintColor = Config.Bind("Presentation", "TintColor", "#FFE2A8",
                "HTML colour multiplied onto the slot machine's body. Use #FFFFFF for no tint.");
            LogOdds = Config.Bind("Presentation", "LogOdds", true,
                "Write each slot machine's prize table and win chances to the BepInEx log when it spawns.");

            // A failure while patching is logged instead of thrown, and the self-check then never
            // starts because it comes after PatchAll.
            try
            {
                var harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo(Name + " " + Version + " loaded.");
                StartCoroutine(SelfCheck());
            }
            catch (Exception e)
            {
                Log.LogError("Failed to apply patches, slot machines will not appear: " + e);
            }
        }

        // Waits for the asset database, then reports the jackpot sound and the extra prize table in the log.
        IEnumerator SelfCheck()
        {
            // Polls once per real-time second, so it is unaffected by time scale, for at most 120
            // attempts; after the timeout it carries on even if the database is still null and
            // relies on the catch below.
            float waited = 0;
            while (CL_AssetManager.baseDatabase == null && waited < 120f)
            {
                waited += 1;
                yield return new WaitForSecondsRealtime(1);
            }
            try
            {
                ModAssets.Icon("");
                // BigWinClip is called a second time to read the length once it is known to be
                // non-null.
                Log.LogInfo("Big-win sound " + (ModAssets.BigWinClip() != null
                    ? "loaded (" + ModAssets.BigWinClip().length.ToString("0.0") + " s)." : "MISSING."));
                var extra = ExtraPrizes.Get();
                int withIcon = 0;
                foreach (var p in extra)
                {
                    // Counts only prizes whose sprite name carries the "VelraRa_" prefix, which is
                    // the same prefix this mod gives to the objects it creates.
                    if (p.purchaseSprite != null && p.purchaseSprite.name.StartsWith("VelraRa_"))
                        withIcon++;
                }
                Log.LogInfo("Extra prizes: " + extra.Count + " resolved, " + withIcon + " with slot icons.");
            }
            catch (Exception e)
            {
                Log.LogError("Self-check failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ENV_VendingMachine), "Start")]
    internal static class VendingMachineStartPatch
    {
        /// <summary>
        /// Runs after the original Start, so the vending machine is fully initialised before the
        /// template is captured from it and it is converted.
        /// </summary>
        static void Postfix(ENV_VendingMachine __instance)
        {
            try
            {
                // Skips machines that already carry a SlotMachine, so a repeated Start call cannot
                // convert a machine twice.
                if (__instance == null || __instance.GetComponent<SlotMachine>() != null) return;
                SlotSpawner.CaptureTemplate(__instance);
                SlotSpawner.Convert(__instance);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so one failed conversion does not
                // break the game's Start call.
                Plugin.Log.LogError("Slot machine conversion failed: " + e);
            }
        }
    }

    // Slot machines never restock like a vending machine.
    [HarmonyPatch(typeof(ENV_VendingMachine), "GenerateOptions")]
    internal static class VendingMachineRestockPatch
    {
        /// <summary>
        /// Returning false skips the original GenerateOptions; ordinary vending machines return
        /// true and restock as usual.
        /// </summary>
        static bool Prefix(ENV_VendingMachine __instance)
        {
            return __instance.GetComponent<SlotMachine>() == null;
        }
    }

    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    internal static class ConsoleCommandPatch
    {
        internal const string Command = "spawnslotmachine";
        internal const string JackpotCommand = "slotjackpot";

        static void Postfix()
        {
            try
            {
                // Removing the command before building it keeps a second InitializeCommands call
                // from registering it twice.
                CommandConsole.RemoveCommand(Command);
                var c = CommandConsole.BuildCommand(Command, Run);
                // A null result means the console was not ready; returning here also skips the
                // jackpot command.
                if (c == null)
                {
                    Plugin.Log.LogWarning("Console not ready; '" + Command + "' was not registered.");
                    return;
                }
                c.Description(": Spawn a Gambling Addiction slot machine in front of the player");

                CommandConsole.RemoveCommand(JackpotCommand);
                // The null-conditional call silently skips the description if building the command
                // fails.
                CommandConsole.BuildCommand(JackpotCommand, RunJackpot)
                    ?.Description(": The next slot machine pull wins a jackpot prize (for testing)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not register console command: " + e);
            }
        }

        static void RunJackpot(string[] args)
        {
            // Only sets a static flag; its effect depends on SlotMachine reading it on the next
            // pull.
            SlotMachine.ForceJackpot = true;
            CommandConsole.Log("The next slot machine pull will win a jackpot prize.");
        }

        static void Run(string[] args)
        {
            // SpawnNearPlayer returns a message, which is echoed to the console.
            try { CommandConsole.Log(SlotSpawner.SpawnNearPlayer()); }
            catch (Exception e)
            {
                Plugin.Log.LogError(Command + " failed: " + e);
                CommandConsole.Log("Slot machine spawn failed - see the BepInEx log.");
            }
        }
    }

    // Unforced purchases are blocked on slot machines; forced ones still go through.
    [HarmonyPatch(typeof(ENV_VendingMachine), "Buy", typeof(int), typeof(bool), typeof(bool))]
    internal static class VendingMachineBuyPatch
    {
        static bool Prefix(ENV_VendingMachine __instance, bool force)
        {
            // Forced purchases always run the original Buy, even on slot machines.
            if (force) return true;
            return __instance.GetComponent<SlotMachine>() == null;
        }
    }

    // The outgoing and incoming pictures of one reel, rolled along the renderer's upward axis.
    internal class ReelView
    {
        /// <summary>
        /// The reel's own renderer; incoming is a sibling created in the constructor that shares
        /// its transform settings.
        /// </summary>
        private readonly SpriteRenderer current;
        private readonly SpriteRenderer incoming;
        private readonly Vector3 restPos;
        private readonly Vector3 restScale;
        private readonly Vector3 axis;
        /// <summary>
        /// Distance each picture travels along axis at the extremes of a roll.
        /// </summary>
        private float radius;

        private Sprite curSprite;
        private Sprite nextSprite;

        /// <summary>0 = current fully shown, 1 = incoming fully shown</summary>
        public float Roll;
        public float Pulse = 1;
        public Color Tint = Color.white;

        /// <summary>
        /// Rest position, scale and axis are captured once here, so later changes to the source
        /// transform are overwritten by Apply.
        /// </summary>
        public ReelView(SpriteRenderer source, Sprite sizeReference)
        {
            current = source;
            var t = source.transform;
            restPos = t.localPosition;
            restScale = t.localScale;
            axis = t.localRotation * Vector3.up;

            // The copy gets the same parent, local transform, material, sorting and masking as the
            // source so both pictures draw identically.
            var go = new GameObject("VelraRa_ReelNext");
            go.layer = source.gameObject.layer;
            go.transform.SetParent(t.parent, false);
            go.transform.localPosition = restPos;
            go.transform.localRotation = t.localRotation;
            go.transform.localScale = restScale;
            incoming = go.AddComponent<SpriteRenderer>();
            incoming.sharedMaterial = source.sharedMaterial;
            incoming.sortingLayerID = source.sortingLayerID;
            incoming.sortingOrder = source.sortingOrder;
            incoming.flipX = source.flipX;
            incoming.flipY = source.flipY;
            incoming.maskInteraction = source.maskInteraction;
            incoming.renderingLayerMask = source.renderingLayerMask;

            // Falls back to sizeReference and then to height 1; for example, height 1 and scale y
            // 0.5 give radius 1*0.5*0.6 = 0.3.
            var size = source.sprite != null ? source.sprite : sizeReference;
            float height = size != null ? size.bounds.size.y : 1;
            radius = height * Mathf.Abs(restScale.y) * 0.6f;
        }

        /// <summary>
        /// Resets the roll and clears the incoming picture, then draws at once so only sprite is
        /// visible.
        /// </summary>
        public void Show(Sprite sprite)
        {
            curSprite = sprite;
            nextSprite = null;
            Roll = 0;
            Apply();
        }

        /// <summary>
        /// Does not redraw; the picture appears only once Roll rises and Apply runs.
        /// </summary>
        public void SetNext(Sprite sprite)
        {
            nextSprite = sprite;
        }

        /// <summary>
        /// Shifts the pending picture into the current slot without touching Roll or calling Apply,
        /// so the caller must handle both.
        /// </summary>
        public void Advance(Sprite newNext)
        {
            curSprite = nextSprite;
            nextSprite = newNext;
        }

        public void Apply()
        {
            // Roll is clamped to 0..1 and mapped to a quarter turn. At Roll 0 current sits at rest
            // facing 1 and incoming is hidden; at 0.5 both face about 0.707, with current shifted
            // by -0.707 radius and incoming by +0.707 radius; at 1 only incoming shows, at rest.
            float a = Mathf.Clamp01(Roll) * Mathf.PI * 0.5f;
            float s = Mathf.Sin(a);
            float c = Mathf.Cos(a);
            Place(current, curSprite, -s, c);
            Place(incoming, nextSprite, c, s);
        }

        void Place(SpriteRenderer r, Sprite sprite, float offset, float facing)
        {
            // Pictures that are almost edge-on, facing 0.03 or less, or that have no sprite, are
            // disabled rather than drawn flattened.
            bool show = sprite != null && facing > 0.03f;
            r.enabled = show;
            if (!show) return;
            r.sprite = sprite;
            r.transform.localPosition = restPos + axis * (radius * offset);
            // Height shrinks with facing to fake the curve of the drum; both x and y are scaled by
            // Pulse and z is left alone.
            r.transform.localScale = new Vector3(restScale.x * Pulse, restScale.y * facing * Pulse, restScale.z);
            // Brightness runs from 0.35 when edge-on to 1 when facing forward, so facing 0.5 gives
            // 0.675; alpha keeps the tint's own value.
            float brightness = 0.35f + 0.65f * facing;
            r.color = new Color(Tint.r * brightness, Tint.g * brightness, Tint.b * brightness, Tint.a);
        }
    }

    /// <summary>
    /// Clickable lever part that forwards grabs and releases to its SlotMachine; machine and tagger
    /// must be assigned by whoever creates the component.
    /// </summary>
    public class SlotHandle : MonoBehaviour, Clickable
    {
        public SlotMachine machine;
        public ObjectTagger tagger;

        public void Interact(Clickable.InteractionInfo info)
        {
            // Uses the player's interaction point, or the handle's own position when no info is
            // given.
            if (machine != null) machine.GrabLever(info != null ? info.interactionPoint : transform.position);
        }

        public bool CanInteract(Interaction info)
        {
            // The lever can be clicked only while a machine is assigned and that machine is active
            // and enabled.
            return machine != null && machine.isActiveAndEnabled;
        }

        public void StartInteract(ENT_Player p, string s) { }

        public void StopInteract(ENT_Player p, string s)
        {
            if (machine != null) machine.ReleaseLever();
        }

        /// <summary>
        /// Both StopInteract overloads release the lever, so it lets go whichever one the game
        /// calls.
        /// </summary>
        public void StopInteract(ENT_Player p, ENT_Player.Hand hand, string s)
        {
            if (machine != null) machine.ReleaseLever();
        }

        public ObjectTagger GetTagger()
        {
            return tagger;
        }

        public GameObject GetGameObject()
        {
            return gameObject;
        }

        public Sprite GetSprite()
        {
            return null;
        }
    }
}
