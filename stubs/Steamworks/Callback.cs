// Stand-in for Steamworks.NET's Callback<T> (Steam is not running on these machines): a registered callback is kept
// and never called, as SteamAPI.RunCallbacks and GameServer.RunCallbacks have nothing to dispatch.
namespace Steamworks
{
	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		readonly DispatchDelegate func;

		Callback(DispatchDelegate func)
		{
			this.func = func;
		}

		/// <summary>
		/// Steamworks.NET runs func from RunCallbacks when the event comes; this stub only keeps
		/// it.
		/// </summary>
		public static Callback<T> Create(DispatchDelegate func)
		{
			return new Callback<T>(func);
		}

		public static Callback<T> CreateGameServer(DispatchDelegate func)
		{
			return new Callback<T>(func);
		}
	}
}
