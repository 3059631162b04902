/*
 * Turns the game's tavern state, customer objects and game events into one ServiceRecord per
 * service. Tick runs each frame: it follows the tavern's open flag through Idle, Open and
 * Draining, samples customer states every 0.25 seconds of game time, and finishes the record when
 * the tavern empties or the drain timeout passes. Spawn and despawn hooks keep a per-customer
 * table. Game events arrive through a subscription that is renewed whenever the game instance
 * changes, and they add counts to the current record by matching object ids against that table.
 * Finished records that hold any activity are stored in History.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ServiceTracker
{
    // One entry per customer gameobject. Ids are ushorts and get reused once a customer has
    // really gone, so attribution is only used while the customer is around.
    internal class CustInfo
    {
        /// <summary>
        /// Zero means the id has not been read yet; PollCustomers retries until it gets one.
        /// </summary>
        public ushort Id;
        /// <summary>
        /// Marks customers whose arrival was counted in the current record, so their losses are
        /// only charged to that record.
        /// </summary>
        public bool CountedThisSession;
        public bool Served;
        public bool Guest;   // staying upstairs, not queuing
        public bool Fled;
        public bool Banished;
        public bool Vip;
        /// <summary>
        /// Time.time of the first poll that saw the customer seated or drinking; -1 means never
        /// seen seated. Wait times run from here to the served event.
        /// </summary>
        public float SatAt = -1f;
    }

    internal class Tracker
    {
        private readonly Plugin _p;

        public Phase Phase = Phase.Idle;
        public ServiceRecord Current;
        public ServiceRecord LastFinished;
        public float LastFinishedAt = -999f;

        /// <summary>
        /// Keyed by the Unity object, so destroyed customers show up as null keys and are pruned in
        /// PollCustomers.
        /// </summary>
        private readonly Dictionary<Customer, CustInfo> _live = new Dictionary<Customer, CustInfo>();
        private readonly List<float> _waits = new List<float>();
        private readonly Dictionary<uint, string> _dishNames = new Dictionary<uint, string>();

        private float _openedAt;   // service clock
        private float _closedAt;
        /// <summary>
        /// Null means the open flag has not been seen since start-up or since the game status went
        /// away, which makes the next Tick a first look.
        /// </summary>
        private bool? _lastOpen;
        private Game _subscribedGame;
        /// <summary>
        /// Held in a field so the same delegate instance is used to subscribe and unsubscribe.
        /// </summary>
        private Action<GameEvent, uint, int> _handler;
        private float _nextPoll;

        /// <summary>
        /// Room guests are excluded, so guests staying upstairs don't keep a drain from ending.
        /// </summary>
        public int CustomersInside { get { return _live.Where(kv => kv.Key != null && !kv.Value.Guest).Count(); } }
        public float PhaseSeconds
        {
            get
            {
                if (Phase == Phase.Open) return Time.time - _openedAt;
                if (Phase == Phase.Draining) return Time.time - _closedAt;
                return 0f;
            }
        }

        public Tracker(Plugin p)
        {
            _p = p;
            _handler = OnGameEvent;
        }

        // -------------------------------------------------------------- tick

        public void Tick()
        {
            EnsureSubscribed();

            var gs = GameStatus.Instance;
            if (gs == null || gs.isTavernOpen == null)
            {
                // Losing the game status ends any service and drops all customer tracking, so a
                // later return starts again from a first look.
                if (Phase != Phase.Idle)
                    Finish("Left game");
                _lastOpen = null;
                _live.Clear();
                return;
            }

            bool open = gs.isTavernOpen.Value;

            if (_lastOpen == null)
            {
                // First look. Opening fresh is a Start; loading in while a service is already
                // running counts from here and is flagged, since the customers who came in
                // before won't be.
                if (open) Start(midService: true);
            }
            else if (open != _lastOpen.Value)
            {
                if (open)
                {
                    // A reopen during draining keeps the same record, and OpenSeconds keeps adding
                    // each open stretch.
                    if (Phase == Phase.Draining)
                    {
                        Phase = Phase.Open;          // reopened before the last one left
                        _openedAt = Time.time;
                    }
                    else
                        Start(midService: false);
                }
                else if (Phase == Phase.Open)
                {
                    // Open time is banked at closing. For example, opening at 100s and closing at
                    // 700s adds 600 seconds.
                    Phase = Phase.Draining;
                    _closedAt = Time.time;
                    Current.OpenSeconds += _closedAt - _openedAt;
                }
            }
            _lastOpen = open;

            if (Time.time >= _nextPoll)
            {
                _nextPoll = Time.time + 0.25f;
                PollCustomers();
            }

            if (Phase == Phase.Draining)
            {
                // With DrainTimeout at 240 and closing at 100s, a tavern still holding customers
                // is finished on the first tick after 340s.
                if (CustomersInside == 0)
                    Finish("Emptied");
                else if (Time.time - _closedAt > _p.DrainTimeout.Value)
                    Finish("Timed out");
            }
        }

        private void EnsureSubscribed()
        {
            var g = Game.Instance;
            // The same instance as last time means the subscription is already in place. A new or
            // vanished game moves the handler over.
            if (g == _subscribedGame) return;
            if (_subscribedGame != null)
            {
                try { _subscribedGame.onGameEvent -= _handler; } catch { }
            }
            _subscribedGame = g;
            if (g != null) g.onGameEvent += _handler;
        }

        private void Start(bool midService)
        {
            Current = new ServiceRecord
            {
                StartedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                TavernName = ReadTavernName(),
                GameDay = ReadDay(),
                JoinedMidService = midService
            };
            _waits.Clear();
            _openedAt = Time.time;
            Phase = Phase.Open;

            // Customers already inside are not charged to a fresh service. On a mid-service join
            // they are counted as arrivals instead, since their spawn happened before tracking
            // began.
            foreach (var c in _live.Values) c.CountedThisSession = false;
            if (midService)
                foreach (var c in _live.Values) { c.CountedThisSession = true; Current.CustomersArrived++; }
        }

        public void ForceEnd()
        {
            if (Phase == Phase.Idle) return;
            // Open time is banked here and Finish is told so, which keeps it from being added
            // twice. If the tavern was open, a new record starts right away so the running service
            // keeps being tracked.
            bool wasOpen = Phase == Phase.Open;
            if (wasOpen) Current.OpenSeconds += Time.time - _openedAt;
            Finish("Ended manually", alreadyClosedOpenTime: true);
            if (wasOpen) Start(false);
        }

        public void OnShutdown()
        {
            if (Phase != Phase.Idle) Finish("Left game");
        }

        private void Finish(string reason, bool alreadyClosedOpenTime = false)
        {
            // No record means nothing to store, but the phase is still reset so Tick stops
            // expecting one.
            if (Current == null) { Phase = Phase.Idle; return; }
            if (Phase == Phase.Open && !alreadyClosedOpenTime) Current.OpenSeconds += Time.time - _openedAt;
            // DrainSeconds covers only the last drain, measured from the most recent closing.
            if (Phase == Phase.Draining) Current.DrainSeconds = Time.time - _closedAt;
            Current.EndedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Current.EndReason = reason;

            if (_waits.Count > 0)
            {
                Current.AvgWaitSeconds = _waits.Average();
                Current.MaxWaitSeconds = _waits.Max();
            }

            // A record with no arrivals, dishes or income is dropped rather than stored.
            bool anything = Current.CustomersArrived > 0 || Current.DishesServed > 0 || Current.Income > 0;
            if (anything)
            {
                _p.History.Add(Current);
                LastFinished = Current;
                LastFinishedAt = Time.unscaledTime;
            }

            Current = null;
            Phase = Phase.Idle;
            // Customers still inside are released from this record, so their later despawn adds no
            // walkout or flight to it.
            foreach (var c in _live.Values) c.CountedThisSession = false;
        }

        // ------------------------------------------------------------- entry points

        public void OnCustomerSpawn(Customer c)
        {
            var info = new CustInfo();
            // The id may not be readable yet at spawn; it stays 0 and polling fills it in.
            try { info.Id = c.id.Value; } catch { }
            _live[c] = info;

            // Customers spawning while Idle are tracked but not counted as arrivals.
            if (Phase != Phase.Idle && Current != null)
            {
                info.CountedThisSession = true;
                Current.CustomersArrived++;
            }
        }

        public void OnCustomerDespawn(Customer c)
        {
            CustInfo info;
            if (!_live.TryGetValue(c, out info)) return;
            _live.Remove(c);

            // A loss is recorded only for an unserved, non-guest, non-banished customer from this
            // record. Fleeing is checked before sitting, so a seated customer later seen leaving
            // unserved counts as fled. A customer never seen seated or leaving counts as neither.
            if (Current != null && info.CountedThisSession && !info.Served && !info.Guest && !info.Banished)
            {
                if (info.Fled)
                    Current.FledDanger++;
                else if (info.SatAt >= 0f)
                    Current.WalkoutsAfterSeating++;
            }
        }

        private void PollCustomers()
        {
            // State has no reliable event, so sample it.
            List<Customer> gone = null;
            foreach (var kv in _live)
            {
                var c = kv.Key;
                // Destroyed Unity objects compare equal to null. They are collected and removed
                // after the loop because the dictionary can't change while it is being enumerated.
                if (c == null) { (gone ?? (gone = new List<Customer>())).Add(c); continue; }
                var info = kv.Value;
                if (info.Id == 0) { try { info.Id = c.id.Value; } catch { } }

                try { if (c.isVip != null && c.isVip.Value) info.Vip = true; } catch { }

                CustomerState st;
                try { st = c.CurrentState.Value; } catch { continue; }
                switch (st)
                {
                    case CustomerState.SATING:
                    case CustomerState.DRINKING:
                        if (info.SatAt < 0f) info.SatAt = Time.time;
                        break;
                    case CustomerState.LEAVING:
                        // LEAVING before any served event marks the customer fled, since only the
                        // served game event sets Served.
                        if (!info.Served) info.Fled = true;
                        break;
                    case CustomerState.GUEST_LEAVE:
                    case CustomerState.ROOM_LEAVE:
                        info.Guest = true;
                        break;
                }
            }
            if (gone != null) foreach (var c in gone) _live.Remove(c);
        }

        private CustInfo FindById(uint id)
        {
            // Looks up by game id because events carry only the object id. Returns null for
            // customers no longer in the table.
            foreach (var v in _live.Values) if (v.Id == id) return v;
            return null;
        }

        private void OnGameEvent(GameEvent e, uint obj, int value)
        {
            if (Current == null) return;
            var r = Current;
            switch (e)
            {
                case GameEvent.EVENT_CUSTOMER_LEAVE_SERVED:
                {
                    var c = FindById(obj);
                    // Each customer counts as served once. A served event for an unknown id still
                    // counts but adds no wait time.
                    if (c != null && !c.Served)
                    {
                        c.Served = true;
                        r.CustomersServed++;
                        if (c.Vip) r.VipsServed++;
                        if (c.SatAt >= 0f) _waits.Add(Time.time - c.SatAt);
                    }
                    else if (c == null)
                        r.CustomersServed++;
                    break;
                }
                case GameEvent.EVENT_FOOD_SERVED:
                {
                    r.DishesServed++;
                    string name = DishName(obj);
                    // A missing name leaves n at 0, so the first serving stores 1.
                    int n; r.Dishes.TryGetValue(name, out n);
                    r.Dishes[name] = n + 1;
                    break;
                }
                case GameEvent.EVENT_ORDER_SERVED_BONUS:
                    r.JustInTime++;
                    break;

                case GameEvent.EVENT_ADD_INCOME:
                    if (value > 0) r.Income += value;
                    break;
                case GameEvent.EVENT_ADD_COST:
                    if (value > 0) r.Spent += value;
                    break;

                case GameEvent.EVENT_GET_DRUNK:
                    r.GotDrunk++;
                    break;
                case GameEvent.EVENT_BANISHED_DRUNK:
                {
                    r.DrunksBanished++;
                    var c = FindById(obj);
                    if (c != null) c.Banished = true;
                    break;
                }
                case GameEvent.EVENT_ROOM_GUEST:
                    r.RoomGuests++;
                    break;

                case GameEvent.EVENT_RESA_TAVERN_FULL:
                    r.TurnedAwayFull++;
                    break;
                case GameEvent.EVENT_NOT_REPUTATION:
                    r.TurnedAwayReputation++;
                    break;
                case GameEvent.EVENT_NOT_CLEANLINESS:
                    r.TurnedAwayCleanliness++;
                    break;
                case GameEvent.EVENT_CUSTOMER_CANT_EAT:
                    r.TurnedAwayCantReach++;
                    break;
            }
        }

        private string DishName(uint id)
        {
            string cached;
            if (_dishNames.TryGetValue(id, out cached)) return cached;
            // This fallback is used when item data can't be found. It is cached too, so that id is
            // not looked up again.
            string name = "Item #" + id;
            try
            {
                ItemData data;
                if (ItemManager.Instance != null && ItemManager.Instance.GetItemData(id, out data) && data != null)
                {
                    string n = data.name;
                    if (string.IsNullOrEmpty(n)) n = ((UnityEngine.Object)data).name; // ScriptableObject name
                    if (!string.IsNullOrEmpty(n)) name = n;
                }
            }
            catch { }
            _dishNames[id] = name;
            return name;
        }

        private static int ReadDay()
        {
            try { return DayNight.Instance != null ? (int)DayNight.Instance.day.Value : 0; }
            catch { return 0; }
        }

        // Tavern name lives in GameStatus behind a network variable; read it by reflection
        // so its accessibility doesn't matter.
        private static string ReadTavernName()
        {
            try
            {
                var gs = GameStatus.Instance;
                var f = typeof(GameStatus).GetField("tavernName",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object v = f != null ? f.GetValue(gs) : null;
                if (v == null) return string.Empty;
                var p = v.GetType().GetProperty("Value");
                // Unwraps a Value property when the field has one; otherwise the field's own value
                // is turned into text.
                object s = p != null ? p.GetValue(v, null) : v;
                return s == null ? string.Empty : s.ToString();
            }
            catch { return string.Empty; }
        }
    }
}
