/*
 * Checks the counting and display rules with small services: how departing customers are classed,
 * which money events count, the summary's edge cases, and the display switches.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ServiceTracker.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests : HostTest
{
    [Fact]
    public void Departing_customers_are_classed_by_what_happened_to_them()
    {
        Load();
        SetOpen(true);
        // A customer spawned sitting or drinking is seen as seated by the next frame, at 3s.
        var served = Spawn(CustomerState.SATING);
        var walkedOut = Spawn(CustomerState.DRINKING);
        var fled = Spawn();
        var guest = Spawn();
        var banished = Spawn(CustomerState.SATING);
        var neverSat = Spawn();
        var lodger = Spawn(CustomerState.ROOM_LEAVE);
        var vanished = Spawn();
        Frame();
        fled.CurrentState.Value = CustomerState.LEAVING;
        guest.CurrentState.Value = CustomerState.GUEST_LEAVE;
        Frame(4f);
        // Seated at 3s and served at 7s, this customer gives the only wait, 4s; id 999 matches no
        // customer and changes nothing.
        Raise(GameEvent.EVENT_CUSTOMER_LEAVE_SERVED, served.id.Value);
        Raise(GameEvent.EVENT_CUSTOMER_LEAVE_SERVED, 999);
        Raise(GameEvent.EVENT_BANISHED_DRUNK, banished.id.Value);
        foreach (var c in new[] { served, walkedOut, fled, guest, banished, neverSat }) Despawn(c);
        SetOpen(false);
        // vanished is still present, so closing starts a drain instead of ending the report.
        Assert.Equal(Phase.Draining, Plugin.Tracker.Phase);

        // A customer destroyed without despawning no longer holds the drain open; a room guest never did.
        UnityEngine.Object.Destroy(vanished.gameObject);
        Frame();
        var r = Saved.Single();
        Assert.Equal("Emptied", r.EndReason);
        Assert.Equal((8, 2, 1, 1, 1), (r.CustomersArrived, r.CustomersServed, r.WalkoutsAfterSeating, r.FledDanger, r.DrunksBanished));
        Assert.Equal(2, r.Lost);
        Assert.Equal(4f, r.AvgWaitSeconds, 3);
        Assert.Equal(4f, r.MaxWaitSeconds, 3);
    }

    [Fact]
    public void Zero_or_negative_money_events_are_ignored()
    {
        Load();
        SetOpen(true);
        foreach (var (e, value) in new[] { (GameEvent.EVENT_ADD_INCOME, 10), (GameEvent.EVENT_ADD_INCOME, 0),
                     (GameEvent.EVENT_ADD_INCOME, -5), (GameEvent.EVENT_ADD_COST, -3), (GameEvent.EVENT_ADD_COST, 4) })
            Raise(e, value: value);
        SetOpen(false);
        Assert.Equal((10L, 4L), (Saved.Single().Income, Saved.Single().Spent));
    }

    [Fact]
    public void With_nobody_counted_served_is_zero_percent_and_a_tied_top_dish_is_the_first_served()
    {
        Load();
        SetOpen(true);
        Raise(GameEvent.EVENT_FOOD_SERVED, 2);
        Raise(GameEvent.EVENT_FOOD_SERVED, 1);
        SetOpen(false);
        // With nobody arrived the served share reads 0% rather than dividing by zero; each dish
        // was served once, so the tie goes to item 2, served first and shown by id as no item is
        // registered.
        Assert.Contains("Served 0 of 0  (0%)", Screen);
        Assert.Contains("Dishes 2   Top: Item #2", Screen);
    }

    [Fact]
    public void The_display_settings_turn_off_the_live_counter_and_the_popup()
    {
        Load("[Display]\nShowLiveHud = false\nShowSummaryPopup = false");
        SetOpen(true);
        Raise(GameEvent.EVENT_ADD_INCOME, value: 3);
        Frame();
        // Both switches off leave nothing drawn, yet the closed service is still saved.
        Assert.Empty(Engine.ScreenText);
        SetOpen(false);
        Assert.Single(Saved);
        Assert.Empty(Engine.ScreenText);
    }
}
