/*
 * Holds server permissions. Reload builds named groups from the settings file, reads per-user
 * overrides from the current world's save, and resolves which groups serve as defaults for
 * ordinary players, the console and the local host. A user's entry is a PermissionsGroup with its
 * own permission list plus the names of included groups. Lookups check the entry's own list first,
 * then recurse through included groups by name via the static Groups table. Players with no entry
 * fall back to DefaultNormal, and the first change to such a player gives them a copy of it. Every
 * user change is written back with SaveUsers and reported to both players in chat.
 */
using System;
using System.Collections.Generic;
using Server.NPCs;
using Welremex;
using Welremex.JSON;
using Chatting = Welremex.Chatting;

namespace Permissions
{
    [ModLoader.ModManager]
    public static class PermissionsManager
    {
        /// <summary>
        /// Per-user overrides keyed by network ID; players missing here are checked against
        /// DefaultNormal. Both dictionaries are recreated on each Reload, which discards any
        /// unsaved state.
        /// </summary>
        static Dictionary<NetworkID, PermissionsGroup> Users;
        /// <summary>
        /// Group definitions by name. Included-group names are resolved against this table at check
        /// time, not when a group is built, so groups can appear in any order in the file.
        /// </summary>
        static Dictionary<string, PermissionsGroup> Groups;

        /// <summary>
        /// These point into Groups and are shared. Every per-user use takes a Copy, so edits to a
        /// user never change the group itself.
        /// </summary>
        static PermissionsGroup DefaultNormal;
        static PermissionsGroup DefaultConsole;
        static PermissionsGroup DefaultLocalHost;
        /// <summary>
        /// The world's user file is read only when Deserialize reports success, so a new world
        /// starts with just the two built-in entries added at the end.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadpermissions")]
        public static void Reload()
        {
            Users = new Dictionary<NetworkID, PermissionsGroup>();
            Groups = new Dictionary<string, PermissionsGroup>();
            
            JSONNode groups = JSON.Deserialize("gamedata/settings/permissiongroups.json", true);
            string normalDefaultGroup = null;
            string consoleDefaultGroup = null;
            string localHostDefaultGroup = null;
            foreach(KeyValuePair<string, JSONNode> node in groups.LoopObject())
            {
                switch(node.Key)
                {
                    // A top-level key named defaults is not a group; it names the groups used for
                    // normal players, the console and the local host. Every other key is
                    // registered as a group.
                    case "defaults":
                        normalDefaultGroup = node.Value.GetAs<string>("normal");
                        consoleDefaultGroup = node.Value.GetAs<string>("console");
                        localHostDefaultGroup = node.Value.GetAs<string>("localhost");
                        break;
                    default:
                        RegisterGroup(node.Key, new PermissionsGroup(node.Value));
                        break;
                }
            }
            if (JSON.Deserialize(string.Format("gamedata/savegames/{0}/permissionusers.json", ServerManager.WorldName), out groups, false, true))
            {
                foreach (KeyValuePair<string, JSONNode> node in groups.LoopObject())
                {
                    NetworkID id;
                    // Keys that do not parse as a NetworkID are skipped silently.
                    if (NetworkID.TryParse(node.Key, out id))
                    {
                        Users[id] = new PermissionsGroup(node.Value);
                    }
                }
            }
            
            // These lookups throw if the defaults object is missing or names an unregistered
            // group, so the settings file must define all three.
            DefaultNormal = Groups[normalDefaultGroup];
            DefaultConsole = Groups[consoleDefaultGroup];
            DefaultLocalHost = Groups[localHostDefaultGroup];
            // Saved entries for the server console and the local host take precedence; a missing
            // one is seeded from its default group, as a copy.
            if (!Users.ContainsKey(NetworkID.Server))
            {
                Users[NetworkID.Server] = DefaultConsole.Copy();
            }
            if(!Users.ContainsKey(NetworkID.LocalHost))
            {
                Users[NetworkID.LocalHost] = DefaultLocalHost.Copy();
            }
        }

