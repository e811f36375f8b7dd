/*
 * Rebuilds a Fungus story's on-screen history after a load, drives fast-forward through time spent
 * away, and mirrors each line and choice to a watch. When a save is loaded, RebuildHistoryUpTO
 * walks from the START block and follows the player's recorded choices, which are PlayerPrefs ints
 * keyed by block name. ParseBlock and ParseSay create a history prefab for each line and append
 * the same line to the shared static watchMessage. During play, OnCommandExecute records the
 * current block and command for the background watch handler, forwards lines and option pairs to
 * the watch, and uses up the fast-forward time budget. WatchFFSave and ChangeSaveSystem turn a
 * stored position into a Fungus save point, and both call RebuildSaveHistory first.
 */
using System;
using System.Collections.Generic;
using Fungus;
using MiniJSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FlowchartController : MonoBehaviour {
    public Flowchart flowchart1;
    public Flowchart flowchart2;
    public Flowchart flowchart3;
    public WriterWithHistory writer;
    public Transform content;
    public GameObject TextBox;
    public GameObject buttonHistory;
    public Sprite fadedButton;
    /// <summary>
    /// Changed only through the FastForward property, so this flag and the writer's instant mode
    /// stay in step.
    /// </summary>
    bool fastForward;
    /// <summary>
    /// Seconds of story still to skip. writeUpToCurrentTime sets it, and OnCommandExecute lowers it
    /// for each Say.
    /// </summary>
    float timeToFastForward;
    /// <summary>
    /// Total of wait-tag seconds from Say commands run while not fast-forwarding. It is reset to 0
    /// at each Menu and is compared with the time spent away when the app returns.
    /// </summary>
    float lastWait;
    /// <summary>
    /// Once true, later calls to RebuildHistoryUpTO skip the history rebuild.
    /// </summary>
    bool resumed;
    /// <summary>
    /// Static, so it survives into the next RebuildHistoryUpTO call after WatchFFSave or
    /// ChangeSaveSystem creates a save point. That call then forces a full rebuild and presses
    /// play.
    /// </summary>
    static bool changeSave;
    public SystemLanguage forceLanguage;
    public static WatchMessage watchMessage;
    /// <summary>
    /// Holds the first option's text of a Menu pair until the second option arrives. An empty
    /// string means nothing is pending.
    /// </summary>
    private string menuInTheWings;
    private bool atOption;

    public Button option1;
    public Button option2;
    public Button newGame;

    /// <summary>
    /// The writer is told only when the value actually changes. A second SetWriterToInstant(true)
    /// in a row would store the instant speed as oldSpeed, and turning fast-forward off would then
    /// keep the writer at 1000.
    /// </summary>
    public bool FastForward {
        get { return fastForward; }
        set {
            if (fastForward != value) {
                writer.SetWriterToInstant (value);
                fastForward = value;
            }
        }
    }

    void OnEnable () {
        // Subscribed only while enabled and removed in OnDisable, so a disabled controller no
        // longer reacts to commands.
        BlockSignals.OnCommandExecute += OnCommandExecute;
    }

    void OnDisable () {
        BlockSignals.OnCommandExecute -= OnCommandExecute;
    }

    void Awake () {
        // Each Awake replaces the static watchMessage, which drops every entry added before.
        watchMessage = new WatchMessage ();
        menuInTheWings = string.Empty;
        WatchSDK.foregroundCallback = watchMessageCallback;
        BackgroundWatchHandler.watchProgressBlock = null;

        // Runs only when no language is stored yet. A Chinese system language, or any Chinese
        // variant in forceLanguage, stores the Chinese code. For example, a Japanese system with
        // forceLanguage set to ChineseTraditional still stores Chinese. Any other case writes
        // nothing.
        if (!PlayerPrefs.HasKey ("_Language")) {
            if (Application.systemLanguage == SystemLanguage.Chinese || Application.systemLanguage == SystemLanguage.ChineseSimplified ||
                Application.systemLanguage == SystemLanguage.ChineseTraditional)
            {
                PlayerPrefs.SetString ("_Language", UnityLocalization.UnityLanguageCodes[SystemLanguage.Chinese]);
                PlayerPrefs.Save ();
            }

            if (forceLanguage != SystemLanguage.Unknown && forceLanguage != SystemLanguage.English &&
                (forceLanguage == SystemLanguage.Chinese || forceLanguage == SystemLanguage.ChineseSimplified || forceLanguage == SystemLanguage.ChineseTraditional)) {
                PlayerPrefs.SetString ("_Language", UnityLocalization.UnityLanguageCodes[SystemLanguage.Chinese]);
                PlayerPrefs.Save ();
            }
        }
    }

    void Start () {
        // The writer starts paused. OnPlay or RebuildHistoryUpTO unpauses it.
        writer.Paused = true;
    }

    public void WatchFFSave () {
        // Acts only when the background handler has flagged progress, and clears the flag first.
        // The block is looked up by name in flowchart1, then flowchart2, then flowchart3.
        if (BackgroundWatchHandler.watchProgress) {
            BackgroundWatchHandler.watchProgress = false;
            Block ffBlock;
            if ((ffBlock = flowchart1.FindBlock (BackgroundWatchHandler.watchProgressBlock.BlockName)) == null) {
                ffBlock = flowchart2.FindBlock (BackgroundWatchHandler.watchProgressBlock.BlockName);
            }

            if (ffBlock == null) {
                ffBlock = flowchart3.FindBlock (BackgroundWatchHandler.watchProgressBlock.BlockName);
            }
            
            // Once the block is found, the game is marked as not new and the choices leading to it
            // are recorded. A save point is created only if the block contains a SavePoint
            // command.
            if (ffBlock != null) {
                flowchart1.SetBooleanVariable ("NewGame", false);
                RebuildSaveHistory (ffBlock);

                foreach (Command command in ffBlock.CommandList) {
                    if (command is SavePoint) {
                        // Tells the next RebuildHistoryUpTO call to rebuild history from scratch
                        // and press play.
                        changeSave = true;
                        // The "_0" suffix makes the key resume at command 0. For example, block
                        // "Chapter2" gives "Chapter2_0", which SplitSaveKey reads back as block
                        // "Chapter2" at index 0.
                        flowchart1.SetStringVariable ("SavedBlockName", ffBlock.BlockName + "_0");
                        FungusManager.Instance.SaveManager.AddSavePoint (ffBlock.BlockName + "_0", DateTime.UtcNow.ToString ("HH:mm dd MMMM, yyyy"));
                        FungusManager.Instance.SaveManager.Rewind ();
                        FungusManager.Instance.SaveManager.FastForward ();
                        FungusManager.Instance.SaveManager.Load ("save_data");
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves a position stored under the PlayerPrefs key "CurrentBlock" into a Fungus save point.
    /// The key is deleted and copied to "backup" before anything else, so the move happens at most
    /// once even if the block is not found.
    /// </summary>
    public void ChangeSaveSystem () {
        if (!PlayerPrefs.HasKey ("CurrentBlock")) {
            return;
        }

        string currentBlockName = PlayerPrefs.GetString ("CurrentBlock");
        PlayerPrefs.DeleteKey ("CurrentBlock");
        PlayerPrefs.SetString ("backup", currentBlockName);
        PlayerPrefs.SetInt ("registeredForNotifs", 1);
        PlayerPrefs.Save ();

        if (!string.IsNullOrEmpty (currentBlockName)) {
            Block ffBlock;
            if ((ffBlock = flowchart1.FindBlock (currentBlockName)) == null) {
                ffBlock = flowchart2.FindBlock (currentBlockName);
            }

            if (ffBlock == null) {
                ffBlock = flowchart3.FindBlock (currentBlockName);
            }

            // Same steps as WatchFFSave: record the choices, then create and load a save point at
            // command 0 of the block.
            if (ffBlock != null) {
                flowchart1.SetBooleanVariable ("NewGame", false);
                RebuildSaveHistory (ffBlock);

                foreach (Command command in ffBlock.CommandList) {
                    if (command is SavePoint) {
                        changeSave = true;
                        flowchart1.SetStringVariable ("SavedBlockName", ffBlock.BlockName + "_0");
                        FungusManager.Instance.SaveManager.AddSavePoint (ffBlock.BlockName + "_0", DateTime.UtcNow.ToString ("HH:mm dd MMMM, yyyy"));
                        FungusManager.Instance.SaveManager.Rewind ();
                        FungusManager.Instance.SaveManager.FastForward ();
                        FungusManager.Instance.SaveManager.Load ("save_data");
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the recorded history from START to the given block. For each visited block with no
    /// stored choice yet, it stores 0 if the next visited block is the target of that block's first
    /// Menu option, and 1 otherwise. Existing keys are never overwritten. For example, with history
    /// START → A, where A's options lead to B and C, and target C: START gets 0 if its first option
    /// is A, and A gets 1 because C is not B.
    /// </summary>
    public void RebuildSaveHistory (Block block) {
        //Start
        Block currentBlock = flowchart1.FindBlock ("START");
        string prevBlockName = string.Empty;
        string choice0 = string.Empty, choice1 = string.Empty;
        int index = 0;
        do {
            // The choice belongs to the previous block and is judged by which block came after it.
            if (!string.IsNullOrEmpty (prevBlockName) && !PlayerPrefs.HasKey (prevBlockName)) {
                if (choice0.Equals (currentBlock.BlockName)) {
                    PlayerPrefs.SetInt (prevBlockName, 0);
                } else {
                    PlayerPrefs.SetInt (prevBlockName, 1);
                }
            }
            // choice0 and choice1 keep their old values when a block has no Menu. A menu-less
            // block is therefore compared against the last menu seen, or against an empty string
            // before any menu.
            GetLastChoices (currentBlock, ref choice0, ref choice1);
            prevBlockName = currentBlock.BlockName;
            // index starts at 0 and GetNextBlock increments it before reading, so
            // HistoryBlockName1 is the first entry read.
            currentBlock = GetNextBlock (ref index);
        } while (currentBlock != null && !currentBlock.BlockName.Equals (block.BlockName));

        //End
        if (!string.IsNullOrEmpty (prevBlockName) && !PlayerPrefs.HasKey (prevBlockName)) {
            // The loop ends before recording the step into the target, so the block just before it
            // is recorded here.
            if (choice0.Equals (block.BlockName)) {
                PlayerPrefs.SetInt (prevBlockName, 0);
            } else {
                PlayerPrefs.SetInt (prevBlockName, 1);
            }
        }

        PlayerPrefs.Save ();
    }

    /// <summary>
    /// Skips history entries named "Default" or "START". It returns null when the next
    /// HistoryBlockName key is missing, because a missing key reads as an empty string. It also
    /// returns null when no flowchart has a block of that name.
    /// </summary>
    public Block GetNextBlock (ref int index) {
        index++;
        while (PlayerPrefs.GetString ("HistoryBlockName" + index).Equals ("Default") || PlayerPrefs.GetString ("HistoryBlockName" + index).Equals ("START")) {
            index++;
        }

        string blockName = PlayerPrefs.GetString ("HistoryBlockName" + index, string.Empty);
        if (blockName.Equals (string.Empty)) {
            return null;
        }

        Block nextBlock;
        if ((nextBlock = flowchart1.FindBlock (blockName)) == null) {
            nextBlock = flowchart2.FindBlock (blockName);
        }

        if (nextBlock == null) {
            nextBlock = flowchart3.FindBlock (blockName);
        }

        if (nextBlock == null) {
            return null;
        }

        return nextBlock;
    }

    /// <summary>
    /// The first Menu command and the command right after it are treated as the two options. The
    /// name of each option's first connected block goes into choice0 and choice1. A ref stays
    /// unchanged when there is no Menu or an option has no connected block.
    /// </summary>
    public void GetLastChoices (Block current, ref string choice0, ref string choice1) {
        for (int index = 0; index < current.CommandList.Count; index++) {
            if (current.CommandList[index] is Menu) {
                List<Block> blocks = new List<Block> (1);
                (current.CommandList[index] as Menu).GetConnectedBlocks (ref blocks);
                if (blocks.Count > 0) {
                    choice0 = blocks[0].BlockName;
                }

                // The list is cleared so blocks[0] holds the second option's target and not the
                // first option's.
                blocks.Clear ();
                (current.CommandList[index + 1] as Menu).GetConnectedBlocks (ref blocks);
                if (blocks.Count > 0) {
                    choice1 = blocks[0].BlockName;
                }

                return;
            }
        }
    }

    /// <summary>
    /// Scans history entries from index for the next one of type "ButtonGroup". It returns that
    /// entry's HistoryChoice and leaves index just past it. It returns 0 once the entries run out.
    /// </summary>
    public int GetLastChoice (ref int index) {
        while (PlayerPrefs.HasKey ("HistoryBlockName" + index)) {
            if (PlayerPrefs.GetString ("HistoryType" + index).Equals ("ButtonGroup")) {
                int result = PlayerPrefs.GetInt ("HistoryChoice" + index);
                index++;
                return result;
            }
            index++;
        }
        return 0;
    }

    /// <summary>
    /// The first Menu or Call in the block decides the result. With a Menu, choice 0 uses that Menu
    /// and any other value uses the next command as the second option. The result is the first
    /// connected block, or null.
    /// </summary>
    public Block FindNextSaveBlock (Block current, int choice) {
        List<Block> blocks = new List<Block> (1);
        for (int index = 0; index < current.CommandList.Count; index++ ) {
            Command cmd = current.CommandList[index];

            if (cmd is Menu) {
                Menu m;
                if (choice == 0) {
                    m = cmd as Menu;
                } else {
                    m = current.CommandList[index + 1] as Menu;
                }

                m.GetConnectedBlocks (ref blocks);
                if (blocks.Count > 0) {
                    return blocks[0];
                }

                //Unplayable Block, or error
                return null;
            } else if (cmd is Call) {
                Call call = cmd as Call;
                call.GetConnectedBlocks (ref blocks);
                if (blocks.Count > 0) {
                    return blocks[0];
                }
                return null;
            }
        }
        return null;
    }

    public void OnPlay () {
        writer.Paused = false;
        FastForward = false;
    }

    /// <summary>
    /// Splits on '_'. "Chapter2_3" gives "Chapter2" and 3, and "Chapter2" gives index 0. Only the
    /// first piece becomes the name, so "My_Block_2" gives "My", and its index stays 0 because
    /// "Block" does not parse.
    /// </summary>
    private void SplitSaveKey (string key, out string blockName, out int index) {
        blockName = null;
        index = 0;

        string[] pieces = key.Split ('_');
        if (pieces.Length == 0) {
            return;
        }

        if (pieces.Length == 1) {
            blockName = pieces[0];
            return;
        }

        blockName = pieces[0];
        if (!int.TryParse (pieces[1], out index)) {
            //invalid save key
            return;
        }
    }

    /// <summary>
    /// Called with a save key when a save loads. The first call rebuilds the history. Later calls
    /// only record QuitTime and stop fast-forward. A NewGame flag of true counts as already
    /// resumed.
    /// </summary>
    public void RebuildHistoryUpTO (string saveKey) {
        if (!resumed)
            resumed = flowchart1.GetBooleanVariable ("NewGame");

        // A save point just created by WatchFFSave or ChangeSaveSystem forces a rebuild and
        // presses play.
        if (changeSave) {
            changeSave = false;
            resumed = false;
            GameObject.Find ("UIController").GetComponent<UIController> ().OnClickPlay ();
        }

        int saveIndex;
        if (resumed) {
            // A key at index 0 means the block starts fresh. The current epoch is stored as
            // QuitTime so that later time away is measured from here.
            SplitSaveKey (saveKey, out _, out saveIndex);
            if (saveIndex == 0) {
                PlayerPrefs.SetInt ("QuitTime", Epoch.Current ());
                PlayerPrefs.Save ();
            }
            FastForward = false;
            return;
        }
        resumed = true;
        string blockName; int index;
        SplitSaveKey (saveKey, out blockName, out index);
        if (string.IsNullOrEmpty (blockName)) {
            return;
        }
        // Each block before the saved one is parsed whole, which follows its Call or its recorded
        // choice to the next block. The walk stops at the saved block, at "The End", or when no
        // next block exists.
        Block current = flowchart1.FindBlock ("START");
        while (current != null && !current.BlockName.Equals (blockName)) {
            if (current == null || current.BlockName.Equals ("The End")) {
                //invalid block name, no start point
                break;
            }
            ParseBlock (ref current);
        }

        if (current != null) {
            // Only the commands before the saved index are rendered.
            ParseBlock (ref current, index);
        }

        // The rebuilt history goes to the watch in one message.
        WatchSDK.SendMessage (watchMessage.ToString ());

        atOption = watchMessage.messages[19].choice;
        if (watchMessage != null) {
            if (watchMessage.messages[19].choice) {
                if (option1.enabled) {
                    BackgroundWatchHandler.waitingOnChoice = true;
                }
            }
        }

        // For any save other than START, the writer unpauses and fast-forwards through the seconds
        // since QuitTime. At START the writer stays paused for a new game, and all PlayerPrefs are
        // cleared.
        if (!blockName.Equals ("START")) {
            writer.Paused = false;
            writeUpToCurrentTime ();
        } else {
            writer.Paused = flowchart1.GetBooleanVariable ("NewGame");
            if (writer.Paused) {
                PlayerPrefs.DeleteAll ();
            }
        }
    }

    /// <summary>
    /// Renders commands up to stopAt, or the whole block when it is negative. It stops at the first
    /// Menu or Call and moves current to the next block, or to null when nothing is connected.
    /// </summary>
    private void ParseBlock (ref Block current, int stopAt = -1) {
        List<Block> blocks = new List<Block> (1);

        if (stopAt < 0) {
            stopAt = current.CommandList.Count;
        }

        for (int index = 0; index < stopAt; index++) {
            Command cmd = current.CommandList[index];

            if (cmd is Say) {
                ParseSay (cmd as Say);
            } else if (cmd is Menu) {
                Menu mCmd = (cmd as Menu);
                // A choice is two consecutive Menu commands, and both go into one history button
                // group.
                Menu secondChoice = (current.CommandList[index + 1] as Menu);

                GameObject newChoice = Instantiate (buttonHistory, content);
                newChoice.transform.localScale = new Vector3 (1, 1, 1);
                // Standard text is used when there is no localized string.
                if (string.IsNullOrEmpty (Localization.GetLocalizedString (mCmd.GetStringId ()))) {
                    newChoice.transform.Find ("OptionButton0/Text").GetComponent<Text> ().text = mCmd.GetStandardText ();
                    newChoice.transform.Find ("OptionButton1/Text").GetComponent<Text> ().text = secondChoice.GetStandardText ();
                    watchMessage.Add (new WatchMessage.WatchUpdate (mCmd.GetStandardText (), secondChoice.GetStandardText (), true,
                        "white"));
                } else {
                    newChoice.transform.Find ("OptionButton0/Text").GetComponent<Text> ().text = Localization.GetLocalizedString (mCmd.GetStringId ());
                    newChoice.transform.Find ("OptionButton1/Text").GetComponent<Text> ().text = Localization.GetLocalizedString (secondChoice.GetStringId ());
                    watchMessage.Add (new WatchMessage.WatchUpdate (Localization.GetLocalizedString (mCmd.GetStringId ()), Localization.GetLocalizedString (secondChoice.GetStringId ()), true, "white"));
                }

                // A missing key reads as 0, so a block with no recorded choice follows the first
                // option. The option not taken gets the faded sprite.
                if (PlayerPrefs.GetInt (current.BlockName)==0) {
                    newChoice.transform.Find ("OptionButton1/Image").GetComponent<Image> ().sprite = fadedButton;
                } else {
                    newChoice.transform.Find ("OptionButton0/Image").GetComponent<Image> ().sprite = fadedButton;
                    mCmd = secondChoice;
                }

                mCmd.GetConnectedBlocks (ref blocks);
                if (blocks.Count > 0) {
                    current = blocks[0];
                } else {
                    //Unplayable Block, or error
                    current = null;
                }
                break;
            } else if (cmd is Call) {
                Call call = cmd as Call;
                call.GetConnectedBlocks (ref blocks);
                if (blocks.Count > 0) {
                    current = blocks[0];
                } else {
                    //Unplayable Block, or error
                    current = null;
                }
                break;
            }
        }
    }

    private void ParseSay (Say currentSay) {
        // The box shows the line without tags, in the color from its color tag, and the same line
        // goes to the watch.
        GameObject newText = Instantiate (TextBox, content);
        newText.transform.localScale = new Vector3 (1, 1, 1);
        Text sayText = newText.transform.Find ("Text").GetComponent<Text> ();
        if (string.IsNullOrEmpty (Localization.GetLocalizedString (currentSay.GetStringId ()))) {
            sayText.text = WriterWithHistory.GetTextFromString (currentSay.GetStandardText ());
            sayText.color = WriterWithHistory.GetColorFromString (currentSay.GetStandardText ());
            watchMessage.Add (new WatchMessage.WatchUpdate (WriterWithHistory.GetTextFromString (currentSay.GetStandardText ()), string.Empty, false,
                WriterWithHistory.GetColorString (currentSay.GetStandardText ())));
        } else {
            sayText.text = WriterWithHistory.GetTextFromString (Localization.GetLocalizedString (currentSay.GetStringId ()));
            sayText.color = WriterWithHistory.GetColorFromString (Localization.GetLocalizedString (currentSay.GetStringId ()));
            watchMessage.Add (new WatchMessage.WatchUpdate (WriterWithHistory.GetTextFromString (Localization.GetLocalizedString (currentSay.GetStringId ())),
                string.Empty, false, WriterWithHistory.GetColorString (currentSay.GetStandardText ())));
        }

        // A Say with no words, such as a bare wait, hides its whole box.
        if (sayText.text.Equals (string.Empty)) {
            sayText.gameObject.transform.parent.gameObject.SetActive (false);
        }
    }

    void OnApplicationPause (bool pauseStatus) {
        // WatchFFSave runs on both pause and resume.
        WatchFFSave ();
        if (pauseStatus == false) {
            // On resume, if the writer is mid-line and the time away exceeds the waits seen since
            // the last menu, the writer catches up. Otherwise the watch just gets the current
            // history again.
            if (writer.IsWriting && Epoch.SecondsElapsed (PlayerPrefs.GetInt ("QuitTime")) > lastWait) {
                writeUpToCurrentTime ();
            } else {
                WatchSDK.SendMessage (watchMessage.ToString ());
            }
        }
    }

    void OnApplicationFocus (bool hasFocus) {
        // Same handling as OnApplicationPause, for focus changes.
        WatchFFSave ();
        if (hasFocus) {
            if (writer.IsWriting && Epoch.SecondsElapsed (PlayerPrefs.GetInt ("QuitTime")) > lastWait) {
                writeUpToCurrentTime ();
            } else {
                WatchSDK.SendMessage (watchMessage.ToString ());
            }
        }
    }

    /// <summary>
    /// Called for each command Fungus runs, with the block and the command's index.
    /// </summary>
    void OnCommandExecute (Block block, Command command, int commandIndex, int maxCommandIndex) {
        if (command is Menu) {
            BackgroundWatchHandler.watchProgressBlock = block;
            BackgroundWatchHandler.watchProgressIndex = commandIndex;
            BackgroundWatchHandler.waitingOnChoice = true;
            atOption = true;
            lastWait = 0;
            Menu mCmd = command as Menu;
            // Menus arrive one option at a time. The first option text is held back until the
            // second arrives, and then both are sent as one choice entry. A missing localized string
            // falls back to the standard text.
            string optionText = WriterWithHistory.GetTextFromString(Localization.GetLocalizedString(mCmd.GetStringId()) ?? mCmd.GetStandardText());
            if (menuInTheWings.Length == 0) {
                menuInTheWings = optionText;
            } else {
                watchMessage.Add(new WatchMessage.WatchUpdate(menuInTheWings, optionText, true,
                "white"));
                menuInTheWings = string.Empty;
                WatchSDK.SendMessage(watchMessage.ToString());
            }
        } else if (command is Say) {
            BackgroundWatchHandler.watchProgressBlock = block;
            BackgroundWatchHandler.watchProgressIndex = commandIndex;
            BackgroundWatchHandler.waitingOnChoice = false;
            atOption = false;
            Say sCmd = command as Say;
            // ?? falls back only on null, so an empty localized string is sent as is.
            string sayText = Localization.GetLocalizedString (sCmd.GetStringId ()) ?? sCmd.GetStandardText ();
            watchMessage.Add (new WatchMessage.WatchUpdate (WriterWithHistory.GetTextFromString (sayText),
                string.Empty, false, WriterWithHistory.GetColorString (sayText)));
            menuInTheWings = string.Empty;
            WatchSDK.SendMessage (watchMessage.ToString ());
        } else if (command is SavePoint) {
        } else if (command is Call) {
            BackgroundWatchHandler.waitingOnChoice = false;
            atOption = false;
        }

        // Each Say spends its wait tags plus one second of the budget. For example, a budget of 10
        // and a Say with a 3-second wait leaves 6. Fast-forward stops when the budget goes
        // negative or at any Menu or SavePoint.
        if (FastForward) {
            if (command is Say) {
                Say sCmd = command as Say;
                timeToFastForward -= WriterWithHistory.GetWaitFromString (sCmd.GetStandardText ());
                //Time between each say is 1 second
                timeToFastForward--;
                if (timeToFastForward < 0f) {
                    FastForward = false;
                }
            } else if (command is Menu) {
                FastForward = false;
            } else if (command is SavePoint) {
                FastForward = false;
            }
        } else if (command is Say) {
            // Outside fast-forward, wait time builds up here until the next Menu resets it.
            lastWait += WriterWithHistory.GetWaitFromString (((Say)command).GetStandardText ());
        }
    }

    /// <summary>
    /// Handles JSON from the watch. "Init" resends the history. "Choice" clicks option1 for "1" and
    /// option2 for any other value, but only when the entry at index 19 is a choice and option1 is
    /// enabled. "New Game" clicks newGame.
    /// </summary>
    public void watchMessageCallback (string message) {
        WatchSDK.RecievedMessage ("Foreground Received: " + message);
        Dictionary<string, object> dec = Json.Deserialize (message) as Dictionary<string, object>;
        if (dec.ContainsKey ("Init")) {
            //Return init
            WatchSDK.SendMessage (watchMessage.ToString ());
            WatchSDK.RecievedMessage ("Sending Back Init");
        } else if (dec.ContainsKey ("Choice")) {
            WatchSDK.RecievedMessage ("Foreground Received Choice");
            string choice = dec["Choice"] as string;
            if (watchMessage != null) {
                if (watchMessage.messages[19].choice && option1.enabled) {
                    WatchSDK.RecievedMessage ("Foreground At Option is true ");
                    if (choice.Equals ("1")) {
                        // The simulated pointer click goes through the button's normal click
                        // handlers.
                        PointerEventData ped = new PointerEventData (EventSystem.current);
                        ExecuteEvents.Execute (option1.gameObject, ped, ExecuteEvents.pointerClickHandler);
                    } else {
                        PointerEventData ped = new PointerEventData (EventSystem.current);
                        ExecuteEvents.Execute (option2.gameObject, ped, ExecuteEvents.pointerClickHandler);
                    }
                }
            }
        } else if (dec.ContainsKey ("New Game")) {
            PointerEventData ped = new PointerEventData (EventSystem.current);
            ExecuteEvents.Execute (newGame.gameObject, ped, ExecuteEvents.pointerClickHandler);
        }
    }

    public void writeUpToCurrentTime () {
        // The budget is the seconds since QuitTime, used up in OnCommandExecute.
        FastForward = true;
        timeToFastForward = Epoch.SecondsElapsed (PlayerPrefs.GetInt ("QuitTime"));
    }

    public void checkLanguage (string languageCode) {
        // The save is reloaded only when the code differs from the last language set.
        if (!languageCode.Equals (SetLanguage.mostRecentLanguage)) {
            ReloadScene ();
        }
    }

    public void ReloadScene () {
        SaveManager sm = FungusManager.Instance.SaveManager;
        // The load happens only if at least one save point exists.
        if (sm.NumSavePoints > 0) {
            sm.Load ("save_data");
        }
    }

    public void Save () {
        SaveManager sm = FungusManager.Instance.SaveManager;
        sm.Save ("save_data");
    }

    public void RewindTo () {
        SaveHistory sh = SaveManager.saveHistory;
        // Rewinds until two save points remain, then loads the latest of them.
        while (sh.NumSavePoints > 2) {
            sh.Rewind ();
        }
        sh.LoadLatestSavePoint ();
    }

    [Serializable]
    public class BackupData {
        public string currentBlock;

        public BackupData (string currentBlock) {
            this.currentBlock = currentBlock;
        }
    }
}
