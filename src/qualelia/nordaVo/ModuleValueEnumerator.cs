/*
 * Yields the module readers of an open file by walking the native module list whose head pointer
 * lies at byte offset 136 of the native file. MoveNext allocates a pointer-sized iterator on first
 * use and advances it with Module1.aea after that. Both Current properties go through
 * CurrentCommon, which works from that iterator, and the iterator lives until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using std;

namespace qualelia.nordaVo
{
    unsafe partial class ModuleValueEnumerator : IEnumerator<QualeliaModuleReader>
    {
        /// <summary>
        /// Native pointer-sized iterator into the module list; it is freed only by Dispose or replaced by
        /// Reset.
        /// </summary>
        dx* pIt;

        QualeliaFileReader m_reader;


        internal ModuleValueEnumerator(QualeliaFileReader reader)
        {
            pIt = null;
            m_reader = reader;
        }

        void disposeManaged()
        {
            if (pIt != null)
                Module1.delete((void*)pIt, (uint)sizeof(void*));
        }


        public virtual Boolean MoveNext()
        {
            if (pIt == null)
            {
                // Because allocation is lazy, an enumerator that is never started holds no native
                // memory. The iterator begins on the node the head's first link points to.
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

            // The end is decided by comparing against the head pointer, which is re-read from the
            // file on each call; coming back to the head returns false.
            return !(*(fn***)pIt == *(fn***)(((byte*)m_reader.m_file) + 136));
        }


        #region IEnumerator<QualeliaModuleReader> Members

        public virtual QualeliaModuleReader Current
        {
            // Reads through CurrentCommon; call it only after MoveNext has returned true.
            get { return CurrentCommon(); }
        }

        #endregion


        #region IEnumerator Members

        Object System.Collections.IEnumerator.Current
        {
            get { return CurrentCommon(); }
        }


        /// <summary>
        /// After Reset, the iterator stands on the list head, before the first module, so
        /// MoveNext must come first.
        /// </summary>
        public virtual void Reset()
        {
            if (pIt != null)
                Module1.delete((void*)pIt, (uint)sizeof(void*));

            pIt = (dx*)Module1.@new((uint)sizeof(void*));
            if (pIt != null)
            {
                // If allocation fails, pIt stays null, and the next MoveNext starts over just as
                // on a fresh enumerator.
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
