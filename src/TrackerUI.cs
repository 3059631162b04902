/*
 * Draws an immediate-mode GUI history window, a live status strip and an end-of-service popup from
 * the plugin's tracker and history, and holds the player's inventory state while the window is
 * open. Toggle opens the window, saves the cursor state and moves the inventory from Idle to
 * SelectionCell. Closing restores the cursor and schedules the state hand-back for later.
 * LateUpdate does that hand-back, closes the window if the game leaves SelectionCell by itself,
 * and keeps the cursor free while open. Draw runs each GUI pass, builds styles on first use, then
 * picks which panels to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ServiceTracker;

/// <summary>
/// Idle hides the live strip; any phase other than Idle and Open is shown as closing, with the
/// count of customers still inside.
/// </summary>
public enum Phase { Idle, Open, Draining }

internal class TrackerUI
{
    private readonly Plugin _p;
    private bool _open;
    /// <summary>
    /// GUILayout.Window returns the moved or resized rect each frame, and it is stored back here so
    /// drags persist.
    /// </summary>
    private Rect _win = new(80f, 80f, 760f, 520f);
    private Vector2 _listScroll, _detailScroll;
    /// <summary>
    /// Index into History.Records. Window clamps it when the list shrinks.
    /// </summary>
    private int _sel;
    /// <summary>
    /// Two-step clear confirmation. It is reset on every toggle and when a row is picked.
    /// </summary>
    private bool _confirmClear;
    /// <summary>
    /// Captured on open and written back on close, so the game's own cursor mode returns.
    /// </summary>
    private CursorLockMode _prevLock;
    private bool _prevVisible;
    // True while the interactable state is supposed to be held by us.
    private bool _blocking;
    // Set when the state should be released on the next LateUpdate.
    private bool _restorePending;

    /// <summary>
    /// Built once from GUI.skin on the first Draw, because GUI.skin is only usable during a GUI
    /// pass.
    /// </summary>
    private GUIStyle _h, _small, _rowSel, _row, _good, _bad;

    public TrackerUI(Plugin p) { _p = p; }

    public bool IsOpen => _open;

    /// <summary>
    /// A missing inventory instance counts as free, so the window can still open when there is no
    /// player.
    /// </summary>
    internal static bool PlayerIsFree()
    {
        var inv = PlayerInventory.Instance;
        return inv == null || inv.state == PlayerInventory.State.Idle;
    }

    public void Toggle()
    {
        // Never open over a gameplay action (talking, cooking, a minigame...).
        // Closing is always allowed so a stuck window can be dismissed.
        if (!_open && !PlayerIsFree()) return;

        _open = !_open;
        _confirmClear = false;

        if (_open)
        {
            _prevLock = Cursor.lockState;
            _prevVisible = Cursor.visible;
            _sel = 0;
            _restorePending = false;
            _blocking = false;

            // If there is no inventory, _blocking stays false, and LateUpdate will then never
            // auto-close the window.
            var inv = PlayerInventory.Instance;
            if (inv != null && inv.state == PlayerInventory.State.Idle)
            {
                inv.SetState(PlayerInventory.State.SelectionCell);
                _blocking = true;
            }
        }
        else
        {
            // Restores the values saved at open, even if the game changed the cursor meanwhile.
            Cursor.lockState = _prevLock;
            Cursor.visible = _prevVisible;
            // Ask for the gameplay state back on the next LateUpdate.
            if (_blocking) _restorePending = true;
            _blocking = false;
        }
    }

    public void LateUpdate()
    {
        if (_restorePending)
        {
            _restorePending = false;
            var inv = PlayerInventory.Instance;
            // Only restore if the game has not moved on.
            if (inv != null && inv.state == PlayerInventory.State.SelectionCell)
                inv.SetState(PlayerInventory.State.Idle);
        }

        if (_open)
        {
            // If the game left SelectionCell on its own, close the window.
            if (_blocking)
            {
                var inv = PlayerInventory.Instance;
                // Toggle here takes the closing branch: it restores the cursor and, since
                // _blocking is true, sets _restorePending. On the next LateUpdate the state is no
                // longer SelectionCell, so nothing is overwritten. The return skips re-forcing the
                // cursor visible.
                if (inv == null || inv.state != PlayerInventory.State.SelectionCell)
                {
                    Toggle();
                    return;
                }
            }

            // Keep the cursor visible and unlocked while the window is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    private void Styles()
    {
        // _h is the last field checked but the first one set, so all styles exist once it is
        // non-null.
        if (_h != null) return;
        _h = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
        _small = new GUIStyle(GUI.skin.label) { fontSize = 12 };
        _row = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, fontSize = 12 };
        _rowSel = new GUIStyle(_row) { fontStyle = FontStyle.Bold };
        _rowSel.normal.textColor = new Color(1f, 0.85f, 0.4f);
        _good = new GUIStyle(GUI.skin.label);
        _good.normal.textColor = new Color(0.55f, 0.9f, 0.55f);
        _bad = new GUIStyle(GUI.skin.label);
        _bad.normal.textColor = new Color(1f, 0.55f, 0.5f);
    }

    public void Draw()
    {
        Styles();
        var t = _p.Tracker;

        // The live strip and the popup are both hidden while the window is open, so they never
        // overlap it.
        if (_p.ShowLiveHud.Value && t.Phase != Phase.Idle && t.Current != null && !_open)
            DrawLiveHud(t);

        // Uses unscaled time, so the popup's 20 seconds run even when the game's time scale is
        // zero. A service finished at 100s stays shown until 120s.
        if (_p.ShowSummaryPopup.Value && t.LastFinished != null && !_open
            && Time.unscaledTime - t.LastFinishedAt < 20f)
            DrawPopup(t.LastFinished);

        if (_open)
            // Fixed ID: GUI.Window IDs must be stable across frames.
            _win = GUILayout.Window(6177219, _win, Window,
                $"Service History   ({_p.ToggleKey.Value} to close)");
    }

    private void DrawLiveHud(Tracker t)
    {
        var r = t.Current;
        string left = t.Phase == Phase.Open
            ? $"OPEN {Clock(t.PhaseSeconds)}"
            : $"CLOSING, {t.CustomersInside} still inside ({Clock(t.PhaseSeconds)})";

        // Served, lost, dishes and income come from the in-progress record, not from history.
        string line = $"{left}   Served {r.CustomersServed}   Lost {r.Lost}   Dishes {r.DishesServed}   +{r.Income}g";
        GUI.Box(new Rect(10f, 10f, 560f, 26f), string.Empty);
        GUI.Label(new Rect(18f, 13f, 550f, 22f), line, _small);
    }

    private void DrawPopup(ServiceRecord r)
    {
        const float W = 300f, H = 168f;
        // Anchored 16 pixels from the top-right corner. On a 1920-wide screen, x = 1920 - 300 - 16
        // = 1604.
        var box = new Rect(Screen.width - W - 16f, 16f, W, H);
        GUI.Box(box, "Service complete");
        GUILayout.BeginArea(new Rect(box.x + 12f, box.y + 24f, W - 24f, H - 30f));
        // The total is served plus lost. For example, 18 served and 2 lost reads "Served 18 of
        // 20".
        GUILayout.Label($"Served {r.CustomersServed} of {r.CustomersServed + r.Lost}  ({r.ServedPct:0}%)", _small);
        GUILayout.Label($"Income +{r.Income}g   Spent -{r.Spent}g", _small);
        GUILayout.Label($"Dishes {r.DishesServed}   Top: {r.TopDish}", _small);
        GUILayout.Label($"Avg wait {r.AvgWaitSeconds:0}s   Longest {r.MaxWaitSeconds:0}s", _small);
        GUILayout.Label($"Open {Clock(r.OpenSeconds)}   Wind-down {Clock(r.DrainSeconds)}", _small);
        GUILayout.Label($"Press {_p.ToggleKey.Value} for full history", _small);
        GUILayout.EndArea();
    }

    private void Window(int id)
    {
        // The list is read directly, so Clear or Remove pressed in this pass changes what later
        // code in the same pass sees.
        var list = _p.History.Records;
        var t = _p.Tracker;

        // ---- Top line: live status -----------------------------------
        GUILayout.BeginHorizontal();
        GUILayout.Label(t.Phase == Phase.Idle
            ? "No service running"
            : t.Phase == Phase.Open
                ? $"Service running: {Clock(t.PhaseSeconds)}"
                : $"Closing: {t.CustomersInside} customers still inside",
            _h);
        GUILayout.FlexibleSpace();
        if (t.Phase != Phase.Idle && GUILayout.Button("End report now", GUILayout.Width(130f)))
            t.ForceEnd();
        GUILayout.EndHorizontal();

        // ---- Totals --------------------------------------------------
        if (list.Count > 0)
        {
            // Covers the first ten records in list order, or fewer if the list is shorter. The
            // Count guard matters because Average throws on an empty sequence.
            var recent = list.Take(10).ToList();
            GUILayout.Label($"Last {recent.Count} services: avg served {recent.Average(x => x.ServedPct):0}%, " +
                            $"avg income {recent.Average(x => x.Income):0}g, avg wait {recent.Average(x => x.AvgWaitSeconds):0}s", _small);
        }

        GUILayout.BeginHorizontal();

        // ---- Left: list ----------------------------------------------
        GUILayout.BeginVertical(GUILayout.Width(300f));
        _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.ExpandHeight(true));
        if (list.Count == 0)
            GUILayout.Label("No services recorded yet. Open the tavern to start one.", _small);

        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            // Shows only the last five characters of StartedAt. Math.Max keeps Substring valid for
            // shorter strings, which are shown whole.
            string line = $"Day {r.GameDay}  {r.StartedAt.Substring(Math.Max(0, r.StartedAt.Length - 5))}   " +
                          $"{r.CustomersServed} served  +{r.Income}g";
            if (GUILayout.Button(line, i == _sel ? _rowSel : _row))
            {
                _sel = i;
                _confirmClear = false;
            }
        }
        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        if (!_confirmClear)
        {
            if (list.Count > 0 && GUILayout.Button("Clear all"))
                _confirmClear = true;
        }
        else
        {
            GUILayout.Label("Delete all history?", _bad);
            // _sel goes back to 0 so the empty list has no stale selection.
            if (GUILayout.Button("Yes")) { _p.History.Clear(); _confirmClear = false; _sel = 0; }
            if (GUILayout.Button("No")) _confirmClear = false;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        // ---- Right: detail -------------------------------------------
        GUILayout.BeginVertical();
        _detailScroll = GUILayout.BeginScrollView(_detailScroll, GUILayout.ExpandHeight(true));
        if (list.Count > 0)
        {
            // Clamps after deletions. With five records and _sel at 4, deleting one leaves four,
            // so _sel becomes 3.
            if (_sel >= list.Count) _sel = list.Count - 1;
            Details(list[_sel]);
        }
        GUILayout.EndScrollView();

        // Removal happens after the details were drawn, and the clamp above corrects _sel on the
        // next pass.
        if (list.Count > 0 && GUILayout.Button("Delete this service", GUILayout.Width(160f)))
            _p.History.Remove(list[_sel]);
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();

        // Only the top 22 pixels act as a drag handle. The huge width covers any window size.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
    }

    private void Details(ServiceRecord r)
    {
        // The tavern name and a comma are prefixed only when the name is non-empty.
        GUILayout.Label($"{(!string.IsNullOrEmpty(r.TavernName) ? r.TavernName + ", " : string.Empty)}Day {r.GameDay}", _h);
        // A record with no end time shows "?" in place of EndedAt.
        GUILayout.Label($"{r.StartedAt} to {r.EndedAt ?? "?"}   ({r.EndReason})", _small);
        if (r.JoinedMidService)
            GUILayout.Label("Joined partway through, so this service is incomplete.", _bad);

        GUILayout.Space(6f);
        Section("Time");
        Row("Open", Clock(r.OpenSeconds));
        Row("Wind-down after closing", Clock(r.DrainSeconds));
        Row("Average wait for first dish", $"{r.AvgWaitSeconds:0}s");
        Row("Longest wait", $"{r.MaxWaitSeconds:0}s");

        Section("Customers");
        Row("Arrived", r.CustomersArrived.ToString());
        Row("Served", $"{r.CustomersServed}  ({r.ServedPct:0}%)", _good);
        if (r.VipsServed > 0) Row("VIPs served", r.VipsServed.ToString());
        // A null style makes Row fall back to _small, so the count is only highlighted when it is
        // non-zero.
        Row("Walked out after sitting", r.WalkoutsAfterSeating.ToString(), r.WalkoutsAfterSeating > 0 ? _bad : null);
        if (r.TurnedAwayFull > 0) Row("Turned away: no seats", r.TurnedAwayFull.ToString(), _bad);
        if (r.TurnedAwayReputation > 0) Row("Turned away: reputation", r.TurnedAwayReputation.ToString(), _bad);
        if (r.TurnedAwayCleanliness > 0) Row("Turned away: dirty tavern", r.TurnedAwayCleanliness.ToString(), _bad);
        if (r.TurnedAwayCantReach > 0) Row("Turned away: couldn't reach seat", r.TurnedAwayCantReach.ToString(), _bad);
        if (r.FledDanger > 0) Row("Fled danger", r.FledDanger.ToString(), _bad);
        if (r.GotDrunk > 0) Row("Got drunk", r.GotDrunk.ToString());
        if (r.DrunksBanished > 0) Row("Drunks thrown out", r.DrunksBanished.ToString());
        if (r.RoomGuests > 0) Row("Room guests checked in", r.RoomGuests.ToString());

        Section("Money");
        Row("Income", $"+{r.Income}g", _good);
        Row("Spent during service", $"-{r.Spent}g");
        Row("Net", $"{r.Net}g", r.Net < 0 ? _bad : _good);

        Section($"Dishes ({r.DishesServed} served, {r.JustInTime} just in time)");
        // Dishes are sorted by count, highest first. Ties keep their dictionary order.
        foreach (var kv in r.Dishes.OrderByDescending(k => k.Value))
            Row(kv.Key, kv.Value.ToString());
    }

    private void Section(string s)
    {
        GUILayout.Space(6f);
        GUILayout.Label(s, _h);
    }

    private void Row(string k, string v, GUIStyle vs = null)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(k, _small, GUILayout.Width(230f));
        // vs is the optional value style; key labels always use _small with a fixed 230-pixel
        // column.
        GUILayout.Label(v, vs ?? _small);
        GUILayout.EndHorizontal();
    }

    private static string Clock(float s)
    {
        // Negative durations show as 0:00.
        if (s < 0f) s = 0f;
        // Minutes and seconds are truncated, not rounded: 125.7 gives m = 2 and sec = 5, shown as
        // "2:05".
        int m = (int)(s / 60f);
        int sec = (int)(s % 60f);
        return $"{m}:{sec:00}";
    }
}
