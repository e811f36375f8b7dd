using System;

/// <summary>
/// Real time in whole seconds since 1970-01-01 UTC, as stored in "QuitTime".
/// </summary>
public static class Epoch {
    public static int Current () {
        return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds ();
    }

    public static int SecondsElapsed (int since) {
        return Current () - since;
    }
}
