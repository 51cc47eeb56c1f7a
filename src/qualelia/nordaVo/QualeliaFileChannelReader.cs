/*
 * Serves one channel of a .dat file, working entirely from its native info header and its sample
 * lines. The channel type comes from the "$PDA_typ" field, parsed by enum name. The time base and
 * x offset come from "$PDA_tbase" and "xoffset". Samples are stored as text and parsed into a
 * typed array on every query, with ElementType picking the element type from the reported channel
 * type. Incremental reads load the whole channel once and then move a cursor over that array. The
 * native header is allocated here but freed by QualeliaFileReader.Free.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace qualelia.nordaVo
{
    /// <summary>
    /// A channel of a measurement file. Its info fields live in a native header; its samples are
    /// the data lines of its section, kept from Open (PreLoad) or read from the file again.
    /// </summary>
    internal unsafe class QualeliaFileChannelReader : QualeliaChannelReader
    {
        /// <summary>
        /// Owned and freed by QualeliaFileReader.Free; it is not valid after the reader has closed.
        /// </summary>
        internal CHeader* m_header;
        /// <summary>
        /// Filled by QualeliaFileReader.Parse in file order; Write puts these lines back unchanged.
        /// </summary>
        internal List<string> m_samples = new List<string>();
        QualeliaFileReader m_reader;
        /// <summary>
        /// The signaller is shared with the reader at creation; after the reader closes, it stays
        /// closed even if the reader opens a new file, because Open gives the reader a new
        /// signaller.
        /// </summary>
        FileClosedSignaller m_bFileClosed;
        ChannelID m_id;
        /// <summary>
        /// The raw beginchannel value, used by ReadSamples to find this channel's section again.
        /// </summary>
        string m_key;
        Array m_incData;
        int m_incPos;

        internal QualeliaFileChannelReader(QualeliaFileReader reader, ChannelID id, string key)
        {
            m_reader = reader;
            m_bFileClosed = reader.m_bFileClosed;
            m_id = id;
            m_key = key;
            // The zeroed header has no entries and capacity 0, so the first CHeader.Set grows it
            // to 8 entries.
            m_header = (CHeader*)Module1.@new((uint)sizeof(CHeader));
        }

        public override ChannelID GetID()
        {
            return m_id;
        }

        public override String Name { get { return Info("name"); } }

        public override String Unit { get { return Info("unit"); } }

        public override IDictionary<String, String> InfoFields
        {
            get
            {
                // Name, Unit and ChannelType all go through Info and so also throw here once the
                // file is closed.
                if (m_bFileClosed.fileClosed)
                    throw new InvalidOperationException("File not opened");
                return new InfoFieldDictionary(m_reader.m_file, m_header);
            }
        }

        /// <summary>
        /// The stored type, except that outside raw mode integer types report Real (NE_Real).
        /// </summary>
        public override ChannelTypeEnum ChannelType
        {
            get
            {
                ChannelTypeEnum type;
                // Enum.TryParse is case-sensitive here and also accepts a numeric string; a
                // missing field gives "" and so Unknown.
                if (!Enum.TryParse(Info("$PDA_typ"), out type))
                    type = ChannelTypeEnum.Unknown;
                if (m_reader.RawMode)
                    return type;
                // Outside raw mode integers read as floats: a stored Int32 channel reports Real,
                // so ElementType gives float[].
                if (type == ChannelTypeEnum.Int16 || type == ChannelTypeEnum.Int32 || type == ChannelTypeEnum.Int64)
                    return ChannelTypeEnum.Real;
                if (type == ChannelTypeEnum.NE_Int16 || type == ChannelTypeEnum.NE_Int32)
                    return ChannelTypeEnum.NE_Real;
                return type;
            }
        }

        public override void QueryTimeBasedData(out float timeBase, out float xOffset, out object data)
        {
            // Unknown is rejected as well, because it would otherwise fall through to a float
            // array.
            if (NonEquidistant || ChannelType == ChannelTypeEnum.Unknown)
                throw new InvalidOperationException("Channel " + m_id + " has no equidistant time data");
            timeBase = (float)QualeliaFileReader.ParseDouble(Info("$PDA_tbase"));
            string offset = Info("xoffset");
            // A missing xoffset field means an offset of 0.
            xOffset = offset.Length == 0 ? 0f : (float)QualeliaFileReader.ParseDouble(offset);
            List<string> samples = Samples();
            Type type = ElementType();
            Array values = Array.CreateInstance(type, samples.Count);
            for (int i = 0; i < samples.Count; ++i)
            {
                // Int64 samples are parsed directly, because a detour through double would round
                // values above 2^53, such as 9007199254740993.
                if (type == typeof(long))
                    values.SetValue(long.Parse(samples[i], CultureInfo.InvariantCulture), i);
                else
                    values.SetValue(Convert.ChangeType(QualeliaFileReader.ParseDouble(samples[i]), type), i);
            }
            data = values;
        }

        public override void InitIncrementalRead(XBaseType xBaseType, out float xBase, out float xOffset)
        {
            object data;
            // The whole channel is parsed once here; the later reads only copy slices of
            // m_incData.
            QueryTimeBasedData(out xBase, out xOffset, out data);
            m_incData = (Array)data;
            m_incPos = 0;
        }

        public override void IncrementalRead(ref int samples, out object data)
        {
            // The cursor moves first and the copy takes the window ending at the new position:
            // with 10 samples, position 8 and a request of 5, samples becomes 2, position 10, and
            // items 8 and 9 are copied.
            SkipIncrementalRead(ref samples);
            Array values = Array.CreateInstance(ElementType(), samples);
            Array.Copy(m_incData, m_incPos - samples, values, 0, samples);
            data = values;
        }

        public override void SkipIncrementalRead(ref int samples)
        {
            if (m_incData == null)
                throw new InvalidOperationException("Incremental read not initialized");
            // The count is clamped between 0 and the samples left, so a negative request or a read
            // at the end gives 0.
            samples = Math.Max(0, Math.Min(samples, m_incData.Length - m_incPos));
            m_incPos += samples;
        }

        public override void StopIncrementalRead()
        {
            // After this call, Skip and IncrementalRead throw until InitIncrementalRead runs
            // again.
            m_incData = null;
        }

        public override void QueryNEData(out double[] timestamps, out String[] texts)
        {
            if (ChannelType != ChannelTypeEnum.Text)
                throw new InvalidOperationException("Channel " + m_id + " is no text channel");
            List<string> samples = Samples();
            timestamps = new double[samples.Count];
            texts = new String[samples.Count];
            for (int i = 0; i < samples.Count; ++i)
                timestamps[i] = SplitSample(samples[i], out texts[i]);
        }

        public override void QueryNEData(out double[] timestamps, out object data)
        {
            // Text channels are excluded; they need the string[] overload.
            if (!NonEquidistant || Text)
                throw new InvalidOperationException("Channel " + m_id + " has no non-equidistant values");
            List<string> samples = Samples();
            Array values = Array.CreateInstance(ElementType(), samples.Count);
            timestamps = new double[samples.Count];
            for (int i = 0; i < samples.Count; ++i)
            {
                string value;
                timestamps[i] = SplitSample(samples[i], out value);
                values.SetValue(Convert.ChangeType(QualeliaFileReader.ParseDouble(value), ElementType()), i);
            }
            data = values;
        }

        /// <summary>
        /// Splits a "seconds=value" sample into its time stamp and its value.
        /// </summary>
        static double SplitSample(string sample, out string value)
        {
            // Only the first '=' splits the sample: "0.5=3.2" gives time 0.5 and value "3.2", and
            // any later '=' stays in the value.
            int equals = sample.IndexOf('=');
            if (equals < 0)
                throw new FormatException("Sample without time stamp: " + sample);
            value = sample.Substring(equals + 1);
            return QualeliaFileReader.ParseDouble(sample.Substring(0, equals));
        }

        List<string> Samples()
        {
            // Without PreLoad every query reads the whole file again, decrypting it if needed.
            return m_reader.PreLoad ? m_samples : m_reader.ReadSamples(m_key);
        }

        Type ElementType()
        {
            switch (ChannelType)
            {
                case ChannelTypeEnum.Digital:
                case ChannelTypeEnum.NE_Digital:
                    return typeof(bool);
                case ChannelTypeEnum.Int16:
                case ChannelTypeEnum.NE_Int16:
                    return typeof(short);
                case ChannelTypeEnum.Int32:
                case ChannelTypeEnum.NE_Int32:
                    return typeof(int);
                case ChannelTypeEnum.Int64:
                    return typeof(long);
                case ChannelTypeEnum.Double:
                case ChannelTypeEnum.NE_Double:
                    return typeof(double);
                default:
                    // Real, NE_Real, Unknown and Text all fall to float.
                    return typeof(float);
            }
        }

        String Info(String key)
        {
            String value;
            // A missing field reads as an empty string, never null.
            return InfoFields.TryGetValue(key, out value) ? value : "";
        }
    }

    /// <summary>
    /// Read-only list of the channels of an open file.
    /// </summary>
    class FileChannelList : ReadOnlyCollection<QualeliaChannelReader>
    {
        /// <summary>
        /// The list is copied when the collection is built, so channels from a later Open do not
        /// appear in it.
        /// </summary>
        internal FileChannelList(QualeliaFileReader reader)
            : base(reader.m_channels.ConvertAll(channel => (QualeliaChannelReader)channel))
        {
        }
    }

    /// <summary>
    /// Read-only list of the channels of one module of an open file.
    /// </summary>
    class FileChannelForModuleList : ReadOnlyCollection<QualeliaChannelReader>
    {
        /// <summary>
        /// Channels are matched by the module number inside their ChannelID, not by their section's
        /// place in the file.
        /// </summary>
        internal FileChannelForModuleList(QualeliaFileReader reader, int moduleNumber)
            : base(reader.m_channels.FindAll(channel => channel.GetID().ModuleNumber == moduleNumber).ConvertAll(channel => (QualeliaChannelReader)channel))
        {
        }
    }
}
