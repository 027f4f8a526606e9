namespace Welremex
{
	/// <summary>Three values passed as one callback argument (e.g. OnNPCJobChanged: npc, old job, new job).</summary>
	public struct TupleStruct<T1, T2, T3>
	{
		public T1 item1;
		public T2 item2;
		public T3 item3;

		public TupleStruct(T1 item1, T2 item2, T3 item3)
		{
			this.item1 = item1;
			this.item2 = item2;
			this.item3 = item3;
		}
	}
}
