/*
 * Exercises the story game end to end through Host. Host launches the app, runs flowchart blocks,
 * plays frames until idle, and the results are read back from Program.Panel, PlayerPrefs and
 * WatchSDK.lastMessage. Every test relies on these static objects, so the constructor wipes prefs,
 * sets English, turns off background watch progress and relaunches before each test, and parallel
 * test runs are disabled. A typical test starts a game, clicks an option or feeds JSON to a watch
 * callback, then checks the panel lines or the saved keys.
 */
using System.Collections.Generic;
using Fungus;
using MiniJSON;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// What the game does, each run through the scene of the start, then the rules it rests on. Each
/// test begins with a fresh install: no prefs, the app launched to its title.
/// </summary>
public class GameTests {
    /// <summary>
    /// Panel lines expected once the second option of the first menu is taken: the menu line shows
    /// the unchosen option faded, and the reply line is tagged orange. The restart, old-save and
    /// rewind tests all compare against it.
    /// </summary>
    static readonly string[] hurtBranch = {
        "[blue] Hello? Can anyone read this?", "[red] My ship went down.", "choice: (faded) Who are you? | Are you hurt?",
        "[orange] Only a scratch.", "[blue] I found a cave. I'll rest a bit."
    };

    public GameTests () {
        PlayerPrefs.DeleteAll ();
        // The language is set before Launch because the first launch reads it when no _Language
        // key exists, as the first test shows.
        Application.systemLanguage = SystemLanguage.English;
        BackgroundWatchHandler.watchProgress = false;
        Host.Launch ();
    }

    static FlowchartController Controller {
        get { return Host.controller; }
    }

    /// <summary>
    /// Clicks the title's new-game button and plays until idle. The tests expect this to stop at
    /// the first menu, with two lines on the panel.
    /// </summary>
    static void NewGame () {
        Controller.newGame.OnPointerClick (null);
        Host.PlayUntilIdle ();
    }

    [Fact]
    public void FirstRunTakesChineseOnceAndKeepsAnExistingLanguage () {
        // The system language is mapped only when _Language is missing: Traditional Chinese gives
        // "zh". A stored "en" survives the next launch even though the system language is still
        // Chinese.
        Assert.False (PlayerPrefs.HasKey ("_Language"));
        Application.systemLanguage = SystemLanguage.ChineseTraditional;
        Host.Launch ();
        Assert.Equal ("zh", PlayerPrefs.GetString ("_Language"));
        PlayerPrefs.SetString ("_Language", "en");
        Host.Launch ();
        Assert.Equal ("en", PlayerPrefs.GetString ("_Language"));
    }

    [Fact]
    public void WriterStaysPausedUntilPlay () {
        // After 50 frames only the empty blue bubble is on the panel, so the writer types nothing
        // until play is clicked.
        Host.Run (Controller.flowchart1.FindBlock ("Ask"), 1);
        for (int frame = 0; frame < 50; frame++) {
            MonoBehaviour.PlayFrame ();
        }
        Assert.Equal (new[] { "[blue] " }, Program.Panel ());
        Host.ui.OnClickPlay ();
        Host.PlayUntilIdle ();
        Assert.Equal ("[blue] I'm Sam, the pilot.", Program.Panel ()[0]);
    }

    [Fact]
    public void EachLineGetsItsBubbleWaitsGoToTheWaitBoxAndInstantModeRestoresTheSpeed () {
        NewGame ();
        Assert.Equal (new[] { "[blue] Hello? Can anyone read this?", "[blue] <color=red>My ship went down.</color>" }, Program.Panel ());
        // The Cave block raises longWait on its first frame and clears it by idle. The panel still
        // holds 2 lines afterwards, so the waited text does not become a panel line.
        Host.Run (Controller.flowchart2.FindBlock ("Cave"), 2);
        MonoBehaviour.PlayFrame ();
        Assert.True (Controller.writer.longWait);
        Host.PlayUntilIdle ();
        Assert.False (Controller.writer.longWait);
        Assert.Equal (2, Program.Panel ().Count);

        // With fast-forward on and QuitTime 1000 s back, Ask's line is written at once.
        // Fast-forward then ends and the writing speed is back at 60.
        Controller.FastForward = true;
        PlayerPrefs.SetInt ("QuitTime", Epoch.Current () - 1000);
        Controller.writeUpToCurrentTime ();
        Host.Run (Controller.flowchart1.FindBlock ("Ask"), 1);
        Assert.Equal ("[blue] I'm Sam, the pilot.", Program.Panel ()[2]);
        Assert.False (Controller.FastForward);
        Assert.Equal (60f, Controller.writer.writingSpeed);
    }

