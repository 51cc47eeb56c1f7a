using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Xml.XPath;

namespace qualelia.nordaVo
{
    /// <summary>
    /// Class for read/writing qualelia measurement(.dat) files
    /// </summary>
    public partial class QualeliaFileReader : QualeliaReader, IDisposable
    {
        /// <summary>
        /// Has dispose already been run?
        /// </summary>
        private bool m_bDisposed = false;

        /// <summary>
        /// pointer to the unmanaged QualeliaFile object in memory
        /// </summary>
        unsafe internal CQualeliaFile* m_file;

        internal FileClosedSignaller m_bFileClosed;

        internal int m_lastIndex = 0;

        /// <summary>
        /// opens a (non-updatable) qualelia file
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="password">encryption password</param>
        public void Open(string fileName, string password)
        {
            Open(fileName, password, false);
        }

        /// <summary>
        /// open an (non-updatable) qualelia file. 
        /// Assumes no encryption
        /// </summary>
        /// <param name="fileName">file name</param>
        public virtual void Open(string fileName)
        {
            Open(fileName, null, false);
        }

        /// <summary>
        /// Gets a measuring location with a certain id
        /// </summary>
        /// <param name="mlIndex">id of measuring location</param>
        /// <param name="mls">list of known measuring locations</param>
        /// <returns></returns>
        QualeliaQDRMeasuringLocation GetMeasuringLocation(int mlIndex, List<QualeliaQDRMeasuringLocation> mls)
        {
            // This is a fast path that assumes ids are laid out as ten times the list position.
            // When the guess misses, it falls back to a linear scan and returns null if no id
            // matches.
            int guess = mlIndex / 10;
            if (guess < mls.Count && mls[guess].Id == mlIndex)
                return mls[guess];
            foreach (var ml in mls) 
            {
                if (ml.Id == mlIndex)
                    return ml;
            }
            return null;
        }


        /// <summary>
        /// Gets all the qualelia channels for a module
        /// </summary>
        /// <param name="moduleNumber">module number</param>
        /// <returns></returns>
        internal IList<QualeliaChannelReader> ChannelsOnModule(int moduleNumber)
        {

            return new FileChannelForModuleList(this, moduleNumber);
        }

        /// <summary>
        /// Gets the qualelia file format version (from the file)
        /// </summary>
        /// <returns></returns>
        internal int GetFileVersion()
        {
            unsafe { return m_file->m_header.m_fileFormatVersion; }
        }


        /// <summary>
        /// Cleans up unmanaged resources. Called internally
        /// </summary>
        private void CleanUp()
        {
            // The guard makes cleanup run at most once, so repeated Dispose calls are harmless.
            if (!m_bDisposed)
            {
                CleanupUnmanaged();
                m_bDisposed = true;
            }
        }

        /// <summary>
        /// Open an (updatable) qualelia file 
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="password">password for encrypted files; may be null</param>
        public void OpenForUpdate(string fileName, string password)
        {
            Open(fileName, password, true);
        }

        /// <summary>
        /// open an (updatable) qualelia file. Assumes no encryption
        /// </summary>
        /// <param name="fileName">file name</param>
        public void OpenForUpdate(string fileName)
        {
            Open(fileName, null, true);
        }


        /// <summary>
        /// the information fields as a dictionary mapping field name to field value
        /// </summary>
        public virtual IDictionary<string, string> InfoFields
        {
            get
            {
                // The info fields wrap the native header directly and are not a copy, so they are
                // only usable while the file stays open.
                if (m_bFileClosed.fileClosed)
                    throw new InvalidOperationException("File not opened");

                unsafe
                {
                    var file = m_file;
                    return new InfoFieldDictionary(file, &file->m_header);   
                }
            }
        }

        /// <summary>
        /// start time for the measurement
        /// </summary>
        public virtual DateTime StartTime 
        { 
            get
            {
                if (m_bFileClosed.fileClosed)
                    throw new InvalidOperationException("File not opened");
                unsafe 
                { 
                    // The header value is used as a tick count, in 100 ns units since 0001-01-01.
                    // It is read as local time, and an out-of-range value throws
                    // ArgumentOutOfRangeException.
                    var date = new DateTime(m_file->m_header.m_startTime, DateTimeKind.Local);
                
                    return date;
                }
            }
        }
            
        /// <summary>
        /// end time for the measurement
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                if (m_bFileClosed.fileClosed)
                    throw new InvalidOperationException("File not opened");
                unsafe
                {
                    var date = new DateTime(m_file->m_header.m_endTime, DateTimeKind.Local);

                    return date;
                }
            }
        }

        /// <summary>
        /// Sets raw mode for the qualelia file. 
        /// </summary>
        public virtual bool RawMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Unlike the time properties, RawMode and PreLoad do not check whether the file is
                // open before dereferencing the native pointer.
                unsafe { return m_file->m_bRawMode; }
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                unsafe { m_file->m_bRawMode = value; }
            }
        }

        /// <summary>
        /// If set the data will be preloaded instead of streamed.
        /// This means that the HasChangedSince() will work incorrectly,
        /// and also that not the data is reloaded but the cached data.
        /// </summary>
        public bool PreLoad
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                unsafe { return m_file->m_bPreLoad; }
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                unsafe { m_file->m_bPreLoad = value; }
            }
        }

        /// <summary>
        /// a list of the qualelia channels read from the file
        /// </summary>
        public virtual IList<QualeliaChannelReader> Channels
        {
            get
            {
                // Each access returns a new view over this reader. Callers should cache the result
                // rather than read it repeatedly.
                return new FileChannelList(this);
            }
        }

        /// <summary>
        /// a list of the qualelia modules in file
        /// </summary>
        public virtual IDictionary<int, QualeliaModuleReader> Modules
        {
            get
            {
                return new FileModuleDict(this);
            }
        }

        /// <summary>
        /// Cleans un managed resources. Descendants should override this
        /// if they also manage other resources
        /// </summary>
        /// <param name="disposing">An indication if Dispose is called or the Finalizer</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {            
                if(disposing)
                {
                    // Dispose managed resources
                    CleanUp();
                    
                }
                else
                {
                    // The finalizer path calls the native cleanup without the disposed guard or
                    // setting the flag. Dispose suppresses finalization so this path does not run
                    // after CleanUp.
                    CleanupUnmanaged();
                } 
        }

        /// <summary>
        /// Dispose the object to clean up it's memory, closes file, etc.
        /// </summary>
        public void Dispose()
        {
            // Invoke the shared cleanup logic,
            // passing true to indicate explicit disposal 
            Dispose(true);

            // Take yourself off of the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time
            GC.SuppressFinalize(this);
        }

        
    }
}
