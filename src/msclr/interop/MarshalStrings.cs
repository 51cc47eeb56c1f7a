using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    /// <summary>
    /// Holds a native ANSI string that is freed through the native release routine when this node
    /// is disposed.
    /// </summary>
    internal unsafe class AnsiStringContextNode : context_node_base, IDisposable
    {
        // Fields
        private sbyte* _ptr;

        // Methods
        private void disposeUnmanaged()
        {
            Module1.amn((void*)this._ptr);
        }

        #region IDisposable Members

        /// <summary>
        /// Frees any unmanaged resources held by this instance.
        /// </summary>
        protected  virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Module1.amn((void*)this._ptr);
            }
            else
            {
                disposeUnmanaged();
            }
        }
        /// <summary>
        /// Frees any unmanaged resources held by this instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Copies a managed string into a UTF-16 buffer on the native heap and hands its address to the
    /// caller.
    /// </summary>
    internal unsafe class WideStringContextNode : context_node_base, IDisposable
    {
        // Methods
        public WideStringContextNode(char** _to_object, string _from_object)
        {
            // The pointer written through _to_object stays valid only until this node is disposed.
            this._ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)this._ip.ToPointer();
        }

        private void disposeUnmanaged()
        {
            // A zero handle is skipped, and the handle is zeroed once freed, so disposing a node
            // again does nothing.
            if (this._ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this._ip);
                this._ip = IntPtr.Zero;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Frees any unmanaged resources held by this instance.
        /// </summary>
        protected  virtual void Dispose(bool disposing)
        {
            // Frees the buffer whether or not disposing is true, since it is unmanaged memory.
            disposeUnmanaged();
        }
        /// <summary>
        /// Frees any unmanaged resources held by this instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        // Fields
        private IntPtr _ip;

    }

    
}
