/*
 * Wraps a CCriticalSection behind Lock and Unlock, which the caller must pair. Locker takes the
 * lock in Acquire and releases it in Dispose, so Acquire can head a using block.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.Utils
{
	internal class Sync : IDisposable
	{
		public Sync()
		{
		}

		public void Lock()
		{
			_lock.Enter();
		}

		public void Unlock()
		{
			_lock.Leave();
		}

		private CCriticalSection _lock = new CCriticalSection();

		#region IDisposable Members

		private bool _disposed;

		~Sync()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
			}
			_disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}

	internal class Locker : IDisposable
	{
		public Locker()
		{
		}

		public IDisposable Acquire()
		{
			_sync.Lock();
			return this;
		}

		public void Dispose()
		{
			_sync.Unlock();
		}

		Sync _sync = new Sync();
	}
}
