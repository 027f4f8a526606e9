/*
 * Binds a class's fields to a JSON settings file through reflection. LoadFile parses the file, or
 * reuses a copy from FileCache, and can narrow reads to a named child node. LoadAutoVariables then
 * fills the opted-in fields from that active node, falling back to attribute defaults. ToJSON does
 * the reverse and collects the same fields into a new object. The typed getters and SetAs read and
 * write the active node directly. ReloadSettings runs load, field binding and the extension hook,
 * in that order.
 */
using Welremex;
using Welremex.JSON;
using System;
using System.Linq;
using System.Reflection;

namespace General.Settings
{
    public class VariablesHelper
    {
        #region Protected Properties
        /// <summary>
        /// These bookkeeping fields carry NonAutoVariable because a derived class marked
        /// [AutoVariable] reflects over all instance fields it can see, which include these
        /// protected ones.
        /// </summary>
        [NonAutoVariable]
        protected JSONNode rootSettingsNode = null;
        [NonAutoVariable]
        protected JSONNode subNode = null;
        [NonAutoVariable]
        protected string file;
        [NonAutoVariable]
        protected string subfile;
        #endregion

        #region Constructor
        /// <summary>
        /// Loading runs inside the base constructor. A derived class's field initializers have
        /// already run by then, but anything its constructor body assigns afterwards overwrites the
        /// loaded values.
        /// </summary>
        public VariablesHelper(string file, string subfile = null)
        {
            this.file = file;
            this.subfile = subfile;
            ReloadSettings();
        }

        /// <summary>
        /// Loads nothing. activeNode stays null until LoadFile is called.
        /// </summary>
        public VariablesHelper() { }
        #endregion

        #region Properties
        /// <summary>
        /// Reads go to the named child when one was selected, otherwise to the file's root.
        /// </summary>
        protected JSONNode activeNode => subNode == null ? rootSettingsNode : subNode;
        #endregion

        #region Methods
        /// <summary>
        /// The cached root is shared with every other helper for the same path. A null subFile
        /// keeps whatever sub node was selected before.
        /// </summary>
        public void LoadFile(string file, string subFile, bool errorIfNonExistent = true)
        {
            this.file = file;
            if (FileCache.TryGet(file, out rootSettingsNode))
            {
                SelectSubNode(subFile);
                return;
            }

            // A parsed file is cached only on success. On failure the method logs only when
            // errorIfNonExistent is set, and leaves rootSettingsNode as Deserialize returned it.
            if (JSON.Deserialize(file, out rootSettingsNode, errorIfNonExistent, true))
            {
                FileCache.Add(file, rootSettingsNode);
                SelectSubNode(subFile);
            }
            else
            {
                if(errorIfNonExistent)
                {
                    Log.WriteException(new ArgumentOutOfRangeException("file", file, "file does not exist"));
                }
                return;
            }
        }

        private void SelectSubNode(string nodeName)
        {
            if (nodeName != null)
            {
                subfile = nodeName;
                subNode = rootSettingsNode[nodeName];
            }
        }

        /// <summary>
        /// Any failure, including a missing name, is logged and turns into default(T) instead of an
        /// exception.
        /// </summary>
        public T GetAs<T>(string name)
        {
            try
            {
                return activeNode[name].GetAs<T>();
            }
            catch (Exception)
            {
                Log.WriteError("Failed to get variable [{0}] for file [{1}] of type single", name, file);
                return default(T);
            }
        }

        /// <summary>
        /// Unlike GetAs, a conversion error from node.GetAs is not caught here.
        /// </summary>
        public bool TryGetAs<T>(string name, out T result)
        {
            JSONNode node;
            if (activeNode.TryGetChild(name, out node))
            {
                result = node.GetAs<T>();
                return true;
            }
            result = default(T);
            return false;
        }

        public T GetAsOrDefault<T>(string name, T def)
        {
            JSONNode node;
            if (activeNode.TryGetChild(name, out node))
            {
                return node.GetAs<T>();
            }
            else
            {
                return def;
            }
        }

        public void SetAs<T>(string name, T item)
        {
            activeNode.SetAs<T>(name, item);
        }

