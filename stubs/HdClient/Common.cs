// Stand-in for the HD server's common types (qualelia.HD.Common): stores and signals as the
// in-process stand-in server (HdServer) holds them. The real client assemblies can't be had here;
// the members are those that qualelia.nordaVo calls, plus what a test needs to fill the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using qualelia.HD.Client.Interfaces;

namespace qualelia.HD.Common
{
    public enum HdStoreType
    {
        Time,
        Length,
        Event
    }

    public enum LogicalType
    {
        TimeAnalog,
        TimeDigital,
        TimeText,
        TimeCamera
    }

    public class HdStoreId
    {
        public string StoreName;
    }

    public class HdSignalText
    {
        public string Comment1;
        public string Comment2;
    }

    public class HdReaderStore
    {
        readonly List<HdSignal> m_signals = new List<HdSignal>();
        internal Action m_signalsChanged;

        public HdReaderStore(string name, HdStoreType type)
        {
            Id = new HdStoreId { StoreName = name };
            Type = type;
        }

        public HdStoreId Id { get; private set; }

        public HdStoreType Type { get; private set; }

        public int SignalCount { get { lock (m_signals) return m_signals.Count; } }

        public HdSignal SignalAt(int index)
        {
            lock (m_signals) return m_signals[index];
        }

        public HdSignal FindSignal(string id)
        {
            lock (m_signals) return m_signals.Find(signal => signal.Id == id);
        }

        /// <summary>
        /// Adds a signal; connected readers are told that the signals changed.
        /// </summary>
        /// <param name="id">channel id, such as "1:0:0"</param>
        /// <param name="rawType">type of the stored values: bool, short, int, long, float or double</param>
        public HdSignal AddSignal(string id, string name, string unit, LogicalType type, Type rawType)
        {
            HdSignal signal = new HdSignal { Id = id, Name = name, Unit = unit, Type = type, RawType = rawType };
            lock (m_signals) m_signals.Add(signal);
            if (m_signalsChanged != null)
                m_signalsChanged();
            return signal;
        }
    }

    /// <summary>
    /// A signal with its samples; it answers time channel requests with the average, minimum and
    /// maximum of its samples in each time base window.
    /// </summary>
    public class HdSignal : IHdTimeChannel
    {
        /// <summary>
        /// Windows a block of an answer holds at the most.
        /// </summary>
        public const int BlockWindows = 8;

        static int s_lastRequestId;
        readonly SortedList<long, double> m_samples = new SortedList<long, double>();
        readonly Dictionary<string, string[]> m_infoStrings = new Dictionary<string, string[]>();
        readonly Dictionary<string, int[]> m_infoInts = new Dictionary<string, int[]>();

        public string Id;
        public string Name;
        public string Unit;
        public LogicalType Type;
        public Type RawType;
        public bool Scaled;
        public double ScaleGain = 1.0;
        public double ScaleOffset;
        public HdSignalText Text = new HdSignalText();

        /// <summary>
        /// References that readers hold: AddReference counts up, RemoveReferences down.
        /// </summary>
        public int References;

        public string[] GetInfoStrings(string key)
        {
            string[] values;
            return m_infoStrings.TryGetValue(key, out values) ? values : null;
        }

        public int[] GetInfoInts(string key)
        {
            int[] values;
            return m_infoInts.TryGetValue(key, out values) ? values : null;
        }

        public void SetInfo(string key, params string[] values)
        {
            m_infoStrings[key] = values;
        }

        public void SetInfo(string key, params int[] values)
        {
            m_infoInts[key] = values;
        }

        /// <summary>
        /// Stores a raw value at a time (stored as UTC ticks).
        /// </summary>
        public void AddSample(DateTime time, double value)
        {
            lock (m_samples) m_samples[time.ToUniversalTime().Ticks] = value;
        }

        public int RequestData(long start, long stop, long timebase, HdTimeAggregate aggregates, HdTimeResponse callback)
        {
            int id = Interlocked.Increment(ref s_lastRequestId);
            List<IHdTimeIterator[]> blocks = Answer(start, stop, timebase, aggregates);
            new Thread(delegate()
            {
                if (blocks.Count == 0)
                    callback(~id, null, null, null);
                for (int i = 0; i < blocks.Count; ++i)
                    callback(i == blocks.Count - 1 ? ~id : id, blocks[i][0], blocks[i][1], blocks[i][2]);
            }).Start();
            return id;
        }

