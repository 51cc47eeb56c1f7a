/*
 * Resolves the HD client assemblies from this library's own folder, reads .hdq query files into a
 * query range and a server connection, and exposes each HD signal as a channel of equidistant time
 * data. Open parses the key:value lines, sets the query range on the reader, then connects. Each
 * channel reader, and its "max" and "min" clones, share one signal and differ only in the id tag.
 * The tag decides which aggregate a QualeliaHDNumericQuerier asks for. A one-shot query uses a
 * querier that is disposed at once, while an incremental read keeps one querier in m_incQuerier
 * from InitIncrementalRead until StopIncrementalRead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using qualelia.HD.Common;

namespace qualelia.nordaVo
{
    public enum QualeliaHDStoreType
    {
        All,
        Time,
        Length,
        Event
    }

    /// <summary>
    /// Finds the HD client assemblies (qualelia.HD.*) in the folder of this library.
    /// </summary>
    static class HDDLLResolver
    {
        internal static Assembly AssemblyResolveCallback(object sender, ResolveEventArgs args)
        {
            // The simple name is taken from the full display name, so "qualelia.HD.Client,
            // Version=..." becomes "qualelia.HD.Client" and is looked up as qualelia.HD.Client.dll
            // next to this assembly.
            string name = new AssemblyName(args.Name).Name;
            string path = Path.Combine(Path.GetDirectoryName(typeof(HDDLLResolver).Assembly.Location), name + ".dll");
            // Returning null for other names, or for a missing file, leaves resolution to fail as
            // it would without this handler; the prefix check is case-sensitive.
            if (!name.StartsWith("qualelia.HD.") || !File.Exists(path))
                return null;
            return Assembly.LoadFrom(path);
        }
    }

    public partial class QualeliaHDReader
    {
        /// <summary>
        /// Opens a .hdq file: key:value lines server, port, store, starttime, stoptime and an
        /// optional timebase in seconds. It sets the query range, then connects.
        /// </summary>
        public virtual void Open(string hdqFileName, string username, string password)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(hdqFileName))
            {
                int colon = line.IndexOf(':');
                // Blank or whitespace-only lines are skipped before the colon check, so they never
                // raise the format error.
                if (line.Trim().Length == 0)
                    continue;
                if (colon < 0)
                    throw new FormatException(hdqFileName + ": no key:value line: " + line);
                // The split is at the first colon only, so "starttime: 12:00:00" gives key
                // "starttime" and value "12:00:00"; a repeated key keeps its last value, and keys
                // are case-sensitive.
                fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string timeBase;
            // A missing store, starttime or stoptime throws before any connection is made; without
            // a timebase the requested base is zero, and "timebase: 0.5" gives 500 ms.
            SetTimeQueryParameters(HdqField(fields, hdqFileName, "store"),
                QualeliaFileReader.ParseTime(HdqField(fields, hdqFileName, "starttime")),
                QualeliaFileReader.ParseTime(HdqField(fields, hdqFileName, "stoptime")),
                fields.TryGetValue("timebase", out timeBase) ? TimeSpan.FromSeconds(QualeliaFileReader.ParseDouble(timeBase)) : TimeSpan.Zero);
            // The port is parsed with the invariant culture, and a missing server or port throws
            // only after the query range has already been set.
            Connect(HdqField(fields, hdqFileName, "server"), int.Parse(HdqField(fields, hdqFileName, "port"), CultureInfo.InvariantCulture), username, password);
        }

        static string HdqField(Dictionary<string, string> fields, string hdqFileName, string key)
        {
            string value;
            if (!fields.TryGetValue(key, out value))
                throw new FormatException(hdqFileName + " has no " + key);
            return value;
        }
    }

    /// <summary>
    /// A channel of an HD store: a signal, or the maximum or minimum of a signal (tag "max" or
    /// "min"). It delivers equidistant time data over the reader's query range.
    /// </summary>
    public class QualeliaHDChannelReader : QualeliaChannelReader
    {
        internal QualeliaHDReader m_qualeliaHDReader;
        internal HdSignal m_signal;
        /// <summary>
        /// Holds "name" and "unit", filled in the constructor.
        /// </summary>
        internal Dictionary<String, String> m_infoFields = new Dictionary<String, String>();
        internal ChannelTypeEnum expectedType = ChannelTypeEnum.Unknown;
        /// <summary>
        /// Once set to anything but Unknown, this overrides the type that ChannelType derives from
        /// the signal.
        /// </summary>
        internal ChannelTypeEnum cachedOrigType = ChannelTypeEnum.Unknown;
        ChannelID m_id;
        String m_name;
        QualeliaHDNumericQuerier m_incQuerier;

        internal QualeliaHDChannelReader(QualeliaHDReader reader, HdSignal signal)
            : this(reader, signal, ChannelID.Parse(signal.Id), signal.Name)
        {
        }

        /// <summary>
        /// The signal must be stored before Unit and ChannelType are read below, because both read
        /// m_signal.
        /// </summary>
        QualeliaHDChannelReader(QualeliaHDReader reader, HdSignal signal, ChannelID id, String name)
        {
            m_qualeliaHDReader = reader;
            m_signal = signal;
            m_id = id;
            m_name = name;
            m_infoFields["name"] = name;
            m_infoFields["unit"] = Unit;
            expectedType = ChannelType;
        }

        /// <summary>
        /// A key for searching by id.
        /// </summary>
        internal QualeliaHDChannelReader(ChannelID id)
        {
            m_id = id;
        }

        internal QualeliaHDChannelReader CloneMax()
        {
            return Clone("max");
        }

        internal QualeliaHDChannelReader CloneMin()
        {
            return Clone("min");
        }

        /// <summary>
        /// The clone keeps every id field but the tag and shares the reader and signal; "Speed"
        /// becomes "Speed_max", and the querier maps "max" to Max, "min" to Min, and any other tag
        /// to Avg.
        /// </summary>
        QualeliaHDChannelReader Clone(String tag)
        {
            return new QualeliaHDChannelReader(m_qualeliaHDReader, m_signal,
                new ChannelID(m_id.ModuleNumber, m_id.NumberInModule, m_id.DigitalSort, m_id.SubChannelNumber, m_id.Digital, tag),
                m_name + "_" + tag);
        }

        /// <summary>
        /// The id of the signal on the HD server: "store/signal id".
        /// </summary>
        internal String HDString()
        {
            // Store "S1" and signal "1:0:0" give "S1/1:0:0", the string the querier references on
            // the server.
            return m_qualeliaHDReader.m_hdStore.Id.StoreName + "/" + m_signal.Id;
        }

        public override ChannelID GetID()
        {
            return m_id;
        }

        public override String Name { get { return m_name; } }

        public override String Unit { get { return m_signal.Unit; } }

        public override IDictionary<String, String> InfoFields
        {
            get { return new ReadOnlyDictionary<String, String>(m_infoFields); }
        }

        /// <summary>
        /// The type of the data last delivered; before any data, that of the signal's raw type.
        /// </summary>
        public override ChannelTypeEnum ChannelType
        {
            get
            {
                if (cachedOrigType != ChannelTypeEnum.Unknown)
                    return cachedOrigType;
                // A text logical type wins over whatever raw type the signal stores.
                if (m_signal.Type == LogicalType.TimeText)
                    return ChannelTypeEnum.Text;
                // Any type code not listed, such as Single for float or Empty for a null raw type,
                // falls to Real.
                switch (Type.GetTypeCode(m_signal.RawType))
                {
                    case TypeCode.Boolean:
                        return ChannelTypeEnum.Digital;
                    case TypeCode.Int16:
                        return ChannelTypeEnum.Int16;
                    case TypeCode.Int32:
                        return ChannelTypeEnum.Int32;
                    case TypeCode.Int64:
                        return ChannelTypeEnum.Int64;
                    case TypeCode.Double:
                        return ChannelTypeEnum.Double;
                    default:
                        return ChannelTypeEnum.Real;
                }
            }
        }

        public override void QueryTimeBasedData(out float timeBase, out float xOffset, out object data)
        {
            // The querier blocks until the last response for the whole range arrives and is
            // disposed at the end of the call; base and offset come back in ticks, so 5,000,000
            // ticks become 0.5 s.
            using (QualeliaHDNumericQuerier querier = new QualeliaHDNumericQuerier(this))
            {
                querier.LoadData();
                timeBase = (float)TimeSpan.FromTicks(querier.xBase).TotalSeconds;
                xOffset = (float)TimeSpan.FromTicks(querier.xOffset).TotalSeconds;
                // With no data, an empty float array is returned whatever the channel type is.
                data = querier.data ?? new float[0];
            }
        }

        public override void InitIncrementalRead(XBaseType xBaseType, out float xBase, out float xOffset)
        {
            // Any earlier querier is disposed first, so calling init again restarts the read from
            // the range start.
            StopIncrementalRead();
            m_incQuerier = new QualeliaHDNumericQuerier(this);
            m_incQuerier.InitIncrementalRead();
            xBase = (float)TimeSpan.FromTicks(m_incQuerier.xBase).TotalSeconds;
            xOffset = (float)TimeSpan.FromTicks(m_incQuerier.xOffset).TotalSeconds;
        }

        public override void IncrementalRead(ref int samples, out object data)
        {
            // On entry, samples is the count wanted; on return, it is the count actually read, and
            // 0 means the end was reached.
            IncQuerier().IncrementalRead(ref samples);
            data = m_incQuerier.data ?? new float[0];
        }

        public override void SkipIncrementalRead(ref int samples)
        {
            IncQuerier().SkipIncrementalRead(ref samples);
        }

        public override void StopIncrementalRead()
        {
            // Calling this without an active querier does nothing.
            if (m_incQuerier != null)
                m_incQuerier.Dispose();
            m_incQuerier = null;
        }

        QualeliaHDNumericQuerier IncQuerier()
        {
            // Reading or skipping before InitIncrementalRead, or after StopIncrementalRead, throws
            // here.
            if (m_incQuerier == null)
                throw new InvalidOperationException("Incremental read not initialized");
            return m_incQuerier;
        }

        public override void QueryNEData(out double[] timestamps, out String[] texts)
        {
            // Both non-equidistant queries throw, because only equidistant time data is delivered.
            throw new NotSupportedException("HD channels deliver equidistant time data only");
        }

        public override void QueryNEData(out double[] timestamps, out object data)
        {
            throw new NotSupportedException("HD channels deliver equidistant time data only");
        }
    }
}