    [Fact]
    public void TextTagsGiveTextColourAndWait () {
        // GetTextFromString strips the tags and gives null when nothing else is left. Untagged
        // text and yellow both fall back to the blue colour entry, while red maps to Color.red.
        // Waits add up: {w=2} counts 2 and a bare {w} counts 1, giving 3.
        Assert.Equal ("Help!", WriterWithHistory.GetTextFromString ("{color=red}Help!{/color}{w=2}"));
        Assert.Null (WriterWithHistory.GetTextFromString ("{w=2}"));
        Assert.Equal (Color.red, WriterWithHistory.GetColorFromString ("{color=red}Help!{/color}"));
        Assert.Equal (WriterWithHistory.colors["blue"], WriterWithHistory.GetColorFromString ("Help!"));
        Assert.Equal (WriterWithHistory.colors["blue"], WriterWithHistory.GetColorFromString ("{color=yellow}Sun{/color}"));
        Assert.Equal ("green", WriterWithHistory.GetColorString ("{color=green}Up!{/color}"));
        Assert.Equal ("blue", WriterWithHistory.GetColorString (string.Empty));
        Assert.Equal (3f, WriterWithHistory.GetWaitFromString ("{w=2}{w}"));
    }

    [Fact]
    public void LinesAndMenuPairsReachTheWatch () {
        NewGame ();
        for (int pass = 0; pass < 2; pass++) {
            if (pass == 1) {
                // Again after a restart in a language with no strings of its own: the story's text is sent.
                PlayerPrefs.SetString ("_Language", "zh");
                Host.Launch ();
                Host.PlayUntilIdle ();
            }
            // The last JSON sent to the watch holds 20 messages. The last two are the red line,
            // sent as plain text with its colour, and the menu, which carries both option texts
            // with choice true.
            List<object> messages = (List<object>)((Dictionary<string, object>)Json.Deserialize (WatchSDK.lastMessage))["messages"];
            Assert.Equal (20, messages.Count);
            Dictionary<string, object> line = (Dictionary<string, object>)messages[18];
            Dictionary<string, object> menu = (Dictionary<string, object>)messages[19];
            Assert.Equal (new object[] { "My ship went down.", false, "red" }, new[] { line["text"], line["choice"], line["color"] });
            Assert.Equal (new object[] { "Who are you?", "Are you hurt?", true }, new[] { menu["text"], menu["text2"], menu["choice"] });
            // The background handler is left at START, waiting on a choice.
            Assert.Equal ("START", BackgroundWatchHandler.watchProgressBlock.BlockName);
            Assert.True (BackgroundWatchHandler.waitingOnChoice);
        }
    }

    [Fact]
    public void FastForwardWritesAtOnceAndEndsAtAMenu () {
        Host.ui.OnClickPlay ();
        // A 1000 s budget covers both START lines, so they appear finished. Fast-forward is off
        // again once the menu is reached.
        PlayerPrefs.SetInt ("QuitTime", Epoch.Current () - 1000);
        Controller.writeUpToCurrentTime ();
        Host.Run (Controller.flowchart1.FindBlock ("START"), 1);
        Assert.Equal (new[] { "[blue] Hello? Can anyone read this?", "[blue] <color=red>My ship went down.</color>" }, Program.Panel ());
        Assert.False (Controller.FastForward);
    }

