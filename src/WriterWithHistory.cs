/*
 * Extends the Fungus Writer so that each Say line goes into a new box in a history list instead of
 * replacing the last one. Write chooses the target Text. DoWords and DoWait are reimplemented to
 * honour instant mode, and a long wait sets a flag. SetWriterToInstant is the switch used for
 * fast-forward. Static helpers tokenize Fungus markup to get a line's words, color and total wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fungus;
using UnityEngine;
using UnityEngine.UI;


public class WriterWithHistory : Writer {

    public GameObject textBox;
    public Transform textParent;
    public Text waitBox;
    public bool longWait;
    
    /// <summary>
    /// Maps color tag names to colors. "blue" is the default the helpers fall back to.
    /// </summary>
    public static readonly Dictionary<string, Color> colors = new Dictionary<string, Color> {
            {"orange", new Color(1, 0.65f, 0, 1)},
            {"red", Color.red},
            {"blue", new Color(0.337f, 0.62f, 0.835f, 1)},
            {"green", Color.green}
        };
    
    /// <summary>
    /// Speed saved when instant mode turns on and restored when it turns off.
    /// </summary>
    private float oldSpeed;

    public override IEnumerator Write (string content, bool clear, bool waitForInput, bool stopAudio, AudioClip audioClip, Action onComplete) {
        // A line with visible words gets a new box placed last in the list. A line made only of
        // tags, such as a pure wait, writes into waitBox.
        if (!string.IsNullOrEmpty (GetTextFromString (content))) {
            GameObject newText = Instantiate (textBox, textParent);
            newText.transform.SetAsLastSibling ();
            textUI = newText.transform.Find ("Text").GetComponent<Text> ();
        } else {
            textUI = waitBox;
        }

        yield return base.Write (content, clear, waitForInput, stopAudio, audioClip, onComplete);
    }

    protected override IEnumerator DoWords (List<string> paramList, TokenType previousTokenType) {
        if (!CheckParamCount (paramList, 1)) {
            yield break;
        }

        string param = paramList[0].Replace ("\\n", "\n");

        // Strip whitespace after a wait token
        if (previousTokenType == TokenType.WaitForInputAndClear ||
            previousTokenType == TokenType.Clear) {
            param = param.TrimStart (new char[] { ' ', '\t', '\r', '\n' });
        }

        string startText = string.Empty;
        // Text already shown is kept so the new words are appended to it.
        if (visibleCharacterCount > 0 && visibleCharacterCount <= Text.Length) {
            startText = Text.Substring (0, visibleCharacterCount);
        }

        // Foreach letter.
        UpdateOpenMarkup ();
        UpdateCloseMarkup ();
        float timeAccumulator = Time.deltaTime;
        // i runs up to param.Length inclusive, so the last step writes the whole string.
        for (int i = 0; i < param.Length + 1; ++i) {
            if (exitFlag) {
                // Early exit to complete the Say command
                break;
            }

            // Allow using the DoPause command to pause the writer.
            while (Paused) {
                yield return null;
            }

            // When whole word writing mode is disabled, we update the text by adding
            // one letter to our stringbuilder, at the writing speed specified.
            PartitionString (writeWholeWords, param, i);
            ConcatenateString (startText);
            Text = outputString.ToString ();
            NotifyGlyph ();

            // In instant mode, punctuation pauses and per-character delays are skipped.
            if (instantComplete) {
                continue;
            }

            if (leftString.Length > 0 &&
                rightString.Length > 0 &&
                IsPunctuation (leftString.ToString (leftString.Length - 1, 1)[0])) {
                yield return StartCoroutine (DoWait (currentPunctuationPause));
            }

            if (currentWritingSpeed > 0f) {
                // This time accumulation allows for fractions of zero for writing speed
                if (timeAccumulator > 0) {
                    // Characters write without waiting until the frame's deltaTime is used up. At
                    // speed 60 and deltaTime 0.02, the accumulator goes 0.02 → 0.0033 → -0.0133,
                    // so two characters appear at once and each later one waits 1/60 s.
                    timeAccumulator -= 1f / currentWritingSpeed;
                } else {
                    yield return new WaitForSeconds (1f / currentWritingSpeed);
                }
            }
        }
    }

    protected override IEnumerator ProcessTokens (List<TextTagToken> tokens, bool stopAudio, Action onComplete) {
        yield return base.ProcessTokens (tokens, stopAudio, onComplete);
    }

    /// <summary>
    /// If any token has words, the line's box is moved to the end of the list and shown.
    /// </summary>
    protected void checkForWords (List<TextTagToken> tokens) 
    {
        foreach (TextTagToken token in tokens) {
            if (token.type == TokenType.Words) {
                textUI.transform.parent.transform.SetAsLastSibling ();
                textUI.transform.parent.gameObject.SetActive (true);
                break;
            }
        }
    }

    protected override IEnumerator DoWait (float duration) {
        if (instantComplete) {
            yield break;
        }

        // longWait is true while a wait longer than 10 seconds runs, and it is cleared when the
        // wait ends.
        if (duration > 10) {
            longWait = true;
        }

        NotifyPause ();

        float timeRemaining = duration;
        while (timeRemaining > 0f && !exitFlag) {
            // Turning on instant mode mid-wait ends the wait at once.
            if (instantComplete) {
                longWait = false;
                break;
            }
            timeRemaining -= Time.deltaTime;
            yield return null;
        }

        longWait = false;
        NotifyResume ();
    }

    public void SetWriterToInstant (bool setting) {
        // writingSpeed 1000 makes each character effectively instant.
        instantComplete = setting;
        if (setting) {
            oldSpeed = writingSpeed;
            writingSpeed = 1000f;
        } else {
            writingSpeed = oldSpeed;
        }
    }

    public static Color GetColorFromString (string content) {
        if (string.IsNullOrEmpty (content)) {
            return colors["blue"];
        }

        List<TextTagToken> tokens = TextTagParser.Tokenize (content);
        foreach (TextTagToken token in tokens) {
            if (token.type == TokenType.ColorStart && token.paramList.Count == 1) {
                // A color name missing from the table gives the default color.
                Color color;
                // The first color tag with one parameter decides the color. An unknown name, no
                // tag, or empty input gives blue.
                return colors.TryGetValue (token.paramList[0], out color) ? color : colors["blue"];
            }
        }
        return colors["blue"];
    }

    /// <summary>
    /// Returns the tag's name as written, even when the colors table lacks it.
    /// </summary>
    public static string GetColorString (string content) {
        if (string.IsNullOrEmpty (content)) {
            return "blue";
        }

        List<TextTagToken> tokens = TextTagParser.Tokenize (content);
        foreach (TextTagToken token in tokens) {
            if (token.type == TokenType.ColorStart && token.paramList.Count == 1) {
                return token.paramList[0];
            }
        }
        return "blue";
    }

    public static string GetTextFromString (string content) {
        if (string.IsNullOrEmpty (content)) {
            return string.Empty;
        }

        List<TextTagToken> tokens = TextTagParser.Tokenize (content);
        foreach (TextTagToken token in tokens) {
            // Only the first words token is returned. A line with no words gives null, and an
            // empty input gives an empty string.
            if (token.type == TokenType.Words && token.paramList.Count == 1) {
                return token.paramList[0].Replace ("\\n", "\n");
            }
        }

        return null;
    }

    /// <summary>
    /// Adds up every wait tag in the line. A tag with a missing or unparsable value counts as one
    /// second, so one wait tag of 2 plus a bare wait tag gives 3.
    /// </summary>
    public static float GetWaitFromString (string content) {
        if (string.IsNullOrEmpty (content)) {
            return 0f;
        }

        List<TextTagToken> tokens = TextTagParser.Tokenize (content);
        float duration = 0.0f;
        foreach (TextTagToken token in tokens) {
            if (token.type == TokenType.Wait) {
                string paramVal = string.Empty;
                if (token.paramList.Count == 1) {
                    paramVal = token.paramList[0];
                }

                float wait = 1f;
                if (!float.TryParse (paramVal, out wait)) {
                    wait = 1f;
                }

                duration += wait;
            }
        }

        return duration;
    }
}
