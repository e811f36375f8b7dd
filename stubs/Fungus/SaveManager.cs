// Working replacement of Fungus's save system (no registry serves Fungus): save points holding
// their key, description, scene and every flowchart's variables; rewind and fast-forward; the
// history kept as JSON in PlayerPrefs; signals for save points added and loaded.
using System;
using System.Collections.Generic;
using MiniJSON;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fungus {
    /// <summary>
    /// Holds the story's managers for the whole run of the app.
    /// </summary>
    public class FungusManager {
        public static readonly FungusManager Instance = new FungusManager ();
        public readonly SaveManager SaveManager = new SaveManager ();
    }

    /// <summary>
    /// Adds, moves through, saves and loads the save history.
    /// </summary>
    public class SaveManager {
        public static SaveHistory saveHistory = new SaveHistory ();

        public int NumSavePoints {
            get { return saveHistory.NumSavePoints; }
        }

        public void AddSavePoint (string savePointKey, string savePointDescription) {
            saveHistory.AddSavePoint (savePointKey, savePointDescription);
            SaveManagerSignals.DoSavePointAdded (savePointKey, savePointDescription);
        }

        public void Rewind () {
            saveHistory.Rewind ();
        }

        public void FastForward () {
            saveHistory.FastForward ();
        }

        public void Save (string saveDataKey) {
            PlayerPrefs.SetString (saveDataKey, Json.Serialize (new Dictionary<string, object> {
                {"savePoints", saveHistory.savePoints}, {"rewoundSavePoints", saveHistory.rewoundSavePoints}
            }));
            PlayerPrefs.Save ();
        }

        /// <summary>
        /// Reads the history saved under the key and loads its latest save point.
        /// </summary>
        public void Load (string saveDataKey) {
            if (!PlayerPrefs.HasKey (saveDataKey)) {
                return;
            }
            Dictionary<string, object> data = (Dictionary<string, object>)Json.Deserialize (PlayerPrefs.GetString (saveDataKey));
            saveHistory = new SaveHistory ();
            saveHistory.savePoints.AddRange ((List<object>)data["savePoints"]);
            saveHistory.rewoundSavePoints.AddRange ((List<object>)data["rewoundSavePoints"]);
            saveHistory.LoadLatestSavePoint ();
        }
    }

    /// <summary>
    /// The save points reached, oldest first, and those rewound past, most recent last.
    /// </summary>
    public class SaveHistory {
        internal readonly List<object> savePoints = new List<object> ();
        internal readonly List<object> rewoundSavePoints = new List<object> ();

        public int NumSavePoints {
            get { return savePoints.Count; }
        }

        /// <summary>
        /// Records the point with every flowchart's variables. Points rewound past are dropped.
        /// </summary>
        public void AddSavePoint (string savePointKey, string savePointDescription) {
            Dictionary<string, object> variables = new Dictionary<string, object> ();
            foreach (Flowchart flowchart in Flowchart.all) {
                variables[flowchart.gameObject.name] = new Dictionary<string, object> (flowchart.variables);
            }
            savePoints.Add (new Dictionary<string, object> {
                {"key", savePointKey}, {"description", savePointDescription},
                {"scene", SceneManager.GetActiveScene ().name}, {"variables", variables}
            });
            rewoundSavePoints.Clear ();
        }

        /// <summary>
        /// Steps back one save point; the first is never rewound.
        /// </summary>
        public void Rewind () {
            if (savePoints.Count > 1) {
                Move (savePoints, rewoundSavePoints);
            }
        }

        public void FastForward () {
            if (rewoundSavePoints.Count > 0) {
                Move (rewoundSavePoints, savePoints);
            }
        }

        static void Move (List<object> from, List<object> to) {
            to.Add (from[from.Count - 1]);
            from.RemoveAt (from.Count - 1);
        }

        /// <summary>
        /// Loads the latest point's scene again, restores the variables, then signals the load.
        /// </summary>
        public void LoadLatestSavePoint () {
            Dictionary<string, object> savePoint = (Dictionary<string, object>)savePoints[savePoints.Count - 1];
            SceneManager.LoadScene ((string)savePoint["scene"]);
            Dictionary<string, object> variables = (Dictionary<string, object>)savePoint["variables"];
            foreach (Flowchart flowchart in Flowchart.all) {
                object saved;
                if (variables.TryGetValue (flowchart.gameObject.name, out saved)) {
                    foreach (KeyValuePair<string, object> variable in (Dictionary<string, object>)saved) {
                        flowchart.variables[variable.Key] = variable.Value;
                    }
                }
            }
            SaveManagerSignals.DoSavePointLoaded ((string)savePoint["key"]);
        }
    }

    /// <summary>
    /// Told when a save point is added or loaded.
    /// </summary>
    public static class SaveManagerSignals {
        public static event Action<string> OnSavePointLoaded;
        public static event Action<string, string> OnSavePointAdded;

        public static void DoSavePointLoaded (string savePointKey) {
            if (OnSavePointLoaded != null) {
                OnSavePointLoaded (savePointKey);
            }
        }

        public static void DoSavePointAdded (string savePointKey, string savePointDescription) {
            if (OnSavePointAdded != null) {
                OnSavePointAdded (savePointKey, savePointDescription);
            }
        }
    }
}
