using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AutoDoors
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class AutoDoorsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "ixtalix.autodoors";
        public const string PluginName = "AutoDoors";
        public const string PluginVersion = "1.0.20";

        public static AutoDoorsPlugin Instance;

        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<float> RangeMultiplier;
        public static ConfigEntry<float> UpdateInterval;
        public static ConfigEntry<bool> IgnoreLockedDoors;
        public static ConfigEntry<float> CloseDelaySeconds;
        public static ConfigEntry<bool> MuteAutoDoorSound;
        public static ConfigEntry<bool> PairDoubleDoors;
        public static ConfigEntry<float> MaxPairDistance;
        public static ConfigEntry<bool> PauseDuringRaids;
        public static ConfigEntry<bool> AllowShiftELock;

        private const string LockedZdoKey = "AutoDoorsLocked";
        public static ConfigEntry<bool> PauseOpenDuringRaids;
        public static ConfigEntry<string> ExcludePrefabNames;

        private readonly Harmony harmony = new Harmony(PluginGUID);
        private readonly Dictionary<Door, DoorTracking> trackedDoors = new Dictionary<Door, DoorTracking>();

        private float timeSinceLastCheck;

        // Reused every Update check so we don't allocate a new dictionary every ~0.1s.
        private readonly Dictionary<Door, (int state, bool inRange, bool closeInRange)> tickData = new Dictionary<Door, (int state, bool inRange, bool closeInRange)>();

        private class DoorTracking
        {
            public bool WasInRange;
            public bool OpenedByMod;
            public bool IsManual;
            public bool WasOpenLastTick;
            public float OutOfRangeTimer;
            public bool SuppressNextEffect;
            // Other door pieces (usually just one - the other half of a double door) this
            // piece is always opened/closed with. Found automatically via ScanForPartners
            // whenever PairDoubleDoors is on; re-scanned periodically while none were found
            // or one was destroyed, in case a neighbouring door wasn't built/streamed in yet.
            public List<Door> Partners;
            public float PartnersLastScanned = -999f;
            // Throttles the "close suppressed because a partner is still in range"
            // diagnostic so we only log it about once per few seconds.
            public float LastCloseSuppressLogTime = -999f;
        }

        private void Awake()
        {
            // The config dump is started before the entries are bound, but the coroutine waits two
            // frames, so it sees the bound entries.
            ConfigLogDump.Schedule(this, Logger);

            Instance = this;

            ModEnabled = Config.Bind("General", "Enabled", true, "Enable/disable automatic opening and closing of doors and gates.");
            RangeMultiplier = Config.Bind("General", "RangeMultiplier", 1.0f, "Multiplier applied to the player's normal interaction distance to decide how close you need to be for a door to open automatically.");
            UpdateInterval = Config.Bind("General", "UpdateInterval", 0.1f, "Minimum time in seconds between range checks. Lower = more responsive, higher = better performance.");
            IgnoreLockedDoors = Config.Bind("General", "IgnoreLockedDoors", true, "If true, doors that require a key are left alone (you still need to unlock them by hand).");
            CloseDelaySeconds = Config.Bind("General", "CloseDelaySeconds", 0.5f, "Seconds to wait after leaving range before auto-closing a door. 0 = close immediately (original behavior).");
            MuteAutoDoorSound = Config.Bind("General", "MuteAutoDoorSound", false, "If true, suppresses the door's open/close sound and particle effect when triggered automatically by this mod. Doors opened/closed by hand still play the normal sound.");
            PairDoubleDoors = Config.Bind("General", "PairDoubleDoors", true, "If true, two door pieces snapped close together (a double door) are treated as one unit: if either half would open, both open; both only close once neither half is in range/facing anymore.");
            MaxPairDistance = Config.Bind("General", "MaxPairDistance", 2.5f, "Max gap in meters between two door/gate pieces (measured between their own edges, not their pivots) to be treated as a double-door pair. Only used if PairDoubleDoors is true.");
            PauseDuringRaids = Config.Bind("General", "PauseDuringRaids", false, "If true, no door is auto-opened or auto-closed while a raid/random event (troll attack, skeleton surprise, etc.) is active - every door just stays in whatever state it's already in until the event ends. Useful for gates/portcullises/drawbridges that would otherwise flicker open/closed as monsters run past them during an attack.");
            AllowShiftELock = Config.Bind("General", "AllowShiftELock", true, "If true, pressing Shift+E on a door toggles auto open/close for that single door (saved with the door).");
            PauseOpenDuringRaids = Config.Bind("General", "PauseOpenDuringRaids", false, "Only used if PauseDuringRaids is true. If true, doors are also not auto-OPENED during a raid (the whole open/close logic is paused, doors stay as they are). If false (default), only auto-closing is paused, so doors still open for you. Turn this on if you'd rather keep gates from being left open for mobs when you walk past during an attack.");
            ExcludePrefabNames = Config.Bind("General", "ExcludePrefabNames", "", "Comma-separated, case-insensitive prefab name substrings (e.g. from another mod's gates/portcullises/drawbridges, such as More Gates Extended) that this mod should never auto-open or auto-close. Checked against the piece's prefab name, not the display name shown in-game.");
            ExcludePrefabNames.SettingChanged += OnExcludePrefabNamesChanged;

            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // Unpatching removes every patch from this Harmony id, so the prefixes stop touching
            // doors after the plugin is destroyed.
            harmony?.UnpatchSelf();
        }

        internal void RegisterDoor(Door door)
        {
            // UpdateState can run repeatedly per door, so an existing entry is kept along with its
            // tracking state.
            if (trackedDoors.ContainsKey(door))
                return;
            // Exclusion is checked only at registration. Doors already tracked are handled by the
            // config change handler.
            if (IsExcludedPrefab(door))
                return;
            trackedDoors[door] = new DoorTracking();
        }

        private void OnExcludePrefabNamesChanged(object sender, EventArgs e)
        {
            // Already-tracked doors keep being auto-controlled unless we explicitly drop
            // them - apply to already-tracked doors too, so editing the config doesn't
            // require a restart to stop affecting a specific other-mod gate/door.
            List<Door> toRemove = null;
            // Matches are collected first, because removing from the dictionary while enumerating
            // its keys would throw.
            foreach (Door door in trackedDoors.Keys)
            {
                if (door != null && IsExcludedPrefab(door))
                {
                    (toRemove ?? (toRemove = new List<Door>())).Add(door);
                }
            }
            if (toRemove == null) return;
            foreach (Door door in toRemove)
            {
                trackedDoors.Remove(door);
            }
            Logger.LogInfo($"[AutoDoors] ExcludePrefabNames changed - stopped auto-controlling {toRemove.Count} already-tracked door(s) that now match it.");
        }

        // Strips Unity's auto-appended " (Clone)" suffix so exclude names read naturally.
        private static string StripClone(string rawName)
        {
            // Everything from "(Clone)" onward is dropped. Names without the suffix are returned
            // unchanged.
            int idx = rawName.IndexOf("(Clone)", StringComparison.Ordinal);
            return idx < 0 ? rawName : rawName.Substring(0, idx);
        }

        // Walks the door's own transform plus its ancestors, plus the owning ZNetView's
        // GameObject (a prefab's root can differ from its own door child), collecting every
        // name in the hierarchy, then ORs VALUE.Split(',') against each with an
        // IndexOf(...OrdinalIgnoreCase) >= 0 check - so e.g. exclude name "gate" matches a
        // prefab named "MGE_Some_Gate(Clone)" anywhere in that hierarchy.
        private static bool IsExcludedPrefab(Door door)
        {
            string raw = ExcludePrefabNames.Value;
            // An empty or blank exclude list matches nothing, so every door is tracked.
            if (string.IsNullOrWhiteSpace(raw)) return false;

            List<string> names = new List<string>();
            // Every ancestor name is collected, so an exclude term can match a parent object and
            // not just the door's own object.
            for (Transform t = door.transform; t != null; t = t.parent)
                names.Add(StripClone(t.gameObject.name));
            ZNetView view = door.GetComponentInParent<ZNetView>();
            if (view != null)
                names.Add(StripClone(view.gameObject.name));

            foreach (string part in raw.Split(','))
            {
                string term = part.Trim();
                // Empty entries from stray or trailing commas are skipped. Otherwise IndexOf("")
                // would return 0 and exclude every door.
                if (term.Length == 0) continue;
                foreach (string n in names)
                {
                    if (n.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        private static Vector3 GetClosestDoorPoint(Component door, Vector3 playerPos)
        {
            Collider col = door.GetComponentInChildren<Collider>();
            if (col != null)
            {
                return col.ClosestPoint(playerPos);
            }
            return door.transform.position;
        }

        private void Update()
        {
            if (!ModEnabled.Value) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;

            // With PauseDuringRaids on, a running random event pauses auto-closing (and
            // auto-opening too when PauseOpenDuringRaids is on), so gates don't flicker
            // open/closed as monsters run past them during an attack.
            //
            // RandEventSystem.instance can stay non-null between events but
            // GetCurrentRandomEvent() is null whenever there's no active event, so this
            // null-check on the *return value* (not just the instance) is what actually
            // detects "a raid is running right now".
            bool eventActive = PauseDuringRaids.Value && RandEventSystem.instance != null
                && RandEventSystem.instance.GetCurrentRandomEvent() != null;

            timeSinceLastCheck += Time.deltaTime;
            // Range checks run at most once per UpdateInterval. The accumulated time is reset to
            // zero, not reduced, so any overshoot is dropped.
            if (timeSinceLastCheck < UpdateInterval.Value) return;
            timeSinceLastCheck = 0f;

            // For example, an interact distance of 5 times 1.0 gives a 5m open radius and a 5.75m
            // close radius. Squares are compared to avoid square roots.
            float openRange = player.m_maxInteractDistance * RangeMultiplier.Value;
            float openRangeSq = openRange * openRange;
            // A player standing right on the edge of the opening range can flip between
            // "in range" and "out of range" tick-to-tick, which would make the door bounce
            // open->close->open every UpdateInterval. Adding a small multiplier of headroom
            // for closing stops the edge flapping: once outside this wider circle, a door
            // only closes if CloseDelaySeconds is 0 (immediate) or if you've been
            // continuously outside this circle for the full CloseDelaySeconds.
            const float closeRangeMultiplier = 1.15f;
            float closeRadius = openRange * closeRangeMultiplier;
            float closeRadiusSq = closeRadius * closeRadius;

            Vector3 playerPos = player.transform.position;

            List<Door> staleDoors = null;

            // Phase 1: compute per-door state (range checks, manual detection, tracking
            // updates, partner scans) for every tracked door up front, before any actions
            // run. This lets the action step below base its "is my partner still in range"
            // decision on whether the partner is actually in range this tick.
            tickData.Clear();

            foreach (KeyValuePair<Door, DoorTracking> kvp in trackedDoors)
            {
                Door door = kvp.Key;
                DoorTracking tracking = kvp.Value;

                // A destroyed Unity object compares equal to null but remains a dictionary key. It
                // is collected here and removed after both loops, since removing during
                // enumeration would throw.
                if (door == null)
                {
                    (staleDoors ?? (staleDoors = new List<Door>())).Add(door);
                    continue;
                }

                ZNetView netView = door.GetComponent<ZNetView>();
                // Doors whose network view isn't valid (for example, zone not loaded) are skipped
                // without being dropped, so they resume once valid again.
                if (netView == null || !netView.IsValid()) continue;

                ZDO zdo = netView.GetZDO();
                int currentState = zdo.GetInt("state", 0);

                // Key-locked doors are skipped before partner scanning, so they never pick up
                // partners of their own.
                if (IgnoreLockedDoors.Value && door.m_keyItem != null) continue;

                // Per-door "never auto-toggle this one" flag, set/cleared by Shift+E (see the
                // Door.Interact prefix patch below) and persisted on the door's own ZDO so it
                // survives reloads/zone-unload and syncs to other clients like the rest of this
                // mod's door state.
                if (AllowShiftELock.Value && zdo.GetBool(LockedZdoKey, false)) continue;

                if (PairDoubleDoors.Value)
                {
                    ScanForPartners(door, tracking);
                }

                // Distance is measured to the collider's closest point, not the pivot, so wide
                // gates open when approached from their ends too.
                float distSq = Vector3.SqrMagnitude(GetClosestDoorPoint(door, playerPos) - playerPos);
                bool inRange = distSq <= openRangeSq;
                bool closeInRange = distSq <= closeRadiusSq;

                // Decide manual ownership when entering range, and keep watching while in
                // range for a hand-closed door that we had opened.
                if (inRange)
                {
                    if (!tracking.WasInRange)
                    {
                        // Just walked up to a door that's already open and wasn't opened by
                        // us - treat it as manual, so leaving again never closes it.
                        if (currentState != 0 && !tracking.OpenedByMod)
                            tracking.IsManual = true;
                        else
                            tracking.IsManual = false;
                    }
                    else if (tracking.OpenedByMod && tracking.WasOpenLastTick && currentState == 0)
                    {
                        // WE were the ones who opened it, but the door was open on the
                        // previous check and is now closed while we stay in range - the
                        // player closed it by hand, so leave it alone from now on.
                        tracking.IsManual = true;
                        tracking.OpenedByMod = false;
                    }
                }
                else if (currentState == 0)
                {
                    // Door closed (by anyone) and we're out of range - reset our auto/manual
                    // bookkeeping so the next approach starts fresh. The close-delay timer is
                    // handled in the action step below so partner-gate checks can suppress it.
                    tracking.OpenedByMod = false;
                    tracking.IsManual = false;
                }

                // CloseDelaySeconds counts time spent FULLY outside the (slightly wider)
                // closing radius - so standing anywhere inside that circle always resets
                // the grace period to zero again.
                // Needs any tracked partner door to be out of range too - otherwise one
                // half's own timer would tick up and eventually close it even while its
                // partner is still very much in range.
                bool anyPartnerInRange = tracking.Partners != null && tracking.Partners.Exists(p =>
                    p != null && Vector3.SqrMagnitude(GetClosestDoorPoint(p, playerPos) - playerPos) <= closeRadiusSq);
                if (closeInRange || anyPartnerInRange)
                {
                    tracking.OutOfRangeTimer = 0f;
                }
                else
                {
                    // The timer advances by the configured interval rather than real elapsed time.
                    // For example, at 0.1s per check and CloseDelaySeconds 0.5, it takes five
                    // consecutive out-of-range checks before a close.
                    tracking.OutOfRangeTimer += UpdateInterval.Value;
                }

                // Only doors that got past the locked, invalid and Shift+E checks reach this
                // point. Skipped doors take no action in phase 2 and are also invisible to their
                // partners.
                tickData[door] = (currentState, inRange, closeInRange);

                // These are updated last so the manual-close detection above compares against the
                // previous check, not this one.
                tracking.WasOpenLastTick = currentState != 0;
                tracking.WasInRange = inRange;
            }

            // Phase 2: apply open/close actions, now that every door's partner-in-range
            // state from THIS tick is already known (see the phase-1 note above).
            foreach (KeyValuePair<Door, (int state, bool inRange, bool closeInRange)> kvp in tickData)
            {
                Door door = kvp.Key;
                (int currentState, bool inRange, bool closeInRange) = kvp.Value;
                // Every key in tickData came from trackedDoors earlier in this same tick, so this
                // lookup cannot miss.
                DoorTracking tracking = trackedDoors[door];

                // Open when this door OR (if paired) its double-door partner is in range,
                // and close once neither half is within range anymore, so both halves of a
                // pair move together.
                //
                // Uses the OPEN (normal) radius, not the wider closing radius: closing with a
                // bigger net than opening would let the door stay open well after you walk
                // away, defeating the point of auto-closing it.
                bool anyOpenInRange = inRange || (tracking.Partners != null && tracking.Partners.Exists(p =>
                    tickData.TryGetValue(p, out var pData) && pData.inRange));

                // Opening requires the door to be closed now (state 0). That prevents a second
                // Interact on an already-open door, which would toggle it shut.
                if (anyOpenInRange && !tracking.IsManual && currentState == 0 && !(eventActive && PauseOpenDuringRaids.Value))
                {
                    // The mute flag is set just before Interact so the SetState prefix mutes only
                    // this call. It relies on Interact reaching SetState on this same frame.
                    if (MuteAutoDoorSound.Value)
                        tracking.SuppressNextEffect = true;
                    // Interact is a toggle, so this call opens the door only because the state was
                    // checked as 0 above.
                    door.Interact(player, hold: false, alt: false);

                    tracking.OpenedByMod = true;
                }

                // The close decision uses the wider closing radius of this door and its partners,
                // so a pair closes only once the player has left both halves' hysteresis circles.
                bool anyCloseInRange = closeInRange || (tracking.Partners != null && tracking.Partners.Exists(p =>
                    tickData.TryGetValue(p, out var pData) && pData.closeInRange));

                // True when no partner is within the closing radius anymore.
                bool anyPartnerClosedOutOfRange = tracking.Partners == null || tracking.Partners.TrueForAll(p =>
                    !tickData.TryGetValue(p, out var pData) || !pData.closeInRange);

                // While a raid pauses things, nothing closes at all. Opening is held back only
                // when PauseOpenDuringRaids is also on (see the open condition above).
                if (!anyCloseInRange && !eventActive)
                {
                    if (tracking.IsManual)
                    {
                        // Player opened it by hand - never auto-close this one, even once
                        // they've walked away and the timer elapses.
                    }
                    else if (tracking.OpenedByMod && currentState != 0 && tracking.OutOfRangeTimer >= CloseDelaySeconds.Value)
                    {
                        if (!anyPartnerClosedOutOfRange)
                        {
                            // Logged at most every few seconds.
                            if (Time.time - tracking.LastCloseSuppressLogTime > 3f)
                            {
                                tracking.LastCloseSuppressLogTime = Time.time;
                                Logger.LogInfo($"[AutoDoors] Door '{door.name}' close suppressed - a paired partner door is still in range.");
                            }
                        }
                        else
                        {
                            // Mute only this automatic close, if configured.
                            if (MuteAutoDoorSound.Value)
                                tracking.SuppressNextEffect = true;
                            // The same toggle closes the door here, which is why currentState != 0
                            // is part of the condition.
                            door.Interact(player, hold: false, alt: false);
                        }
                    }
                }
            }

            if (staleDoors != null)
            {
                foreach (Door door in staleDoors)
                {
                    trackedDoors.Remove(door);
                }
            }
        }

        // Finds other tracked doors sitting within MaxPairDistance of this one and records
        // them as its double-door partners. Throttled per-door: once partners are found the
        // scan stops until one of them is destroyed, otherwise it retries every few seconds in
        // case a partner was still loading.
        private void ScanForPartners(Door door, DoorTracking tracking)
        {
            // The scan stops once any partner is found, as long as none of them is destroyed. A
            // partner built later next to an already-paired door is added only after that.
            if (tracking.Partners != null && tracking.Partners.Count > 0 && !tracking.Partners.Exists(p => p == null)) return;
            // Retries are throttled to one every 5 seconds. The -999 starting value lets the first
            // scan run immediately.
            if (Time.time - tracking.PartnersLastScanned < 5f) return;
            tracking.PartnersLastScanned = Time.time;

            // The gap that defines a "double door" is measured between the two doors'
            // edges, not their pivots - doors can be wider than the distance between
            // their own centres.
            float halfWidth = GetHorizontalHalfWidth(door);

            List<Door> found = null;
            foreach (KeyValuePair<Door, DoorTracking> kvp in trackedDoors)
            {
                Door other = kvp.Key;
                if (other == null || other == door) continue;

                // For example, pivots 3m apart with half-widths of 1m each give a 1m gap. That
                // pairs under the default 2.5m.
                float gap = Vector3.Distance(other.transform.position, door.transform.position)
                            - halfWidth - GetHorizontalHalfWidth(other);
                // Every tracked door within range is added, so three or more close doors can all
                // pair with each other. Pairing is one-sided until the other door runs its own
                // scan.
                if (gap <= MaxPairDistance.Value)
                {
                    (found ?? (found = new List<Door>())).Add(other);
                }
            }
            if (found != null)
            {
                tracking.Partners = found;
                Logger.LogInfo($"[AutoDoors] Paired door '{door.name}' at {door.transform.position} with {found.Count} partner(s) (gap <= {MaxPairDistance.Value}m).");
            }
        }

        // Half the largest horizontal bounds dimension of the door's own collider, used
        // as its half-width when measuring an edge-to-edge gap for double-door pairing.
        private static float GetHorizontalHalfWidth(Door door)
        {
            Collider col = door.GetComponentInChildren<Collider>();
            // Without a collider the half-width is 0, so the gap falls back to pivot-to-pivot
            // distance.
            if (col == null) return 0f;
            Vector3 size = col.bounds.size;
            // The larger of x and z is used because world-space bounds don't reveal which axis the
            // door lies along. A rotated collider's bounds are larger than the door itself.
            return Mathf.Max(size.x, size.z) * 0.5f;
        }

        // --- Shift+E per-door lock toggle ---------------------------------------
        // Door.Interact(character, hold, alt) with alt=true but hold=false is the Shift+E
        // binding - detect it here, flip a bool stored on this door's own ZDO (synced/
        // persisted like everything else this mod writes), and skip the actual open/close
        // toggle so nothing else about the door changes. A second Shift+E press flips it
        // back, since the lock is itself just a bool on the ZDO.

        [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
        private static class Door_Interact_ShiftLock_Patch
        {
            private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt)
            {
                // Only alt without hold is treated as the lock toggle. A plain E press and any
                // held interaction fall through to the normal Door.Interact.
                if (!alt || hold || !AutoDoorsPlugin.AllowShiftELock.Value) return true;

                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return true;

                // Shift+E locks in/out auto-opening for THIS door only - not part of the door's
                // own normal open/close state, so leave the ZDO state untouched entirely.
                view.ClaimOwnership();
                ZDO zdo = view.GetZDO();
                bool nowLocked = !zdo.GetBool(LockedZdoKey, false);
                zdo.Set(LockedZdoKey, nowLocked);

                character.Message(MessageHud.MessageType.Center,
                    nowLocked
                        ? "Door: auto open/close OFF (Shift+E to re-enable)"
                        : "Door: auto open/close ON",
                    0, null, false);

                // Returning false skips the original Interact, so toggling the lock never opens or
                // closes the door itself.
                return false;
            }
        }

        // Every door that updates its state registers itself for tracking.
        [HarmonyPatch(typeof(Door), "UpdateState")]
        private static class Door_UpdateState_Patch
        {
            private static void Postfix(Door __instance)
            {
                if (AutoDoorsPlugin.Instance != null)
                {
                    AutoDoorsPlugin.Instance.RegisterDoor(__instance);
                }
            }
        }

        // --- Muted auto-triggered door sound -----------------------------------
        // The plugin drives opens/closes through Door.Interact(), which ends up in
        // Door.SetState(). To keep ONLY our own triggered opens/closes silent - while manual
        // door use still plays the sound - SetState() is replaced for one call whenever the
        // plugin set its one-shot flag right before calling Interact().

        [HarmonyPatch(typeof(Door), "SetState")]
        private static class Door_SetState_MuteSound_Patch
        {
            private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(Door), "m_animator");

            private static bool Prefix(Door __instance, int state)
            {
                if (AutoDoorsPlugin.Instance == null) return true;
                // Untracked doors always run the original SetState. That covers excluded prefabs,
                // doors that never passed through UpdateState, and doors dropped as stale.
                if (!AutoDoorsPlugin.Instance.trackedDoors.TryGetValue(__instance, out var tracking)) return true;
                if (!tracking.SuppressNextEffect) return true;

                // The flag is cleared before anything else so that exactly one SetState call is
                // muted. The next call, manual or automatic, runs the original method with its
                // effects.
                tracking.SuppressNextEffect = false;

                // Drives the animator and the m_openEnable object directly and skips the
                // original method, so the door still visibly opens/closes without its
                // open/close effects for this one triggered-by-mod call.
                Animator animator = (Animator)AnimatorField.GetValue(__instance);
                // Writing the animator parameter only when it differs leaves an animation already
                // in the target state running, rather than restarting it.
                if (animator.GetInteger("state") != state)
                {
                    animator.SetInteger("state", state);
                }
                if (__instance.m_openEnable != null)
                {
                    __instance.m_openEnable.SetActive(state != 0);
                }
                return false;
            }
        }
    }

    internal static class ConfigLogDump
    {
        internal static void Schedule(BaseUnityPlugin plugin, ManualLogSource log)
        {
            plugin.StartCoroutine(Run(plugin, log));
        }
        private static IEnumerator Run(BaseUnityPlugin plugin, ManualLogSource log)
        {
            // The two frame waits give the binds in Awake time to finish before the config is
            // read.
            yield return null;
            yield return null;
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var def in plugin.Config.Keys)
                {
                    string k = def.Key.ToLowerInvariant();
                    // Keys that look like passwords, tokens or secrets are never written to the
                    // log.
                    if (k.Contains("pass") || k.Contains("token") || k.Contains("secret")) continue;
                    var entry = plugin.Config[def];
                    // Only values changed from their defaults are logged.
                    if (Equals(entry.BoxedValue, entry.DefaultValue)) continue;
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append(def.Section).Append('.').Append(def.Key).Append('=').Append(entry.BoxedValue);
                    // Output is capped just over 1500 characters and marked with "..." when cut
                    // short.
                    if (sb.Length > 1500) { sb.Append("; ..."); break; }
                }
                log.LogInfo($"[AutoDoors] config (changed from default): {(sb.Length == 0 ? "none" : sb.ToString())}");
            }
            catch (Exception e) { log.LogWarning($"[AutoDoors] config dump failed: {e.Message}"); }
        }
    }
}