    [Fact]
    public void FastForwardEndsWhenItsBudgetRunsOut () {
        Host.ui.OnClickPlay ();
        PlayerPrefs.SetInt ("QuitTime", Epoch.Current () - 2);
        Controller.writeUpToCurrentTime ();
        Host.Run (Controller.flowchart1.FindBlock ("START"), 1);
        // The first line costs 1 s of the budget; the second, {w=2} and 1 s, more than is left.
        Assert.Equal ("[blue] Hello? Can anyone read this?", Program.Panel ()[0]);
        Assert.False (Controller.FastForward);
        // The second entry is therefore not the finished red line.
        Assert.NotEqual ("[blue] <color=red>My ship went down.</color>", Program.Panel ()[1]);
    }

    [Fact]
    public void WatchMessagesResendThePressOptionsAndStartANewGame () {
        // A choice sent before any game exists is ignored, so START stays unset. "New Game" starts
        // a game, and "Init" resends the current watchMessage. Choices "1" and "2" are stored as 0
        // under START and 1 under Cave, which leads to the green sunrise line.
        WatchSDK.foregroundCallback ("{\"Choice\":\"1\"}");
        Assert.False (PlayerPrefs.HasKey ("START"));
        WatchSDK.foregroundCallback ("{\"New Game\":true}");
        Host.PlayUntilIdle ();
        WatchSDK.lastMessage = null;
        WatchSDK.foregroundCallback ("{\"Init\":true}");
        Assert.Equal (FlowchartController.watchMessage.ToString (), WatchSDK.lastMessage);
        WatchSDK.foregroundCallback ("{\"Choice\":\"1\"}");
        Host.PlayUntilIdle ();
        WatchSDK.foregroundCallback ("{\"Choice\":\"2\"}");
        Host.PlayUntilIdle ();
        Assert.Equal (new[] { 0, 1 }, new[] { PlayerPrefs.GetInt ("START"), PlayerPrefs.GetInt ("Cave") });
        Assert.Contains ("[blue] <color=green>The sun is up!</color>", Program.Panel ());
    }

    [Fact]
    public void ATapRecordsTheChoiceUnderTheMenusBlock () {
        NewGame ();
        // option2 stores 1 under the name of the block that shows the menu.
        Controller.option2.OnPointerClick (null);
        Assert.Equal (1, PlayerPrefs.GetInt ("START"));
    }

    [Fact]
    public void ARestartRedrawsTheHistoryAlongTheChosenBranch () {
        NewGame ();
        Controller.option2.OnPointerClick (null);
        Host.PlayUntilIdle ();
        // The relaunch redraws the panel from the saved choices, matching hurtBranch.
        Host.Launch ();
        Host.PlayUntilIdle ();
        Assert.Equal (hurtBranch, Program.Panel ());
        // With QuitTime zeroed, RebuildHistoryUpTO sets it back to about now, within 5 s.
        PlayerPrefs.SetInt ("QuitTime", 0);
        Controller.RebuildHistoryUpTO ("Cave_0");
        Assert.InRange (Epoch.SecondsElapsed (PlayerPrefs.GetInt ("QuitTime")), 0, 5);
    }

    [Fact]
    public void ComingBackFastForwardsAfterALongAbsenceAndElseResyncs () {
        NewGame ();
        Host.Run (Controller.flowchart2.FindBlock ("Cave"), 2);
        // When QuitTime is now, resuming from pause resends watchMessage without fast-forwarding.
        // When QuitTime is 1000 s back, resuming fast-forwards.
        PlayerPrefs.SetInt ("QuitTime", Epoch.Current ());
        WatchSDK.lastMessage = null;
        Controller.gameObject.SendMessage ("OnApplicationPause", false);
        Assert.False (Controller.FastForward);
        Assert.Equal (FlowchartController.watchMessage.ToString (), WatchSDK.lastMessage);
        PlayerPrefs.SetInt ("QuitTime", Epoch.Current () - 1000);
        Controller.gameObject.SendMessage ("OnApplicationPause", false);
        Assert.True (Controller.FastForward);
        Controller.FastForward = false;
        // Losing focus leaves fast-forward off. Regaining focus turns it on, because QuitTime is
        // still 1000 s back.
        Controller.gameObject.SendMessage ("OnApplicationFocus", false);
        Assert.False (Controller.FastForward);
        Controller.gameObject.SendMessage ("OnApplicationFocus", true);
        Assert.True (Controller.FastForward);
    }