        public virtual void ReloadSettings()
        {
            LoadFile(file, subfile);
            LoadAutoVariables(this, true);
            ReloadSettingsExtension();
        }

        public virtual void ReloadSettingsExtension() { }

        public virtual void AutoSerialize()
        {
            JSON.Serialize(file, ToJSON(), 2);
        }

        /// <summary>
        /// Builds a fresh object from the fields selected by the same strict and non-strict rules
        /// that LoadAutoVariables uses.
        /// </summary>
        public JSONNode ToJSON()
        {
            JSONNode node = new JSONNode(NodeType.Object);
            // The open generic SetAs definition is taken once and then closed over each field's
            // type. This makes the stored value keep the field's static type instead of object.
            MethodInfo setAs = ((Func<string, object, JSONNode>)node.SetAs<object>).Method.GetGenericMethodDefinition();

            bool strict = Attribute.GetCustomAttribute(GetType(), typeof(AutoVariable)) != null;
            object[] vals = new object[2];

            // The two-slot argument array is reused for every field, since Invoke only reads it
            // during the call.
            foreach (FieldInfo info in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                string fieldName = info.Name;
                if (strict && Attribute.GetCustomAttribute(info, typeof(NonAutoVariable)) != null) { continue; }

                AutoVariable attribute = (AutoVariable)Attribute.GetCustomAttribute(info, typeof(AutoVariable));
                if (!strict && attribute == null) { continue; }

                vals[0] = fieldName;
                vals[1] = info.GetValue(this);
                // An enum field is first converted to its string form and stored as a string.
                if (info.FieldType.IsEnum)
                {
                    //Need to get the string from enum and then pass the string as object[1] instead of an enum!
                    vals[1] = vals[1].ChangeType<string>();

                    setAs.MakeGenericMethod(new Type[] { typeof(string) }).Invoke(node, vals);
                }
                else
                {
                    setAs.MakeGenericMethod(new Type[] { info.FieldType }).Invoke(node, vals);
                }
            }

            return node;
        }

        /// <summary>
        /// returns if the object had variables autological that are not in the jsonfile
        /// see <see cref="General.Settings.AutoVariable"/>
        /// </summary>

        public bool LoadAutoVariables(object obj, bool errorIfNonExistent = true)
        {
            bool atLeastOneLoadedFromDefaultValue = false;
            MethodInfo getAs = typeof(JSONNode).GetMethod("GetAs", new Type[0]);
            // Closed per field type, this converts a default given as text into the field's type.
            MethodInfo castObject = typeof(Extensions).GetMethod("ChangeType",
                new Type[] { typeof(object) });
            bool strict = Attribute.GetCustomAttribute(obj.GetType(), typeof(AutoVariable)) != null;

            foreach (FieldInfo info in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                string fieldName = info.Name;
                string defaultValue = null;
                if (strict && Attribute.GetCustomAttribute(info, typeof(NonAutoVariable)) != null) { continue; }

                AutoVariable attribute = (AutoVariable)Attribute.GetCustomAttribute(info, typeof(AutoVariable));
                if (attribute != null && attribute.defaultValue != null) { defaultValue = attribute.defaultValue; }
                if (attribute == null && !strict) { continue; }

                Type type = info.FieldType;

                JSONNode node;
                // The null check keeps this working when no file was loaded, for example after the
                // parameterless constructor.
                if (activeNode != null && activeNode.TryGetChild(fieldName, out node))
                {
                    info.SetValue(obj, getAs.MakeGenericMethod(type).Invoke(node, null));
                }
                else if (defaultValue != null)
                {
                    atLeastOneLoadedFromDefaultValue = true;
                    info.SetValue(obj, castObject.MakeGenericMethod(type).Invoke(null, new object[] { defaultValue }));
                }
                else if(errorIfNonExistent)
                {
                    // The warning is written only when the field has neither a JSON value nor a
                    // default.
                    Log.WriteWarning("Could not find autovariable named [{0}] in file [{1}]:[{2}]", fieldName, file, subfile);
                }
            }

            return atLeastOneLoadedFromDefaultValue;
        }
        #endregion
    }
}
