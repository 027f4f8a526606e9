// Stand-in for the UnityHeapDump plug-in (it dumps the Unity heap to files): here there is no Unity heap, so it
// only logs the size of the managed heap.
public static class UnityHeapDump
{
	public static void Create()
	{
		System.Console.WriteLine("UnityHeapDump: managed heap {0} bytes", System.GC.GetTotalMemory(false));
	}
}
