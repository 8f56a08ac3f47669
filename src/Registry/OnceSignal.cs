using System;
using System.Collections.Generic;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // The event rule ("call immediately if it already happened; never miss, never twice"): before the raise, add
    // and remove maintain a waiting list; at the single raise the waiting handlers run exactly once and the list is
    // released; after it, every new add calls immediately. A handler that throws is reported to the error callback;
    // the list is released before any handler runs.
    internal sealed class OnceSignal
    {
        private readonly Action<Exception> _onHandlerError;
        private List<Action> _waiting = new List<Action>();

        internal OnceSignal(Action<Exception> onHandlerError)
        {
            _onHandlerError = onHandlerError;
        }

        internal bool Raised { get; private set; }

        // Duplicate adds park the handler once per add; removing one instance removes one registration.
        internal void Add(Action handler)
        {
            // A null handler is ignored both before and after the raise.
            if (handler == null) { return; }
            if (Raised)
            {
                // After the raise, the handler runs synchronously on the caller of Add.
                Call(handler);
                return;
            }
            _waiting.Add(handler);
        }

        internal void Remove(Action handler)
        {
            // After the raise the list is null, so Remove does nothing.
            if (handler == null || Raised) { return; }
            // Delegates compare by target and method. The most recent matching registration is
            // removed.
            int index = _waiting.LastIndexOf(handler);
            if (index >= 0)
            {
                _waiting.RemoveAt(index);
            }
        }

        // A signal runs once: the waiting handlers are called and the list is released. A second Raise does nothing.
        internal void Raise()
        {
            if (Raised) { return; }
            // The flag and the detached list are set before any handler runs. A handler that calls
            // Add runs its new handler at once, Remove and Raise do nothing, and the loop never
            // sees a change.
            Raised = true;
            List<Action> waiting = _waiting;
            _waiting = null;
            foreach (Action handler in waiting)
            {
                Call(handler);
            }
        }

        private void Call(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                // If this callback throws, the exception leaves Raise and the remaining handlers
                // do not run.
                _onHandlerError(ex);
            }
        }
    }
}
