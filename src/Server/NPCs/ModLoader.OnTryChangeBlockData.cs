using System.Collections.Generic;
using Welremex;

public static partial class ModLoader
{
	/// <summary>
	/// What an OnTryChangeBlock callback is given: the change asked for, by whom and from where.
	/// A callback may change TypeNew, add to InventoryItemResults (the items the client gets), cancel the change
	/// (CallbackState Cancelled) or carry it out itself (CallbackConsumed, with CallbackConsumedResult).
	/// </summary>
	public class OnTryChangeBlockData
	{
		public enum ECallbackOrigin
		{
			Server,
			ClientPlayerManual,
			ClientScript
		}

		public enum ECallbackState
		{
			Default,
			Cancelled,
			CallbackConsumed
		}

		public static ThreadedObjectPool<OnTryChangeBlockData> ObjectPool = new ThreadedObjectPool<OnTryChangeBlockData>(null, 10, data =>
		{
			data.RequestedByPlayer = null;
			data.PlayerClickedData = default(Shared.PlayerClickedData);
		});

		public ECallbackOrigin CallbackOrigin;
		public ECallbackState CallbackState;
		public bool CallbackConsumedResult;
		public Players.Player RequestedByPlayer;
		public Vector3Int Position;
		public ushort TypeOld;
		public ushort TypeNew;
		public Shared.PlayerClickedData PlayerClickedData;
		public List<InventoryItem> InventoryItemResults = new List<InventoryItem>();
	}
}
