/*
 * Marker attributes read by VariablesHelper. AutoVariable opts one field, or every field of a
 * class, into settings loading, with an optional text default. NonAutoVariable excludes a single
 * field.
 */
using System;

namespace General.Settings
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class AutoVariable : Attribute
    {
        public string defaultValue = null;

        public AutoVariable() { }

        public AutoVariable(string defaultValue)
        {
            this.defaultValue = defaultValue;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NonAutoVariable : Attribute
    {
        public NonAutoVariable() { }
    }
}
