/*
 * Describes one module of a file, together with helper types its readers share. A
 * QualeliaModuleReader can be built from fixed name and icon values with an in-memory info-field
 * dictionary, copied from another reader, or built from an open QualeliaFileReader, whose info
 * fields are read live from the module's native header. Channels are looked up through the owning
 * reader's type. ReadOnlyDictionary wraps another dictionary and rejects changes, its subclass
 * lowercases lookup keys, FileClosedSignaller is a shared flag checked before native reads, and
 * Lock holds a Monitor for a using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace qualelia.nordaVo
{
    public class QualeliaModuleReader
    {
        /// <summary>
        /// Null for readers built from fixed values; such readers answer InfoFields from
        /// m_infofields and never read native data.
        /// </summary>
        internal unsafe CQualeliaFile* m_file;
        internal int m_module;
        internal int m_icon;
        internal string m_name;
        internal QualeliaReader m_reader;
        internal FileClosedSignaller m_bFileClosed;
        /// <summary>
        /// When this is set, InfoFields returns it and skips the native lookup. Only the file-based
        /// constructor leaves it null.
        /// </summary>
        internal IDictionary<String, String> m_infofields = null;

        unsafe internal QualeliaModuleReader(QualeliaReader reader, int module, string name, int iconIndexed)
        {
            m_reader = reader;
            // m_bFileClosed is left null here; InfoFields never reaches it, because m_infofields
            // is set below.
            m_file = null;
            m_icon = iconIndexed;
            m_name = name;
            m_module = module;
            Dictionary<String, String> infos = new Dictionary<String, String>();
            // The icon index is stored as decimal text, so icon 13 gives "13". Keys are written in
            // lowercase because the wrapping dictionary lowercases only the lookup key.
            infos.Add("imageindex", "" + m_icon);
            infos.Add("name", m_name);
            m_infofields = new ReadOnlyCaseInsensitiveStringDictionary<String>(infos);
        }

        unsafe internal QualeliaModuleReader(QualeliaModuleReader src)
        {
            // The closed signaller and the info-field dictionary are shared with src, not copied,
            // so both readers see the same closed state.
            m_bFileClosed = src.m_bFileClosed;
            m_reader = src.m_reader;
            m_file = src.m_file;
            m_name = src.m_name;
            m_module = src.m_module;
            m_icon = src.m_icon;
            m_infofields = src.m_infofields;
        }

        /// <summary>
        /// Builds the reader of a module of an open file; name and icon index come from the
        /// module header's "name" and "imageindex" fields.
        /// </summary>
        unsafe internal QualeliaModuleReader(QualeliaFileReader reader, int module)
        {
            m_reader = reader;
            // m_file and m_bFileClosed must be set before InfoFields is read below, since that
            // getter checks the flag and then looks the header up in m_file.
            m_file = reader.m_file;
            m_bFileClosed = reader.m_bFileClosed;
            m_module = module;
            // m_infofields is still null here, so this reads the live header dictionary from the
            // file.
            IDictionary<String, String> infos = InfoFields;
            string icon;
            // A missing "name" field leaves m_name null. For "imageindex", text such as "7" gives
            // 7, unparsable text makes TryParse store 0, and a missing field leaves the default of
            // 0.
            infos.TryGetValue("name", out m_name);
            if (infos.TryGetValue("imageindex", out icon))
                int.TryParse(icon, out m_icon);
        }

        public virtual unsafe IDictionary<String, String> InfoFields
        {
            get
            {
                if (m_infofields != null)
                    return m_infofields;
                // Once the shared flag says the file is closed, this throws. Otherwise each call
                // builds a new InfoFieldDictionary over the header that Module1.acp finds for this
                // module number.
                if (m_bFileClosed.fileClosed)
                    throw new InvalidOperationException("File not opened");

                return new InfoFieldDictionary(m_file, Module1.acp(m_file, m_module));
            }
        }

        public virtual IList<QualeliaChannelReader> Channels
        {
            get
            {

                QualeliaFileReader fileReader;
                QualeliaHDReader hdReader;

                // The channel list depends on the reader kind: file and HD readers each return
                // their channels for this module number, and any other reader kind gives null.
                fileReader = m_reader as QualeliaFileReader;

                if (fileReader != null)
                    return fileReader.ChannelsOnModule(m_module);
                else
                {
                    hdReader = m_reader as QualeliaHDReader;
                    if (hdReader != null)
                        return hdReader.ChannelsOnModule(m_module);
                    else
                        return null;
                }
            }
        }

        public virtual int ModuleNumber { get { return m_module; } }

        public virtual int IconIndex { get { return m_icon; } }

        public virtual String Name { get { return m_name; } }
    }


    internal class ReadOnlyDictionary<KeyType, ValueType> : IDictionary<KeyType, ValueType>
    {
        /// <summary>
        /// The wrapped dictionary is held by reference, not copied, so later changes to it show
        /// through this view.
        /// </summary>
        protected IDictionary<KeyType, ValueType> m_data;

        public virtual int Count { get { return this.m_data.Count; } }

        public virtual Boolean IsReadOnly { get { return true; } }

        public virtual ValueType this[KeyType key]
        {
            // Geef de value bij een key
            get { return this.m_data[key]; }

            // Nope, readonly
            set { throw new System.Data.ReadOnlyException(); }
        }

        public virtual ICollection<KeyType> Keys
        {
            get { return this.m_data.Keys; }
        }
        public virtual ICollection<ValueType> Values
        {
            get { return this.m_data.Values; }
        }

        public ReadOnlyDictionary(IDictionary<KeyType, ValueType> data)
        {
            m_data = data;
        }
        /// <summary>
        /// Wraps a new empty Dictionary, giving a dictionary that stays empty.
        /// </summary>
        public ReadOnlyDictionary()
        {
            m_data = new Dictionary<KeyType, ValueType>();
        }

        public virtual Boolean ContainsKey(KeyType key)
        {
            return this.m_data.ContainsKey(key);
        }
        public virtual Boolean TryGetValue(KeyType key, out ValueType value)
        {
            return this.m_data.TryGetValue(key, out value);
        }
        public virtual void Add(KeyType key, ValueType value)
        {
            throw new System.Data.ReadOnlyException();
        }
        public virtual void Add(KeyValuePair<KeyType, ValueType> keyval)
        {
            throw new System.Data.ReadOnlyException();
        }
        public virtual Boolean Remove(KeyType key)
        {
            throw new System.Data.ReadOnlyException();
        }
        public virtual Boolean Remove(KeyValuePair<KeyType, ValueType> keyval)
        {
            throw new System.Data.ReadOnlyException();
        }
        public virtual Boolean Contains(KeyValuePair<KeyType, ValueType> keyval)
        {
            return this.m_data.Contains(keyval);
        }
        public virtual void Clear()
        {
            throw new System.Data.ReadOnlyException();
        }

        public virtual void CopyTo(KeyValuePair<KeyType, ValueType>[] target, int index)
        {
            this.m_data.CopyTo(target, index);
        }

        public virtual IEnumerator<KeyValuePair<KeyType, ValueType>> GetEnumerator()
        {
            return this.m_data.GetEnumerator();
        }

        public virtual System.Collections.IEnumerator NonGenericGetEnumerator()
        {
            return this.m_data.GetEnumerator();
        }

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.NonGenericGetEnumerator();
        }

        #endregion
    }

    internal class ReadOnlyCaseInsensitiveStringDictionary<ValueType> : ReadOnlyDictionary<String, ValueType>
    {
        /// <summary>
        /// Only the lookup key is lowercased, so entries stored with uppercase letters can never be
        /// found. With "name" stored, "Name" and "NAME" both find it, but a stored "Name" is
        /// unreachable. A null key throws NullReferenceException from ToLower, and Contains and
        /// enumeration still use the stored keys unchanged.
        /// </summary>
        public override ValueType this[String key]
        {
            // Geef de value bij een key
            get { return this.m_data[key.ToLower()]; }

            // Nope, readonly
            set { throw new System.Data.ReadOnlyException(); }
        }

        public ReadOnlyCaseInsensitiveStringDictionary(IDictionary<String, ValueType> data)
            : base(data)
        {
        }

        public override Boolean ContainsKey(String key)
        {
            return this.m_data.ContainsKey(key.ToLower());
        }

        public override Boolean TryGetValue(String key, out ValueType value)
        {
            return this.m_data.TryGetValue(key.ToLower(), out value);
        }
    }

    internal class CTimeOperations
    {
    }

    internal class FileClosedSignaller
    {
        /// <summary>
        /// A mutable flag held by reference. Readers built from one file reader, and their copies,
        /// share the same instance, so setting it once marks all of them closed.
        /// </summary>
        public Boolean fileClosed;
        public FileClosedSignaller(Boolean closed)
        {
            fileClosed = closed;
        }
    }

    internal class Lock : IDisposable
    {
        private Object m_pObject;

        /// <summary>
        /// Enters the monitor at construction and exits it in Dispose, so a using block holds the
        /// lock for exactly its body. Dispose must run on the thread that created the Lock, or
        /// Monitor.Exit throws SynchronizationLockException.
        /// </summary>
        public Lock(Object pObject)
        {
            m_pObject = pObject;
            System.Threading.Monitor.Enter(m_pObject);
        }

        #region IDisposable Members

        protected virtual void Dispose(System.Boolean disposing)
        {
            if (disposing)
            {
                System.Threading.Monitor.Exit(m_pObject);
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
