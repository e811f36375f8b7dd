using System.Collections.Generic;
using Fungus;
using MiniJSON;
using UnityEngine;

/// <summary>
/// Follows the story on the watch while the app is in the background: a choice made there is
/// recorded and moves the progress block on, for WatchFFSave to apply when the app comes back.
/// </summary>
public class BackgroundWatchHandler : MonoBehaviour {
    public static bool watchProgress;
    public static Block watchProgressBlock;
    public static int watchProgressIndex;
    public static bool waitingOnChoice;
    public FlowchartController flowchartController;

    void Awake () {
        WatchSDK.backgroundCallback = watchBackgroundCallback;
    }

    /// <summary>
    /// Takes {"Choice":"1"} or {"Choice":"2"} while a choice is waiting: "1" is option 0, any other
    /// option 1.
    /// </summary>
    public void watchBackgroundCallback (string message) {
        Dictionary<string, object> dec = Json.Deserialize (message) as Dictionary<string, object>;
        if (!waitingOnChoice || !dec.ContainsKey ("Choice")) {
            return;
        }

        int choice = "1".Equals (dec["Choice"]) ? 0 : 1;
        PlayerPrefs.SetInt (watchProgressBlock.BlockName, choice);
        PlayerPrefs.Save ();
        Block next = flowchartController.FindNextSaveBlock (watchProgressBlock, choice);
        if (next != null) {
            watchProgressBlock = next;
            watchProgressIndex = 0;
            waitingOnChoice = false;
            watchProgress = true;
        }
    }
}