        /// <summary>
        /// Overwrites any group already registered under that name. Users that include it by name
        /// see the new definition on their next check.
        /// </summary>
        public static void RegisterGroup(string name, PermissionsGroup group)
        {
            Groups[name] = group;
        }

        /// <summary>
        /// The changer is used only for the confirmation message; no permission check happens here.
        /// A player without an entry gets a copy of DefaultNormal plus the new permission, so they
        /// keep the normal defaults. Duplicates are not filtered.
        /// </summary>
        public static void AddPermissionToUser(Players.Player changer, Players.Player player, Permission permission)
        {
            PermissionsGroup grp;
            if (Users.TryGetValue(player.ID, out grp))
            {
                grp.AddPermission(permission);
            }
            else
            {
                PermissionsGroup newGrp = DefaultNormal.Copy();
                newGrp.AddPermission(permission);
                Users[player.ID] = newGrp;
            }
            SaveUsers();
            Chatting.Chat.Send(player, string.Format("You gained permission [{0}]", permission), Chatting.ChatSenderType.Server);
            Chatting.Chat.Send(changer, string.Format("Added permission [{0}] to [{1}]", permission, player), Chatting.ChatSenderType.Server);
        }

        /// <summary>
        /// Only permissions stored directly in the user's own list can be removed. Permissions
        /// inherited from groups, or from DefaultNormal for a player without an entry, stay in
        /// place, which the chat messages point out.
        /// </summary>
        public static void RemovePermissionOfUser(Players.Player changer, Players.Player player, Permission permission)
        {
            PermissionsGroup grp;
            if(!Users.TryGetValue(player.ID, out grp))
            {
                Chatting.Chat.Send(changer, "Player does not have any specific permissions, try setting to a group with less permissions.", Chatting.ChatSenderType.Server);
                return;
            }
            if (grp.RemovePermission(permission))
            {
                SaveUsers();
                Chatting.Chat.Send(player, string.Format("You lost permission [{0}]", permission), Chatting.ChatSenderType.Server);
                Chatting.Chat.Send(changer, string.Format("Removed permission [{0}] from [{1}]", permission, player), Chatting.ChatSenderType.Server);
            }
            else
            {
                Chatting.Chat.Send(changer, string.Format("<color=red>Failed to remove permission [{0}], player did not have it. Maybe you meant a more general permission, or one granted by a group.</color>", permission), Chatting.ChatSenderType.Server);
            }
            
        }
        /// <summary>
        /// AddGroup appends to the user's includes and keeps the groups already there. For a player
        /// without an entry, the normal default's includes are kept too.
        /// </summary>
        public static void AddGroupToUser(Players.Player changer, Players.Player player, string newGroup)
        {
            if(!Groups.ContainsKey(newGroup))
            {
                Chatting.Chat.Send(changer, string.Format("<color=red>Failed to add user to group [{0}], it does not exist.</color>", newGroup), Chatting.ChatSenderType.Server);
                return;
            }
            PermissionsGroup grp;
            if (Users.TryGetValue(player.ID, out grp))
            {
                grp.AddGroup(newGroup);
            }
            else
            {
                PermissionsGroup newGrp = DefaultNormal.Copy();
                newGrp.AddGroup(newGroup);
                Users[player.ID] = newGrp;
            }
            
            SaveUsers();
            Chatting.Chat.Send(player, string.Format("You were added to group [{0}]", newGroup), Chatting.ChatSenderType.Server);
            Chatting.Chat.Send(changer, string.Format("Added [{0}] to group [{1}]", player, newGroup), Chatting.ChatSenderType.Server);
        }
        /// <summary>
        /// Unlike AddGroupToUser, this clears the user's includes so the named group becomes the
        /// only one. The user's own permission list is kept.
        /// </summary>
        public static void SetGroupOfUser(Players.Player changer, Players.Player player, string newGroup)
        {
            if (!Groups.ContainsKey(newGroup))
            {
                Chatting.Chat.Send(changer, string.Format("<color=red>Failed to set user to group [{0}], it does not exist.</color>", newGroup), Chatting.ChatSenderType.Server);
                return;
            }
            PermissionsGroup grp;
            if (Users.TryGetValue(player.ID, out grp))
            {
                grp.SetGroup(newGroup);
            }
            else
            {
                PermissionsGroup newGrp = DefaultNormal.Copy();
                newGrp.SetGroup(newGroup);
                Users[player.ID] = newGrp;
            }

            SaveUsers();
            Chatting.Chat.Send(player, string.Format("You were set to group [{0}]", newGroup), Chatting.ChatSenderType.Server);
            Chatting.Chat.Send(changer, string.Format("Set [{0}] to group [{1}]", player, newGroup), Chatting.ChatSenderType.Server);
        }
        /// <summary>
        /// For a player without an entry, this still creates one from DefaultNormal with the group
        /// removed, so removing a default group takes effect. Only the first matching name is
        /// removed.
        /// </summary>
        public static void RemoveGroupOfUser(Players.Player changer, Players.Player player, string groupToRemove)
        {
            if (!Groups.ContainsKey(groupToRemove))
            {
                Chatting.Chat.Send(changer, string.Format("<color=red>Failed to remove user from group [{0}], it does not exist.</color>", groupToRemove), Chatting.ChatSenderType.Server);
                return;
            }
            PermissionsGroup grp;
            if (Users.TryGetValue(player.ID, out grp))
            {
                grp.RemoveGroup(groupToRemove);
            }
            else
            {
                PermissionsGroup newGrp = DefaultNormal.Copy();
                newGrp.RemoveGroup(groupToRemove);
                Users[player.ID] = newGrp;
            }
            SaveUsers();
            Chatting.Chat.Send(player, string.Format("You were remove from group [{0}]", groupToRemove), Chatting.ChatSenderType.Server);
            Chatting.Chat.Send(changer, string.Format("Removed [{0}] from group [{1}]", player, groupToRemove), Chatting.ChatSenderType.Server);
        }

