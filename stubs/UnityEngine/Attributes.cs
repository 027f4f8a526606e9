// Stand-in for Unity's script attributes (UnityEngine.SerializeField, RequireComponent, ExecuteInEditMode,
// UnityEngine.Scripting.Preserve, UnityEngine.Serialization.FormerlySerializedAs): markers the engine reads; here there
// is no editor, no code stripping and no saved scene, so they change nothing, but for RequireComponent: as in the
// engine, adding a script adds the component it requires first (GameObject.AddComponent).
using System;

namespace UnityEngine
{
	/// <summary>Marks a field the scene fills in; the game also puts it on methods the inspector shows.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
	public class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		public RequireComponent(Type type)
		{
			m_Type0 = type;
		}

		public Type m_Type0;
	}

	/// <summary>Runs the script in the editor too (there is no editor here).</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}
}

namespace UnityEngine.Scripting
{
	/// <summary>Keeps a member from being stripped from the build.</summary>
	[AttributeUsage(AttributeTargets.All)]
	public class PreserveAttribute : Attribute
	{
	}
}

namespace UnityEngine.Serialization
{
	/// <summary>The name a serialized field had before.</summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class FormerlySerializedAsAttribute : Attribute
	{
		public FormerlySerializedAsAttribute(string oldName)
		{
		}
	}
}
