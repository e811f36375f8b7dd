using UnityEngine;

/// <summary>
/// The story screen's buttons: play, and the two options of a choice, which is recorded under the
/// name of the block that offers it.
/// </summary>
public class UIController : MonoBehaviour {
    public FlowchartController flowchartController;

    public void OnClickPlay () {
        flowchartController.OnPlay ();
    }

    /// <summary>
    /// Wired to option1 (0) and option2 (1). ParseBlock reads the choice back under the same key.
    /// </summary>
    public void OnClickOption (int choice) {
        PlayerPrefs.SetInt (BackgroundWatchHandler.watchProgressBlock.BlockName, choice);
        PlayerPrefs.Save ();
    }
}
