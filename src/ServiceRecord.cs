using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ServiceTracker
{
    // One bar service: open for business through to the last customer leaving.
    public class ServiceRecord
    {
        public string StartedAt;   // local date & time the tavern opened
        public string EndedAt;
        public string TavernName;
        public int GameDay;

        public float OpenSeconds;  // time the joint was open to new customers
        public float DrainSeconds; // after closing, until the last customer left
        public string EndReason;
        public bool JoinedMidService; // the tavern was already open when the tracker came up

        // ---- customers ------------------------------------------------
        public int CustomersArrived;
        public int CustomersServed;
        public int VipsServed;
        public int WalkoutsAfterSeating;   // sat down (or drank), then left before getting anything
        public int FledDanger;             // started leaving unserved
        public int TurnedAwayFull;
        public int TurnedAwayReputation;
        public int TurnedAwayCleanliness;
        public int TurnedAwayCantReach;
        public int GotDrunk;
        public int DrunksBanished;
        public int RoomGuests;

        // ---- food & drink ---------------------------------------------
        public int DishesServed;
        public int JustInTime;
        public Dictionary<string, int> Dishes = new Dictionary<string, int>();

        // ---- money ----------------------------------------------------
        public long Income;
        public long Spent;

        public float AvgWaitSeconds;
        public float MaxWaitSeconds;

        /// <summary>
        /// Computed properties are excluded from the JSON and rebuilt from the stored counts after
        /// loading.
        /// </summary>
        [JsonIgnore] public int TurnedAway { get { return TurnedAwayFull + TurnedAwayReputation + TurnedAwayCleanliness + TurnedAwayCantReach; } }
        /// <summary>
        /// Lost counts walkouts, fled customers and everyone turned away. It does not include
        /// banished drunks or room guests.
        /// </summary>
        [JsonIgnore] public int Lost { get { return WalkoutsAfterSeating + FledDanger + TurnedAway; } }
        [JsonIgnore] public long Net { get { return Income - Spent; } }
        /// <summary>
        /// The denominator is served plus lost, not arrivals. For example, 30 served and 10 lost
        /// gives 75%. With nothing counted it is 0 rather than a division by zero.
        /// </summary>
        [JsonIgnore] public float ServedPct { get { int c = CustomersServed + Lost; return c == 0 ? 0f : 100f * CustomersServed / c; } }
        /// <summary>
        /// On a tie in count, the dish that was added to the dictionary first wins, because
        /// OrderByDescending keeps the original order for equal keys.
        /// </summary>
        [JsonIgnore] public string TopDish { get { return Dishes.Count == 0 ? "-" : Dishes.OrderByDescending(k => k.Value).First().Key; } }
    }
}
