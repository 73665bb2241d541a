// Stand-in for the game, which can't be had here: its doors, network views and objects, the
// local player, the random event system, and a builder for door pieces. A player would see or
// hear a door's effect and a center message: each prints one line.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour { }

public class ZDO
{
    private readonly System.Collections.Generic.Dictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>();

    public int GetInt(string name, int defaultValue = 0) => values.TryGetValue(name, out object v) ? (int)v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out object v) ? (bool)v : defaultValue;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    // One local peer owns every object here, so there is no one to take ownership from.
    public void ClaimOwnership() { }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true) =>
        Console.WriteLine($"[message {type}] {msg}");
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;

    // This stand-in spawns only the local player.
    private void Awake() => m_localPlayer = this;
}

public class RandomEvent { }

public class RandEventSystem
{
    public static RandEventSystem instance = new RandEventSystem();
    private RandomEvent m_randomEvent;

    // Starts an event, or ends the running one with null.
    public void SetRandomEvent(RandomEvent ev) => m_randomEvent = ev;
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
}

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    public GameObject m_openEnable;
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<Animator>();
    }

    // The game refreshes its doors every frame.
    private void Update() => UpdateState();

    // A toggle: a closed door (state 0) opens, any other state closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("state", zdo.GetInt("state", 0) == 0 ? 1 : 0);
        UpdateState();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
        if (m_nview.IsValid())
            SetState(m_nview.GetZDO().GetInt("state", 0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetState(int state)
    {
        if (m_animator.GetInteger("state") != state)
        {
            Console.WriteLine($"[effect] {name}: {(state == 0 ? "close" : "open")} sound");
            m_animator.SetInteger("state", state);
        }
        if (m_openEnable != null)
            m_openEnable.SetActive(state != 0);
    }
}

public static class PieceBuilder
{
    // A door piece as the game places it: "NAME(Clone)" at (x, 0, z), with its own ZDO, an
    // animator, a box collider `width` wide along x, and a key item when `key` is set.
    public static Door BuildDoor(string name, float x, float z, float width = 2f, bool key = false)
    {
        GameObject piece = new GameObject(name + "(Clone)");
        piece.transform.position = new Vector3(x, 0f, z);
        piece.AddComponent<ZNetView>();
        piece.AddComponent<Animator>();
        piece.AddComponent<Collider>().size = new Vector3(width, 2f, 0.2f);
        Door door = piece.AddComponent<Door>();
        if (key)
            door.m_keyItem = new GameObject("Key").AddComponent<ItemDrop>();
        return door;
    }
}
