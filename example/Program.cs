// The start: does the host's part, as the game and its BepInEx would. It builds the stand-in
// level, loads the plug-in, then reads lines from standard input: "pull" is the player pulling
// the nearest slot machine's lever, anything else is typed into the game console.
using System;
using System.Linq;
using UnityEngine;
using VelraRa;

StandInLevel.Build();

// BepInEx's manager object carries the plug-ins and outlives level loads.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();
CL_GameManager.InitializeCommands();
// The level's first frames: the vending machine's Start (the conversion) and the self-check.
for (int i = 0; i < 10; i++) Engine.Step();

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line == "pull") Pull();
    else CommandConsole.Execute(line);
    Engine.Step();
    Console.WriteLine("Roaches: " + CL_GameManager.GetRoaches(false));
}

// The player takes hold of the nearest lever, drags it all the way down, lets go, and watches
// the reels.
static void Pull()
{
    var cam = Camera.main.transform;
    var handle = Resources.FindObjectsOfTypeAll<SlotHandle>().Where(h => h.isActiveAndEnabled)
        .OrderBy(h => (h.transform.position - cam.position).sqrMagnitude).FirstOrDefault();
    if (handle == null)
        Console.WriteLine("No slot machine lever in reach.");
    else
        Player.Pull(handle);
}

// The player's hand and mouse at a lever; the tests pull levers through it too.
public static class Player
{
    // Takes hold of the lever near its knob, with the camera aimed where that point is when the
    // lever is fully down (turned 80 degrees about its mount's x axis), as a player's mouse would be.
    public static Clickable Grab(SlotHandle handle)
    {
        var box = handle.GetComponent<BoxCollider>();
        var grab = handle.transform.TransformPoint(box.center + Vector3.up * box.size.y * 0.35f);
        var mount = handle.transform.parent.parent;
        var down = mount.TransformPoint(Quaternion.Euler(80f, 0f, 0f) * mount.InverseTransformPoint(grab));
        var cam = Camera.main.transform;
        cam.rotation = Quaternion.LookRotation(down - cam.position);
        Clickable lever = handle;
        lever.Interact(new Clickable.InteractionInfo { interactionPoint = grab });
        return lever;
    }

    // Grabs, lets go once the spin has started, waits for the reels and for the lever to spring
    // back, then looks where it looked before.
    public static void Pull(SlotHandle handle)
    {
        var cam = Camera.main.transform;
        var look = cam.rotation;
        var lever = Grab(handle);
        for (int f = 0; f < 60 && !handle.machine.Spinning; f++) Engine.Step();
        lever.StopInteract(ENT_Player.GetPlayer(), "");
        for (int f = 0; f < 900 && handle.machine.Spinning; f++) Engine.Step();
        for (int f = 0; f < 30; f++) Engine.Step();
        cam.rotation = look;
    }
}
