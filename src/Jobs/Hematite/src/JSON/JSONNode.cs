/*
 * A JSON tree node that is an object, an array or a single value, with its children or value kept
 * in one untyped data field. Object children are kept in a SortedList keyed by name and array
 * children in a List. Each collection is created on the first insert, so null data means an empty
 * collection for those kinds and a JSON null for a value. The parser in JSON.cs builds trees with
 * SetAs and AddToArray and writes them with Serialize. The GetAs and TryGetAs methods read values
 * back by converting the stored object with Extensions.ChangeType.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Welremex.Helpers;

namespace Welremex.JSON
{
    using Welremex.Collections;

    public class JSONNode
    {
        private NodeType type;
        /// <summary>
        /// Holds a SortedList&lt;string, JSONNode&gt; for Object, a List&lt;JSONNode&gt; for Array,
        /// or the raw value for Value. It stays null until the first child is added, and SetAs can
        /// replace both type and data at any time.
        /// </summary>
        private object data;

        /// <summary>
        /// Only Object and Array are accepted, and no collection is allocated until a child is
        /// added. Called with no argument it makes an Object, which the parser then turns into a
        /// value with SetAs.
        /// </summary>
        public JSONNode(NodeType type = NodeType.Object)
        {
            if (type != NodeType.Object && type != NodeType.Array) throw new ArgumentException("Expected object or array or null", "type");
            this.type = type;
        }

        /// <summary>
        /// The object is stored as given, and null gives a JSON null. Passing a NodeType selects
        /// the other constructor instead.
        /// </summary>
        public JSONNode(object obj)
        {
            this.type = NodeType.Value;
            this.data = obj;
        }

        public NodeType NodeType { get { return type; } }

        /// <summary>
        /// Returns the stored object unconverted: the child collection for objects and arrays, or
        /// the value itself.
        /// </summary>
        public object BareObject { get { return data; } }

        /// <summary>
        /// Returns zero for an object or array whose collection has not been created yet; a value
        /// node throws instead.
        /// </summary>
        public int ChildCount
        {
            get
            {
                if(type == NodeType.Array)
                {
                    List<JSONNode> list = data as List<JSONNode>;
                    return list != null ? list.Count : 0;
                }
                else if(type == NodeType.Object)
                {
                    SortedList<string, JSONNode> list = data as SortedList<string, JSONNode>;
                    return list != null ? list.Count : 0;
                }
                else throw new InvalidOperationException("Attempted to get childCount from non-collection node");
            }
        }

        /// <summary>
        /// String indexer for object nodes. Setting creates the sorted list on first use, where the
        /// null comparer means the default string comparer, and replaces an existing key. Getting a
        /// missing key throws KeyNotFoundException, so use TryGetChild or HasChild when a key may
        /// be absent.
        /// </summary>
        public JSONNode this[string index]
        {
            set
            {
                if(type != NodeType.Object) throw new InvalidOperationException("Cannot index node of type [" + type + "] with a string.");
                if (data == null) data = new SortedList<string, JSONNode>(3, null);
                (data as SortedList<string, JSONNode>)[index] = value;
            }
            get
            {
                if(type != NodeType.Object) throw new InvalidOperationException("Cannot index node of type [" + type + "] with a string.");
                return (data as SortedList<string, JSONNode>)[index];
            }
        }

        /// <summary>
        /// Integer indexer for array nodes. List's setter only replaces an existing element, so an
        /// index at or past ChildCount throws ArgumentOutOfRangeException, and new elements must go
        /// through AddToArray.
        /// </summary>
        public JSONNode this[int index]
        {
            set
            {
                if (type != NodeType.Array) throw new InvalidOperationException("Cannot index node of type [" + type + "] with an integer.");
                if (data == null) data = new List<JSONNode>(3);
                (data as List<JSONNode>)[index] = value;
            }
            get
            {
                if (type != NodeType.Array) throw new InvalidOperationException("Cannot index node of type [" + type + "] with an integer.");
                return (data as List<JSONNode>)[index];
            }
        }

        /// <summary>
        /// Creates the list with the requested capacity so a known element count needs no regrowth.
        /// On an existing list, a capacity below its count makes List throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void SetArrayCapacity(int capacity)
        {
            if (type != NodeType.Array) throw new InvalidOperationException();
            if(data == null)
            {
                data = new List<JSONNode>(capacity);
                return;
            }
            (data as List<JSONNode>).Capacity = capacity;
        }

        /// <summary>
        /// Empties the existing collection but keeps it, so a later insert does not allocate again;
        /// a value node throws.
        /// </summary>
        public void ClearChildren()
        {
            if (type == NodeType.Object)
            {
                SortedList<string, JSONNode> children = data as SortedList<string, JSONNode>;
                if (children != null) children.Clear();
            }
            else if(type == NodeType.Array)
            {
                List<JSONNode> children = data as List<JSONNode>;
                if (children != null) children.Clear();
            }
            else throw new InvalidOperationException("Cannot clear children of node type: " + type);
        }

        /// <summary>
        /// Later elements shift down by one.
        /// </summary>
        public void RemoveChild(int index)
        {
            if (type != NodeType.Array) throw new InvalidOperationException("Cannot index by integer, is wrong type: " + type);
            (data as List<JSONNode>).RemoveAt(index);

        }

        /// <summary>
        /// Returns false when the key is absent, including when the object has no collection yet.
        /// </summary>
        public bool RemoveChild(string identifier)
        {
            if (type != NodeType.Object) throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            if (data == null) return false;
            return (data as SortedList<string, JSONNode>).Remove(identifier);
        }

        /// <summary>
        /// Throws for non-object nodes rather than returning false.
        /// </summary>
        public bool TryGetChild(string identifier, out JSONNode node)
        {
            if (type != NodeType.Object) throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            SortedList<string, JSONNode> children = data as SortedList<string, JSONNode>;
            if (children == null)
            {
                node = null;
                return false;
            }
            else return children.TryGetValue(identifier, out node);
        }

        public bool HasChild(string identifier)
        {
            if (type != NodeType.Object) throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            SortedList<string, JSONNode> children = data as SortedList<string, JSONNode>;
            return children != null ? children.ContainsKey(identifier) : false;
        }

        /// <summary>
        /// Yields pairs in the SortedList's key order, not insertion order. Because this is an
        /// iterator, the type check runs when enumeration starts, not when the method is called.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, JSONNode>> LoopObject()
        {
            if (type != NodeType.Object) throw new InvalidOperationException("Cannot Loop over identifiers of non-object of type: " + type);
            SortedList<string, JSONNode> list = data as SortedList<string, JSONNode>;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++) yield return new System.Collections.Generic.KeyValuePair<string, JSONNode>(list.GetKeyAtIndex(i), list.GetValueAtIndex(i));
            }
        }

        public System.Collections.Generic.IEnumerable<JSONNode> LoopArray()
        {
            if (type != NodeType.Array) throw new InvalidOperationException("Cannot Loop over nodes of non-array of type: " + type);
            List<JSONNode> list = data as List<JSONNode>;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++) yield return list[i];
            }
        }
        
        /// <summary>
        /// A null node is ignored, and the type check is skipped for it. Otherwise the node is
        /// appended and this is returned so calls can be chained.
        /// </summary>
        public JSONNode AddToArray(JSONNode node)
        {
            if (node != null)
            {
                if (type != NodeType.Array) throw new InvalidOperationException("Cannot add node to type of [" + type + "], expected to be type array.");
                if (data == null) data = new List<JSONNode>(3);
                (data as List<JSONNode>).Add(node);
            }
            return this;
        }

        /// <summary>
        /// prettyprint is how many more levels get line breaks. Each child receives prettyprint -
        /// 1, so levels at or below zero are written compactly. indentation is the tab count before
        /// this node's members, and indentation - 1 tabs go before its closing bracket. From
        /// SerializeToWriter with prettyprint 2, {"a":{"b":[]}} becomes: {, then tab "a" : {, then
        /// two tabs "b" : [], then tab }, then }. Keys come out in sorted order, and Invalid nodes
        /// write nothing.
        /// </summary>
        public void Serialize(TextWriter writer, int indentation, int prettyprint = 0)
        {
            switch (type)
            {
                case NodeType.Invalid:
                    break;
                case NodeType.Object:
                    if (prettyprint > 0) { writer.WriteLine('{'); WriteIndentation(writer, indentation); }
                    else writer.Write('{');
                    bool isFirst = true;
                    if (data != null)
                    {
                        SortedList<string, JSONNode> values = data as SortedList<string, JSONNode>;
                        for (int i = 0; i < values.Count; i++)
                        {
                            if (!isFirst)
                            {
                                if (prettyprint > 0) { writer.WriteLine(','); WriteIndentation(writer, indentation); }
                                else writer.Write(',');
                            }
                            isFirst = false;
                            writer.Write('"');
                            string key = values.GetKeyAtIndex(i);
                            if (ShouldEscapeString(key)) WriteEscapedString(key, writer);
                            else writer.Write(key);
                            if (prettyprint > 0) writer.Write("\" : ");
                            else writer.Write("\":");
                            values.GetValueAtIndex(i).Serialize(writer, indentation + 1, prettyprint - 1);
                        }
                    }
                    if (prettyprint > 0) { writer.WriteLine(); WriteIndentation(writer, indentation - 1); }
                    writer.Write('}');
                    break;
                case NodeType.Array:
                    if (prettyprint > 0) { writer.WriteLine('['); WriteIndentation(writer, indentation); }
                    else writer.Write('[');
                    isFirst = true;
                    List<JSONNode> nodes = data as List<JSONNode>;
                    if (nodes != null)
                    {
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            if (!isFirst)
                            {
                                if (prettyprint > 0) { writer.WriteLine(','); WriteIndentation(writer, indentation); }
                                else writer.Write(',');
                            }
                            isFirst = false;
                            nodes[i].Serialize(writer, indentation + 1, prettyprint - 1);
                        }
                    }
                    if (prettyprint > 0) { writer.WriteLine(); WriteIndentation(writer, indentation - 1); }
                    writer.Write(']');
                    break;
                case NodeType.Value:
                    if (data == null) { writer.Write("null"); break; }
                    // Strings are quoted and escaped only when needed. Enums and DateTime are
                    // quoted text from Extensions.ChangeType, and every other type is written
                    // unquoted as ChangeType produces it.
                    Type type = data.GetType();
                    if (type == typeof(string))
                    {
                        writer.Write('"');
                        string str = Extensions.ChangeType<string>(data);
                        if (ShouldEscapeString(str))
                        {
                            WriteEscapedString(str, writer);
                        }
                        else
                        {
                            writer.Write(str);
                        }
                        writer.Write('"');
                    }
                    else if (type.IsEnum || type == typeof(DateTime))
                    {
                        writer.Write('"');
                        writer.Write(Extensions.ChangeType<string>(data));
                        writer.Write('"');
                    }
                    else writer.Write(Extensions.ChangeType<string>(data));
                    break;
            }
        }

        /// <summary>
        /// Returns true whenever the child exists, even when GetAs could not convert it and gave
        /// default(T). For non-object nodes, TryGetChild throws.
        /// </summary>
        public bool TryGetAs<T>(string identifier, out T result)
        {
            JSONNode node;
            if (TryGetChild(identifier, out node))
            {
                result = node.GetAs<T>();
                return true;
            }
            result = default(T);
            return false;
        }

        public bool TryGetAsOrDefault<T>(string identifier, out T result, T defaultValue)
        {
            if(!TryGetAs<T>(identifier, out result))
            {
                result = defaultValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// defaultValue is used only for a missing key, not for a failed conversion.
        /// </summary>
        public T GetAsOrDefault<T>(string identifier, T defaultValue)
        {
            T res;
            if (TryGetAs<T>(identifier, out res))
                return res;
            return defaultValue;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException with the key in the message.
        /// </summary>
        public T GetAs<T>(string identifier)
        {
            T result;
            if (TryGetAs<T>(identifier, out result)) return result;
            else throw new System.Collections.Generic.KeyNotFoundException("No child named " + identifier);
        }

        /// <summary>
        /// Asking for JSONNode returns this node itself. A value node is converted with
        /// Extensions.ChangeType. An object or array asked for as any other type is reported
        /// through Log.WriteError and gives default(T).
        /// </summary>
        public T GetAs<T>()
        {
            Type tType = typeof(T);
            if (tType == typeof(JSONNode)) return (T)((object)this);
            if (type == NodeType.Value) return Extensions.ChangeType<T>(data);
            Log.WriteError("Couldn't convert JSONNode of type {0} to type {1}", type, typeof(T));
            return default(T);
        }

        /// <summary>
        /// A JSONNode item is stored as given, so the tree shares it with the caller. Anything else
        /// is wrapped in a new node that SetAs turns into a Value. The check uses the static type
        /// T, so a node passed as object is wrapped as a value holding that node.
        /// </summary>
        public JSONNode SetAs<T>(string identifier, T item)
        {
            if (typeof(T) == typeof(JSONNode)) this[identifier] = (JSONNode)((object)item);
            else this[identifier] = new JSONNode(NodeType.Object).SetAs<T>(item);
            return this;
        }

        /// <summary>
        /// Gives this node another node's kind and contents, or turns it into a Value holding item,
        /// dropping any previous children. Children are not copied, so afterwards both nodes share
        /// one collection and a change through either appears in both.
        /// </summary>
        public JSONNode SetAs<T>(T item)
        {
            if(typeof(T) == typeof(JSONNode))
            {
                JSONNode sourceNode = (JSONNode)((object)item);
                this.type = sourceNode.type;
                this.data = sourceNode.data;
                return this;
            }
            this.type = NodeType.Value;
            this.data = item;
            return this;
        }

        /// <summary>
        /// Rebuilds objects and arrays recursively, so the copy shares no collection with this
        /// node. Value data is handed to the new node as the same object. An empty collection
        /// clones to a new empty node of the same kind.
        /// </summary>
        public JSONNode DeepClone()
        {
            if (data == null) return this.type == NodeType.Value ? new JSONNode((object)null) : new JSONNode(this.type);
            switch (this.type)
            {
                case NodeType.Array:
                    JSONNode node = new JSONNode(NodeType.Array);
                    for (int i = 0; i < this.ChildCount; i++)
                    {
                        node.AddToArray(this[i].DeepClone());
                    }
                    return node;
                case NodeType.Object:
                    node = new JSONNode(NodeType.Object);
                    foreach (System.Collections.Generic.KeyValuePair<string, JSONNode> pair in this.LoopObject())
                    {
                        node[pair.Key] = pair.Value.DeepClone();
                    }
                    return node;
                case NodeType.Value:
                    return new JSONNode(data);
                default:
                    return null;
            }
        }
        #region Private methods
        private static void WriteIndentation(TextWriter writer, int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                writer.Write('\t');
            }
        }

        /// <summary>
        /// Quick pre-scan so a string that needs no escaping is written in one call. A '/' also
        /// sends a string through WriteEscapedString, which writes that character unchanged.
        /// </summary>
        private static bool ShouldEscapeString(string item)
        {
            for (int i = 0; i < item.Length; i++)
            {
                switch (item[i])
                {
                    case '\\':
                    case '"':
                    case '\b':
                    case '\f':
                    case '\n':
                    case '\r':
                    case '\t':
                    case '/':
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes str with backslash, quote, backspace, form feed, line feed, carriage return and
        /// tab escaped, and every other character as it is.
        /// </summary>
        private static void WriteEscapedString(string str, TextWriter writer)
        {
            for (int i = 0; i < str.Length; i++)
            {
                switch (str[i])
                {
                    case '\\':
                        writer.Write("\\\\"); break;
                    case '"':
                        writer.Write("\\\""); break;
                    case '\b':
                        writer.Write("\\b"); break;
                    case '\f':
                        writer.Write("\\f"); break;
                    case '\n':
                        writer.Write("\\n"); break;
                    case '\r':
                        writer.Write("\\r"); break;
                    case '\t':
                        writer.Write("\\t"); break;
                    default:
                        writer.Write(str[i]); break;
                }
            }
        }

        #endregion
    }
}
