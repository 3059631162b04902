/*
 * Builds and drives each test's host: a temporary config folder, fresh game instances, the plug-in
 * added as a component, and helpers that spawn, despawn and raise events. Load must run first;
 * Dispose destroys the plug-in, removes its Harmony patches and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

// The stand-ins are static (time, input, instances), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceTracker.Tests;

/// <summary>
/// Plays the host as the example does: a fresh config folder, the game's instances, the plug-in
/// loaded with AddComponent, and frames driven through the engine stand-in.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("servicetracker").FullName;
    internal Plugin Plugin;
    private ushort _lastId;

    protected string HistoryPath => Path.Combine(Dir, "ServiceTracker_history.json");
    /// <summary>
    /// File.ReadAllText throws if no history was written yet, so tests that expect no save check
    /// File.Exists instead.
    /// </summary>
    protected List<ServiceRecord> Saved => JsonConvert.DeserializeObject<List<ServiceRecord>>(File.ReadAllText(HistoryPath));
    protected static string Screen => string.Join("\n", Engine.ScreenText);

    /// <summary>
    /// The config file is always written, empty by default, so settings come only from the text
    /// passed in; the cursor starts locked and hidden as in play, and the closing Frame runs the
    /// plug-in's first Update.
    /// </summary>
    protected void Load(string config = "")
    {
        Paths.ConfigPath = Dir;
        File.WriteAllText(Path.Combine(Dir, Plugin.Guid + ".cfg"), config);
        GameStatus.Instance = new GameStatus("The Toad");
        Game.Instance = new Game();
        DayNight.Instance = new DayNight();
        PlayerInventory.Instance = new PlayerInventory();
        ItemManager.Instance = new ItemManager();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Frame();
    }

    protected void SaveHistory(params ServiceRecord[] newestFirst) =>
        File.WriteAllText(HistoryPath, JsonConvert.SerializeObject(newestFirst));

    protected static void Frame(float seconds = 1f, params KeyCode[] keys) => Engine.Frame(seconds, keys);

    protected static void SetOpen(bool open)
    {
        GameStatus.Instance.isTavernOpen.Value = open;
        Frame();
    }

    protected Customer Spawn(CustomerState state = CustomerState.ARRIVING)
    {
        var c = new GameObject("Customer").AddComponent<Customer>();
        // Ids count up from 1 within a test, so events naming a customer reach only that one.
        c.id.Value = ++_lastId;
        c.CurrentState.Value = state;
        c.OnNetworkSpawn();
        return c;
    }

    protected static void Despawn(Customer c)
    {
        c.OnNetworkDespawn();
        UnityEngine.Object.Destroy(c.gameObject);
    }

    protected static void Raise(GameEvent e, uint obj = 0, int value = 0) => Game.Instance.RaiseEvent(e, obj, value);

    public void Dispose()
    {
        if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
        // Harmony patches outlive the plug-in object, so they are removed here to keep them from
        // stacking in the next test.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Directory.Delete(Dir, true);
    }
}
