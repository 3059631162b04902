/*
 * Keeps a newest-first list of service records in a JSON file, capped at a maximum count. Load
 * fills the in-memory list from disk. Add, Remove and Clear each change the list and then rewrite
 * the whole file through Save, so the file follows every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ServiceTracker
{
    public class History
    {
        private readonly string _path;
        private readonly int _max;

        public List<ServiceRecord> Records = new List<ServiceRecord>();

        public History(string path, int max)
        {
            _path = path;
            // A max below one is raised to one, so Add always keeps at least the newest record.
            _max = Math.Max(1, max);
        }

        public void Load()
        {
            try
            {
                if (File.Exists(_path))
                    Records = JsonConvert.DeserializeObject<List<ServiceRecord>>(File.ReadAllText(_path)) ?? new List<ServiceRecord>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not read history, starting fresh (old file kept as .bak): " + ex.Message);
                // The unreadable file is copied aside before the next Save can overwrite it with
                // the empty list.
                try { File.Copy(_path, _path + ".bak", true); } catch { }
                Records = new List<ServiceRecord>();
            }
        }

        public void Add(ServiceRecord r)
        {
            // Newest goes first, so trimming from the end drops the oldest. With max 200 and 200
            // records stored, adding one removes what becomes the 201st.
            Records.Insert(0, r);
            while (Records.Count > _max) Records.RemoveAt(Records.Count - 1);
            Save();
        }

        public void Remove(ServiceRecord r)
        {
            Records.Remove(r);
            Save();
        }

        public void Clear()
        {
            Records.Clear();
            Save();
        }

        public void Save()
        {
            try
            {
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Records, Formatting.Indented));
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not save history: " + ex.Message);
            }
        }
    }
}
