// Stand-in for Steamworks.NET's Callback<T> (Steam is not running on these machines): a registered callback is kept
// and never called, as GameServer.RunCallbacks has nothing to dispatch.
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

		public static Callback<T> CreateGameServer(DispatchDelegate func)
		{
			return new Callback<T>(func);
		}
	}
}
