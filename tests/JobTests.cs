/*
 * Drives the plug-in through whole services and the history window, then checks the saved JSON or
 * the drawn text. Each test calls Load first. Times in the assertions follow from the seconds
 * given to each Frame: Load ends at 1s and SetOpen(true) right after it opens at 2s.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ServiceTracker.Tests;

/// <summary>One test for each job the plug-in does.</summary>
public class JobTests : HostTest
{
    /// <summary>
    /// The served count equals the day, so list labels differ: Record(3) lists as "3 served".
    /// </summary>
    private static ServiceRecord Record(int day) => new() { StartedAt = "2026-01-0" + day + " 20:00", GameDay = day, CustomersServed = day };

    [Fact]
    public void Loading_logs_reads_the_history_and_patches_the_customer_hooks()
    {
        SaveHistory(Record(7));
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try { Load(); } finally { Console.SetOut(console); }
        Assert.Contains("Service Tracker 0.1.1 loaded. History file: " + HistoryPath, log.ToString());

        // Day 7 in the window shows the history was read at load; the arrival count after Spawn
        // shows OnNetworkSpawn was patched.
        Frame(0.1f, KeyCode.F8);
        Assert.Contains("Day 7", Screen);

        SetOpen(true);
        Spawn();
        Assert.Equal(1, Plugin.Tracker.Current.CustomersArrived);
    }

    [Fact]
    public void A_service_is_counted_and_saved_when_the_last_customer_leaves()
    {
        Load();
        ItemManager.Instance.items[1] = new ItemData { name = "Stew" };
        // This item has no display name of its own and is expected under its asset name; id 9 has
        // no item at all and is expected as "Item #9".
        var ale = new ItemData();
        ((UnityEngine.Object)ale).name = "ale_asset";
        ItemManager.Instance.items[2] = ale;
        DayNight.Instance.day.Value = 4;

        SetOpen(true);
        var first = Spawn();
        var vip = Spawn();
        vip.isVip.Value = true;
        var walker = Spawn();
        foreach (var c in new[] { first, vip, walker }) c.CurrentState.Value = CustomerState.SATING;
        // This frame, at 4s, is the first to see the three seated, and starts their wait clocks.
        Frame(2f);
        Frame(10f);
        foreach (uint dish in new uint[] { 1, 2, 9, 1 }) Raise(GameEvent.EVENT_FOOD_SERVED, dish);
        foreach (var e in new[] { GameEvent.EVENT_ORDER_SERVED_BONUS, GameEvent.EVENT_GET_DRUNK, GameEvent.EVENT_BANISHED_DRUNK,
                     GameEvent.EVENT_ROOM_GUEST, GameEvent.EVENT_RESA_TAVERN_FULL, GameEvent.EVENT_NOT_REPUTATION,
                     GameEvent.EVENT_NOT_CLEANLINESS, GameEvent.EVENT_CUSTOMER_CANT_EAT })
            Raise(e);
        Raise(GameEvent.EVENT_ADD_INCOME, value: 30);
        Raise(GameEvent.EVENT_ADD_COST, value: 12);
        Raise(GameEvent.EVENT_CUSTOMER_LEAVE_SERVED, first.id.Value);
        Frame(10f);
        Raise(GameEvent.EVENT_CUSTOMER_LEAVE_SERVED, vip.id.Value);
        // walker was seated but leaves unserved, so it counts as a walkout after seating.
        Despawn(walker);
        SetOpen(false);
        Frame(4f);
        // The two served customers are still inside and hold the drain open, so nothing is saved
        // yet.
        Assert.False(File.Exists(HistoryPath));
        Despawn(first);
        Despawn(vip);
        Frame();

        var r = Saved.Single();
        Assert.Equal(("Emptied", "The Toad", 4), (r.EndReason, r.TavernName, r.GameDay));
        Assert.Equal((3, 2, 1, 1), (r.CustomersArrived, r.CustomersServed, r.VipsServed, r.WalkoutsAfterSeating));
        Assert.Equal((4, 1), (r.DishesServed, r.JustInTime));
        // Stew leads with two; ale_asset and Item #9, one each, keep the order they were first
        // served.
        Assert.Equal(new[] { ("Stew", 2), ("ale_asset", 1), ("Item #9", 1) }, r.Dishes.Select(d => (d.Key, d.Value)));
        Assert.Equal((30L, 12L), (r.Income, r.Spent));
        Assert.Equal((1, 1, 1), (r.GotDrunk, r.DrunksBanished, r.RoomGuests));
        Assert.Equal((1, 1, 1, 1), (r.TurnedAwayFull, r.TurnedAwayReputation, r.TurnedAwayCleanliness, r.TurnedAwayCantReach));
        // Waits run from seating at 4s to serving at 14s and 24s: 10 and 20, averaging 15. Open
        // runs 2s to closing at 25s, 23s; the drain runs from 25s to emptying at 30s, 5s.
        Assert.Equal(15f, r.AvgWaitSeconds, 3);
        Assert.Equal(20f, r.MaxWaitSeconds, 3);
        Assert.Equal(23f, r.OpenSeconds, 3);
        Assert.Equal(5f, r.DrainSeconds, 3);
        Assert.False(r.JoinedMidService);
    }

    [Fact]
    public void Reopening_during_the_drain_continues_the_same_report()
    {
        Load();
        SetOpen(true);
        var c = Spawn(CustomerState.SATING);
        Frame(9f);
        SetOpen(false);
        Frame(5f);
        SetOpen(true);
        Frame(9f);
        SetOpen(false);
        Despawn(c);
        Frame();

        var r = Saved.Single();
        Assert.Equal(("Emptied", 1, 1), (r.EndReason, r.CustomersArrived, r.WalkoutsAfterSeating));
        // Only the open spans add up, 2s to 12s and 18s to 28s, so the 6s closed between them is
        // left out and one report covers both.
        Assert.Equal(20f, r.OpenSeconds, 3);
    }

    [Fact]
    public void A_drain_past_the_configured_timeout_ends_timed_out()
    {
        // With a 5s limit the drain that starts at 3s is still running at 7s (4s in) and ends
        // timed out at 9s (6s in).
        Load("[Tracking]\nDrainTimeoutSeconds = 5");
        SetOpen(true);
        Spawn();
        SetOpen(false);
        Frame(4f);
        Assert.False(File.Exists(HistoryPath));
        Frame(2f);
        Assert.Equal("Timed out", Saved.Single().EndReason);
    }

    [Fact]
    public void Leaving_the_game_ends_left_game_and_loading_into_a_running_service_is_flagged()
    {
        Load();
        SetOpen(true);
        Spawn();
        // A null GameStatus stands for no game running, so the open service ends as left game.
        GameStatus.Instance = null;
        Frame();
        Assert.Equal(("Left game", false), (Saved.Single().EndReason, Saved.Single().JoinedMidService));

        GameStatus.Instance = new GameStatus("The Toad");
        // The tavern is already open when the tracker first sees this game, so the report is
        // flagged as joined mid-service; destroying the plug-in then saves it at index 0, as the
        // newest.
        GameStatus.Instance.isTavernOpen.Value = true;
        Frame();
        Spawn();
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Assert.Equal(("Left game", true), (Saved[0].EndReason, Saved[0].JoinedMidService));
    }

    [Fact]
    public void A_service_with_nothing_in_it_is_dropped()
    {
        Load();
        SetOpen(true);
        // Thirty seconds open with no customers or events leaves nothing to record, so closing
        // drops the report without a drain.
        Frame(30f);
        SetOpen(false);
        Assert.Equal(Phase.Idle, Plugin.Tracker.Phase);
        Assert.False(File.Exists(HistoryPath));
    }

    [Fact]
    public void Shift_F8_ends_an_open_report_and_starts_a_fresh_one_and_the_button_ends_a_drain()
    {
        Load();
        SetOpen(true);
        Spawn();
        // With LeftShift also held, the plain F8 shortcut fails its exact-modifier check, so only
        // the end-report shortcut fires and the window stays shut; the fresh report counts no
        // arrivals, as the customer already inside is not counted again.
        Frame(0.1f, KeyCode.F8, KeyCode.LeftShift);
        Assert.Equal("Ended manually", Saved.Single().EndReason);
        Assert.Equal(PlayerInventory.State.Idle, PlayerInventory.Instance.state);
        Assert.Equal((Phase.Open, 0), (Plugin.Tracker.Phase, Plugin.Tracker.Current.CustomersArrived));

        Raise(GameEvent.EVENT_ADD_INCOME, value: 5);
        // That customer is still present, so closing starts a drain, which the window's button
        // then ends.
        SetOpen(false);
        Frame(0.1f, KeyCode.F8);
        Engine.Click("End report now");
        Frame();
        Assert.Equal((2, "Ended manually", 5L), (Saved.Count, Saved[0].EndReason, Saved[0].Income));
        Assert.Equal(Phase.Idle, Plugin.Tracker.Phase);
    }

    [Fact]
    public void The_live_counter_shows_the_open_clock_then_who_is_still_inside()
    {
        Load();
        SetOpen(true);
        Spawn(CustomerState.SATING);
        // Open from 2s, the counter drawn at 67s reads 1:05, and the reputation turn-away counts
        // as one lost.
        Frame(64f);
        Raise(GameEvent.EVENT_FOOD_SERVED, 1);
        Raise(GameEvent.EVENT_ADD_INCOME, value: 25);
        Raise(GameEvent.EVENT_NOT_REPUTATION);
        Frame();
        Assert.Contains("OPEN 1:05   Served 0   Lost 1   Dishes 1   +25g", Screen);

        SetOpen(false);
        Frame(3f);
        // Closed at 68s and drawn at 71s, the drain clock reads 0:03.
        Assert.Contains("CLOSING, 1 still inside (0:03)", Screen);
    }

    [Fact]
    public void The_summary_popup_shows_for_twenty_seconds_after_a_service()
    {
        Load();
        SetOpen(true);
        var c = Spawn(CustomerState.SATING);
        Frame();
        // Seated at 3s and served at 128s gives a 125s wait; closing at 129s makes 127s open,
        // 2:07, and emptying at 130s a 1s wind-down.
        Frame(125f);
        Raise(GameEvent.EVENT_CUSTOMER_LEAVE_SERVED, c.id.Value);
        Raise(GameEvent.EVENT_ADD_INCOME, value: 9);
        SetOpen(false);
        Despawn(c);
        Frame();
        Assert.Contains("Service complete\nServed 1 of 1  (100%)\nIncome +9g   Spent -0g", Screen);
        Assert.Contains("Avg wait 125s   Longest 125s\nOpen 2:07   Wind-down 0:01\nPress F8 for full history", Screen);
        Assert.DoesNotContain("OPEN", Screen);

        // The popup counts from the end at 130s: 18.5s later it still shows, 20.5s later it is
        // gone.
        Frame(18.5f);
        Assert.Contains("Service complete", Screen);
        Frame(2f);
        Assert.DoesNotContain("Service complete", Screen);
    }

    [Fact]
    public void F8_opens_the_history_window_holding_input_and_Escape_gives_it_back()
    {
        SaveHistory(Record(3), Record(2));
        Load();
        // Opening is expected to put the player into the selection state and free the cursor;
        // Escape restores the locked, hidden cursor set in Load.
        Frame(0.1f, KeyCode.F8);
        Assert.Equal((PlayerInventory.State.SelectionCell, CursorLockMode.None, true),
            (PlayerInventory.Instance.state, Cursor.lockState, Cursor.visible));
        Assert.Contains("Service History   (F8 to close)\nNo service running\n" +
                        "Last 2 services: avg served 100%, avg income 0g, avg wait 0s\n" +
                        "[Day 3  20:00   3 served  +0g]\n[Day 2  20:00   2 served  +0g]", Screen);
        // The newest record is selected when the window opens, and its missing end time shows as
        // "?".
        Assert.Contains("Day 3\n2026-01-03 20:00 to ?", Screen);

        Engine.Click("Day 2  20:00   2 served  +0g");
        Frame();
        Assert.Contains("Day 2\n2026-01-02 20:00 to ?", Screen);

        Frame(0.1f, KeyCode.Escape);
        Assert.DoesNotContain("Service History", Screen);
        Assert.Equal((PlayerInventory.State.Idle, CursorLockMode.Locked, false),
            (PlayerInventory.Instance.state, Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void The_window_does_not_open_over_a_gameplay_action_and_closes_when_the_game_takes_control()
    {
        Load();
        PlayerInventory.Instance.SetState(PlayerInventory.State.Cooking);
        Frame(0.1f, KeyCode.F8);
        Assert.DoesNotContain("Service History", Screen);

        PlayerInventory.Instance.SetState(PlayerInventory.State.Idle);
        Frame(0.1f, KeyCode.F8);
        Assert.Contains("Service History", Screen);
        // The game moving the player out of the selection state closes the window, and closing
        // leaves that new state and relocks the cursor.
        PlayerInventory.Instance.SetState(PlayerInventory.State.Cooking);
        Frame();
        Assert.DoesNotContain("Service History", Screen);
        Assert.Equal((PlayerInventory.State.Cooking, CursorLockMode.Locked, false),
            (PlayerInventory.Instance.state, Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void The_window_deletes_the_selected_service()
    {
        SaveHistory(Record(3), Record(2));
        Load();
        Frame(0.1f, KeyCode.F8);
        // The selection is still the newest record, day 3, so day 2 is what remains.
        Engine.Click("Delete this service");
        Frame();
        Assert.Equal(2, Saved.Single().GameDay);
    }

    [Fact]
    public void Clear_all_deletes_the_history_only_after_Yes()
    {
        SaveHistory(Record(3));
        Load();
        Frame(0.1f, KeyCode.F8);
        Engine.Click("Clear all");
        Frame();
        // The first frame takes the click; the prompt is checked after the next one.
        Frame();
        Assert.Contains("Delete all history?  [Yes]  [No]", Screen);
        Engine.Click("No");
        Frame();
        Assert.Single(Saved);

        Engine.Click("Clear all");
        Frame();
        Engine.Click("Yes");
        Frame();
        Frame();
        Assert.Empty(Saved);
        Assert.Contains("No services recorded yet. Open the tavern to start one.", Screen);
    }

    [Fact]
    public void The_history_keeps_the_newest_MaxHistory_services()
    {
        SaveHistory(Record(3), Record(2));
        // The new record, day 1 by default, goes to the front and the oldest, day 2, is dropped to
        // keep two.
        Load("[Tracking]\nMaxHistory = 2");
        SetOpen(true);
        Raise(GameEvent.EVENT_ADD_INCOME, value: 1);
        SetOpen(false);
        Assert.Equal(new[] { 1, 3 }, Saved.Select(r => r.GameDay));
    }

    [Fact]
    public void An_unreadable_history_file_is_kept_as_bak_and_started_fresh()
    {
        File.WriteAllText(HistoryPath, "{ not json");
        Load();
        // The unreadable text is kept beside the file with a .bak ending, and the next save writes
        // a new file holding one record.
        Assert.Equal("{ not json", File.ReadAllText(HistoryPath + ".bak"));
        SetOpen(true);
        Raise(GameEvent.EVENT_ADD_INCOME, value: 1);
        SetOpen(false);
        Assert.Equal(1L, Saved.Single().Income);
    }
}
