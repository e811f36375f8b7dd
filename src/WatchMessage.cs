using System.Collections.Generic;
using MiniJSON;

/// <summary>
/// The last 20 updates for the watch, oldest first: messages[19] is the newest. A new one holds 20
/// blank updates.
/// </summary>
public class WatchMessage {
    public List<WatchUpdate> messages = new List<WatchUpdate> ();

    public WatchMessage () {
        for (int i = 0; i < 20; i++) {
            messages.Add (new WatchUpdate (string.Empty, string.Empty, false, string.Empty));
        }
    }

    /// <summary>
    /// Adds the newest update and drops the oldest.
    /// </summary>
    public void Add (WatchUpdate update) {
        messages.RemoveAt (0);
        messages.Add (update);
    }

    /// <summary>
    /// The JSON the watch reads: {"messages": [{"text", "text2", "choice", "color"}, ...]}.
    /// </summary>
    public override string ToString () {
        List<object> updates = new List<object> ();
        foreach (WatchUpdate update in messages) {
            updates.Add (new Dictionary<string, object> {
                {"text", update.text}, {"text2", update.text2}, {"choice", update.choice}, {"color", update.color}
            });
        }
        return Json.Serialize (new Dictionary<string, object> { {"messages", updates} });
    }

    /// <summary>
    /// A line of the story, or a choice between two options (text and text2), with its colour's name.
    /// </summary>
    public class WatchUpdate {
        public string text;
        public string text2;
        public bool choice;
        public string color;

        public WatchUpdate (string text, string text2, bool choice, string color) {
            this.text = text;
            this.text2 = text2;
            this.choice = choice;
            this.color = color;
        }
    }
}
