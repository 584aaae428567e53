// Stand-in for PennedObjects.RateLimiting.RateGate: lets at most `occurrences` callers through WaitToProceed
// in any window of `timeUnit`, blocking the rest until a slot frees; written from this program's callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PennedObjects.RateLimiting
{
    public class RateGate : IDisposable
    {
        private readonly object sync = new object();
        private readonly Queue<long> passed = new Queue<long>(); // Stopwatch ticks of recent passes
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly int occurrences;
        private readonly long unitTicks;
        private bool disposed;

        public RateGate(int occurrences, TimeSpan timeUnit)
        {
            if (occurrences <= 0) throw new ArgumentOutOfRangeException("occurrences", "Must be positive.");
            if (timeUnit <= TimeSpan.Zero || timeUnit.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException("timeUnit", "Must be positive and at most Int32.MaxValue ms.");
            this.occurrences = occurrences;
            unitTicks = (long)(timeUnit.TotalSeconds * Stopwatch.Frequency);
        }

        /// <summary>Blocks until fewer than `occurrences` callers have passed within the last time unit.</summary>
        public void WaitToProceed()
        {
            lock (sync)
            {
                while (true)
                {
                    if (disposed) throw new ObjectDisposedException("RateGate");
                    long now = clock.ElapsedTicks;
                    while (passed.Count > 0 && now - passed.Peek() >= unitTicks) passed.Dequeue();
                    if (passed.Count < occurrences) { passed.Enqueue(now); return; }
                    long waitTicks = passed.Peek() + unitTicks - now;
                    Monitor.Wait(sync, TimeSpan.FromMilliseconds(Math.Ceiling(waitTicks * 1000.0 / Stopwatch.Frequency)));
                }
            }
        }

        /// <summary>Wakes blocked callers, which then get ObjectDisposedException.</summary>
        public void Dispose()
        {
            lock (sync) { disposed = true; Monitor.PulseAll(sync); }
        }
    }
}
