// Stand-in for the game's own classes that the plug-in reads: plain holders that the host (the
// example or a test) fills and changes, as the running game would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A networked value.</summary>
public class NetworkVariable<T>
{
    public T Value { get; set; }

    public NetworkVariable(T value = default) { Value = value; }
}

public enum CustomerState { ARRIVING, SATING, DRINKING, LEAVING, GUEST_LEAVE, ROOM_LEAVE }

public class Customer : MonoBehaviour
{
    public NetworkVariable<ushort> id = new();
    public NetworkVariable<bool> isVip = new();
    public NetworkVariable<CustomerState> CurrentState = new();

    // The game calls these as the customer enters and leaves the network. Kept out of line so
    // that a patch on them always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNetworkSpawn() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNetworkDespawn() { }
}

public class GameStatus
{
    public static GameStatus Instance;

    /// <summary>Whether the tavern takes customers; the host sets it to null while no game runs.</summary>
    public NetworkVariable<bool> isTavernOpen = new(false);
    private readonly NetworkVariable<string> tavernName;

    public GameStatus(string tavernName) { this.tavernName = new(tavernName); }
}

public enum GameEvent
{
    EVENT_CUSTOMER_LEAVE_SERVED, EVENT_FOOD_SERVED, EVENT_ORDER_SERVED_BONUS, EVENT_ADD_INCOME,
    EVENT_ADD_COST, EVENT_GET_DRUNK, EVENT_BANISHED_DRUNK, EVENT_ROOM_GUEST, EVENT_RESA_TAVERN_FULL,
    EVENT_NOT_REPUTATION, EVENT_NOT_CLEANLINESS, EVENT_CUSTOMER_CANT_EAT
}

public class Game
{
    public static Game Instance;

    public event Action<GameEvent, uint, int> onGameEvent;

    public void RaiseEvent(GameEvent e, uint obj, int value) => onGameEvent?.Invoke(e, obj, value);
}

/// <summary>An item's own display name; the asset's name (Object.name) stands behind it.</summary>
public class ItemData : ScriptableObject
{
    public new string name;
}

public class ItemManager
{
    public static ItemManager Instance;

    /// <summary>The items the game registered, by id.</summary>
    public readonly Dictionary<uint, ItemData> items = new();

    public bool GetItemData(uint id, out ItemData data) => items.TryGetValue(id, out data);
}

public class DayNight
{
    public static DayNight Instance;

    public NetworkVariable<int> day = new(1);
}

public class PlayerInventory
{
    public enum State { Idle, SelectionCell, Cooking }

    public static PlayerInventory Instance;

    public State state { get; private set; }

    public void SetState(State s) { state = s; }
}