        /// <summary>
        /// Answers from the user's own entry only. DefaultNormal is consulted just for players
        /// without an entry, so an entry replaces the defaults rather than adding to them.
        /// </summary>
        public static bool HasPermission(Players.Player player, Permission permission)
        {
            PermissionsGroup grp;
            if(Users.TryGetValue(player.ID, out grp))
            {
                return grp.HasPermission(permission);
            }
            return DefaultNormal.HasPermission(permission);
        }

        /// <summary>
        /// On refusal, players who may enable cheats are told how to do so, and everyone else gets
        /// the missing permission's name; both paths return false.
        /// </summary>
        public static bool CheckAndWarnPermission(Players.Player player, Permission permission)
        {
            
            if (HasPermission(player, permission))
            {
                return true;
            }
            if (HasPermission(player, (Permission)"cheats.enable"))
            {
                Chatting.Chat.Send(player, "<color=orange>You do not have the permission to do that, but to enable cheats type [/cheats on]</color>", Chatting.ChatSenderType.Server);
            } else
            {
                Chatting.Chat.Send(player, string.Format("<color=red>You do not have the permission [{0}] to do that.</color>", permission), Chatting.ChatSenderType.Server);
            }
            return false;
        }

        /// <summary>
        /// A plain list of granted permission prefixes. Order is kept and duplicates are allowed.
        /// </summary>
        public class PermissionsList
        {
            List<Permission> Permissions;

            /// <summary>
            /// Expects an array of strings; each is turned into a Permission through the implicit
            /// string conversion.
            /// </summary>
            public PermissionsList(JSONNode node)
            {
                Permissions = new List<Permission>(node.ChildCount);
                foreach (JSONNode singleChild in node.LoopArray())
                {
                    Permissions.Add((Permission)singleChild.GetAs<string>());
                }
            }

