/*
 * Runs the AutoDoors plugin on the engine and game classes here: each test writes a config, adds
 * the plugin and a player at the origin as the host would, builds door pieces, steps 0.02 s
 * frames, then checks each door's networked state and its animator. Settings,
 * Player.m_localPlayer, the raid event, Console.Out and the working directory are shared, so the
 * constructor redirects output and moves into a fresh temporary directory, and Dispose destroys
 * every spawned object, clears the raid and restores the console and directory. Distances in the
 * comments run to the nearest face of a door's collider, 0.1 m in front of its pivot, as in 9.9 -
 * 0.1 = 9.8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoDoors;
using UnityEngine;
using Xunit;

// The plugin's Instance, settings and patches are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoDoorsTests : IDisposable
{
    /// <summary>
    /// Collects every line the plugin, its logger and the game and engine classes print, which the
    /// tests search.
    /// </summary>
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly string startDirectory = Directory.GetCurrentDirectory();
    private readonly List<GameObject> world = new List<GameObject>();
    private GameObject manager;
    private Player player;

    public AutoDoorsTests()
    {
        Console.SetOut(output);
        // A fresh folder per test means BepInEx/config resolves where no cfg from an earlier test
        // is left.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
    }

    public void Dispose()
    {
        // Destroying the manager runs the plugin's OnDestroy, which removes its patches, so none
        // reach the next test.
        foreach (GameObject go in world) UnityEngine.Object.Destroy(go);
        RandEventSystem.instance.SetRandomEvent(null);
        Directory.SetCurrentDirectory(startDirectory);
        Console.SetOut(console);
    }

    // Writes the [General] settings, if any, adds the plugin as BepInEx does and spawns the player at the origin.
    private void Load(params string[] settings)
    {
        // The cfg must exist before AddComponent, since BaseUnityPlugin reads it in its
        // constructor; with no settings no file is written and every entry keeps its default.
        if (settings.Length > 0)
        {
            Directory.CreateDirectory("BepInEx/config");
            // The file name must be the plugin's GUID plus .cfg for BaseUnityPlugin to find it.
            File.WriteAllLines("BepInEx/config/ixtalix.autodoors.cfg", new[] { "# written by the test", "[General]" }.Concat(settings));
        }
        manager = Add(new GameObject("BepInEx_Manager"));
        manager.AddComponent<AutoDoorsPlugin>();
        // Spawned after the plugin; its Awake makes it m_localPlayer, standing at the default
        // position (0, 0, 0).
        player = Add(new GameObject("Player")).AddComponent<Player>();
    }

    private GameObject Add(GameObject go)
    {
        world.Add(go);
        return go;
    }

    private Door Build(string name, float x, float z, bool key = false)
    {
        // Width 2 gives a collider from x - 1 to x + 1 and from z - 0.1 to z + 0.1.
        Door door = PieceBuilder.BuildDoor(name, x, z, 2f, key);
        Add(door.gameObject);
        return door;
    }

    private void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f) Host.Frame(0.02f);
    }

    private void Walk(float x, float z, float seconds)
    {
        player.transform.position = new Vector3(x, 0f, z);
        Run(seconds);
    }

    /// <summary>
    /// State is the networked value that Interact toggles; Open is the animator the player sees.
    /// </summary>
    private static int State(Door door) => door.GetComponent<ZNetView>().GetZDO().GetInt("state");
    private static bool Open(Door door) => door.GetComponent<Animator>().GetInteger("state") != 0;
    private static void Press(Door door, bool shift = false) => door.Interact(Player.m_localPlayer, false, shift);

    [Theory]
    [InlineData(null, "none")]
    [InlineData("RangeMultiplier = 2", "General.RangeMultiplier=2")]
    public void Load_ReadsTheCfgAndLogsChangedSettingsTwoFramesLater(string setting, string logged)
    {
        Load(setting == null ? new string[0] : new[] { setting });
        Assert.Contains("AutoDoors v1.0.20 loaded.", output.ToString());
        Host.Frame(0.02f);
        // With no setting changed the log says none; either way it appears on the second frame,
        // not the first.
        Assert.DoesNotContain("config (changed from default)", output.ToString());
        Host.Frame(0.02f);
        Assert.Contains($"config (changed from default): {logged}", output.ToString());
    }

    [Fact]
    public void AutoOpen_OpensOnlyDoorsWithinInteractDistanceTimesRangeMultiplier()
    {
        // Reach is m_maxInteractDistance 5 times 2 = 10 m, so near at 9.8 m opens and far at 10.2
        // m does not.
        Load("RangeMultiplier = 2");
        Door near = Build("near", 0f, 9.9f);   // 9.8 m away
        Door far = Build("far", 0f, -10.3f);   // 10.2 m away
        Run(0.5f);
        Assert.Equal(1, State(near));
        Assert.True(Open(near));
        Assert.Equal(0, State(far));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AutoOpen_NothingOpensWhenDisabledOrPlayerDead(bool disabled)
    {
        if (disabled) Load("Enabled = false");
        else Load();
        // IsDead holds once m_health is 0 or less.
        if (!disabled) player.m_health = 0f;
        Door door = Build("door", 0f, 2f);
        Run(0.5f);
        Assert.Equal(0, State(door));
    }

    [Fact]
    public void AutoClose_ClosesOnlyAfterCloseDelayBeyondTheWiderCloseRadius()
    {
        Load();
        Door door = Build("door", 0f, 5f);   // 4.9 m away: open radius 5, close radius 5.75
        Run(0.3f);
        Assert.Equal(1, State(door));
        Walk(0f, -0.6f, 2f);                 // 5.5 m: between the two radii
        Assert.Equal(1, State(door));
        Walk(0f, -1f, 0.3f);                 // 5.9 m: outside, but not yet for 0.5 s
        Assert.Equal(1, State(door));
        // 0.3 s plus 0.4 s outside passes the 0.5 s close delay.
        Run(0.4f);
        Assert.Equal(0, State(door));
        Assert.False(Open(door));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void LockedDoors_WithAKeyItemAreLeftAloneWhenIgnored(bool ignore, int state)
    {
        Load($"IgnoreLockedDoors = {ignore}");
        Door door = Build("vault", 0f, 2f, key: true);
        Run(0.5f);
        Assert.Equal(state, State(door));
    }

    [Fact]
    public void DoubleDoors_EdgeToEdgeOpenTogetherAndCloseOnlyWhenBothOutOfRange()
    {
        Load();
        Door left = Build("left", 0f, 0f);    // spans x -1..1
        Door right = Build("right", 4f, 0f);  // spans x 3..5: pivots 4 m apart, edges 2 m
        Walk(-5.5f, 0f, 0.5f);                // only the left half is in range
        Assert.Contains("Paired door 'left(Clone)'", output.ToString());
        Assert.Equal(1, State(left));
        Assert.Equal(1, State(right));
        // The right edge at x 5 is 4.5 m from the player, while the left edge is 8.5 m away, yet
        // both halves stay open.
        Walk(9.5f, 0f, 1.5f);                 // only the right half is in range
        Assert.Equal(1, State(left));
        Assert.Equal(1, State(right));
        Walk(20f, 0f, 1f);
        Assert.Equal(0, State(left));
        Assert.Equal(0, State(right));
        // The right half is removed and built again: the left half pairs with the new one.
        UnityEngine.Object.Destroy(right.gameObject);
        right = Build("right", 4f, 0f);
        // With the player at x 20 both halves stay closed, so the left half opening below comes
        // from its pairing with the new piece.
        Run(5f);
        Walk(9.5f, 0f, 0.5f);                 // only the new right half is in range
        Assert.Equal(1, State(left));
    }

    [Fact]
    public void RaidPause_HoldsClosingWhileAnEventRuns()
    {
        Load("PauseDuringRaids = true");
        Door door = Build("gate", 0f, 2f);
        RandEventSystem.instance.SetRandomEvent(new RandomEvent());
        Run(0.5f);
        Assert.Equal(1, State(door));
        Walk(0f, -20f, 1f);
        Assert.Equal(1, State(door));
        // Ending the raid lets the held close happen within the next second.
        RandEventSystem.instance.SetRandomEvent(null);
        Run(1f);
        Assert.Equal(0, State(door));
    }

    [Fact]
    public void RaidPause_PauseOpenDuringRaidsHoldsOpeningToo()
    {
        Load("PauseDuringRaids = true", "PauseOpenDuringRaids = true");
        Door door = Build("gate", 0f, 2f);
        RandEventSystem.instance.SetRandomEvent(new RandomEvent());
        Run(0.5f);
        // In range, yet held closed while the raid runs.
        Assert.Equal(0, State(door));
        RandEventSystem.instance.SetRandomEvent(null);
        Run(0.5f);
        Assert.Equal(1, State(door));
    }

    [Fact]
    public void Mute_AutomaticOpenAndCloseMoveTheDoorSilentlyButEByHandPlaysTheEffect()
    {
        Load("MuteAutoDoorSound = true");
        Door door = Build("door", 0f, 2f);
        Run(0.5f);
        Assert.True(Open(door));
        Walk(0f, -20f, 1f);
        Assert.False(Open(door));
        // Open went true then false, yet Door.SetState, which prints an [effect] line whenever it
        // changes the animator, printed nothing.
        Assert.DoesNotContain("[effect]", output.ToString());
        Press(door);
        Assert.True(Open(door));
        Assert.Contains("[effect] door(Clone): open sound", output.ToString());
    }

    [Fact]
    public void ShiftE_TogglesThePerDoorFlagWithoutMovingTheDoor()
    {
        Load();
        Door door = Build("door", 0f, 20f);
        Run(0.2f);
        Press(door, shift: true);
        Assert.True(door.GetComponent<ZNetView>().GetZDO().GetBool("AutoDoorsLocked"));
        Assert.Contains("[message Center] Door: auto open/close OFF (Shift+E to re-enable)", output.ToString());
        // Door.Interact toggles state on every call, so state 0 shows the plugin took the shift
        // press instead.
        Assert.Equal(0, State(door));
        // 1.9 m away and in range, yet the flagged door stays shut.
        Walk(0f, 18f, 0.5f);
        Assert.Equal(0, State(door));
        Press(door, shift: true);
        Assert.Contains("[message Center] Door: auto open/close ON", output.ToString());
        Run(0.5f);
        Assert.Equal(1, State(door));
    }

    [Fact]
    public void Exclude_MatchesOwnOrAncestorNameWithoutCloneAndIgnoresStrayCommas()
    {
        Load("ExcludePrefabNames = , gate,,DRAWBRIDGE, clone ,");
        Door gate = Build("MGE_Gate", -4f, 2f);
        Door bridge = Build("door", 4f, 2f);
        bridge.transform.parent = Add(new GameObject("Drawbridge_Root")).transform;
        Door plain = Build("wood_door", 0f, 2f);
        // wood_door(Clone) opens although clone is listed, so (Clone) is stripped before matching,
        // while MGE_Gate and the parent Drawbridge_Root match gate and DRAWBRIDGE regardless of
        // case.
        Run(0.5f);
        Assert.Equal(0, State(gate));
        Assert.Equal(0, State(bridge));
        Assert.Equal(1, State(plain));
    }

    [Fact]
    public void Exclude_SettingTheListWhileRunningDropsTrackedDoors()
    {
        Load();
        Door gate = Build("gate", 0f, 20f);
        Run(0.2f);
        // Setting Value raises SettingChanged; the gate counts as tracked though it is 19.9 m
        // away.
        AutoDoorsPlugin.ExcludePrefabNames.Value = "gate";
        Assert.Contains("stopped auto-controlling 1 already-tracked door(s)", output.ToString());
        Walk(0f, 18f, 0.5f);
        Assert.Equal(0, State(gate));
    }

    [Fact]
    public void Unload_DestroyingThePluginRemovesItsPatches()
    {
        Load();
        Door door = Build("door", 0f, 20f);
        Run(0.2f);
        UnityEngine.Object.Destroy(manager);
        // With the patches gone the press reaches Door.Interact, which toggles the door open.
        Press(door, shift: true);
        Assert.Equal(1, State(door));
    }

    [Fact]
    public void ADoorFoundOpenByHandIsNeverAutoClosed()
    {
        Load();
        Door door = Build("door", 0f, 20f);
        // Opened by hand 19.9 m away, before any frame has run.
        Press(door);
        Walk(0f, 18f, 0.5f);
        Walk(0f, -20f, 1f);
        Assert.Equal(1, State(door));
    }

    [Fact]
    public void ADoorClosedByHandInRangeStaysClosed()
    {
        Load();
        Door door = Build("door", 0f, 2f);
        Run(0.5f);
        // Toggles the auto-opened door shut while the player stands 1.9 m away.
        Press(door);
        Run(1f);
        Assert.Equal(0, State(door));
    }

    [Fact]
    public void ChecksRunAtMostOncePerUpdateInterval()
    {
        Load("UpdateInterval = 1");
        Door door = Build("door", 0f, 2f);
        // Still closed after 0.9 s and open by 1.1 s with UpdateInterval 1.
        Run(0.9f);
        Assert.Equal(0, State(door));
        Run(0.2f);
        Assert.Equal(1, State(door));
    }

    [Fact]
    public void ADestroyedDoorIsDroppedWithoutAnError()
    {
        Load();
        Door left = Build("left", 0f, 20f);
        // Pivots 2 m apart put the colliders edge to edge at x 1, spanning x -1 to 3.
        Door right = Build("right", 2f, 20f);
        Run(0.2f);
        UnityEngine.Object.Destroy(right.gameObject);
        // With its other half destroyed, the left door still opens in range and later closes
        // without an error.
        Walk(0f, 18f, 0.5f);
        Assert.Equal(1, State(left));
        Walk(0f, -20f, 1f);
        Assert.Equal(0, State(left));
    }
}
