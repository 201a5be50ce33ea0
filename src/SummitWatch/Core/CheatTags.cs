using System;
using System.Collections.Generic;

namespace SummitWatch.Core
{
    // Some cheat menus tag their users with a player property under a fixed key.
    // Matching is exact, against a constant list plus tags the user added.
    public static class CheatTags
    {
        /// <summary>
        /// Menu name, and whether the key marks the menu's owner rather than a user.
        /// </summary>
        public struct Tag { public string Menu; public bool Owner; }

        // Owner variants mark the menu's owner rather than a user.
        static readonly Dictionary<string, Tag> Known = new Dictionary<string, Tag>
        {
            { "AtlUser", new Tag { Menu = "Atlas" } },
            { "AtlOwner", new Tag { Menu = "Atlas", Owner = true } },
            { "CherryUser", new Tag { Menu = "Cherry" } },
            { "CherryOwner", new Tag { Menu = "Cherry", Owner = true } },
        };

        // Properties the game sets on every player. Any of these is normal, never evidence.
        static readonly HashSet<string> Vanilla = new HashSet<string> { "UserID", "PlatformFamily", "ProductUserID" };

        public static bool IsVanilla(string key) { return key != null && Vanilla.Contains(key); }

        // extra: user-added tags, mapping a property key to a menu name.
        public static bool TryMatch(string key, IReadOnlyDictionary<string, string> extra, out Tag tag)
        {
            // Callers see a default Tag whenever this returns false.
            tag = default(Tag);
            if (string.IsNullOrEmpty(key)) return false;
            // Built-in tags win over a user tag with the same key, so a user entry cannot relabel
            // or demote an owner tag.
            if (Known.TryGetValue(key, out tag)) return true;
            string menu;
            if (extra != null && extra.TryGetValue(key, out menu))
            {
                // User-added tags never set Owner.
                tag = new Tag { Menu = menu };
                return true;
            }
            return false;
        }

        // "Key=Menu Name,OtherKey" -- one setting, human-readable. Keys match the
        // property name exactly; a key of a vanilla property is refused.
        public static Dictionary<string, string> ParseExtra(string text)
        {
            var output = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text)) return output;
            foreach (var item in text.Split(','))
            {
                var pair = item.Trim();
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                // An item without '=' uses its key as the menu name: "Foo" -> Foo=Foo.
                string key = (eq < 0 ? pair : pair.Substring(0, eq)).Trim();
                string menu = (eq < 0 ? key : pair.Substring(eq + 1)).Trim();
                // The vanilla check is exact and case-sensitive. A later duplicate key overwrites
                // an earlier one.
                if (key.Length == 0 || IsVanilla(key)) continue;
                output[key] = menu.Length == 0 ? key : menu;
            }
            return output;
        }

        public static string Reason(string key, Tag tag)
        {
            return tag.Owner
                ? "is the owner of the " + tag.Menu + " cheat menu (their game carries its \"" + key + "\" tag)"
                : "is running the " + tag.Menu + " cheat menu (it tags its users with \"" + key + "\" so they can find each other)";
        }
    }
}
