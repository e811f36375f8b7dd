// Stand-in for the smartwatch's SDK (a device, not to be had here): no watch is attached, so a
// message sent to it is kept and printed, and the watch's messages come in through the callbacks.
using System;

/// <summary>
/// The link to the watch: callbacks for its messages in the foreground and the background.
/// </summary>
public static class WatchSDK {
    public static Action<string> foregroundCallback;
    public static Action<string> backgroundCallback;
    public static string lastMessage;

    public static void SendMessage (string message) {
        lastMessage = message;
        Console.WriteLine ("to watch: " + message);
    }

    public static void RecievedMessage (string log) {
        Console.WriteLine ("watch log: " + log);
    }
}
