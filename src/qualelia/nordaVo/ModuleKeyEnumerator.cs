/*
 * Enumerates the module numbers of an open file by walking the same native module list as
 * ModuleEnumerator, whose head pointer is at byte offset 136 of the native file. A separately
 * allocated pointer-sized iterator is created by the first MoveNext, moved on by Module1.aea, and
 * freed by Dispose. Enumeration ends when the iterator returns to the head.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using std;

namespace qualelia.nordaVo
{
    unsafe partial class ModuleKeyEnumerator : IEnumerator<Int32>
    {
        /// <summary>
        /// Native pointer-sized iterator into the module list; null until MoveNext or Reset allocates it.
        /// </summary>
        dx* pIt;


        QualeliaFileReader m_reader;

        internal ModuleKeyEnumerator(QualeliaFileReader reader)
        {
            pIt = null;
            m_reader = reader;
        }

        void disposeManaged()
        {
            // The iterator is freed with the size that was passed to Module1.@new; before any
            // MoveNext or Reset there is nothing to free.
            if (pIt != null)
                Module1.delete((void*)pIt, (uint)sizeof(void*));
        }


        public virtual Boolean MoveNext()
        {
            if (pIt == null)
            {
                // On the first call, allocate the iterator and point it at the head's first link.
                // Enumeration ends at once when that link is the head itself.
                pIt = (dx*)Module1.@new((uint)sizeof(void*));
                if (pIt != null)
                {
                    fn** p = *(fn***)(((byte*)m_reader.m_file) + 136);
                    *(fn**)pIt = *p;
                }
                else
                    pIt = null;
            }
            else
            {
                Module1.aea((ge*)pIt);
            }

            // Returns true while the iterator stands on a module; reaching the head pointer again
            // means the list is exhausted.
            return !(*(fn***)pIt == *(fn***)(((byte*)m_reader.m_file) + 136));
        }


        #region IEnumerator<Int32> Members

        /// <summary>
        /// Replaces any iterator with a new one on the list head, before the first module, as
        /// IEnumerator.Reset does.
        /// </summary>
        public virtual void Reset()
        {
            if (pIt != null)
                Module1.delete((void*)pIt, (uint)sizeof(void*));

            pIt = (dx*)Module1.@new((uint)sizeof(void*));
            if (pIt != null)
            {
                // The head pointer itself is stored, not its first link, so the next MoveNext has
                // to go through Module1.aea to reach the first module.
                fn** p = *(fn***)(((byte*)m_reader.m_file) + 136);
                *(fn**)pIt = (fn*)p;
            }
            else
                pIt = null;
        }
        #endregion
        #region IDisposable Members

        protected virtual void Dispose(System.Boolean disposing)
        {
            if (disposing)
            {
                this.disposeManaged();
            }
        }


        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
