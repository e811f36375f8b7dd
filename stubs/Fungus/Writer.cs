// Working replacement of Fungus's writer and text tags (no registry serves Fungus): a story line
// is split into words and tags, and written into a Text a character at a time, with waits,
// colour markup, clears, a punctuation pause and an instant mode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Fungus {
    public enum TokenType {
        Invalid,
        Words,
        Wait,
        Clear,
        WaitForInputAndClear,
        ColorStart,
        ColorEnd
    }

    /// <summary>
    /// Words, or a tag such as {w=2}, with its parameters.
    /// </summary>
    public class TextTagToken {
        public TokenType type;
        public List<string> paramList;

        public TextTagToken (TokenType type, List<string> paramList) {
            this.type = type;
            this.paramList = paramList;
        }
    }

    /// <summary>
    /// Splits a story line into tokens: the text between tags is one Words token; {w} and {w=N}
    /// wait, {c} and {wc} clear, {color=X} and {/color} colour the words between them.
    /// </summary>
    public static class TextTagParser {
        static readonly Dictionary<string, TokenType> tags = new Dictionary<string, TokenType> {
            {"w", TokenType.Wait}, {"c", TokenType.Clear}, {"wc", TokenType.WaitForInputAndClear},
            {"color", TokenType.ColorStart}, {"/color", TokenType.ColorEnd}
        };

        public static List<TextTagToken> Tokenize (string storyText) {
            List<TextTagToken> tokens = new List<TextTagToken> ();
            int position = 0;
            // The empty tag added at the end closes the last words.
            foreach (Match match in Regex.Matches (storyText + "{}", @"\{([^{}=]*)=?([^{}]*)\}")) {
                if (match.Index > position) {
                    tokens.Add (new TextTagToken (TokenType.Words, new List<string> { storyText.Substring (position, match.Index - position) }));
                }
                position = match.Index + match.Length;
                TokenType type;
                if (tags.TryGetValue (match.Groups[1].Value, out type)) {
                    List<string> paramList = new List<string> ();
                    if (match.Groups[2].Length > 0) {
                        paramList.AddRange (match.Groups[2].Value.Split (','));
                    }
                    tokens.Add (new TextTagToken (type, paramList));
                }
            }
            return tokens;
        }
    }

    /// <summary>
    /// Writes story text into textUI at writingSpeed characters a second.
    /// </summary>
    public class Writer : MonoBehaviour {
        public float writingSpeed = 60f;
        public float punctuationPause = 0.25f;
        public bool writeWholeWords;
        protected Text textUI;
        protected bool instantComplete;
        protected bool exitFlag;
        protected int visibleCharacterCount;
        protected float currentWritingSpeed;
        protected float currentPunctuationPause;
        protected StringBuilder outputString = new StringBuilder ();
        protected StringBuilder leftString = new StringBuilder ();
        protected StringBuilder rightString = new StringBuilder ();
        readonly List<string> openMarkup = new List<string> ();
        string openString = string.Empty;
        string closeString = string.Empty;
        bool isWriting;

        public bool Paused { get; set; }

        public bool IsWriting {
            get { return isWriting; }
        }

        public string Text {
            get { return textUI.text; }
            set { textUI.text = value; }
        }

        /// <summary>
        /// Writes the content after what textUI holds, or in its place when clear is set. There is
        /// no input or audio here, so waitForInput, stopAudio and audioClip change nothing.
        /// </summary>
        public virtual IEnumerator Write (string content, bool clear, bool waitForInput, bool stopAudio, AudioClip audioClip, Action onComplete) {
            if (clear) {
                Text = string.Empty;
            }
            visibleCharacterCount = Text.Length;
            yield return ProcessTokens (TextTagParser.Tokenize (content), stopAudio, onComplete);
        }

        protected virtual IEnumerator ProcessTokens (List<TextTagToken> tokens, bool stopAudio, Action onComplete) {
            isWriting = true;
            exitFlag = false;
            openMarkup.Clear ();
            currentWritingSpeed = writingSpeed;
            currentPunctuationPause = punctuationPause;
            TokenType previousTokenType = TokenType.Invalid;
            foreach (TextTagToken token in tokens) {
                if (exitFlag) {
                    break;
                }
                switch (token.type) {
                case TokenType.Words:
                    yield return DoWords (token.paramList, previousTokenType);
                    visibleCharacterCount = Text.Length;
                    break;
                case TokenType.Wait:
                    float duration;
                    if (!CheckParamCount (token.paramList, 1) || !float.TryParse (token.paramList[0], out duration)) {
                        duration = 1f;
                    }
                    yield return DoWait (duration);
                    break;
                case TokenType.ColorStart:
                    if (CheckParamCount (token.paramList, 1)) {
                        openMarkup.Add ("color=" + token.paramList[0]);
                    }
                    break;
                case TokenType.ColorEnd:
                    if (openMarkup.Count > 0) {
                        openMarkup.RemoveAt (openMarkup.Count - 1);
                    }
                    break;
                default:
                    Text = string.Empty;
                    visibleCharacterCount = 0;
                    break;
                }
                previousTokenType = token.type;
            }
            isWriting = false;
            if (onComplete != null) {
                onComplete ();
            }
        }

        /// <summary>
        /// Writes the words at once.
        /// </summary>
        protected virtual IEnumerator DoWords (List<string> paramList, TokenType previousTokenType) {
            UpdateOpenMarkup ();
            UpdateCloseMarkup ();
            PartitionString (writeWholeWords, paramList[0], paramList[0].Length);
            ConcatenateString (Text);
            Text = outputString.ToString ();
            yield break;
        }

        protected virtual IEnumerator DoWait (float duration) {
            yield return new WaitForSeconds (duration);
        }

        protected bool CheckParamCount (List<string> paramList, int count) {
            return paramList != null && paramList.Count == count;
        }

        /// <summary>
        /// Splits the words at i into what is shown and what is still to come; with whole words,
        /// the split moves on to the end of the word.
        /// </summary>
        protected void PartitionString (bool wholeWords, string inputString, int i) {
            while (wholeWords && i < inputString.Length && !char.IsWhiteSpace (inputString[i])) {
                i++;
            }
            leftString.Length = 0;
            leftString.Append (inputString, 0, i);
            rightString.Length = 0;
            rightString.Append (inputString, i, inputString.Length - i);
        }

        /// <summary>
        /// The text kept, then the shown words inside the open markup.
        /// </summary>
        protected void ConcatenateString (string startText) {
            outputString.Length = 0;
            outputString.Append (startText).Append (openString).Append (leftString).Append (closeString);
        }

        protected void UpdateOpenMarkup () {
            openString = string.Empty;
            foreach (string markup in openMarkup) {
                openString += "<" + markup + ">";
            }
        }

        protected void UpdateCloseMarkup () {
            closeString = string.Empty;
            foreach (string markup in openMarkup) {
                closeString = "</" + markup.Split ('=')[0] + ">" + closeString;
            }
        }

        protected bool IsPunctuation (char character) {
            return ".,:;!?".IndexOf (character) >= 0;
        }

        // The game has no writer listeners (sound, portraits); these are where one would be told.
        protected void NotifyGlyph () {
        }

        protected void NotifyPause () {
        }

        protected void NotifyResume () {
        }
    }
}
