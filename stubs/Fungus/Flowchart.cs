// Working replacement of the Fungus story library (no registry serves it): flowcharts, blocks,
// the commands the game reads, and the signal raised as a command runs. AddBlock and Block.Add
// are how the host builds its story, as the editor does in Unity.
using System.Collections.Generic;
using UnityEngine;

namespace Fungus {
    /// <summary>
    /// A named set of blocks with the story's variables.
    /// </summary>
    public class Flowchart : MonoBehaviour {
        internal static readonly List<Flowchart> all = new List<Flowchart> ();
        internal readonly Dictionary<string, object> variables = new Dictionary<string, object> ();
        internal int itemCount;
        public readonly List<Block> blocks = new List<Block> ();

        void OnEnable () {
            all.Add (this);
        }

        void OnDisable () {
            all.Remove (this);
        }

        public Block AddBlock (string blockName) {
            Block block = new Block (this, blockName);
            blocks.Add (block);
            return block;
        }

        public Block FindBlock (string blockName) {
            return blocks.Find (block => block.BlockName == blockName);
        }

        public bool GetBooleanVariable (string key) {
            object value;
            return variables.TryGetValue (key, out value) && (bool)value;
        }

        public void SetBooleanVariable (string key, bool value) {
            variables[key] = value;
        }

        public void SetStringVariable (string key, string value) {
            variables[key] = value;
        }
    }

    /// <summary>
    /// A named list of commands, run in order.
    /// </summary>
    public class Block {
        public readonly Flowchart flowchart;
        public readonly string BlockName;
        public readonly List<Command> CommandList = new List<Command> ();

        internal Block (Flowchart flowchart, string blockName) {
            this.flowchart = flowchart;
            BlockName = blockName;
        }

        /// <summary>
        /// Appends commands, each with the next item id of the flowchart.
        /// </summary>
        public Block Add (params Command[] commands) {
            foreach (Command command in commands) {
                command.ParentBlock = this;
                command.ItemId = ++flowchart.itemCount;
                CommandList.Add (command);
            }
            return this;
        }
    }

    /// <summary>
    /// A step of a block.
    /// </summary>
    public abstract class Command {
        public Block ParentBlock;
        public int ItemId;

        /// <summary>
        /// Adds the blocks this command leads to.
        /// </summary>
        public virtual void GetConnectedBlocks (ref List<Block> connectedBlocks) {
        }

        /// <summary>
        /// The id of the command's text in the localization table: stable as long as the story is.
        /// </summary>
        protected string StringId (string kind) {
            return kind + "." + ParentBlock.flowchart.gameObject.name + "." + ItemId;
        }
    }

    /// <summary>
    /// Writes a line of the story.
    /// </summary>
    public class Say : Command {
        readonly string storyText;

        public Say (string storyText) {
            this.storyText = storyText;
        }

        public string GetStandardText () {
            return storyText;
        }

        public string GetStringId () {
            return StringId ("SAY");
        }
    }

    /// <summary>
    /// One option of a choice, leading to its target block.
    /// </summary>
    public class Menu : Command {
        readonly string text;
        public readonly Block targetBlock;

        public Menu (string text, Block targetBlock) {
            this.text = text;
            this.targetBlock = targetBlock;
        }

        public string GetStandardText () {
            return text;
        }

        public string GetStringId () {
            return StringId ("MENU");
        }

        public override void GetConnectedBlocks (ref List<Block> connectedBlocks) {
            if (targetBlock != null) {
                connectedBlocks.Add (targetBlock);
            }
        }
    }

    /// <summary>
    /// Goes on in another block.
    /// </summary>
    public class Call : Command {
        public readonly Block targetBlock;

        public Call (Block targetBlock) {
            this.targetBlock = targetBlock;
        }

        public override void GetConnectedBlocks (ref List<Block> connectedBlocks) {
            if (targetBlock != null) {
                connectedBlocks.Add (targetBlock);
            }
        }
    }

    /// <summary>
    /// Marks a point the game can be saved at and resumed from.
    /// </summary>
    public class SavePoint : Command {
    }

    /// <summary>
    /// Told of each command as it runs.
    /// </summary>
    public static class BlockSignals {
        public delegate void CommandExecuteHandler (Block block, Command command, int commandIndex, int maxCommandIndex);

        public static event CommandExecuteHandler OnCommandExecute;

        public static void DoCommandExecute (Block block, Command command, int commandIndex, int maxCommandIndex) {
            if (OnCommandExecute != null) {
                OnCommandExecute (block, command, commandIndex, maxCommandIndex);
            }
        }
    }
}
