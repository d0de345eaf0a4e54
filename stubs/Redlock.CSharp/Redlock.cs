// Stand-in for the Redlock.CSharp library, which no registry serves here: only the members that
// DLMTaskManager calls, with the locking handed on to the served package RedLock.net.
using RedLockNet;
using RedLockNet.SERedis;
using RedLockNet.SERedis.Configuration;
using StackExchange.Redis;
using System;
using System.Collections.Generic;

namespace Redlock.CSharp
{
	/// <summary>
	/// A lock taken by Redlock.Lock; Redlock.Unlock releases it.
	/// </summary>
	public class Lock
	{
		internal IRedLock Held { get; set; }
	}

	public class Redlock
	{
		private readonly RedLockFactory factory;

		public Redlock(ConnectionMultiplexer connection)
		{
			factory = RedLockFactory.Create(new List<RedLockMultiplexer> { connection });
		}

		/// <summary>
		/// Waits up to ttl for the resource, so that callers of the same resource take turns.
		/// </summary>
		public bool Lock(string resource, TimeSpan ttl, out Lock lockObject)
		{
			var held = factory.CreateLock(resource, ttl, ttl, TimeSpan.FromMilliseconds(50));
			if (!held.IsAcquired)
			{
				held.Dispose();
				lockObject = null;
				return false;
			}
			lockObject = new Lock { Held = held };
			return true;
		}

		public void Unlock(Lock lockObject)
		{
			lockObject.Held.Dispose();
		}
	}
}
