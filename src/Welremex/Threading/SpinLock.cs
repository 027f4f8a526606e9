using System.Threading;

namespace Welremex.Threading
{
	/// <summary>
	/// Busy-waiting lock for short sections; a field, used in place (never copied), default is open. Not reentrant.
	/// </summary>
	public struct SpinLock
	{
		private int taken;

		public void Enter()
		{
			SpinWait spinWait = default(SpinWait);
			while (Interlocked.CompareExchange(ref this.taken, 1, 0) != 0)
			{
				spinWait.SpinOnce();
			}
		}

		public void Exit()
		{
			Volatile.Write(ref this.taken, 0);
		}
	}
}
