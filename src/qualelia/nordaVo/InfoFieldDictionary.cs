/*
 * Exposes a module's info fields and several plain result types. InfoFieldDictionary presents a
 * native header as an IDictionary of strings. Its count is read straight from the header, and
 * enumeration and the Keys and Values views each build new objects over the same header pointer.
 * Writability follows the file's AllowModifications value. QualeliaQDRMeasuringLocation and
 * QualeliaQDRModuleReader collect modules and channels in private collections that callers see
 * only through read-only wrappers, so the internal Add methods are the only way to grow them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using std;
using msclr.interop;

namespace qualelia.nordaVo
{
    unsafe partial class InfoFieldDictionary : System.Collections.Generic.IDictionary<String, String>
    {
        /// <summary>
        /// Both pointers are kept exactly as given, and every member reads through them on each
        /// call rather than caching any header data.
        /// </summary>
        CHeader* m_header;
        CQualeliaFile* m_file;

        internal InfoFieldDictionary(CQualeliaFile* file, CHeader* header)
        {
            m_header = header;
            m_file = file;
        }

        /// <summary>
        /// The entry count is the 32-bit int stored 8 bytes into the native header, read fresh on
        /// each access.
        /// </summary>
        public virtual int Count { get { return *(int*)(((byte*)m_header) + 8); } }


        public virtual Boolean IsReadOnly
        {
            // Reports read-only whenever the file's AllowModifications value is 0; any other value
            // counts as writable.
            get { return m_file->AllowModifications == 0; }
        }

        public virtual void Add(KeyValuePair<String, String> keyval)
        {
            // Forwards to the two-argument Add of this partial class, so both forms follow the
            // same rules.
            Add(keyval.Key, keyval.Value);
        }

        public virtual void Clear()
        {
            // Clearing is refused no matter what IsReadOnly reports.
            throw new System.NotSupportedException();
        }

        public virtual IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Each call returns a new enumerator over the header, so separate enumerations do not
            // share a position.
            return new InfoFieldEnumerator(m_header);
        }

        public virtual IEnumerator NonGenericGetEnumerator()
        {
            return new InfoFieldEnumerator(m_header);
        }

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.NonGenericGetEnumerator();
        }

        #endregion


        #region IDictionary Members

        public virtual ICollection<String> Keys
        {
            get
            {
                // Keys and Values share one collection type over the same header: the flag true
                // selects keys and false selects values, and a new view is built on each access.
                return new InfoFieldKeyOrValueCollection(m_header, true);
            }
        }

        public virtual ICollection<String> Values
        {
            get
            {
                return new InfoFieldKeyOrValueCollection(m_header, false);
            }
        }

        #endregion
    }


    public class QualeliaEmbeddedFileInfo
    {
        public String Filename;
        public UInt64 Offset;
        public UInt64 Size;
    }

    public class QualeliaShortFileInfo
    {
        public DateTime StartTime;
        public DateTime EndTime;

        public int ConfigId;

        public int UtcOffset;
        public bool UtcOffsetValid;

        public bool FileIsBusy;
        public bool PasswordProtected;
    }

    public class QualeliaQDRMeasuringLocation
    {
        QualeliaFileReader file = null;
        String name;
        int id;
        IDictionary<int, QualeliaModuleReader> modules;
        IDictionary<int, QualeliaModuleReader> readOnlyModules;

        public Int32 Id { get { return this.id; } }
        public String Name { get { return this.name; } }
        /// <summary>
        /// The icon index is the fixed value 265 for every measuring location.
        /// </summary>
        public Int32 IconIndex { get { return 265; } }

        public IDictionary<int, QualeliaModuleReader> Modules { get { return this.readOnlyModules; } }

        internal QualeliaQDRMeasuringLocation(QualeliaFileReader fileReader, Int32 id, String name)
        {
            file = fileReader;
            this.id = id;
            this.name = name;
            // A SortedDictionary keeps modules in ascending module-number order. readOnlyModules
            // wraps this same instance, so modules added later through AddModule show through
            // Modules, while callers trying to change Modules get System.Data.ReadOnlyException.
            this.modules = new SortedDictionary<int, QualeliaModuleReader>();
            readOnlyModules = new ReadOnlyDictionary<int, QualeliaModuleReader>(this.modules);
        }

        internal void AddModule(int modNr, QualeliaModuleReader mod)
        {
            // Adding a module number that is already present throws ArgumentException from the
            // SortedDictionary.
            this.modules.Add(modNr, mod);
        }
    }

    internal class QualeliaQDRModuleReader : QualeliaModuleReader
    {
        List<QualeliaChannelReader> m_channels;
        System.Collections.ObjectModel.ReadOnlyCollection<QualeliaChannelReader> m_roChannels;

        /// <summary>
        /// Passes 13 as the icon index to the base constructor; channels start empty and are added
        /// through AddChannel.
        /// </summary>
        public QualeliaQDRModuleReader(QualeliaReader reader, int module, string name, FileClosedSignaller fileClosed)
            : base(reader, module, name, 13)
        {
            this.m_channels = new List<QualeliaChannelReader>();
            m_roChannels = new System.Collections.ObjectModel.ReadOnlyCollection<QualeliaChannelReader>(this.m_channels);
        }

        /// <summary>
        /// Copies the base module fields from src but starts with its own empty channel list.
        /// </summary>
        public QualeliaQDRModuleReader(QualeliaModuleReader src)
            : base(src)
        {
            this.m_channels = new List<QualeliaChannelReader>();
            m_roChannels = new System.Collections.ObjectModel.ReadOnlyCollection<QualeliaChannelReader>(this.m_channels);
        }

        /// <summary>
        /// The read-only wrapper views m_channels directly, so channels added later through
        /// AddChannel appear in it.
        /// </summary>
        public override IList<QualeliaChannelReader> Channels { get { return this.m_roChannels; } }

        internal void AddChannel(QualeliaChannelReader channel)
        {
            this.m_channels.Add(channel);
        }
    }
}
