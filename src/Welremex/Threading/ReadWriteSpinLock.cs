using System.Threading;

namespace Welremex.Threading
{
	/// <summary>
	/// Busy-waiting lock for many readers or one writer; a field, used in place (never copied), default is open.
	/// Readers may nest; a writer waits until no reader is left.
	/// </summary>
	public struct ReadWriteSpinLock
	{
		// number of readers, or -1 while a writer holds it
		private int state;

		public void EnterReader()
		{
			SpinWait spinWait = default(SpinWait);
			while (true)
			{
				int readers = Volatile.Read(ref this.state);
				if (readers >= 0 && Interlocked.CompareExchange(ref this.state, readers + 1, readers) == readers)
				{
					return;
				}
				spinWait.SpinOnce();
			}
		}

		public void ExitReader()
		{
			Interlocked.Decrement(ref this.state);
		}

		public void EnterWriter()
		{
			SpinWait spinWait = default(SpinWait);
			while (Interlocked.CompareExchange(ref this.state, -1, 0) != 0)
			{
				spinWait.SpinOnce();
			}
		}

		public void ExitWriter()
		{
			Volatile.Write(ref this.state, 0);
		}
	}
}
