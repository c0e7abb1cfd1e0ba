using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VelraRa;

internal static class SlotSpawner
{
    private const string StandardName = "Prop_VendingMachine";

    /// Inactive copy of the stock vending machine harvested from a scene, used to give
    /// spawned machines the stock model and look.
    private static GameObject templateHolder;
    private static GameObject standardTemplate;
    private static Vector3 standardSize;

    /// True for vending machines we can replace: game-created (random, single-visit ones -
    /// never the safe/inventory/shared ones) with at least one purchase
    private static bool IsEligible(ENV_VendingMachine vm)
    {
        // A machine that already has a SlotMachine is never converted twice.
        if (vm == null || vm.GetComponent<SlotMachine>() != null) return false;
        // only the machines the level spawned with the safe's pool - fill-in-order safes, the
        // player's inventory and the hospital-ride shop stay vending machines
        if (!vm.randomGeneration || vm.fillFromPurchaseListInOrder) return false;
        if (vm.buttons == null || vm.buttons.Length == 0 || vm.spawnSpot == null) return false;
        if (vm.purchaseList == null || vm.purchaseList.Count == 0) return false;
        // The audio handler is required, so machines without it are never taken.
        return vm.GetComponent<UT_AudioClipHandler>() != null;
    }

    /// Spawns a test slot machine: a copy of the stock vending machine placed where the camera
    /// is aimed, standing on the ground at the spot you looked at.
    public static string SpawnNearPlayer()
    {
        var cam = Camera.main;
        if (cam == null) return "No camera/player found - start a run first.";

        Vector3 camPos = cam.transform.position;

        // a vending machine is the visual standard: prefer the stock one, whatever scene it
        // came from
        ENV_VendingMachine stockAny = null, anyVm = null;
        ENV_VendingMachine nearest = null;
        float nearestSqr = float.MaxValue;
        foreach (var vm in Resources.FindObjectsOfTypeAll<ENV_VendingMachine>())
        {
            if (!IsEligible(vm)) continue;
            // The stored template is inactive and parented under a holder, so it is never used as
            // a source or counted.
            if (standardTemplate != null && vm.gameObject == standardTemplate) continue;
            anyVm = vm;
            if (IsStandard(vm)) stockAny = vm;
            // Inactive and unloaded machines may serve as the model but never as the nearest prize
            // source.
            if (!vm.gameObject.scene.IsValid() || !vm.gameObject.activeInHierarchy) continue;
            float sqr = (vm.transform.position - camPos).sqrMagnitude;
            if (sqr < nearestSqr)
            {
                nearestSqr = sqr;
                nearest = vm;
            }
        }

        var stock = standardTemplate != null ? standardTemplate.GetComponent<ENV_VendingMachine>() : null;
        // The stored template is preferred, then a stock cabinet, then the nearest one, then any
        // eligible one.
        if (stock == null) stock = stockAny != null ? stockAny : nearest != null ? nearest : anyVm;
        if (stock == null) return "No vending machine is loaded to copy from. Get within a level or two of one (or load such a level) and try again.";

        var source = nearest != null ? nearest : stock;

        // Place it where the camera is actually aimed, as ground level as possible.
        Vector3 flatFwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
        // Looking straight up or down leaves almost no horizontal forward, so the camera's up is
        // used for the direction instead.
        if (flatFwd.sqrMagnitude < 0.01f) flatFwd = Vector3.ProjectOnPlane(cam.transform.up, Vector3.up);
        flatFwd.Normalize();

        Vector3 spot = camPos + flatFwd * 2.5f;
        foreach (var h in Physics.RaycastAll(camPos, flatFwd, 2.5f, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider.GetComponentInParent<ENT_Player>() == null)
            {
                // Stops 0.1 short of the first surface hit so the machine is not placed inside it;
                // the nearest hit wins.
                Vector3 p = h.point - flatFwd * 0.1f;
                if ((p - camPos).sqrMagnitude < (spot - camPos).sqrMagnitude) spot = p;
            }

        // With no ground hit below, the floor is taken as 1.5 under the camera.
        float ground = camPos.y - 1.5f;
        float groundDist = float.MaxValue;
        foreach (var h in Physics.RaycastAll(spot + Vector3.up * 0.3f, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider.GetComponentInParent<ENT_Player>() == null && h.distance < groundDist)
            {
                groundDist = h.distance;
                ground = h.point.y;
            }

        Transform parent = null;
        try { parent = WorldLoader.GetCurrentLevelParentRoot(); } catch { }
        if (parent != null)
        {
            var ls = parent.lossyScale;
            // A parent with zero or mirrored scale would distort the copy, so it is spawned at the
            // root instead.
            if (ls.x <= 0 || ls.y <= 0 || ls.z <= 0) parent = null;
        }

        var go = UnityEngine.Object.Instantiate(stock.gameObject, parent);
        go.name = "VelraRa_SlotMachine";
        var sm = go.AddComponent<SlotMachine>();
        // The copy of an inactive template would start inactive; it is enabled before measuring.
        go.SetActive(true);

        var copyVm = go.GetComponent<ENV_VendingMachine>();
        var f = MachineFrame.Compute(copyVm);
        if (f == null)
        {
            UnityEngine.Object.Destroy(go);
            return "Could not measure the vending machine to copy.";
        }

        // stand it up with its back against the wall behind the spot, player side to the camera
        var rot = Quaternion.LookRotation(-flatFwd, Vector3.up) *
                  Quaternion.Inverse(Quaternion.LookRotation(f.front, f.up));
        // Turning first aims the measured front against flatFwd, and the pivot offset is rotated
        // with it so the box centre lands on desired.
        Vector3 pivotOffset = go.transform.position - f.center;
        go.transform.rotation = rot * go.transform.rotation;
        // Half the depth back towards the camera puts the back at the spot, just short of the
        // wall that was hit.
        Vector3 desired = new Vector3(spot.x, ground + f.height * 0.5f, spot.z) - flatFwd * (f.depth * 0.5f);
        go.transform.position = desired + rot * pivotOffset;

        // Measured again after the move, so the box's bottom is set exactly on the ground.
        f = MachineFrame.Compute(copyVm);
        go.transform.position += Vector3.up * (ground - (f.center.y - f.height * 0.5f));

        f = MachineFrame.Compute(copyVm);
        // The frame is measured once more after the height fix, so Setup gets the final position.
        if (!sm.Setup(copyVm, f, -f.right, source, true))
        {
            UnityEngine.Object.Destroy(go);
            return "Slot machine setup failed - see the BepInEx log.";
        }

        // Colliders are brought up to date with the moved transform before anything queries them.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"Test slot machine spawned at {go.transform.position} (model '{stock.name}', prizes from '{source.name}').");
        return $"Slot machine spawned (model '{stock.name}', prizes from '{source.name}').";
    }

    /// Strips Unity's clone decorations (and any decorations stacked on top of them)
    /// off an object name.
    private static string BaseName(string name)
    {
        name = name.Replace("(Clone)", "").Trim();
        int dot = name.LastIndexOf('.');
        // Only a dot followed by digits at the end is stripped, so a name such as "a.b" keeps its
        // dot.
        if (dot > 0 && dot < name.Length - 1 && name.Substring(dot + 1).All(char.IsDigit))
            name = name.Substring(0, dot);
        int paren = name.LastIndexOf(" (");
        // Strips a trailing " (n)" suffix, such as " (1)".
        if (paren > 0 && name.EndsWith(")")) name = name.Substring(0, paren);
        return name.Trim();
    }

    /// True for the stock cabinet (same name modulo Unity's clone decorations)
    private static bool IsStandard(ENV_VendingMachine vm)
    {
        return BaseName(vm.name) == StandardName;
    }

    /// The first time an eligible stock vending machine is seen, keep an inactive copy of it
    /// to give spawned machines the stock look.
    public static void CaptureTemplate(ENV_VendingMachine vm)
    {
        if (standardTemplate != null) return;
        if (!IsEligible(vm) || !IsStandard(vm)) return;
        var f = MachineFrame.Compute(vm);
        if (f == null) return;

        if (templateHolder == null)
        {
            // The holder is inactive, so copies parented to it stay inactive, and it persists
            // across scene loads.
            templateHolder = new GameObject("VelraRa_Templates");
            templateHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(templateHolder);
        }

        standardTemplate = UnityEngine.Object.Instantiate(vm.gameObject, templateHolder.transform);
        standardTemplate.name = StandardName;
        standardSize = new Vector3(f.width, f.height, f.depth);
    }

    public static void Convert(ENV_VendingMachine vm)
    {
        if (!Plugin.Enabled.Value) return;
        if (!IsEligible(vm)) return;

        // a per-machine chance, decided by position so journeys back to a level decide alike
        Vector3 wp = vm.transform.position;
        // The seed comes from the position rounded to 0.1, so the same spot always gets the same
        // draw.
        var rng = new System.Random(Mathf.RoundToInt(wp.x * 10) * 73856093 ^
                                    Mathf.RoundToInt(wp.y * 10) * 19349663 ^
                                    Mathf.RoundToInt(wp.z * 10) * 83492791);
        // A ReplaceChance of 0 never converts and 1 always does.
        if (rng.NextDouble() >= Plugin.ReplaceChance.Value) return;

        var frame = MachineFrame.Compute(vm);
        // Sizes outside these ranges are taken as a bad measurement rather than a real cabinet.
        if (frame == null || frame.width < 0.2f || frame.height < 0.3f || frame.depth < 0.1f ||
            frame.width > 5f || frame.height > 6f || frame.depth > 5f)
        {
            Plugin.Log.LogWarning($"Could not measure vending machine '{vm.name}'; it stays a vending machine.");
            return;
        }

        // Colliders are synced before the overlap tests so they match the current transforms.
        Physics.SyncTransforms();

        // The handle goes on the right if there is room for it, otherwise on the left;
        // with room on neither side it stays a vending machine.
        Vector3 pickRight = -frame.right;
        string blocker = null;
        foreach (var candidate in new[] { pickRight, -pickRight })
        {
            if (!HandleFits(frame, candidate, vm.transform, ref blocker)) continue;

            var sm = vm.gameObject.AddComponent<SlotMachine>();
            // If setup fails the component is removed, and the other side is never tried.
            if (sm.Setup(vm, frame, candidate, vm, false))
                Plugin.Log.LogInfo($"Vending machine '{vm.name}' at {wp} is now a slot machine.");
            else
                UnityEngine.Object.Destroy(sm);
            return;
        }

        Plugin.Log.LogInfo($"No room for a handle on either side of '{vm.name}' at {wp} (blocked by {blocker}); it stays a vending machine.");
    }

    internal static float HandleLength(MachineFrame f)
    {
        // Example: a 2.0 tall cabinet gives 0.72; the handle is always 0.5 to 0.85 long.
        return Mathf.Clamp(f.height * 0.36f, 0.5f, 0.85f);
    }

    /// Where the handle's spin pivot sits: just outside the chosen side, a little above the
    /// middle and towards the front.
    internal static Vector3 HandlePivot(MachineFrame f, Vector3 outward)
    {
        return f.center
             + outward * (f.width * 0.5f + 0.05f)
             + f.up * (f.height * 0.02f)
             + f.front * (f.depth * 0.2f);
    }

    private static bool HandleFits(MachineFrame f, Vector3 outward, Transform ignore, ref string blocker)
    {
        float length = HandleLength(f);
        Vector3 pivot = HandlePivot(f, outward);
        // The test box reaches from just above the pivot up past the handle's top, with 0.12 of
        // margin.
        Vector3 center = pivot + outward * 0.12f + f.up * (length * 0.5f);
        var half = new Vector3(0.15f, length * 0.5f + 0.12f, 0.2f);
        var rot = Quaternion.LookRotation(f.front, f.up);

        foreach (var col in Physics.OverlapBox(center, half, rot, ~0, QueryTriggerInteraction.Ignore))
        {
            if (IsIgnored(col, ignore)) continue;
            blocker = $"'{col.name}'";
            return false;
        }

        return true;
    }

    private static bool IsIgnored(Collider c, Transform ignore)
    {
        if (c == null) return true;
        // the machine's own colliders
        if (c.transform.IsChildOf(ignore)) return true;
        // navmesh helpers
        if (c.name.IndexOf("navmesh", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // colliders on layers the player doesn't collide with
        ENT_Player player = null;
        try { player = ENT_Player.GetPlayer(); } catch { }
        // Colliders the player cannot touch would not stop a handle either.
        if (player != null && Physics.GetIgnoreLayerCollision(player.gameObject.layer, c.gameObject.layer))
            return true;
        // the player itself
        if (c.GetComponentInParent<ENT_Player>() != null) return true;
        return false;
    }

    /// The machine's prize pool: its own purchases that pass the vending machine's filters,
    /// once per name, followed by the extra prizes. A new list is built; the machine's
    /// purchaseList is never changed.
    public static List<ENV_VendingMachine.Purchase> BuildPool(ENV_VendingMachine vm)
    {
        var list = new List<ENV_VendingMachine.Purchase>();
        var names = new HashSet<string>();

        bool competitiveMode = false;
        try { competitiveMode = CL_GameManager.GetCurrentGamemode().IsCompetitive(); }
        catch { }

        foreach (var p in vm.purchaseList)
        {
            try
            {
                if (p == null) continue;

                // A prize whose model list contains a null entry counts as having no model.
                bool hasModel = p.spawnAssets != null && p.spawnAssets.Count > 0 && !p.spawnAssets.Contains(null);
                if (p.itemObject == null && !hasModel) continue;

                // the same filters the vanilla safe applies
                if (!vm.ignoreRequirements && p.itemObject != null)
                {
                    if (!string.IsNullOrEmpty(p.requiredItemTag) && Inventory.instance != null &&
                        !Inventory.instance.HasItemWithTag(p.requiredItemTag))
                        continue;
                    // Outside competitive modes only unlocked items are offered; in competitive
                    // modes only competitive purchases.
                    if (!competitiveMode && !p.itemObject.itemData.IsUnlocked()) continue;
                    if (competitiveMode && !p.competitive) continue;
                }

                // The name is taken from the purchase, then the item, then the first model.
                string name = !string.IsNullOrEmpty(p.name) ? p.name :
                              p.itemObject != null ? p.itemObject.name : p.spawnAssets[0].name;
                // each name only once
                if (!names.Add(name)) continue;

                list.Add(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Skipped a prize: " + e.Message);
            }
        }

        // Extra prizes are appended after the machine's own pool, skipping any item or name
        // it already has.
        var seenItems = new HashSet<Item_Object>(
            from p in list where p.itemObject != null select p.itemObject);
        foreach (var p in ExtraPrizes.Get())
        {
            try
            {
                // A skipped extra still keeps its name in names only if it passed the item check;
                // a throwing entry is logged and skipped.
                if (seenItems.Contains(p.itemObject) || !names.Add(p.name)) continue;
                if (!competitiveMode && !p.itemObject.itemData.IsUnlocked()) continue;
                list.Add(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Skipped an extra prize: " + e.Message);
            }
        }

        return list;
    }
}
