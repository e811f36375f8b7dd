/*
 * Builds the "Story" scene in code, runs its blocks as coroutines, and launches the app with saves
 * resumed. Launch loads the scene through the builder registered in the static constructor, and
 * BuildScene creates the controller, the three flowcharts with their story, the text box, the
 * writer and the buttons. Execute walks a block's commands: Say lines go to the writer, Menu
 * options collect in offered until two enable the option buttons, and Choose runs the chosen
 * target. Each SavePoint adds a save point keyed block name, underscore, command index. Loading
 * one rebuilds the history and resumes at the command after it, unless the firing flag is up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fungus;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Unity's part: the objects of the story scene and the wiring that the scene file would hold,
/// blocks run as Fungus runs them, and the launch.
/// </summary>
public static class Host {
    public static FlowchartController controller;
    public static UIController ui;
    /// <summary>
    /// Menu commands seen since the last choice; Choose indexes it by option number, so the order
    /// they ran in decides which button leads where.
    /// </summary>
    static readonly List<Menu> offered = new List<Menu> ();
    /// <summary>
    /// Up only while Execute raises the loaded signal itself, so the handler rebuilds history but
    /// leaves the running coroutine as the only one going on.
    /// </summary>
    static bool firing;

    static Host () {
        SceneManager.scenes["Story"] = BuildScene;
        SaveManagerSignals.OnSavePointAdded += (key, description) => controller.Save ();
        SaveManagerSignals.OnSavePointLoaded += key => {
            controller.RebuildHistoryUpTO (key);
            if (!firing) {
                // A loaded save point goes on with the command after it.
                int cut = key.LastIndexOf ('_');
                Run (FindBlock (key.Substring (0, cut)), int.Parse (key.Substring (cut + 1)) + 1);
            }
        };
    }

    /// <summary>
    /// Starts the app as the scene does: an old save is migrated, then a saved game resumes; with
    /// none, the title waits for newGame.
    /// </summary>
    public static void Launch () {
        // Load replaces the history when a save exists; without one, this keeps a relaunch from
        // carrying over the points of the last run.
        SaveManager.saveHistory = new SaveHistory ();
        SceneManager.LoadScene ("Story");
        controller.ChangeSaveSystem ();
        if (PlayerPrefs.HasKey ("save_data")) {
            // Load ends by signalling the latest point, and the handler above restarts its block;
            // with no save, the story waits for newGame.
            FungusManager.Instance.SaveManager.Load ("save_data");
        }
    }

    /// <summary>
    /// Plays frames until no coroutine runs: the story waits for a tap, or has ended.
    /// </summary>
    public static void PlayUntilIdle () {
        // The frame cap ends the loop even when coroutines never run out.
        for (int frame = 0; frame < 100000 && MonoBehaviour.PlayFrame (); frame++) {
        }
    }

    public static void Run (Block block, int index) {
        block.flowchart.StartCoroutine (Execute (block, index));
    }

    static IEnumerator Execute (Block block, int index) {
        for (; index < block.CommandList.Count; index++) {
            Command command = block.CommandList[index];
            BlockSignals.DoCommandExecute (block, command, index, block.CommandList.Count);
            if (command is Say) {
                Say say = (Say)command;
                // The localized string wins; with no entry in the active language, the command's
                // own text is written. Clear is true, so each line replaces the one before.
                yield return controller.writer.Write (Localization.GetLocalizedString (say.GetStringId ()) ?? say.GetStandardText (), true, false, false, null, null);
            } else if (command is Menu) {
                offered.Add ((Menu)command);
                // Both buttons stay off until the second option arrives, so a lone option can't be
                // picked.
                controller.option1.enabled = controller.option2.enabled = offered.Count == 2;
            } else if (command is Call) {
                // The target starts as its own coroutine while this loop goes on, so any commands
                // after the Call would still run.
                Run (((Call)command).targetBlock, 0);
            } else if (command is SavePoint) {
                string key = block.BlockName + "_" + index;
                FungusManager.Instance.SaveManager.AddSavePoint (key, block.BlockName);
                // The save point's "fire event": the loaded signal, without a resume.
                firing = true;
                SaveManagerSignals.DoSavePointLoaded (key);
                firing = false;
            }
        }
    }

    static void Choose (int choice) {
        ui.OnClickOption (choice);
        controller.option1.enabled = controller.option2.enabled = false;
        // The target is read before offered is cleared, since the clear empties the list it comes
        // from.
        Block target = offered[choice].targetBlock;
        offered.Clear ();
        Run (target, 0);
    }

    static Block FindBlock (string blockName) {
        // Searched in flowchart order; the first block with the name wins, and null comes back if
        // none has it.
        return controller.flowchart1.FindBlock (blockName) ?? controller.flowchart2.FindBlock (blockName) ?? controller.flowchart3.FindBlock (blockName);
    }

    static void BuildScene () {
        // What the scene's SetLanguage command does.
        SetLanguage.mostRecentLanguage = PlayerPrefs.GetString ("_Language", "en");
        // Cleared because a rebuilt scene starts with no options offered.
        offered.Clear ();
        controller = new GameObject ("FlowchartController").AddComponent<FlowchartController> ();
        controller.flowchart1 = new GameObject ("Flowchart1").AddComponent<Flowchart> ();
        controller.flowchart2 = new GameObject ("Flowchart2").AddComponent<Flowchart> ();
        controller.flowchart3 = new GameObject ("Flowchart3").AddComponent<Flowchart> ();
        controller.flowchart1.SetBooleanVariable ("NewGame", true);
        BuildStory (controller.flowchart1, controller.flowchart2, controller.flowchart3);

        controller.content = new GameObject ("Content").transform;
        controller.TextBox = new GameObject ("TextBox");
        Child ("Text", controller.TextBox).AddComponent<Text> ().color = WriterWithHistory.colors["blue"];
        controller.buttonHistory = new GameObject ("ButtonHistory");
        // Program.Option finds these by path, "OptionButton0/Text" and "OptionButton0/Image", so
        // the names must stay as they are.
        for (int i = 0; i < 2; i++) {
            GameObject option = Child ("OptionButton" + i, controller.buttonHistory);
            Child ("Text", option).AddComponent<Text> ();
            Child ("Image", option).AddComponent<Image> ();
        }
        controller.fadedButton = new Sprite ();

        controller.writer = new GameObject ("Writer").AddComponent<WriterWithHistory> ();
        controller.writer.textBox = controller.TextBox;
        controller.writer.textParent = controller.content;
        controller.writer.waitBox = Child ("WaitBox", controller.writer.gameObject).AddComponent<Text> ();

        controller.option1 = NewButton ("Option1", () => Choose (0));
        controller.option2 = NewButton ("Option2", () => Choose (1));
        controller.option1.enabled = controller.option2.enabled = false;
        controller.newGame = NewButton ("NewGame", () => {
            ui.OnClickPlay ();
            // Cleared before START runs, so the save points it reaches hold NewGame as false.
            controller.flowchart1.SetBooleanVariable ("NewGame", false);
            Run (controller.flowchart1.FindBlock ("START"), 0);
        });
        ui = new GameObject ("UIController").AddComponent<UIController> ();
        ui.flowchartController = controller;
        new GameObject ("BackgroundWatchHandler").AddComponent<BackgroundWatchHandler> ().flowchartController = controller;
    }

    static GameObject Child (string name, GameObject parent) {
        GameObject child = new GameObject (name);
        child.transform.SetParent (parent.transform);
        return child;
    }

    static Button NewButton (string name, Action onClick) {
        Button button = new GameObject (name).AddComponent<Button> ();
        button.onClick.AddListener (onClick);
        return button;
    }

    /// <summary>
    /// A short story over three flowcharts, and its English table of strings.
    /// </summary>
    static void BuildStory (Flowchart flowchart1, Flowchart flowchart2, Flowchart flowchart3) {
        Block start = flowchart1.AddBlock ("START"), ask = flowchart1.AddBlock ("Ask"), hurt = flowchart1.AddBlock ("Hurt");
        Block cave = flowchart2.AddBlock ("Cave"), inside = flowchart2.AddBlock ("Inside"), dawn = flowchart2.AddBlock ("Dawn");
        Block end = flowchart3.AddBlock ("The End");
        // SavePoint comes first, so START's save point has key "START_0" and a load resumes at the
        // first Say.
        start.Add (new SavePoint (), new Say ("Hello? Can anyone read this?"), new Say ("{color=red}My ship went down.{/color}{w=2}"),
            new Menu ("Who are you?", ask), new Menu ("Are you hurt?", hurt));
        ask.Add (new SavePoint (), new Say ("I'm Sam, the pilot."), new Call (cave));
        hurt.Add (new SavePoint (), new Say ("{color=orange}Only a scratch.{/color}"), new Call (cave));
        cave.Add (new SavePoint (), new Say ("I found a cave. I'll rest a bit."), new Say ("{w=12}"),
            new Menu ("Go in.", inside), new Menu ("Wait for dawn.", dawn));
        inside.Add (new SavePoint (), new Say ("It's warm in here."), new Call (end));
        dawn.Add (new SavePoint (), new Say ("{color=green}The sun is up!{/color}"), new Call (end));
        end.Add (new Say ("The End."));

        Dictionary<string, string> strings = new Dictionary<string, string> ();
        foreach (Flowchart flowchart in new[] { flowchart1, flowchart2, flowchart3 }) {
            foreach (Block block in flowchart.blocks) {
                foreach (Command command in block.CommandList) {
                    if (command is Say) {
                        // Ids come from the flowchart object's name and its item counter: START's
                        // first Say, after the SavePoint took item 1, is "SAY.Flowchart1.2".
                        // Distinct flowchart names keep the ids of the three flowcharts apart.
                        strings[((Say)command).GetStringId ()] = ((Say)command).GetStandardText ();
                    } else if (command is Menu) {
                        strings[((Menu)command).GetStringId ()] = ((Menu)command).GetStandardText ();
                    }
                }
            }
        }
        // Only "en" is filled; any other active language finds nothing, and Execute falls back to
        // the standard text.
        Localization.languages["en"] = strings;
    }
}
