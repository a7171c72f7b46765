using System.Collections.Generic;
using System.Text;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Localization
{
    /// <summary>
    /// The keys of every string the game says to a player — and the names of the things
    /// those keys are about, which are keys of their own.
    ///
    /// Keys are dotted and namespaced by subsystem. Adding one is fine, renaming one orphans
    /// every translation. They are strings rather than an enumeration so that a translation
    /// file is a flat, reviewable map and so that a key can arrive in a message.
    ///
    /// The things are keyed once, not once per place they can be shown, so a language has
    /// one spelling of every item.
    /// </summary>
    public static class TextKeys
    {
        // === chat and the server — the things the server says ===

        public const string ChatTooFast = "chat.too_fast";

        public const string SiteNoRoom = "chat.site_no_room";

        public const string ChatUnknownCommand = "chat.unknown_command";
        public const string ChatUsage = "chat.usage";
        public const string ChatUnknownMode = "chat.unknown_mode";
        public const string ChatNoSuchPlayer = "chat.no_such_player";

        /// <summary>"{0} is already on {1}" — the player and the mode are both translated.</summary>
        public const string ChatAlreadyPlays = "chat.already_plays";
        public const string ChatNowPlays = "chat.now_plays";
        public const string ChatTimeSet = "chat.time_set";

        /// <summary>"{0} — {1}": the command's word and the player's line about it.</summary>
        public const string ChatHelpLine = "chat.help_line";
        public const string ChatFellFromHigh = "chat.fell_from_high";
        public const string ChatFellOutOfWorld = "chat.fell_out_of_world";
        public const string ChatAPlayer = "chat.a_player";

        /// <summary>Who says what: the server, a player, the console naming a player.</summary>
        public const string ChatTheServer = "chat.the_server";

        public const string ChatConsoleNamesPlayer = "chat.console_names_player";

        /// <summary>"{0} joined the game" — the line every other player reads.</summary>
        public const string ChatJoined = "chat.joined";

        public const string ChatLeft = "chat.left";

        /// <summary>A command's word.</summary>
        public const string CommandHelp = "command.help";
        public const string CommandGamemode = "command.gamemode";
        public const string CommandSetGameTime = "command.setgametime";
        public const string CommandStop = "command.stop";

        /// <summary>Why a connection was rejected.</summary>
        public const string RejectInvalidData = "reject.invalid_data";

        public const string RejectExpectedHello = "reject.expected_hello";
        public const string RejectUnexpectedMessage = "reject.unexpected_message";
        public const string RejectNoHello = "reject.no_hello";
        public const string RejectProtocol = "reject.protocol";
        public const string RejectInvalidName = "reject.invalid_name";
        public const string RejectNameTaken = "reject.name_taken";
        public const string RejectUnreadablePlayer = "reject.unreadable_player";

        /// <summary>Why a connection ended, for the players who hold it. A screen's reason.</summary>
        public const string DisconnectServerClosed = "disconnect.server_closed";

        public const string DisconnectLost = "disconnect.lost";
        public const string DisconnectCouldNotConnect = "disconnect.could_not_connect";
        public const string DisconnectInvalidData = "disconnect.invalid_data";

        /// <summary>The server refused the player.</summary>
        public const string DisconnectRefused = "disconnect.refused";

        /// <summary>The connection ended for a reason that could not be worked out.</summary>
        public const string DisconnectUnexpected = "disconnect.unexpected";

        /// <summary>The key of an item's name.</summary>
        public static string Item(ItemId item) => "item." + Snake(item.ToString());

        /// <summary>
        /// Keys follow the enum member's name, so renaming a member renames its key and orphans its
        /// translations.
        /// </summary>
        public static string Block(BlockId block) => "block." + Snake(block.ToString());

        public static string Mode(GameMode mode) => "mode." + GameModes.Name(mode);

        public static string Category(RecipeCategory category) => "category." + Snake(category.ToString());

        /// <summary>Every item, block, mode and category this build can name.</summary>
        public static IEnumerable<string> ContentKeys(GameContent content)
        {
            // One key is yielded per registered block type, item type, group, category and mode.
            foreach (var block in content.Blocks.Types)
            {
                // Air is the absence of a block and has no name of its own.
                if (block.Id != BlockId.Air) yield return Block(block.Id);
            }

            foreach (var item in content.Items.Types) yield return Item(item.Id);
            // Groups are passed as item ids, so their names share the "item." namespace with the
            // items.
            foreach (var group in ItemGroups.All) yield return Item(group);

            // Categories and modes are listed by hand. A new member appears here only once it is
            // added to these arrays.
            foreach (var category in new[] { RecipeCategory.Materials, RecipeCategory.Building, RecipeCategory.Tools })
                yield return Category(category);

            foreach (var mode in new[] { GameMode.Survival, GameMode.Sandbox })
                yield return Mode(mode);
        }

        /// <summary>
        /// An underscore goes before every capital but the first, and everything is lowered.
        /// IronOre gives iron_ore. Consecutive capitals each get one, so AB gives a_b.
        /// </summary>
        private static string Snake(string name)
        {
            var builder = new StringBuilder(name.Length + 4);
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                // With i > 0, a name starting with a capital gets no leading underscore.
                if (char.IsUpper(c) && i > 0) builder.Append('_');
                // Invariant lowering keeps keys independent of the machine's culture.
                builder.Append(char.ToLowerInvariant(c));
            }

            return builder.ToString();
        }
    }
}
