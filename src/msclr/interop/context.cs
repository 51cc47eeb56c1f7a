using System;
using System.Collections.Generic;

namespace msclr.interop
{
    internal class context_node_base
    {
        // support for inline context
        public static bool _Needs_Context = true;

        public context_node_base()
        {
        }
    }

    //
    //! This is a class to represent a context to operate in. Holds ownership of created objects -> cleans up memory
    //  when out of scope
    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Objects listed here are disposed in insertion order when the context is disposed;
        /// objects that are not IDisposable are skipped.
        /// </summary>
        internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

        public marshal_context()
        {
        }

        private void CleanUp()
        {
            // sweep the context and do the cleanup
            LinkedList<Object>.Enumerator i = _clean_up_list.GetEnumerator();
            while (i.MoveNext())
            {
                IDisposable obj = i.Current as IDisposable;
                if (obj != null)
                    obj.Dispose();
            }
        }

        /// <summary>
        /// Cleanup runs only on an explicit Dispose; there is no finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public class ContextNode
        {
            public ContextNode()
            {
            }
        }
    }
}
