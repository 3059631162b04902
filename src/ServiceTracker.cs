/*
 * Wires the mod into the game. On startup it binds settings, loads the saved history, creates the
 * tracker and the window, and applies the Harmony patches in this assembly. Unity's per-frame
 * calls then drive everything: Update ticks the tracker and reads hotkeys, LateUpdate and OnGUI
 * hand over to the UI, and OnDestroy finishes any running service. The two patches feed customer
 * spawn and despawn into the same tracker through the static Inst field.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ServiceTracker
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "seldador.aletale.servicetracker";
        public const string Name = "Service Tracker";
        public const string Version = "0.1.1";

        /// <summary>
        /// Static so the Harmony patch classes, which have no instance, can reach the tracker.
        /// </summary>
        internal static Plugin Inst;
        internal static ManualLogSource Log;

        internal ConfigEntry<KeyboardShortcut> ToggleKey;
        internal ConfigEntry<KeyboardShortcut> EndNowKey;
        internal ConfigEntry<bool> ShowLiveHud;
        internal ConfigEntry<bool> ShowSummaryPopup;
        internal ConfigEntry<float> DrainTimeout;
        internal ConfigEntry<int> MaxHistory;

        internal Tracker Tracker;
        internal History History;
        private TrackerUI _ui;

        private void Awake()
        {
            Inst = this;
            // Set before History.Load, which logs read failures through this field.
            Log = Logger;

            ToggleKey = Config.Bind("Keys", "ToggleHistoryWindow", new KeyboardShortcut(KeyCode.F8),
                "Open or close the service history window.");
            EndNowKey = Config.Bind("Keys", "EndServiceNow", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift),
                "Finalize the current service report immediately (use if a customer is stuck).");
            ShowLiveHud = Config.Bind("Display", "ShowLiveHud", true,
                "Show a small live counter while a service is running.");
            ShowSummaryPopup = Config.Bind("Display", "ShowSummaryPopup", true,
                "Show a summary popup when a service ends.");
            DrainTimeout = Config.Bind("Tracking", "DrainTimeoutSeconds", 240f,
                "After closing, finalize the report anyway if customers are still inside after this many seconds.");
            MaxHistory = Config.Bind("Tracking", "MaxHistory", 200,
                "How many past services to keep.");

            var path = Path.Combine(Paths.ConfigPath, "ServiceTracker_history.json");
            // MaxHistory is read only here, so a changed value takes effect on the next start.
            History = new History(path, MaxHistory.Value);
            History.Load();

            Tracker = new Tracker(this);
            _ui = new TrackerUI(this);

            // Patching comes after Tracker exists, since the patches call into it as soon as a
            // customer spawns.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded. History file: " + path);
        }

        private void Update()
        {
            // A failing tick is logged and skipped, so hotkeys and drawing still run this frame.
            try { Tracker.Tick(); } catch (Exception ex) { Log.LogError("Tracker tick failed: " + ex); }

            // Escape only closes the window; it never opens it.
            if (ToggleKey.Value.IsDown() || (_ui.IsOpen && Input.GetKeyDown(KeyCode.Escape)))
                _ui.Toggle();
            if (EndNowKey.Value.IsDown())
                Tracker.ForceEnd();
        }

        private void LateUpdate()
        {
            _ui.LateUpdate();
        }

        private void OnGUI()
        {
            _ui.Draw();
        }

        private void OnDestroy()
        {
            Tracker.OnShutdown();
        }
    }

    // ----------------------------------------------------------------------
    // Harmony patches
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(Customer), "OnNetworkSpawn")]
    internal static class CustomerSpawnPatch
    {
        private static void Postfix(Customer __instance)
        {
            try { Plugin.Inst.Tracker.OnCustomerSpawn(__instance); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }
    }

    [HarmonyPatch(typeof(Customer), "OnNetworkDespawn")]
    internal static class CustomerDespawnPatch
    {
        /// <summary>
        /// This is a prefix, so the tracker sees the customer before the game's despawn handling
        /// runs. Errors are logged instead of reaching the game's method.
        /// </summary>
        private static void Prefix(Customer __instance)
        {
            try { Plugin.Inst.Tracker.OnCustomerDespawn(__instance); }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
        }
    }
}
