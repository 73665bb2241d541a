// Does the host's part: loads the plugin as BepInEx's chainloader does, then plays the player's
// actions read from standard input, one a line, running the world's frames in between.
using System;
using System.Collections.Generic;
using System.Globalization;
using AutoDoors;
using BepInEx.Configuration;
using UnityEngine;

// Parses in the invariant culture, so 2.5 reads the same under any locale; a malformed number
// throws FormatException, which the catch reports.
const float FrameSeconds = 0.02f;
GameObject manager = new GameObject("BepInEx_Manager");
AutoDoorsPlugin plugin = manager.AddComponent<AutoDoorsPlugin>();
Dictionary<string, Door> doors = new Dictionary<string, Door>();
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    try
    {
        switch (a[0])
        {
            case "door":
                // Syntax is door NAME X Z [WIDTH] [key], and a width is read only when a token
                // remains past those: "door g 1 2 key" has 5 tokens, not above 5, so it keeps
                // width 2, while "door g 1 2 3 key" gets width 3.
                bool key = a[^1] == "key";
                doors[a[1]] = PieceBuilder.BuildDoor(a[1], F(a[2]), F(a[3]), a.Length > (key ? 5 : 4) ? F(a[4]) : 2f, key);
                break;
            case "remove":
                UnityEngine.Object.Destroy(doors[a[1]].gameObject);
                doors.Remove(a[1]);
                break;
            // The first player line creates the Player, whose Awake sets m_localPlayer; later
            // lines only move it.
            case "player":
                (Player.m_localPlayer ?? new GameObject("Player").AddComponent<Player>()).transform.position = new Vector3(F(a[1]), 0f, F(a[2]));
                break;
            case "wait":
                // Steps FrameSeconds frames until their sum reaches the given time, about 25
                // frames for wait 0.5.
                for (float t = 0f; t < F(a[1]); t += FrameSeconds) Host.Frame(FrameSeconds);
                break;
            case "e":
            case "shift-e":
                doors[a[1]].Interact(Player.m_localPlayer, false, a[0] == "shift-e");
                break;
            case "raid":
                RandEventSystem.instance.SetRandomEvent(a[1] == "start" ? new RandomEvent() : null);
                break;
            case "set":
                // ConfigDefinition is a record, so this new instance finds the bound entry by
                // value; rejoining the tokens keeps a value that contains spaces whole.
                plugin.Config[new ConfigDefinition("General", a[1])].SetSerializedValue(string.Join(" ", a[2..]));
                break;
            default:
                Console.WriteLine($"error: unknown command '{line}'");
                break;
        }
    }
    catch (Exception e) when (e is KeyNotFoundException || e is IndexOutOfRangeException || e is FormatException)
    {
        // Only unknown names, missing arguments and bad values are reported here and the loop goes
        // on; any other exception ends the program.
        Console.WriteLine($"error: '{line}': {e.Message}");
    }
}

// The game quits: the plugin's OnDestroy removes its patches.
UnityEngine.Object.Destroy(manager);