            public PermissionsList()
            {
                Permissions = new List<Permission>();
            }
            /// <summary>
            /// Copies the list so later edits to either group do not affect the other; Permission
            /// values are structs.
            /// </summary>
            public PermissionsList(PermissionsList list)
            {
                Permissions = new List<Permission>(list.Permissions);
            }

            /// <summary>
            /// True when any stored entry is a prefix of the requested permission. For example, a
            /// stored cheats grants a request for cheats.enable, while a stored cheats.enable does
            /// not grant cheats.
            /// </summary>
            public bool HasPermission(Permission permission)
            {
                for (int i = 0; i < Permissions.Count; i++)
                {
                    if (permission.IsContainedBy(Permissions[i]))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Matches exactly and removes only the first occurrence. A broader stored prefix that
            /// also grants the permission is left in place.
            /// </summary>
            public bool RemovePermission(Permission permission)
            {
                for (int i = 0; i < Permissions.Count; i++)
                {
                    if(Permissions[i].Equals(permission))
                    {
                        Permissions.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }

            public void Add(Permission permission)
            {
                Permissions.Add(permission);
            }

            public JSONNode ToJSON()
            {
                JSONNode node = new JSONNode(NodeType.Array);
                for (int i = 0; i < Permissions.Count; i++)
                {
                    node.AddToArray(Permissions[i].ToJSON());
                }
                return node;
            }
        }

        /// <summary>
        /// User entries and named groups share this shape: optional includes (group names) and
        /// optional permissions. Either field stays null when its key is absent.
        /// </summary>
        public class PermissionsGroup
        {
            PermissionsList Permissions;
            List<string> ParentGroups;

            public PermissionsGroup(JSONNode node)
            {
                JSONNode work;
                if(node.TryGetChild("includes", out work))
                {
                    ParentGroups = new List<string>();
                    foreach(JSONNode group in work.LoopArray())
                    {
                        ParentGroups.Add(group.GetAs<string>());
                    }
                }
                if(node.TryGetChild("permissions", out work))
                {
                    Permissions = new PermissionsList(work);
                }
            }

            /// <summary>
            /// Used only by Copy, which fills in the fields itself.
            /// </summary>
            private PermissionsGroup() { }

            /// <summary>
            /// The copy gets its own lists, so they can be edited independently; null fields stay
            /// null.
            /// </summary>
            public PermissionsGroup Copy()
            {
                PermissionsGroup grp = new PermissionsGroup();
                if(ParentGroups != null)
                {
                    grp.ParentGroups = new List<string>(ParentGroups);
                }
                if(Permissions != null)
                {
                    grp.Permissions = new PermissionsList(Permissions);
                }
                return grp;
            }

            /// <summary>
            /// Own permissions are checked before included groups. Included groups are searched
            /// recursively in list order, stopping at the first grant. An included name missing
            /// from Groups is logged as a warning and skipped.
            /// </summary>
            public bool HasPermission(Permission permission)
            {
                if (Permissions != null  && Permissions.HasPermission(permission))
                {
                    return true;
                }
                if (ParentGroups != null)
                {
                    for (int i = 0; i < ParentGroups.Count; i++)
                    {
                        PermissionsGroup parentGroup;
                        string group = ParentGroups[i];
                        if (Groups.TryGetValue(group, out parentGroup))
                        {
                            if (parentGroup.HasPermission(permission))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Log.WriteWarning("Player/group has unregistered parent group [{0}]", group);
                        }
                    }
                }
                return false;
            }

            public bool RemovePermission(Permission permission)
            {
                if (Permissions != null)
                {
                    return Permissions.RemovePermission(permission);
                }
                return false;
            }
            public void AddPermission(Permission permission)
            {
                if(Permissions == null)
                {
                    Permissions = new PermissionsList();
                }
                Permissions.Add(permission);
            }

            /// <summary>
            /// Unknown names are logged and ignored; a name already present is added again.
            /// </summary>
            public void AddGroup(string group)
            {
                if(!Groups.ContainsKey(group))
                {
                    Log.WriteWarning("Adding non-existent group permission");
                    return;
                }
                if(ParentGroups == null)
                {
                    ParentGroups = new List<string>();
                }
                ParentGroups.Add(group);
            }
            /// <summary>
            /// Replaces all includes with the one group and leaves own permissions untouched. An
            /// unknown name leaves the includes unchanged.
            /// </summary>
            public void SetGroup(string group)
            {
                if(!Groups.ContainsKey(group))
                {
                    Log.WriteWarning("Setting to non-existent group permission");
                    return;
                }
                if(ParentGroups == null)
                {
                    ParentGroups = new List<string>();
                }
                else
                {
                    ParentGroups.Clear();
                }
                ParentGroups.Add(group);
            }

            /// <summary>
            /// Removes the first matching include. Does nothing when the name is absent or there
            /// are no includes.
            /// </summary>
            public void RemoveGroup(string group)
            {
                if(ParentGroups != null)
                {
                    for (int i = 0; i < ParentGroups.Count; i++)
                    {
                        if(ParentGroups[i] == group)
                        {
                            ParentGroups.RemoveAt(i);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes the same includes and permissions keys the JSON constructor reads, each as an
            /// array of string values. A key whose field is null is omitted, so a saved entry loads
            /// back to the same shape.
            /// </summary>
            public JSONNode ToJSON()
            {
                JSONNode node = new JSONNode(NodeType.Object);
                if(ParentGroups != null)
                {
                    JSONNode childNode = new JSONNode(NodeType.Array);
                    node["includes"] = childNode;
                    for (int i = 0; i < ParentGroups.Count; i++)
                    {
                        childNode.AddToArray(new JSONNode(NodeType.Object).SetAs<string>(ParentGroups[i]));
                    }
                }
                if(Permissions != null)
                {
                    node["permissions"] = Permissions.ToJSON();
                }
                return node;
            }
        }

        /// <summary>
        /// Rewrites the whole user file for the current world from Users, keyed by
        /// NetworkID.ToString, which Reload parses back with NetworkID.TryParse. The server and
        /// local host entries are written too.
        /// </summary>
        public static void SaveUsers()
        {
            JSONNode node = new JSONNode(NodeType.Object);
            foreach(KeyValuePair<NetworkID, PermissionsGroup> kvp in Users)
            {
                node[kvp.Key.ToString()] = kvp.Value.ToJSON();
            }
            JSON.Serialize(string.Format("gamedata/savegames/{0}/permissionusers.json", ServerManager.WorldName), node, 2);
        }
        /// <summary>
        /// Wraps a dotted permission string. Strings convert implicitly, which is how
        /// CheckAndWarnPermission casts a literal.
        /// </summary>
        public struct Permission : IEquatable<Permission>
        {
            string str;

            public Permission(string str)
            {
                this.str = str;
            }
            public static implicit operator Permission(string obj)
            {
                return new Permission(obj);
            }

            /// <summary>
            /// True when this permission's string begins with test's string, making test the
            /// broader permission.
            /// </summary>
            public bool IsContainedBy(Permission test)
            {
                return str.StartsWith(test.str);
            }

            public override string ToString()
            {
                return str;
            }

            public JSONNode ToJSON()
            {
                return new JSONNode(NodeType.Object).SetAs<string>(str);
            }
            public override bool Equals(object obj)
            {
                if (!(obj is Permission))
                {
                    return false;
                }
                return this.Equals((Permission)obj);
            }

            /// <summary>
            /// Compares the strings with the invariant culture; RemovePermission relies on this to
            /// match an exact stored entry.
            /// </summary>
            public bool Equals(Permission other)
            {
                return string.Equals(str, other.str, StringComparison.InvariantCulture);
            }

            public override int GetHashCode()
            {
                return str.GetHashCode();
            }
        }
    }
}
