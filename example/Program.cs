using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One play-through: a new game, a choice from the watch, a save point, the app paused and
/// resumed, then a restart that resumes the game and redraws its history.
/// </summary>
public static class Program {
    public static void Main () {
        Host.Launch ();
        Console.WriteLine ("== Title: New Game is tapped");
        Host.controller.newGame.OnPointerClick (null);
        Host.PlayUntilIdle ();
        PrintPanel ();

        Console.WriteLine ("== The watch picks option 2");
        WatchSDK.foregroundCallback ("{\"Choice\":\"2\"}");
        Host.PlayUntilIdle ();
        PrintPanel ();

        Console.WriteLine ("== The app is paused and resumed");
        Host.controller.gameObject.SendMessage ("OnApplicationPause", true);
        Host.controller.gameObject.SendMessage ("OnApplicationPause", false);

        Console.WriteLine ("== The app restarts");
        Host.Launch ();
        Host.PlayUntilIdle ();
        PrintPanel ();
        Console.WriteLine ("== Last message to the watch: " + WatchSDK.lastMessage);
    }

    static void PrintPanel () {
        Console.WriteLine ("-- history panel --");
        foreach (string line in Panel ()) {
            Console.WriteLine ("   " + line);
        }
    }

    /// <summary>
    /// The history panel as the player sees it: each shown bubble with its colour, each past
    /// choice with the option not taken marked faded.
    /// </summary>
    public static List<string> Panel () {
        List<string> lines = new List<string> ();
        foreach (Transform item in Host.controller.content) {
            Transform text = item.Find ("Text");
            if (text == null) {
                lines.Add ("choice: " + Option (item, 0) + " | " + Option (item, 1));
            } else if (item.gameObject.activeSelf) {
                lines.Add ("[" + ColorName (text.GetComponent<Text> ().color) + "] " + text.GetComponent<Text> ().text);
            }
        }
        return lines;
    }

    static string Option (Transform item, int i) {
        string text = item.Find ("OptionButton" + i + "/Text").GetComponent<Text> ().text;
        return item.Find ("OptionButton" + i + "/Image").GetComponent<Image> ().sprite == Host.controller.fadedButton ? "(faded) " + text : text;
    }

    static string ColorName (Color color) {
        foreach (KeyValuePair<string, Color> named in WriterWithHistory.colors) {
            if (named.Value.Equals (color)) {
                return named.Key;
            }
        }
        return "other";
    }
}