    [Fact]
    public void AChoiceOnTheWatchInTheBackgroundMovesTheStoryOnAndKeepsEarlierChoices () {
        NewGame ();
        Controller.option1.OnPointerClick (null);
        Host.PlayUntilIdle ();
        // Watch choice 2 in the background moves the handler to Dawn. The panel shows the new
        // lines only after resume, and it keeps option1 as the taken choice at the first menu.
        WatchSDK.backgroundCallback ("{\"Choice\":\"2\"}");
        Assert.Equal ("Dawn", BackgroundWatchHandler.watchProgressBlock.BlockName);
        Controller.gameObject.SendMessage ("OnApplicationPause", false);
        Host.PlayUntilIdle ();
        Assert.Equal (new[] {
            "[blue] Hello? Can anyone read this?", "[red] My ship went down.", "choice: Who are you? | (faded) Are you hurt?",
            "[blue] I'm Sam, the pilot.", "[blue] I found a cave. I'll rest a bit.", "choice: (faded) Go in. | Wait for dawn.",
            "[blue] <color=green>The sun is up!</color>", "[blue] The End."
        }, Program.Panel ());
    }

    [Fact]
    public void AnOldSaveBecomesChoicesAndASavePoint () {
        // With no old keys, the conversion writes no backup.
        Controller.ChangeSaveSystem ();
        Assert.False (PlayerPrefs.HasKey ("backup"));
        string[] history = { "START", "Hurt", "Cave" };
        for (int i = 0; i < history.Length; i++) {
            PlayerPrefs.SetString ("HistoryBlockName" + i, history[i]);
        }
        PlayerPrefs.SetString ("CurrentBlock", "Cave");
        // With old history START, Hurt, Cave and CurrentBlock Cave, Cave becomes the backup. The
        // replay then matches hurtBranch, so Hurt stands for the second START option.
        Controller.ChangeSaveSystem ();
        Host.PlayUntilIdle ();
        Assert.Equal ("Cave", PlayerPrefs.GetString ("backup"));
        Assert.Equal (hurtBranch, Program.Panel ());
    }

    [Fact]
    public void GetLastChoiceReadsTheNextButtonGroup () {
        PlayerPrefs.SetString ("HistoryBlockName0", "START");
        PlayerPrefs.SetString ("HistoryBlockName1", "START");
        PlayerPrefs.SetString ("HistoryType1", "ButtonGroup");
        PlayerPrefs.SetInt ("HistoryChoice1", 1);
        int index = 0;
        // Entry 1 is a ButtonGroup with choice 1. Starting from index 0, the call returns 1 and
        // moves index to 2. The next call finds no group there and returns 0.
        Assert.Equal (1, Controller.GetLastChoice (ref index));
        Assert.Equal (2, index);
        Assert.Equal (0, Controller.GetLastChoice (ref index));
    }

    [Fact]
    public void SaveReloadOnALanguageChangeAndRewind () {
        NewGame ();
        Controller.option2.OnPointerClick (null);
        Host.PlayUntilIdle ();
        PlayerPrefs.DeleteKey ("save_data");
        Controller.Save ();
        Assert.True (PlayerPrefs.HasKey ("save_data"));
        FlowchartController before = Controller;
        // Passing the current language keeps the same controller, while "zh" replaces it.
        Controller.checkLanguage ("en");
        Assert.Same (before, Controller);
        Controller.checkLanguage ("zh");
        Assert.NotSame (before, Controller);
        // After the rewind there are two save points and the hurt menu is redrawn, with the orange
        // reply now coloured inline.
        Controller.RewindTo ();
        Assert.Equal (2, SaveManager.saveHistory.NumSavePoints);
        Assert.Equal (hurtBranch[2], Program.Panel ()[2]);
        Assert.StartsWith ("[blue] <color=orange>", Program.Panel ()[3]);
    }
}
