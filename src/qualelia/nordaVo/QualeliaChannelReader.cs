using System;
using System.Collections.Generic;

namespace qualelia.nordaVo
{
    /// <summary>
    /// Base of the measurement file reader and the HD reader.
    /// </summary>
    public abstract class QualeliaReader
    {
    }

    /// <summary>
    /// Type of the samples of a channel; NE_ types are non-equidistant (time stamped).
    /// </summary>
    public enum ChannelTypeEnum
    {
        Unknown,
        Digital,
        Real,
        Int16,
        Int32,
        Int64,
        Double,
        Text,
        NE_Digital,
        NE_Real,
        NE_Int16,
        NE_Int32,
        NE_Double
    }

    /// <summary>
    /// Axis of an incremental read.
    /// </summary>
    public enum XBaseType
    {
        TIME
    }

    /// <summary>
    /// Orders channel readers by their ChannelID.
    /// </summary>
    public class ChannelComparerById : IComparer<QualeliaChannelReader>
    {
        public int Compare(QualeliaChannelReader x, QualeliaChannelReader y)
        {
            return x.GetID().CompareTo(y.GetID());
        }
    }

    /// <summary>
    /// One channel of a measurement file or an HD store: its description and its samples. Times
    /// are in seconds. Data arrays are bool[] (Digital), short[] (Int16), int[] (Int32), long[]
    /// (Int64), float[] (Real) or double[] (Double).
    /// </summary>
    public abstract class QualeliaChannelReader
    {
        public abstract ChannelID GetID();

        public abstract String Name { get; }

        public abstract String Unit { get; }

        public abstract IDictionary<String, String> InfoFields { get; }

        public abstract ChannelTypeEnum ChannelType { get; }

        /// <summary>
        /// Is the channel a text channel
        /// </summary>
        public virtual bool Text { get { return ChannelType == ChannelTypeEnum.Text; } }

        /// <summary>
        /// Are the samples time stamped (text and NE_ channels) rather than equidistant
        /// </summary>
        public virtual bool NonEquidistant { get { return ChannelType >= ChannelTypeEnum.Text; } }

        /// <summary>
        /// All equidistant samples of the channel at once.
        /// </summary>
        public abstract void QueryTimeBasedData(out float timeBase, out float xOffset, out object data);

        /// <summary>
        /// Starts reading the equidistant samples in portions.
        /// </summary>
        public abstract void InitIncrementalRead(XBaseType xBaseType, out float xBase, out float xOffset);

        /// <summary>
        /// Reads the next samples; samples becomes the number read, 0 at the end.
        /// </summary>
        public abstract void IncrementalRead(ref int samples, out object data);

        /// <summary>
        /// Skips samples; samples becomes the number skipped.
        /// </summary>
        public abstract void SkipIncrementalRead(ref int samples);

        public abstract void StopIncrementalRead();

        /// <summary>
        /// Time stamps and texts of a text channel.
        /// </summary>
        public abstract void QueryNEData(out double[] timestamps, out String[] texts);

        /// <summary>
        /// Time stamps and values of a non-equidistant channel.
        /// </summary>
        public abstract void QueryNEData(out double[] timestamps, out object data);
    }
}
