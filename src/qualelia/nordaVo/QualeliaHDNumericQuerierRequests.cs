using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using qualelia.HD.Client.Interfaces;

namespace qualelia.nordaVo
{
    internal partial class QualeliaHDNumericQuerier
    {
        /// <summary>
        /// Takes the query range of the channel's reader and a reference to the channel's signal;
        /// the tag chooses the aggregate to ask for.
        /// </summary>
        internal QualeliaHDNumericQuerier(QualeliaHDChannelReader channel)
        {
            QualeliaHDReader reader = channel.m_qualeliaHDReader;
            m_channel = channel;
            m_startTime = reader.m_startTime;
            m_stopTime = reader.m_stopTime;
            m_reqTimeBase = reader.m_reqTimeBase;
            m_aggregate = HdTimeAggregate.Avg;
            if (channel.GetID().Tag == "max")
                m_aggregate = HdTimeAggregate.Max;
            else if (channel.GetID().Tag == "min")
                m_aggregate = HdTimeAggregate.Min;
            myLock = new object();
            m_waitEvent = new AutoResetEvent(false);
            m_HdChannel = reader.m_hdReader.ChannelManager.AddReference(channel.HDString());
        }

        /// <summary>
        /// Sends the request and waits until its last response has been handled.
        /// </summary>
        private void Request(HdTimeResponse response)
        {
            lock (myLock)
            {
                storedID = m_HdChannel.RequestData(m_startTime, m_stopTime, m_reqTimeBase, m_aggregate, response);
                LoadStarted = true;
            }
            m_waitEvent.WaitOne();
            lock (myLock)
            {
                LoadStarted = false;
            }
        }

        /// <summary>
        /// One-shot load of the whole range into data.
        /// </summary>
        internal void LoadData()
        {
            m_bIncMode = false;
            data = null;
            Request(Response);
            PointerToObject();
        }

        /// <summary>
        /// Loads the whole range into buffered blocks, which IncrementalRead then hands out.
        /// </summary>
        internal void InitIncrementalRead()
        {
            m_bIncMode = true;
            m_bAtEnd = false;
            m_bufferedIterators = null;
            Request(ResponseInc);
            if (m_bufferedIterators == null)
                m_bAtEnd = true;
        }

        /// <summary>
        /// Puts the next samples into data; samples becomes the number read, 0 at the end.
        /// </summary>
        internal void IncrementalRead(ref int samples)
        {
            lock (myLock)
            {
                sampleCount = 0;
                data = null;
                if (m_bAtEnd)
                {
                    PointerToObject();
                    samples = 0;
                    return;
                }
                m_incStopTime = Math.Min(m_stopTime, nextX + xBase * Math.Max(0, samples));
                Allocate();
                while (m_bufferedIterators.Count > 0)
                {
                    IHdTimeIterator iterator = m_bufferedIterators.Peek();
                    InsertVals(iterator);
                    if (iterator.XStop > nextX)
                        break;
                    m_bufferedIterators.Dequeue();
                }
                samples = sampleCount;
                PointerToObject();
            }
        }

        private unsafe void AllocDig() { ptrData = AllocSamples(sizeof(bool)); }
        private unsafe void AllocI16() { ptrData = AllocSamples(sizeof(short)); }
        private unsafe void AllocI32() { ptrData = AllocSamples(sizeof(int)); }
        private unsafe void AllocI64() { ptrData = AllocSamples(sizeof(long)); }
        private unsafe void AllocRl() { ptrData = AllocSamples(sizeof(float)); }
        private unsafe void AllocDbl() { ptrData = AllocSamples(sizeof(double)); }

        /// <summary>
        /// A buffer for every grid step from nextX up to the stop time (m_incStopTime in
        /// incremental mode).
        /// </summary>
        private unsafe void* AllocSamples(int size)
        {
            long stop = m_bIncMode ? m_incStopTime : m_stopTime;
            long count = Math.Max(0, (stop - nextX + xBase - 1) / xBase);
            return (void*)Marshal.AllocHGlobal((IntPtr)Math.Max(1, count * size));
        }

        private void DigitalDataArray() { data = SamplesToArray<bool>(); }
        private void Int16DataArray() { data = SamplesToArray<short>(); }
        private void Int32DataArray() { data = SamplesToArray<int>(); }
        private void Int64DataArray() { data = SamplesToArray<long>(); }
        private void RealDataArray() { data = SamplesToArray<float>(); }
        private void DoubleDataArray() { data = SamplesToArray<double>(); }

        /// <summary>
        /// Copies the samples written so far into a managed array and frees the native buffer.
        /// </summary>
        private unsafe T[] SamplesToArray<T>() where T : unmanaged
        {
            if (ptrData == null)
                return new T[0];
            T[] array = new Span<T>(ptrData, sampleCount).ToArray();
            Marshal.FreeHGlobal((IntPtr)ptrData);
            return array;
        }
    }
}
