/*
 * Keeps the last 500 engine events in a fixed array that overwrites the oldest entry once full,
 * with one lock around every read and write. Emit stores an event and then notifies subscribers
 * outside the lock, and Recent returns a copy in time order.
 */
using System;
using System.Collections.Generic;

// A small thread-safe ring of recent engine events.  Recording is cheap (a
// lock and an array store).
internal sealed class EngineEventStream : IEngineEventSink {
    internal const int Capacity = 500;

    private readonly object gate = new object();
    private readonly EngineEvent[] ring = new EngineEvent[Capacity];
    private int next;
    private int count;

    internal event Action<EngineEvent> Changed;

    public void Emit(EngineEvent e) {
        if (e == null) return;
        // An unset time is stamped here; this changes the caller's event object.
        if (e.AtUtc == DateTime.MinValue) e.AtUtc = DateTime.UtcNow;
        Action<EngineEvent> handler;
        lock (gate) {
            ring[next] = e;
            next = (next + 1) % Capacity;
            if (count < Capacity) count++;
            // The handler is read under the lock but called after it, so a subscriber can call
            // Recent without deadlock, and its exceptions are swallowed.
            handler = Changed;
        }
        if (handler != null) {
            try { handler(e); } catch { }
        }
    }

    // Oldest-first slice of at most max events.
    internal List<EngineEvent> Recent(int max) {
        // Zero, negative or oversized max means everything held.
        if (max <= 0 || max > Capacity) max = Capacity;
        lock (gate) {
            int take = Math.Min(max, count);
            List<EngineEvent> result = new List<EngineEvent>(take);
            // Example: with next = 3, a full ring and take = 5, start is (3 - 5 + 500) % 500 =
            // 498, giving slots 498, 499, 0, 1, 2.
            int start = (next - take + Capacity) % Capacity;
            for (int i = 0; i < take; i++) result.Add(ring[(start + i) % Capacity]);
            return result;
        }
    }

    internal int Count {
        get { lock (gate) return count; }
    }

    internal void Clear() {
        lock (gate) {
            Array.Clear(ring, 0, ring.Length);
            next = 0;
            count = 0;
        }
    }
}
