/*
 * Logs managed heap size, per-generation collection counts and the process handle count through
 * NLogWrapper, and can force a full collection while logging memory before, after and the amount
 * reclaimed. The two methods share no state.
 */
using System;
using System.Diagnostics;

namespace ImportPropals
{
    public static class MemoryHelper
    {
        public static void LogMemoryUsage()
        {
            // Passing false reads the heap size without first waiting for a collection; dividing
            // by 1024*1024 as a double gives megabytes, e.g. 5,242,880 bytes becomes 5.00 MB.
            var memUsed = GC.GetTotalMemory(false) / (1024.0 * 1024.0);
            var memGen0 = GC.CollectionCount(0);
            var memGen1 = GC.CollectionCount(1);
            var memGen2 = GC.CollectionCount(2);

            NLogWrapper.LogInformation($"Memory usage: {memUsed:F2} MB");
            NLogWrapper.LogInformation($"GC Collections - Gen0: {memGen0}, Gen1: {memGen1}, Gen2: {memGen2}");

            // Log handle count for .NET applications
            using (Process proc = Process.GetCurrentProcess())
            {
                long handleCount = proc.HandleCount;
                NLogWrapper.LogInformation($"Current Handle Count: {handleCount}");
            }
        }

        public static void ForceGarbageCollection()
        {
            NLogWrapper.LogInformation("Forcing garbage collection...");

            // Log memory before collection
            var beforeMem = GC.GetTotalMemory(false) / (1024.0 * 1024.0);
            NLogWrapper.LogInformation($"Memory before GC: {beforeMem:F2} MB");

            // Force a full garbage collection
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second collection reclaims objects whose finalizers ran during the wait; without
            // it they would still count as used.
            GC.Collect();

            // Log memory after collection
            var afterMem = GC.GetTotalMemory(false) / (1024.0 * 1024.0);
            NLogWrapper.LogInformation($"Memory after GC: {afterMem:F2} MB");
            // Can be negative if the heap grew between the two readings.
            NLogWrapper.LogInformation($"Memory reclaimed: {beforeMem - afterMem:F2} MB");
        }
    }
}
