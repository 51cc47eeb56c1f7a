/*
 * Wraps the channel readers of one file in splitter channel objects, chosen by channel type.
 * Create is the entry point. Equidistant numeric and digital types get the base class, whose
 * constructor starts an incremental time-based read from position 0. Text and non-equidistant
 * types are routed to subclasses. Those subclasses instead fetch all timestamps and values up
 * front through QueryNEData and keep their own read index. Both helpers in the base class work on
 * the wrapped reader's info fields.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace qualelia.nordaVo
{
    #region channels

    [EditorBrowsable(EditorBrowsableState.Never)]
    class QualeliaFileSplitterChannel
    {
        #region static

        /// <summary>
        /// Returns null for a null reader and for any channel type not listed. The text and
        /// non-equidistant branches can also yield null, because those subclass factories check the
        /// reader's own Text or NonEquidistant flag as well as the type.
        /// </summary>
        public static QualeliaFileSplitterChannel Create(QualeliaChannelReader channelReader)
        {
            if (channelReader == null)
                return null;

            switch (channelReader.ChannelType)
            {
                case ChannelTypeEnum.Digital:
                case ChannelTypeEnum.Real:
                case ChannelTypeEnum.Int16:
                case ChannelTypeEnum.Int32:
                case ChannelTypeEnum.Double:
                    return new QualeliaFileSplitterChannel(channelReader);
                case ChannelTypeEnum.Text:
                    return QualeliaFileSplitterTextChannel.Create(channelReader);
                case ChannelTypeEnum.NE_Digital:
                case ChannelTypeEnum.NE_Real:
                case ChannelTypeEnum.NE_Int16:
                case ChannelTypeEnum.NE_Int32:
                case ChannelTypeEnum.NE_Double:
                    return QualeliaFileSplitterNEChannel.Create(channelReader);
                default:
                    return null;
            }
        }

        #endregion static

        protected QualeliaChannelReader channelReader;

        // time parameters
        float xBase;
        /// <summary>
        /// InitIncrementalRead fills both values in the reader-based constructor. Subclass
        /// instances never call that constructor, so they keep these fields at 0.
        /// </summary>
        float xOffset;

        // status variables
        int curReadPos; // absolute position from where to read next

        #region ctor

        /// <summary>
        /// Text and non-equidistant subclasses run this constructor implicitly, so
        /// InitIncrementalRead is not called for them.
        /// </summary>
        protected QualeliaFileSplitterChannel()
        {
            channelReader = null;
            curReadPos = 0;
        }

        /// <summary>
        /// InitIncrementalRead must run before any read, because it yields the time base and offset
        /// on the TIME axis that later positions are measured against.
        /// </summary>
        protected QualeliaFileSplitterChannel(QualeliaChannelReader channelReader)
        {
            this.channelReader = channelReader;
            this.channelReader.InitIncrementalRead(XBaseType.TIME,
                       out xBase, out xOffset);
            curReadPos = 0;
        }

        #endregion ctor

        /// <summary>
        /// Missing fields and unparsable values both give 0, so a stored 0 cannot be told apart
        /// from absence. Parsing uses the invariant culture with NumberStyles.Float, so "2.5e3"
        /// gives 2500 on any machine, while "2,5" fails and gives 0.
        /// </summary>
        protected double GetInfoFieldAsDouble(string infoName)
        {
            double ret;
            string valueString = null;
            if (channelReader.InfoFields.TryGetValue(infoName, out valueString))
            {
                if (double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                    return ret;
            }
            return 0;
        }

        // return true if item would cause problems in a .pda-header
        bool IsExcludedHeaderItem(string key)
        {
            // Keys whose lower-cased form begins with any of these entries are reported as
            // excluded.
            string[] badKeys = new string[]
            {
                "beginchannel",
                "$PDA_typ",
                "xoffset",
                "vector",
                "group",
                "hidden",
                "digchannel",
                "lengthbased",
                "$PDA_tbase",
                "$PDA_ltyp",
                "channel_offset",
                "name",
                "$PDA_camera",
                "timedata",
                "lengthdata",
                "freqdata",
                "invlengthdata",
                "timebase",
                "lengthbase",
                "freqbase",
                "invlengthbase",
                "timeoffset",
                "lengthoffset",
                "freqoffset",
                "invlengthoffset",
                "$qualeliaAnalyzer_"
            };
            // The match is a case-insensitive prefix test, so "$qualeliaAnalyzer_" excludes every key
            // that starts with it, and "name" also excludes any key starting with "name".
            key = key.ToLower();
            foreach (string item in badKeys)
            {
                if (key.StartsWith(item.ToLower()))
                    return true;
            }
            return false;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    class QualeliaFileSplitterTextChannel : QualeliaFileSplitterChannel
    {
        /// <summary>
        /// A Text channel type is not enough on its own; the reader's Text flag must also be set,
        /// or the result is null.
        /// </summary>
        public static QualeliaFileSplitterTextChannel Create(QualeliaChannelReader channelReader)
        {
            if (channelReader == null || ! channelReader.Text)
                return null;
            return new QualeliaFileSplitterTextChannel(channelReader);
        }

        /// <summary>
        /// All timestamps and texts are loaded at construction, and index tracks how far they have
        /// been consumed.
        /// </summary>
        QualeliaFileSplitterTextChannel(QualeliaChannelReader channelReader)
        {
            this.channelReader = channelReader;
            channelReader.QueryNEData(out m_timestamps, out m_texts);
            index = 0;
        }

        string[] m_texts;
        double[] m_timestamps;
        int index;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    class QualeliaFileSplitterNEChannel : QualeliaFileSplitterChannel
    {
        /// <summary>
        /// Requires the reader's NonEquidistant flag; otherwise null is returned even for an NE_
        /// channel type.
        /// </summary>
        public static QualeliaFileSplitterNEChannel Create(QualeliaChannelReader channelReader)
        {
            if (channelReader == null || ! channelReader.NonEquidistant)
                return null;
            return new QualeliaFileSplitterNEChannel(channelReader);
        }

        /// <summary>
        /// QueryNEData returns the value array as an untyped object, so its element type is left to
        /// whoever reads it.
        /// </summary>
        QualeliaFileSplitterNEChannel(QualeliaChannelReader channelReader)
        {
            this.channelReader = channelReader;
            channelReader.QueryNEData(out m_timestamps, out m_NEdata);
            index = 0;
        }

        double[] m_timestamps;
        int index;
        object m_NEdata;
    }

    #endregion channels
}
