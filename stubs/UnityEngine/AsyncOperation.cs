// Stand-in for UnityEngine.AsyncOperation (the Unity engine is not available here): what an asynchronous engine call
// gives back; here the work is done when the call returns.
namespace UnityEngine
{
	public class AsyncOperation
	{
	}
}
