/*
 * Kinds of JSON node; Invalid, declared first, is default(NodeType).
 */
namespace Welremex.JSON
{
	public enum NodeType
	{
		Invalid,
		Object,
		Array,
		Value
	}
}
