// Plays the host's part: BepInEx loads the plug-in, the game runs one bar service, and the engine
// draws each frame. The plug-in does all the counting, saving and drawing; this only gives input.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using ServiceTracker;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
GameStatus.Instance = new GameStatus("The Example Inn");
Game.Instance = new Game();
DayNight.Instance = new DayNight();
PlayerInventory.Instance = new PlayerInventory();
ItemManager.Instance = new ItemManager();
ItemManager.Instance.items[1] = new ItemData { name = "Mushroom Stew" };
ItemManager.Instance.items[2] = new ItemData { name = "Ale" };

var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Engine.Frame(1f);

GameStatus.Instance.isTavernOpen.Value = true;
Engine.Frame(1f);

// Four customers come in and sit down.
var customers = Enumerable.Range(1, 4).Select(i =>
{
    var c = new GameObject("Customer " + i).AddComponent<Customer>();
    c.id.Value = (ushort)i;
    c.OnNetworkSpawn();
    return c;
}).ToList();
Engine.Frame(5f);
foreach (var c in customers) c.CurrentState.Value = CustomerState.SATING;
Engine.Frame(1f);
Engine.Frame(30f);

// Three are served and pay; the fourth gives up waiting and walks out.
var game = Game.Instance;
foreach (var (id, dish, price) in new[] { (1u, 1u, 20), (2u, 2u, 8), (3u, 1u, 20) })
{
    game.RaiseEvent(GameEvent.EVENT_FOOD_SERVED, dish, 0);
    game.RaiseEvent(GameEvent.EVENT_ADD_INCOME, 0, price);
    game.RaiseEvent(GameEvent.EVENT_CUSTOMER_LEAVE_SERVED, id, 0);
    Engine.Frame(10f);
}
game.RaiseEvent(GameEvent.EVENT_ADD_COST, 0, 15);
Despawn(customers[3]);
Engine.Frame(1f);
Show("Live counter");

GameStatus.Instance.isTavernOpen.Value = false;
Engine.Frame(1f);
Show("Live counter after closing");

foreach (var c in customers.Take(3)) Despawn(c);
Engine.Frame(1f);
Show("Summary popup");

Engine.Frame(0.1f, KeyCode.F8);
Show("History window (F8)");
Engine.Frame(0.1f, KeyCode.F8);

UnityEngine.Object.Destroy(plugin.gameObject);

void Despawn(Customer c)
{
    c.OnNetworkDespawn();
    UnityEngine.Object.Destroy(c.gameObject);
}

static void Show(string title)
{
    Console.WriteLine();
    Console.WriteLine("--- " + title + " ---");
    foreach (var line in Engine.ScreenText) Console.WriteLine(line);
}
