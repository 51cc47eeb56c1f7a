/*
 * Gives client access to the stores and signals of an HD server. QualeliaHdInitializer registers
 * an assembly resolver once, before any server client type is touched. QualeliaHDStore wraps a
 * server store and maps its type onto QualeliaHDStoreType. QualeliaHDReader creates and
 * authenticates a client in its constructor, then Connect attaches it to a server.
 * SetTimeQueryParameters chooses a store and a time window. The channel list and info fields are
 * rebuilt lazily: connection and signal events set a dirty flag or an error string, and the next
 * channel or info query calls Load, which fails while a connection error is recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace qualelia.nordaVo
{
    using HD.Client;
    using HD.Common;
    using HD.Client.Interfaces;

    /// <summary>
    /// Holds process-wide state. Init registers the resolve handler on its first call only, inside
    /// a using block on the shared initLock object.
    /// </summary>
    class QualeliaHdInitializer
    {
        private static object initLock;
        internal static Assembly assembly;

        static QualeliaHdInitializer()
        {
            assembly = null;
            initLock = new object();
        }

        // Noinline forces this function not to be inlined
        // To avoid loading the HD-assemblies when nordaVo gets initialized.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            using (new Lock(initLock))
            {
                if (assembly == null)
                {
                    // The first caller's assembly is kept, and the non-null value marks
                    // initialization as done, so later calls skip the registration.
                    assembly = Assembly.GetCallingAssembly();
                    AppDomain.CurrentDomain.AssemblyResolve += HDDLLResolver.AssemblyResolveCallback;
                }
            }
        }
    }

    /// <summary>
    /// Wraps a server store for the public API. m_type is a boxed QualeliaHDStoreType, and it stays
    /// null for store types other than Time, Length and Event.
    /// </summary>
    public class QualeliaHDStore
    {
        internal qualelia.HD.Common.HdReaderStore m_hdStore;
        internal Enum m_type;

        internal QualeliaHDStore(qualelia.HD.Common.HdReaderStore store)
            : base()
        {
            m_hdStore = store;
            if (store.Type == HdStoreType.Time)
            {
                m_type = QualeliaHDStoreType.Time;
            }
            else if (store.Type == HdStoreType.Length)
            {
                m_type = QualeliaHDStoreType.Length;
            }
            else if (store.Type == HdStoreType.Event)
            {
                m_type = QualeliaHDStoreType.Event;
            }
        }

        /// <summary>
        /// All matches every server store type. Values of storeType not listed here match nothing.
        /// </summary>
        internal static bool MatchType(QualeliaHDStoreType storeType, HdStoreType Type)
        {
            switch (storeType)
            {
                case QualeliaHDStoreType.All:
                    return true;
                case QualeliaHDStoreType.Time:
                    return Type == HdStoreType.Time;
                case QualeliaHDStoreType.Length:
                    return Type == HdStoreType.Length;
                case QualeliaHDStoreType.Event:
                    return Type == HdStoreType.Event;
                default:
                    return false;
            }
        }

        public string StoreName
        {
            get
            {
                return m_hdStore.Id.StoreName;
            }
        }

        public Enum StoreType
        {
            get
            {
                return m_type;
            }
        }
    }

    /// <summary>
    /// Class to query a .qualeliaHD-file and it's associated .qualeliaHQ-file
    /// </summary>
    public partial class QualeliaHDReader : QualeliaReader, IDisposable
    {

        #region IDispose

        bool m_bDisposed = false;

        /// <summary>
        /// The event handlers are detached before the client is disposed, so no callback reaches
        /// this object afterwards. m_bDisposed makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_bDisposed)
            {
                if (m_hdReader != null)
                {
                    m_hdReader.SignalsUpdated -= OnSignalsUpdated;
                    m_hdReader.ConnectionChanged -= OnConnectionChanged;
                }
                if (m_hdReader != null)
                {
                    m_hdReader.Dispose();
                }

                m_bDisposed = true;
            }
        } //Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDispose

        #region private members

        /// <summary>
        /// While true, the next channel or info-field access calls Load. Init, OnSignalsUpdated and
        /// the end of Load are the places that change it.
        /// </summary>
        bool m_bDirty = false;
        SortedDictionary<string, QualeliaChannelReader> m_channelsIndexedOnName;
        List<QualeliaChannelReader> m_channelsIndexedOnID;
        /// <summary>
        /// Maps a module number to the position of its first channel in the ID-sorted list. It is
        /// valid only after the sort in Load.
        /// </summary>
        Dictionary<int, int> m_moduleFirstChannelIndex;
        Dictionary<string, string> m_infofields;
        string m_connectionError = null;

        internal string m_server = null;
        internal int m_portNumber;
        internal IHdReader m_hdReader = null;
        internal qualelia.HD.Common.HdReaderStore m_hdStore;
        internal string m_storeName;
        internal long m_startTime;
        internal long m_stopTime;
        internal long m_reqTimeBase;
        internal bool m_bRawMode;

        /// <summary>
        /// Leaves m_hdStore null when no store on the connected server has the remembered name. An
        /// exact, case-sensitive name comparison is used.
        /// </summary>
        void SetStoreFromStoreName()
        {
            m_hdStore = null;
            foreach (var item in m_hdReader.Stores)
            {
                if (item.Id.StoreName == m_storeName)
                {
                    m_hdStore = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Throws first if a connection error is recorded. It then rebuilds every channel and info
        /// index from scratch, so the results reflect the store's current signals.
        /// </summary>
        void Load()
        {
            // Server muss hier ansprechbar sein.
            CheckConnection();

            m_channelsIndexedOnID = new List<QualeliaChannelReader>();
            m_channelsIndexedOnName = new SortedDictionary<string, QualeliaChannelReader>();
            m_moduleFirstChannelIndex.Clear();
            m_infofields = new Dictionary<string, string>();

            QualeliaHDChannelReader newChannel;

            // m_reqTimeBase is in ticks of 100 ns. For example, 10,000,000 ticks are stored as clk
            // "1", which is one second.
            System.TimeSpan Dur = System.TimeSpan.FromTicks(m_reqTimeBase);
            m_infofields["clk"] = Dur.TotalSeconds.ToString(CultureInfo.InvariantCulture);

            // With no store selected, the reader ends up with empty channel lists and only the clk
            // info field, and it is marked clean.
            if (m_hdStore == null)
            {
                m_bDirty = false;
                return;
            }

            Dictionary<int, string> moduleIndexedONID = new Dictionary<int, string>();
            Dictionary<int, string> groupIndexedONID = new Dictionary<int, string>();

            for (int j = 0; j < m_hdStore.SignalCount; j++)
            {
                var signal = m_hdStore.SignalAt(j);
                if (signal.Type == LogicalType.TimeAnalog ||
                    signal.Type == LogicalType.TimeDigital ||
                    signal.Type == LogicalType.TimeText ||
                    signal.Type == LogicalType.TimeCamera)
                {
                    // Only time-based signal types become channels. Every non-text channel also
                    // gets a max and a min clone, so one analog signal adds three entries.
                    newChannel = new QualeliaHDChannelReader(this, signal);

                    QualeliaHDChannelReader min = null;
                    QualeliaHDChannelReader max = null;
                    bool isTextChannel = newChannel.Text;
                    if (!isTextChannel)
                    {
                        max = newChannel.CloneMax();
                        min = newChannel.CloneMin();
                    }

                    string name = newChannel.Name;

                    // When a name is already present, the name index keeps the earlier channel.
                    // The new channel and its clones are still appended to the ID list.
                    if (!m_channelsIndexedOnName.ContainsKey(name))
                    {
                        m_channelsIndexedOnName.Add(newChannel.Name, newChannel);
                        if (!isTextChannel)
                        {
                            m_channelsIndexedOnName.Add(max.Name, max);
                            m_channelsIndexedOnName.Add(min.Name, min);
                        }
                    }

                    m_channelsIndexedOnID.Add(newChannel);
                    if (!isTextChannel)
                    {
                        m_channelsIndexedOnID.Add(max);
                        m_channelsIndexedOnID.Add(min);
                    }

                    // get module name info
                    string[] mod = signal.GetInfoStrings("MOD");
                    // Only the first non-empty module name seen for each module number is kept.
                    if (mod != null && mod.Length > 0 && !string.IsNullOrEmpty(mod[0]))
                    {
                        int modnr = newChannel.GetID().ModuleNumber;
                        if (!moduleIndexedONID.ContainsKey(modnr))
                            moduleIndexedONID[modnr] = mod[0];
                    }

                    // get group name info
                    var grp = signal.GetInfoStrings("GRP");
                    var nr = signal.GetInfoInts("GRPOS");
                    // GRP and GRPOS are read as parallel arrays and used only when both have the
                    // same non-zero length. Each GRP entry must look like "id.name" with an
                    // integer id and a non-empty name; other entries are skipped.
                    if (grp != null && nr != null)
                    {
                        int count = grp.Length;
                        if (count == nr.Length && count > 0)
                        {
                            int i = 0;
                            for (i = 0; i < count; ++i)
                            {
                                string[] split = grp[i].Split('.');
                                int gid;
                                int group_nr;
                                if (split.Length != 2)
                                    continue;
                                if (!int.TryParse(split[0], out gid))
                                    continue;
                                if (string.IsNullOrEmpty(split[1]))
                                    continue;
                                // Example: GRP "3.Drives" with GRPOS 5 records group name "Drives"
                                // for id 3. It sets the channel's "group" field to "3" followed by
                                // 5, giving "35", because a string and an int are concatenated. A
                                // later valid entry overwrites the field.
                                group_nr = nr[i];
                                {
                                    // add group to channel infos
                                    {
                                        if (!groupIndexedONID.ContainsKey(gid))
                                            groupIndexedONID[gid] = split[1].Trim();
                                    }

                                    // add group info to channel
                                    newChannel.m_infoFields["group"] = split[0] + group_nr;
                                }
                            }
                        }
                    }

                    newChannel.m_infoFields["name"] = newChannel.Name;
                    newChannel.m_infoFields["unit"] = newChannel.Unit;
                    string comment1 = signal.Text != null ? signal.Text.Comment1 : "";
                    if (!string.IsNullOrEmpty(comment1))
                        newChannel.m_infoFields["$PDA_comment1"] = comment1;
                    string comment2 = signal.Text != null ? signal.Text.Comment2 : "";
                    if (!string.IsNullOrEmpty(comment2))
                        newChannel.m_infoFields["$PDA_comment2"] = comment2;
                }
            }

            // Sorting is required. QueryChannelByID binary-searches this list, and the module
            // index below assumes that channels of one module lie next to each other.
            m_channelsIndexedOnID.Sort(new ChannelComparerById());

            // Build index for faster access by module number
            {
                // Records the index wherever the module number changes. For example, modules 1, 1,
                // 2, 2, 2 give {1: 0, 2: 2}.
                int oldModuleNumber = -1;
                for (int i = 0; i < m_channelsIndexedOnID.Count; ++i)
                {
                    int moduleNumber = m_channelsIndexedOnID[i].GetID().ModuleNumber;
                    if (moduleNumber != oldModuleNumber)
                    {
                        oldModuleNumber = moduleNumber;
                        m_moduleFirstChannelIndex[moduleNumber] = i;
                    }
                }
            }


            // Module and group names become reader-level info fields keyed by number, such as
            // "Module_name_4".
            foreach (var kvp in moduleIndexedONID)
                m_infofields["Module_name_" + kvp.Key] = kvp.Value;
            foreach (var kvp in groupIndexedONID)
                m_infofields["Group_name_" + kvp.Key] = kvp.Value;
            m_bDirty = false;
        }

        /// <summary>
        /// Must not be inlined, so the server client assemblies load only after QualeliaHdInitializer
        /// has set up the resolve handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Init()
        {
            // The initializer must register the assembly resolver before the client factory below
            // is first used.
            QualeliaHdInitializer.Init();
            object loginInfo;

            m_hdReader = HdClient.CreateReader(HdUserType.PdaClient);
            // Authentication takes two steps. The first call with null yields login data, which
            // HdReaderAuthenticator.GetInfo converts and which is then passed to the second call.
            loginInfo = m_hdReader.Authenticate(null);
            loginInfo = HdReaderAuthenticator.GetInfo(loginInfo);
            m_hdReader.Authenticate(loginInfo);
            m_bDirty = true;

            m_hdReader.SignalsUpdated += OnSignalsUpdated;
            m_hdReader.ConnectionChanged += OnConnectionChanged;

            // The client is set to original numeric data, which is why m_bRawMode starts false.
            m_hdReader.ChannelManager.NumericDataMode = HdNumericDataMode.Original;
            m_bRawMode = false;
        }

        private void OnSignalsUpdated()
        {
            m_bDirty = true;
        }


        private void OnConnectionChanged()
        {
            // Clears the error on reconnect. A disconnect without a message is recorded as
            // "Disconnected", so CheckConnection still sees a non-null error.
            if (m_hdReader.IsConnected())
                m_connectionError = null;
            else
            {
                m_connectionError = m_hdReader.ConnectionError;
                if (String.IsNullOrEmpty(m_connectionError))
                    m_connectionError = "Disconnected";
            }
        }

        void ValidateTimeParams()
        {
            // Equal start and stop times are rejected as well, so the range is always positive
            // afterwards.
            if (m_startTime >= m_stopTime)
            {
                throw new ArgumentException("Stop time of the query range needs to be later than the start time");
            }
            if (m_reqTimeBase <= 0)
            {
                // set default value
                // the same as in qualeliaPDA
                double Factor = Math.Sqrt(40d);
                // The default time base is chosen so the range holds about 1e7 / √40 ≈ 1,581,139
                // samples. For example, one hour is 36,000,000,000 ticks, and 36e9 × 6.3246 × 1e-7
                // ≈ 22,768 ticks, or about 2.3 ms.
                m_reqTimeBase = (long)((double)(m_stopTime - m_startTime) * Factor * 1e-07);
            }
            else if (((double)(m_stopTime - m_startTime) / (double)(m_reqTimeBase)) > (1000000000d / Math.Sqrt(40d)))
            {
                // An explicit time base is limited to about 1e9 / √40 ≈ 158,113,883 samples over
                // the range.
                throw new ArgumentException("Requested time range too large for the requested time base");
            }
        }

        /// <summary>
        /// Exposes the same √40 factor that ValidateTimeParams uses.
        /// </summary>
        internal static double ReqTimeBaseFactor()
        {
            return Math.Sqrt(40d);
        }

        #endregion private members

        /// <summary>
        /// Thorws an exception if not connected to a server.
        /// </summary>
        internal void CheckConnection()
        {
            // The error comes from OnConnectionChanged, so every lazy Load fails once the
            // connection event has reported a loss.
            if (m_connectionError != null)
            {
                throw new Exception("Connection to HD-server lost: " + m_connectionError);
            }
        }

        /// <summary>
        /// Returns null for an unknown module, and otherwise a new list. The index lookup avoids
        /// scanning the whole list: it starts at the module's first channel and stops at the first
        /// channel of another module.
        /// </summary>
        internal List<QualeliaChannelReader> ChannelsOnModule(int moduleNumber)
        {
            if (m_bDirty)
                Load();

            int index;
            if(!m_moduleFirstChannelIndex.TryGetValue(moduleNumber, out index))
                return null;

            List<QualeliaChannelReader> ret = new List<QualeliaChannelReader>();
            int cnt = m_channelsIndexedOnID.Count;
            for (int i = index; i < cnt; ++i)
            {
                var curChan = m_channelsIndexedOnID[i];
                if (curChan.GetID().ModuleNumber != moduleNumber)
                    break;
                ret.Add(curChan);
            }

            return ret;
        }

#region API

        public QualeliaHDReader(string hdqFileName, string username, string password) : this()
        {
            // If opening fails, the client created by this() is disposed before the exception is
            // passed on, so no connection or event handler remains.
            try
            {
                Open(hdqFileName, username, password);
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        public QualeliaHDReader(string hdqFileName) : this()
        {
            string none = "";
            try
            {
                Open(hdqFileName, none, none);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

		/// <summary>
		/// Every public constructor goes through here, so the client exists and is authenticated
		/// before Connect or Open can use it.
		/// </summary>
		public QualeliaHDReader()
        {
            m_moduleFirstChannelIndex = new Dictionary<int, int>();
            Init();
        }

        public void Connect(string server, int portNumber, string username, string password)
        {
            // Only null is rejected here; an empty server name is passed on to the client.
            if (server == null)
                throw new ArgumentNullException("server is null or empty");
            // When V1 returns false, Connect throws before any field or credential is changed.
            if (!nordaVoAccessValidator.V1())
                throw new Exception("No license for qualeliaHD access.");


            // The previous store is dropped first. It is resolved again by name only after the new
            // connection succeeds, because store objects belong to a specific connection.
            m_hdStore = null;
            m_hdReader.UserLoginInfo.UserName = (username != null) ? username : "";
            m_hdReader.UserLoginInfo.Password = (password != null) ? password : "";
            m_portNumber = portNumber;
            m_server = server;
            // on error, ConnectionException will be raised
            m_hdReader.Connect(server, portNumber);
            // The lookup runs before the connection check below, so on a failed connection
            // m_hdStore may simply stay null.
            if (!string.IsNullOrEmpty(m_storeName))
                SetStoreFromStoreName();
            // Connect may return without throwing and still leave the client unconnected. In that
            // case the client's ConnectionError text becomes part of the exception.
            if (!m_hdReader.IsConnected())
            {
                throw new Exception(String.Format(
                    "Error connecting to {0}:{1}. Reason: {2}",
                    server,
                    portNumber,
                    m_hdReader.ConnectionError)
                );
            }
        } // Connect



        public void Connect(string server, int portNumber)
        {
            string none = "";
            Connect(server, portNumber, none, none);
        }

        /// <summary>
        /// Get a list of QualeliaHD-stores existing on the cannected HD-server.
        /// </summary>
        public IList<QualeliaHDStore> GetStores(QualeliaHDStoreType storeType)
        {
            // Each call wraps the matching stores in new QualeliaHDStore objects.
            List<QualeliaHDStore> ret = new List<QualeliaHDStore>();
            HdReaderStore item;

            foreach (var item1 in m_hdReader.Stores)
            {
                item = item1;
                if (QualeliaHDStore.MatchType(storeType, item.Type))
                {
                    ret.Add(new QualeliaHDStore(item));
                }
            }
            return ret;
        }
        public IList<QualeliaHDStore> GetStores() 
        {
            return GetStores(QualeliaHDStoreType.All);
        }

        /// <summary>
        /// Sets the parameters used to define the range, that will be queried.
        /// </summary>
        /// <param name="timeStore">Source data store.</param>
        /// <param name="start">Start time of time range.</param>
        /// <param name="stop">Stop time of time range.</param>
        /// <param name="requestedTimeBase">
        /// Requested time distance between two samples in the queried data.
        /// The actual timebase may be higher than the request time base.
        /// </param>
        public void SetTimeQueryParameters(QualeliaHDStore timeStore, DateTime start, DateTime stop, TimeSpan requestedTimeBase)
        {
            // Equals is used because m_type is a boxed Enum. It compares the boxed values, so a
            // store of any other type, including one whose type was never set, is rejected.
            if (!Equals(timeStore.m_type, QualeliaHDStoreType.Time))
            {
                throw new NotSupportedException("Currently only time based HD stores are supported.");
            }
            m_hdStore = timeStore.m_hdStore;
            m_storeName = timeStore.StoreName;
            // ToUniversalTime treats Local and Unspecified values as local time, so callers
            // passing UTC values should mark them as DateTimeKind.Utc.
            m_startTime = start.ToUniversalTime().Ticks;
            m_stopTime = stop.ToUniversalTime().Ticks;
            m_reqTimeBase = requestedTimeBase.Ticks;
            ValidateTimeParams();
        }

        /// <summary>
        /// Sets the parameters used to define the range, that will be queried.
        /// </summary>
        /// <param name="storeName">The name of the time store in the HD-file.</param>
        /// <param name="start">Start time of time range.</param>
        /// <param name="stop">Stop time of time range.</param>
        /// <param name="requestedTimeBase">
        /// Requested time distance between two samples in the queried data.
        /// The actual timebase may be higher than the request time base.
        /// </param>
        public void SetTimeQueryParameters(string storeName, DateTime start, DateTime stop, TimeSpan requestedTimeBase)
        {
            m_storeName = storeName;
            // When not connected, only the name is remembered, and Connect resolves the store
            // later.
            if (m_hdReader != null && m_hdReader.IsConnected())
                SetStoreFromStoreName();
            m_startTime = start.ToUniversalTime().Ticks;
            m_stopTime = stop.ToUniversalTime().Ticks;
            m_reqTimeBase = requestedTimeBase.Ticks;
            ValidateTimeParams();
        }

        public virtual void Open(string hdqFileName)
        {
            string none = "";
            Open(hdqFileName, none, none);
        }
        public virtual void Close()
        {
            // m_storeName is kept, so a later Connect selects the same store again.
            if (m_hdReader != null)
                m_hdReader.Disconnect();
            m_hdStore = null;
        }

        #region indices

        public virtual QualeliaChannelReader QueryChannelByID(ChannelID id)
        {
            if (id == null)
                throw new ArgumentNullException("");
            if (m_bDirty)
                Load();
            // A probe channel built from the ID is searched with the same comparer that Load
            // sorted with. A negative index means no channel has that ID.
            int index = m_channelsIndexedOnID.BinarySearch(new QualeliaHDChannelReader(id), new ChannelComparerById());
            if (index < 0)
                return null;
            return m_channelsIndexedOnID[index];
        }

        public virtual QualeliaChannelReader QueryChannelByName(string name)
        {
            QualeliaChannelReader channel = null;
            if (name == null)
                throw new ArgumentNullException("");
            if (m_bDirty)
                Load();
            channel = null;
            // An unknown name gives null rather than an exception. Duplicate names resolve to the
            // first channel loaded under that name.
            if (!m_channelsIndexedOnName.TryGetValue(name, out channel))
                return null;
            return channel;
        }

        #endregion indices

        #region public properties

        /// <summary>
        /// Time distance between two samples in the current query.
        /// The actual timebase may be higher than the the value returned by ReqTime.
        /// </summary>
        public TimeSpan ReqTime
        {
            get
            {
                return TimeSpan.FromTicks(m_reqTimeBase);
            }
        }

        public string StoreName
        {
            get
            {
                return m_storeName;
            }
        }

        public string ServerName
        {
            get
            {
                return m_server;
            }

        }

        public int PortNumber
        {
            get
            {
                return m_portNumber;
            }

        }

        public virtual bool RawMode
        {
            get
            {
                return m_bRawMode;
            }
        }

        public virtual IDictionary<string, string> InfoFields
        {
            get
            {
                if (m_bDirty)
                    Load();
                // Callers get a read-only view of the current dictionary. The next Load replaces
                // the dictionary, so an earlier view keeps the old fields.
                return new ReadOnlyDictionary<string, string>(m_infofields);
            }
        }

        public virtual IList<QualeliaChannelReader> Channels
        {
            get
            {
                if (m_bDirty)
                    Load();
                // A copy is returned, so callers may change it without affecting the ID order that
                // binary search relies on.
                return new List<QualeliaChannelReader>(m_channelsIndexedOnID);
            }
        }

        #endregion
#endregion
    }
} // Namespace
