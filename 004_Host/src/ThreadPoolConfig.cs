/*
 * Raises the thread pool's minimum worker and I/O threads to the larger of 16 and concurrency plus
 * 4, never lowering them; 64 slots gives 68.
 */
using System;
using System.Threading;

namespace Host;

internal static class ThreadPoolConfig
{
    public static void RaiseMinThreads(int concurrency)
    {
        var target = Math.Max(16, concurrency + 4);
        ThreadPool.GetMinThreads(out var workerThreads, out var ioThreads);
        if (workerThreads < target || ioThreads < target)
        {
            ThreadPool.SetMinThreads(Math.Max(workerThreads, target), Math.Max(ioThreads, target));
        }
    }
}