        /// <summary>
        /// Windows of the actual time base (the larger of the requested one and the sample
        /// spacing) from the first window with a sample up to stop; each window gives one value of
        /// each aggregate, and a window without samples holds the last value.
        /// </summary>
        List<IHdTimeIterator[]> Answer(long start, long stop, long timebase, HdTimeAggregate aggregates)
        {
            List<long> x = new List<long>();
            List<double>[] values = { new List<double>(), new List<double>(), new List<double>() };
            lock (m_samples)
            {
                long spacing = long.MaxValue;
                for (int i = 1; i < m_samples.Count; ++i)
                    spacing = Math.Min(spacing, m_samples.Keys[i] - m_samples.Keys[i - 1]);
                if (spacing != long.MaxValue)
                    timebase = Math.Max(timebase, spacing);
                int next = 0;
                while (next < m_samples.Count && m_samples.Keys[next] < start)
                    next++;
                long window = next < m_samples.Count && m_samples.Keys[next] < stop ? start + (m_samples.Keys[next] - start) / timebase * timebase : stop;
                for (; window < stop; window += timebase)
                {
                    List<double> samples = new List<double>();
                    for (; next < m_samples.Count && m_samples.Keys[next] < Math.Min(window + timebase, stop); next++)
                        samples.Add(m_samples.Values[next]);
                    x.Add(window);
                    values[0].Add(samples.Count > 0 ? samples.Average() : values[0][x.Count - 2]);
                    values[1].Add(samples.Count > 0 ? samples.Min() : values[1][x.Count - 2]);
                    values[2].Add(samples.Count > 0 ? samples.Max() : values[2][x.Count - 2]);
                }
            }

            List<IHdTimeIterator[]> blocks = new List<IHdTimeIterator[]>();
            Type iteratorType = typeof(HdTimeIterator<>).MakeGenericType(RawType);
            for (int first = 0; first < x.Count; first += BlockWindows)
            {
                int n = Math.Min(BlockWindows, x.Count - first);
                IHdTimeIterator[] block = new IHdTimeIterator[3];
                for (int a = 0; a < 3; ++a)
                {
                    if ((aggregates & (HdTimeAggregate)(1 << a)) != 0)
                        block[a] = (IHdTimeIterator)Activator.CreateInstance(iteratorType, this, x.GetRange(first, n), values[a].GetRange(first, n), x[first], timebase);
                }
                blocks.Add(block);
            }
            return blocks;
        }
    }

    /// <summary>
    /// One block of an answer; it is its own current value.
    /// </summary>
    class HdTimeIterator<T> : IHdTimeIterator, IHdChannelValue<T>
    {
        readonly HdSignal m_signal;
        readonly List<long> m_x;
        readonly List<double> m_values;
        int m_pos;

        public HdTimeIterator(HdSignal signal, List<long> x, List<double> values, long xStart, long timebase)
        {
            m_signal = signal;
            m_x = x;
            m_values = values;
            XStart = xStart;
            XStop = x[x.Count - 1] + timebase;
            Timebase = timebase;
        }

        public IHdChannelValue Y { get { return this; } }
        public long XStart { get; private set; }
        public long XStop { get; private set; }
        public long Timebase { get; private set; }
        public long X { get { return m_x[m_pos]; } }

        public void GotoX(long x)
        {
            m_pos = m_x.FindIndex(value => value >= x);
            if (m_pos < 0)
                m_pos = m_x.Count;
        }

        public bool IsEob()
        {
            return m_pos >= m_x.Count;
        }

        public void NextY()
        {
            m_pos++;
        }

        public Type RawType { get { return typeof(T); } }
        public bool Scaled { get { return m_signal.Scaled; } }
        public double ScaleOffset { get { return m_signal.ScaleOffset; } }
        public double ScaleGain { get { return m_signal.ScaleGain; } }
        public T TValue { get { return (T)Convert.ChangeType(m_values[m_pos], typeof(T)); } }
    }
}
