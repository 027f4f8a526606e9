// Stand-in for Unity's script attributes (UnityEngine.SerializeField, RequireComponent): markers the engine reads.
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
		}
	}
}
