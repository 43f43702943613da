/*
 * Gives each thread its own lazily created packet pool for each packet type.
 */
using System;

internal static class ThreadStaticPacketPool<T> where T : IPoolablePacket, new()
{
	[ThreadStatic]
	private static PacketPool<T> _pool;
	public static PacketPool<T> pool
	{
		get
		{
			// A ThreadStatic field starts as null on every thread, so the first access on each
			// thread creates that thread's pool.
			if (_pool == null)
			{
				_pool = new PacketPool<T>();
			}
			return _pool;
		}
	}
}

internal static class VersionedThreadStaticPacketPool<T, T2> where T : IPoolablePacket, new() where T2 : T, new()
{
	[ThreadStatic]
	private static VersionedPacketPool<T, T2> _pool;
	public static VersionedPacketPool<T, T2> pool
	{
		get
		{
			if (_pool == null)
			{
				_pool = new VersionedPacketPool<T, T2>(8u);
			}
			return _pool;
		}
	}
}
