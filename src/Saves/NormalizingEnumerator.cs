using System.Collections;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib.Saves
{
    /// <summary>
    /// Normalizes save states as the game walks them.
    /// <para>
    /// Wraps the game's enumerator over save states. A state is handed to
    /// <see cref="SaveGuard.OnRead"/> once, when the enumerator reaches it, and it is handled again
    /// if the same enumerator is reused from the start after <c>Reset</c>.
    /// </para>
    /// <para>
    /// <c>Dispose</c> delegates to the inner enumerator.
    /// </para>
    /// </summary>
    internal sealed class NormalizingEnumerator : IEnumerator<SulfurSaveState>
    {
        private readonly IEnumerator<SulfurSaveState> _inner;
        private readonly int _slot;
        private readonly bool _backup;
        private SulfurSaveState? _handled;

        internal NormalizingEnumerator(IEnumerator<SulfurSaveState> inner, int slot, bool backup)
        {
            _inner = inner;
            _slot = slot;
            _backup = backup;
        }

        public SulfurSaveState? Current { get; private set; }

        object? IEnumerator.Current => Current;

        /// <summary>
        /// Only the last handled state is remembered. The same instance yielded twice in a row is
        /// handled once, but one that reappears after another state is handled again. Null states
        /// are passed on without handling.
        /// </summary>
        public bool MoveNext()
        {
            if (!_inner.MoveNext())
                return false;
            SulfurSaveState? state = _inner.Current;
            if (state != null && state != _handled)
            {
                _handled = state;
                SaveGuard.OnRead(state, _slot, _backup);
            }
            Current = state;
            return true;
        }

        /// <summary>
        /// Clearing _handled lets the first state after Reset be handled again.
        /// </summary>
        public void Reset()
        {
            _inner.Reset();
            _handled = null;
            Current = null;
        }

        public void Dispose() => _inner.Dispose();
    }
}
