/*
 * Attaches a small mutable record to each save state instance through a ConditionalWeakTable, so a
 * record goes away with its state and never keeps the state alive. Set overwrites the status and
 * reason but keeps the blocked-write count and the alert flag. CountBlockedWrite and MarkAlerted
 * create a record on demand, while TryGet and WasAlerted only read.
 */
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// What the library decided about each save instance, keyed by object identity, independent of
    /// the game's own <c>loadResult</c> field and of <c>Equals</c>.
    /// </summary>
    internal static class SaveStateTracker
    {
        private static readonly ConditionalWeakTable<SulfurSaveState, Entry> States = new ConditionalWeakTable<SulfurSaveState, Entry>();

        private sealed class Entry
        {
            internal SaveStateStatus Status;

            internal string? Reason;

            internal int BlockedWrites;

            internal bool Alerted;
        }

        internal static void Set(SulfurSaveState state, SaveStateStatus status, string? reason = null)
        {
            Entry entry = States.GetOrCreateValue(state);
            entry.Status = status;
            entry.Reason = reason;
        }

        internal static bool TryGet(SulfurSaveState state, out SaveStateStatus status, out string? reason)
        {
            if (States.TryGetValue(state, out Entry? entry))
            {
                status = entry.Status;
                reason = entry.Reason;
                return true;
            }

            // On a miss the status is reported as PassedThrough and the method returns false, so
            // callers must check the return value, as AllowWrite does.
            status = SaveStateStatus.PassedThrough;
            reason = null;
            return false;
        }

        internal static int CountBlockedWrite(SulfurSaveState state)
        {
            Entry entry = States.GetOrCreateValue(state);
            // The count is incremented before it is returned, so the first refusal yields 1.
            return ++entry.BlockedWrites;
        }

        internal static bool WasAlerted(SulfurSaveState state) => States.TryGetValue(state, out Entry? entry) && entry.Alerted;

        internal static void MarkAlerted(SulfurSaveState state)
        {
            States.GetOrCreateValue(state).Alerted = true;
        }
    }
}
