/*
 * Resamples time-stamped data blocks from an HD time channel onto a uniform grid with step xBase,
 * for digital, Int16, Int32, Int64, float or double samples. Response and ResponseInc take the
 * lock and accept only the stored request id or its bitwise complement. The complement marks the
 * closing block and sets m_waitEvent. They also pick the average, min or max iterator by the
 * channel ID's tag. The first accepted block fixes the sample type, grid step and first slot
 * through InitData. After that, Response writes sample-and-hold values into the buffer at ptrData,
 * advancing nextX and sampleCount, and PointerToObject later turns the buffer into an array and
 * clears the pointer. In incremental mode blocks are queued instead, SkipIncrementalRead moves the
 * grid forward and drops passed blocks, and StopIncrementalRead ends the read and releases the
 * channel reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using qualelia.HD.Client.Interfaces;

namespace qualelia.nordaVo
{
    internal partial class QualeliaHDNumericQuerier : IDisposable
    {
        public object data;
        /// <summary>
        /// Distance from m_startTime to the first grid slot, set by the Alloc methods; with a
        /// positive xBase it is zero or negative when the first block starts before m_startTime.
        /// </summary>
        public long xOffset;
        /// <summary>
        /// Grid step taken from the first accepted block's Timebase; each written or skipped slot
        /// moves nextX by this amount.
        /// </summary>
        public long xBase;
        /// <summary>
        /// Time of the next grid slot to fill; the Insert methods and SkipIncrementalRead both
        /// advance it.
        /// </summary>
        private long nextX;
        /// <summary>
        /// Responses must carry this id or its complement ~storedID; the complement marks the
        /// closing response.
        /// </summary>
        private int storedID;
        private long m_startTime;
        private long m_stopTime;
        /// <summary>
        /// Extra upper bound on written slots, applied alongside m_stopTime only while m_bIncMode
        /// is set.
        /// </summary>
        private long m_incStopTime;
        private long m_reqTimeBase;
        private qualelia.HD.Client.Interfaces.IHdTimeChannel m_HdChannel;
        private qualelia.HD.Client.Interfaces.HdTimeAggregate m_aggregate;
        private bool m_bIncMode;
        
        /// <summary>
        /// Guards the state read and written by the response, skip and stop methods, which can run
        /// on different threads.
        /// </summary>
        private object myLock;
        /// <summary>
        /// Responses that arrive while this is false are dropped without touching any state.
        /// </summary>
        private bool LoadStarted;
        /// <summary>
        /// Set by a closing response or by a response whose chosen iterator is null.
        /// </summary>
        private AutoResetEvent m_waitEvent;
        private QualeliaHDChannelReader m_channel;
        /// <summary>
        /// Index of the next slot in ptrData; the Alloc methods reset it to 0 and every written
        /// slot adds one.
        /// </summary>
        private int sampleCount;
        /// <summary>
        /// Buffer typed by expectedType; null until a block is accepted outside incremental mode,
        /// and null again after PointerToObject.
        /// </summary>
        private unsafe void* ptrData;
        /// <summary>
        /// Created only once ResponseInc has an accepted block; null means incremental reading was
        /// never set up or has been stopped.
        /// </summary>
        private Queue<IHdTimeIterator> m_bufferedIterators;
        public bool m_bAtEnd;



		/// <summary>
		/// A block is written only when its raw type matches the channel's expectedType; a block of
		/// any other type is dropped without writing a slot or moving nextX. Float blocks map to
		/// Real and Insert6, and double blocks map to Insert8.
		/// </summary>
		private void InsertVals(IHdTimeIterator iterator)
		{
			TypeCode tc = Type.GetTypeCode(iterator.Y.RawType);
			switch (tc)
			{
				case TypeCode.Boolean:
					if (m_channel.expectedType == ChannelTypeEnum.Digital)
						InsertDig(iterator);
					break;
				case TypeCode.Int16:
					if (m_channel.expectedType == ChannelTypeEnum.Int16)
						Insert16(iterator);
					break;
				case TypeCode.Int32:
					if (m_channel.expectedType == ChannelTypeEnum.Int32)
						Insert32(iterator);
					break;
				case TypeCode.Int64:
					if (m_channel.expectedType == ChannelTypeEnum.Int64)
						Insert64(iterator);
					break;
				case TypeCode.Single:
					if (m_channel.expectedType == ChannelTypeEnum.Real)
						Insert6(iterator);
					break;
				case TypeCode.Double:
					if (m_channel.expectedType == ChannelTypeEnum.Double)
						Insert8(iterator);
					break;
			}
		}

		/// <summary>
		/// Picks the buffer allocator for expectedType; Text, and any type without a case,
		/// allocates nothing.
		/// </summary>
		private void Allocate()
		{
			switch (m_channel.expectedType)
			{
				case ChannelTypeEnum.Digital:
					AllocDig();
					break;
				case ChannelTypeEnum.Real:
					AllocRl();
					break;
				case ChannelTypeEnum.Int16:
					AllocI16();
					break;
				case ChannelTypeEnum.Text:
					break;
				case ChannelTypeEnum.Int32:
					AllocI32();
					break;
				case ChannelTypeEnum.Int64:
					AllocI64();
					break;
				case ChannelTypeEnum.Double:
					AllocDbl();
					break;
			}
		}

		/// <summary>
		/// Handles one response block outside incremental mode, writing it straight into the
		/// buffer.
		/// </summary>
		private unsafe void Response(int responseId, IHdTimeIterator AvgIt, IHdTimeIterator MinIt, IHdTimeIterator MaxIt)
		{
			lock (this.myLock)
			{
				if (!this.LoadStarted)
				{
					return;
				}
				// The plain id lets intermediate blocks through and ~id lets the closing block
				// through; any other id belongs to another request.
				if (responseId != this.storedID && ~responseId != this.storedID)
				{
					return;
				}
				// A tag of "max" or "min" selects that aggregate; any other tag uses the average
				// iterator.
				IHdTimeIterator iterator = AvgIt;
				if (this.m_channel.GetID().Tag == "max")
				{
					iterator = MaxIt;
				}
				else if (this.m_channel.GetID().Tag == "min")
				{
					iterator = MinIt;
				}
				// A missing iterator releases the waiter at once, even when this is not the
				// closing id.
				if (iterator == null)
				{
					this.m_waitEvent.Set();
					return;
				}
				// If InitData rejects the block's type, nothing is allocated, ptrData stays null,
				// and the next block tries InitData again.
				if (this.ptrData == null)
				{
					this.InitData(iterator);
				}
				if (this.ptrData != null)
				{
					this.InsertVals(iterator);
				}
				// The closing block is written before the signal, so the waiter wakes after all of
				// its samples are in the buffer.
				if (responseId == ~this.storedID)
				{
					this.m_waitEvent.Set();
				}
			}
		}

		/// <summary>
		/// Fixes the channel's sample type from the first block and sets up the grid through the
		/// matching Alloc method. It returns false when expectedType is already set to a different
		/// type.
		/// </summary>
		private bool InitData(IHdTimeIterator iterator)
		{
			double minScale = 0.0;
			double maxScale = 0.0;
			bool scaled = false;
			// Grid state is reset so a rejected block leaves xBase and xOffset at zero.
			this.xBase = 0L;
			this.xOffset = 0L;
			bool result = false;
			switch (Type.GetTypeCode(iterator.Y.RawType))
			{
				case TypeCode.Boolean:
                    {
                        // cachedOrigType records the block's own type even when the check below
                        // rejects it.
                        this.m_channel.cachedOrigType = ChannelTypeEnum.Digital;
                        QualeliaHDChannelReader channel = this.m_channel;
                        // An Unknown expectedType adopts this block's type; a matching one keeps
                        // it.
                        if (channel.expectedType == ChannelTypeEnum.Unknown || channel.expectedType == ChannelTypeEnum.Digital)
                        {
                            channel.expectedType = ChannelTypeEnum.Digital;
                            this.DigitalAlloc(iterator);
                            result = true;
                        }
                        break;
				    }
				case TypeCode.Int16:
				    {
					    this.m_channel.cachedOrigType = ChannelTypeEnum.Int16;
					    QualeliaHDChannelReader channel = this.m_channel;
					    if (channel.expectedType == ChannelTypeEnum.Unknown || channel.expectedType == ChannelTypeEnum.Int16)
					    {
						    channel.expectedType = ChannelTypeEnum.Int16;
						    this.Int16Alloc(iterator);
						    if (iterator.Y.Scaled)
						    {
							    scaled = true;
							    // With ScaleGain 0.5 and ScaleOffset 100, minscale is 100 - 0.5 *
							    // 32768 = -16284 and maxscale is 100 + 0.5 * 32767 = 16483.5, the
							    // raw range -32768..32767 after scaling.
							    minScale = iterator.Y.ScaleOffset - iterator.Y.ScaleGain * 32768.0;
							    double range = iterator.Y.ScaleGain * 32767.0;
							    maxScale = iterator.Y.ScaleOffset + range;
						    }
						    result = true;
					    }
					    break;
				}
				case TypeCode.Int32:
				    {
					    this.m_channel.cachedOrigType = ChannelTypeEnum.Int32;
					    QualeliaHDChannelReader channel = this.m_channel;
					    if (channel.expectedType == ChannelTypeEnum.Unknown || channel.expectedType == ChannelTypeEnum.Int32)
					    {
						    channel.expectedType = ChannelTypeEnum.Int32;
						    this.Int32Alloc(iterator);
						    if (iterator.Y.Scaled)
						    {
							    scaled = true;
							    // Same scaled range as Int16 but over -2147483648..2147483647;
							    // Int64, float and double blocks never set minscale or maxscale.
							    minScale = iterator.Y.ScaleOffset - iterator.Y.ScaleGain * 2147483648.0;
							    double range = iterator.Y.ScaleGain * 2147483647.0;
							    maxScale = iterator.Y.ScaleOffset + range;
						    }
						    result = true;
					    }
					    break;
				}
				case TypeCode.Int64:
				    {
					    this.m_channel.cachedOrigType = ChannelTypeEnum.Int64;
					    QualeliaHDChannelReader channel = this.m_channel;
					    if (channel.expectedType == ChannelTypeEnum.Unknown || channel.expectedType == ChannelTypeEnum.Int64)
					    {
						    channel.expectedType = ChannelTypeEnum.Int64;
						    this.Int64Alloc(iterator);
						    result = true;
					    }
					    break;
				}
				case TypeCode.Single:
                    {
                        this.m_channel.cachedOrigType = ChannelTypeEnum.Real;
                        QualeliaHDChannelReader channel = this.m_channel;
                        if (channel.expectedType == ChannelTypeEnum.Unknown || channel.expectedType == ChannelTypeEnum.Real)
                        {
                            channel.expectedType = ChannelTypeEnum.Real;
                            this.Prot6Alloc(iterator);
                            result = true;
                        }
                        break;
				    }
				case TypeCode.Double:
                    {
                        this.m_channel.cachedOrigType = ChannelTypeEnum.Double;
                        QualeliaHDChannelReader channel = this.m_channel;
                        if (channel.expectedType == ChannelTypeEnum.Unknown || channel.expectedType == ChannelTypeEnum.Double)
                        {
                            channel.expectedType = ChannelTypeEnum.Double;
                            this.DoubleAlloc(iterator);
                            result = true;
                        }
                        break;
				    }
			}
			if (scaled)
			{
				// Invariant culture keeps '.' as the decimal separator whatever the thread's
				// culture is.
				this.m_channel.m_infoFields["minscale"] = minScale.ToString(CultureInfo.InvariantCulture);
				this.m_channel.m_infoFields["maxscale"] = maxScale.ToString(CultureInfo.InvariantCulture);
			}
			return result;
		}

        /// <summary>
        /// Incremental counterpart of Response, with the same id and tag filtering. Accepted blocks
        /// are queued instead of written, and InitData allocates no buffer in incremental mode.
        /// </summary>
        private void ResponseInc(int responseId, IHdTimeIterator AvgIt, IHdTimeIterator MinIt, IHdTimeIterator MaxIt)
        {
            lock (this.myLock)
            {
                if (LoadStarted)
                {
                    if ((responseId == storedID) || (~responseId == storedID))
                    {
                        IHdTimeIterator aggIt = AvgIt;
                        if (m_channel.GetID().Tag == "max")
                            aggIt = MaxIt;
                        else if (m_channel.GetID().Tag == "min")
                            aggIt = MinIt;

                        if (aggIt == null)
                            m_waitEvent.Set();
                        else
                        {
                            // The queue appears only after InitData accepts a block, so until then
                            // every block retries InitData. After that, InitData is not called
                            // again, and xBase stays as the first block set it.
                            if (m_bufferedIterators == null && InitData(aggIt))
                                m_bufferedIterators = new Queue<IHdTimeIterator>();

                            if (m_bufferedIterators != null)
                            {
                                // Same type matching as InsertVals, so every queued block has the
                                // channel's expectedType.
                                bool bValid = Type.GetTypeCode(aggIt.Y.RawType) == TypeCode.Boolean && m_channel.expectedType == ChannelTypeEnum.Digital ||
                                            Type.GetTypeCode(aggIt.Y.RawType) == TypeCode.Int16 && m_channel.expectedType == ChannelTypeEnum.Int16 ||
                                            Type.GetTypeCode(aggIt.Y.RawType) == TypeCode.Int32 && m_channel.expectedType == ChannelTypeEnum.Int32 ||
                                            Type.GetTypeCode(aggIt.Y.RawType) == TypeCode.Int64 && m_channel.expectedType == ChannelTypeEnum.Int64 ||
                                            Type.GetTypeCode(aggIt.Y.RawType) == TypeCode.Single && m_channel.expectedType == ChannelTypeEnum.Real ||
                                            Type.GetTypeCode(aggIt.Y.RawType) == TypeCode.Double && m_channel.expectedType == ChannelTypeEnum.Double;

                                if (bValid)
                                    m_bufferedIterators.Enqueue(aggIt);
                            }

                            // Only the closing id signals, even when its block was not queued.
                            if (responseId == ~storedID)
                                m_waitEvent.Set();
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Converts the buffer into an array through the converter for expectedType, then drops the
		/// pointer. The next Response then runs InitData and starts a fresh grid. For Text nothing
		/// is converted, but the pointer is still cleared.
		/// </summary>
		private unsafe void PointerToObject()
		{
			switch (this.m_channel.expectedType)
			{
				case ChannelTypeEnum.Digital:
					this.DigitalDataArray();
					break;
				case ChannelTypeEnum.Real:
					this.RealDataArray();
					break;
				case ChannelTypeEnum.Int16:
					this.Int16DataArray();
					break;
				case ChannelTypeEnum.Text:
					break;
				case ChannelTypeEnum.Int32:
					this.Int32DataArray();
					break;
				case ChannelTypeEnum.Int64:
					this.Int64DataArray();
					break;
				case ChannelTypeEnum.Double:
					this.DoubleDataArray();
					break;
			}
			this.ptrData = null;
		}

        /// <summary>
        /// Safe to call repeatedly: the reference is released only once, and m_bAtEnd is set every
        /// time.
        /// </summary>
        public void StopIncrementalRead()
        {
            lock (myLock)
            {
                // With the queue gone and m_bAtEnd set, a later SkipIncrementalRead reports 0
                // samples before it ever checks the queue.
                if (m_bufferedIterators != null)
                {
                    m_bufferedIterators.Clear();
                    m_bufferedIterators = null;
                }
                if (m_HdChannel != null)
                {
                    m_HdChannel = null;
                    m_channel.m_qualeliaHDReader.m_hdReader.ChannelManager.RemoveReferences(new string[] { m_channel.HDString() });
                }

                m_bAtEnd = true;
            }
        }


        /// <summary>
        /// samples holds the number of grid steps to move forward and, on return, how many were
        /// actually skipped. Zero does nothing and an ended read reports 0. Calling this before
        /// ResponseInc has accepted a block throws.
        /// </summary>
        public void SkipIncrementalRead(ref int samples)
        {
            lock (myLock)
            {
                int count = samples;
                if (count != 0)
                {
                    if (m_bAtEnd)
                    {
                        samples = 0;
                        return;
                    }
                    Queue<IHdTimeIterator> bufferedIterators = m_bufferedIterators;
                    if (bufferedIterators == null)
                    {
                        throw new InvalidOperationException("Incremental read not initialized");
                    }
                    // Moves by whole grid steps; for example xBase 10, nextX 40 and count 3 give
                    // nextX 70.
                    nextX = xBase * count + nextX;
                    // Reaching m_stopTime exactly also ends the read, with nothing trimmed from
                    // samples.
                    if (nextX >= m_stopTime)
                    {
                        StopIncrementalRead();
                        long step = this.xBase;
                        // Trims the reported count for the steps that went past m_stopTime. For
                        // example, with xBase 10, m_stopTime 100 and nextX 125 after the move, the
                        // steps at 105 and 115 were past it: this subtracts (125 - 100) / 10 = 2.
                        samples -= (int)((nextX - m_stopTime) / step);
                        return;
                    }
                    // Queued blocks whose XStop is at or before the new nextX are dropped, so the
                    // head is the first block still reaching past nextX. The break stops Peek from
                    // running on an empty queue.
                    if (bufferedIterators.Count > 0)
                    {
                        while (m_bufferedIterators.Peek().XStop <= this.nextX)
                        {
                            m_bufferedIterators.Dequeue();
                            if (m_bufferedIterators.Count <= 0)
                            {
                                break;
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Both branches stop the incremental read, so disposal ends it and releases the channel
        /// reference whether or not disposing is set.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                StopIncrementalRead();
                return;
            }
            StopIncrementalRead();
        }

        public void Dispose()
        {
            // Finalization is suppressed because Dispose(true) has already stopped the read.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Per-type placeholder values; they match the fill the Insert methods write before a
        /// block's XStart: NaN for float and double, false or zero for the rest.
        /// </summary>
        private float InvalidValue()
		{
			return float.NaN;
		}
		private double InvalidDoubleValue()
		{
			return double.NaN;
		}
		private bool InvalidDigitalValue()
		{
			return false;
		}
		private short InvalidI16Value()
		{
			return 0;
		}
		private int InvalidI32Value()
		{
			return 0;
		}
		private long InvalidI64Value()
		{
			return 0L;
		}
		/// <summary>
		/// Sample-and-hold onto the grid: each slot gets the most recent sample taken from the
		/// block before that slot's time. For example, xBase 10, nextX 100 and samples 1 at X 100
		/// and 2 at X 125 with XStop 150 write 1 at 100, 110 and 120 and 2 at 130 and 140, leaving
		/// nextX at 150.
		/// </summary>
		private unsafe void InsertDig(IHdTimeIterator iterator)
		{
			IHdChannelValue<bool> values = iterator.Y as IHdChannelValue<bool>;
			bool* ptr = (bool*)this.ptrData;
			bool lastValue = false;
			// Slots before the block's XStart get the fill value, capped by m_stopTime and, in
			// incremental mode, by m_incStopTime.
			long limit = Math.Min(this.m_stopTime, iterator.XStart);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = false;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
			// The iterator is positioned at the next slot's time before values are read.
			iterator.GotoX(this.nextX);
			if (!iterator.IsEob())
			{
				// Slots up to each sample's X take the previous held value; before the first
				// sample is read, that value is its initial false or zero.
				while (iterator.X < this.m_stopTime)
				{
					limit = Math.Min(this.m_stopTime, iterator.X);
					if (this.m_bIncMode)
						limit = Math.Min(limit, this.m_incStopTime);
					while (this.nextX < limit)
					{
						ptr[this.sampleCount] = lastValue;
						this.sampleCount++;
						this.nextX += this.xBase;
					}
					// Reading the value before NextY makes it the held value for the slots that
					// come before the following sample.
					lastValue = values.TValue;
					iterator.NextY();
					if (iterator.IsEob())
					{
						break;
					}
				}
			}
			// Slots after the last sample and up to the block's XStop keep the last value; the
			// next block continues from nextX.
			limit = Math.Min(this.m_stopTime, iterator.XStop);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = lastValue;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
		}
		/// <summary>
		/// Same filling as InsertDig for short samples, with 0 before XStart.
		/// </summary>
		private unsafe void Insert16(IHdTimeIterator iterator)
		{
			IHdChannelValue<short> values = iterator.Y as IHdChannelValue<short>;
			short* ptr = (short*)this.ptrData;
			short lastValue = 0;
			long limit = Math.Min(this.m_stopTime, iterator.XStart);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = 0;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
			iterator.GotoX(this.nextX);
			if (!iterator.IsEob())
			{
				while (iterator.X < this.m_stopTime)
				{
					limit = Math.Min(this.m_stopTime, iterator.X);
					if (this.m_bIncMode)
						limit = Math.Min(limit, this.m_incStopTime);
					while (this.nextX < limit)
					{
						ptr[this.sampleCount] = lastValue;
						this.sampleCount++;
						this.nextX += this.xBase;
					}
					lastValue = values.TValue;
					iterator.NextY();
					if (iterator.IsEob())
					{
						break;
					}
				}
			}
			limit = Math.Min(this.m_stopTime, iterator.XStop);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = lastValue;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
		}
		/// <summary>
		/// Same filling as InsertDig for int samples, with 0 before XStart.
		/// </summary>
		private unsafe void Insert32(IHdTimeIterator iterator)
		{
			IHdChannelValue<int> values = iterator.Y as IHdChannelValue<int>;
			int* ptr = (int*)this.ptrData;
			int lastValue = 0;
			long limit = Math.Min(this.m_stopTime, iterator.XStart);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = 0;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
			iterator.GotoX(this.nextX);
			if (!iterator.IsEob())
			{
				while (iterator.X < this.m_stopTime)
				{
					limit = Math.Min(this.m_stopTime, iterator.X);
					if (this.m_bIncMode)
						limit = Math.Min(limit, this.m_incStopTime);
					while (this.nextX < limit)
					{
						ptr[this.sampleCount] = lastValue;
						this.sampleCount++;
						this.nextX += this.xBase;
					}
					lastValue = values.TValue;
					iterator.NextY();
					if (iterator.IsEob())
					{
						break;
					}
				}
			}
			limit = Math.Min(this.m_stopTime, iterator.XStop);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = lastValue;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
		}
		/// <summary>
		/// Same filling as InsertDig for long samples, with 0 before XStart.
		/// </summary>
		private unsafe void Insert64(IHdTimeIterator iterator)
		{
			IHdChannelValue<long> values = iterator.Y as IHdChannelValue<long>;
			long* ptr = (long*)this.ptrData;
			long lastValue = 0L;
			long limit = Math.Min(this.m_stopTime, iterator.XStart);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = 0L;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
			iterator.GotoX(this.nextX);
			if (!iterator.IsEob())
			{
				while (iterator.X < this.m_stopTime)
				{
					limit = Math.Min(this.m_stopTime, iterator.X);
					if (this.m_bIncMode)
						limit = Math.Min(limit, this.m_incStopTime);
					while (this.nextX < limit)
					{
						ptr[this.sampleCount] = lastValue;
						this.sampleCount++;
						this.nextX += this.xBase;
					}
					lastValue = values.TValue;
					iterator.NextY();
					if (iterator.IsEob())
					{
						break;
					}
				}
			}
			limit = Math.Min(this.m_stopTime, iterator.XStop);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = lastValue;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
		}
		/// <summary>
		/// Same filling as InsertDig for float samples; slots before XStart get NaN, while slots
		/// before the first read sample get 0.
		/// </summary>
		private unsafe void Insert6(IHdTimeIterator iterator)
		{
			IHdChannelValue<float> values = iterator.Y as IHdChannelValue<float>;
			float* ptr = (float*)this.ptrData;
			float lastValue = 0f;
			long limit = Math.Min(this.m_stopTime, iterator.XStart);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = float.NaN;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
			iterator.GotoX(this.nextX);
			if (!iterator.IsEob())
			{
				while (iterator.X < this.m_stopTime)
				{
					limit = Math.Min(this.m_stopTime, iterator.X);
					if (this.m_bIncMode)
						limit = Math.Min(limit, this.m_incStopTime);
					while (this.nextX < limit)
					{
						ptr[this.sampleCount] = lastValue;
						this.sampleCount++;
						this.nextX += this.xBase;
					}
					lastValue = values.TValue;
					iterator.NextY();
					if (iterator.IsEob())
					{
						break;
					}
				}
			}
			limit = Math.Min(this.m_stopTime, iterator.XStop);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = lastValue;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
		}
		/// <summary>
		/// Same filling as InsertDig for double samples; slots before XStart get NaN, while slots
		/// before the first read sample get 0.
		/// </summary>
		private unsafe void Insert8(IHdTimeIterator iterator)
		{
			IHdChannelValue<double> values = iterator.Y as IHdChannelValue<double>;
			double* ptr = (double*)this.ptrData;
			double lastValue = 0.0;
			long limit = Math.Min(this.m_stopTime, iterator.XStart);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = double.NaN;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
			iterator.GotoX(this.nextX);
			if (!iterator.IsEob())
			{
				while (iterator.X < this.m_stopTime)
				{
					limit = Math.Min(this.m_stopTime, iterator.X);
					if (this.m_bIncMode)
						limit = Math.Min(limit, this.m_incStopTime);
					while (this.nextX < limit)
					{
						ptr[this.sampleCount] = lastValue;
						this.sampleCount++;
						this.nextX += this.xBase;
					}
					lastValue = values.TValue;
					iterator.NextY();
					if (iterator.IsEob())
					{
						break;
					}
				}
			}
			limit = Math.Min(this.m_stopTime, iterator.XStop);
			if (this.m_bIncMode)
				limit = Math.Min(limit, this.m_incStopTime);
			while (this.nextX < limit)
			{
				ptr[this.sampleCount] = lastValue;
				this.sampleCount++;
				this.nextX += this.xBase;
			}
		}
		/// <summary>
		/// Sets the grid step and first slot from the block's Timebase and XStart, resets
		/// sampleCount, and allocates the digital buffer only outside incremental mode.
		/// </summary>
		private void DigitalAlloc(IHdTimeIterator iterator)
		{
			this.xBase = (long)iterator.Timebase;
			if (iterator.XStart >= this.m_startTime)
			{
				this.nextX = iterator.XStart;
			}
			else
			{
				// For XStart 75, m_startTime 100 and xBase 10, diff is -26 and steps is (10 - 26)
				// / 10 = -1, because C# truncates toward zero. That gives nextX 85 and xOffset
				// -15. For XStart 95, steps is 4 / 10 = 0, so nextX stays 95.
				long diff = iterator.XStart - this.m_startTime - 1L;
				long steps = (this.xBase + diff) / this.xBase;
				this.nextX = iterator.XStart - this.xBase * steps;
			}
			this.xOffset = this.nextX - this.m_startTime;
			this.sampleCount = 0;
			if (!this.m_bIncMode)
			{
				this.AllocDig();
			}
		}
		/// <summary>
		/// Same grid set-up as DigitalAlloc, then allocates the Int16 buffer outside incremental
		/// mode.
		/// </summary>
		private void Int16Alloc(IHdTimeIterator iterator)
		{
			this.xBase = (long)iterator.Timebase;
			if (iterator.XStart >= this.m_startTime)
			{
				this.nextX = iterator.XStart;
			}
			else
			{
				long diff = iterator.XStart - this.m_startTime - 1L;
				long steps = (this.xBase + diff) / this.xBase;
				this.nextX = iterator.XStart - this.xBase * steps;
			}
			this.xOffset = this.nextX - this.m_startTime;
			this.sampleCount = 0;
			if (!this.m_bIncMode)
			{
				this.AllocI16();
			}
		}
		/// <summary>
		/// Same grid set-up as DigitalAlloc, then allocates the Int32 buffer outside incremental
		/// mode.
		/// </summary>
		private void Int32Alloc(IHdTimeIterator iterator)
		{
			this.xBase = (long)iterator.Timebase;
			if (iterator.XStart >= this.m_startTime)
			{
				this.nextX = iterator.XStart;
			}
			else
			{
				long diff = iterator.XStart - this.m_startTime - 1L;
				long steps = (this.xBase + diff) / this.xBase;
				this.nextX = iterator.XStart - this.xBase * steps;
			}
			this.xOffset = this.nextX - this.m_startTime;
			this.sampleCount = 0;
			if (!this.m_bIncMode)
			{
				this.AllocI32();
			}
		}
		/// <summary>
		/// Same grid set-up as DigitalAlloc, then allocates the Int64 buffer outside incremental
		/// mode.
		/// </summary>
		private void Int64Alloc(IHdTimeIterator iterator)
		{
			this.xBase = (long)iterator.Timebase;
			if (iterator.XStart >= this.m_startTime)
			{
				this.nextX = iterator.XStart;
			}
			else
			{
				long diff = iterator.XStart - this.m_startTime - 1L;
				long steps = (this.xBase + diff) / this.xBase;
				this.nextX = iterator.XStart - this.xBase * steps;
			}
			this.xOffset = this.nextX - this.m_startTime;
			this.sampleCount = 0;
			if (!this.m_bIncMode)
			{
				this.AllocI64();
			}
		}
		/// <summary>
		/// Same grid set-up as DigitalAlloc, then allocates the Real buffer outside incremental
		/// mode.
		/// </summary>
		private void Prot6Alloc(IHdTimeIterator iterator)
		{
			this.xBase = (long)iterator.Timebase;
			if (iterator.XStart >= this.m_startTime)
			{
				this.nextX = iterator.XStart;
			}
			else
			{
				long diff = iterator.XStart - this.m_startTime - 1L;
				long steps = (this.xBase + diff) / this.xBase;
				this.nextX = iterator.XStart - this.xBase * steps;
			}
			this.xOffset = this.nextX - this.m_startTime;
			this.sampleCount = 0;
			if (!this.m_bIncMode)
			{
				this.AllocRl();
			}
		}
		/// <summary>
		/// Same grid set-up as DigitalAlloc, then allocates the Double buffer outside incremental
		/// mode.
		/// </summary>
		private void DoubleAlloc(IHdTimeIterator iterator)
		{
			this.xBase = (long)iterator.Timebase;
			if (iterator.XStart >= this.m_startTime)
			{
				this.nextX = iterator.XStart;
			}
			else
			{
				long diff = iterator.XStart - this.m_startTime - 1L;
				long steps = (this.xBase + diff) / this.xBase;
				this.nextX = iterator.XStart - this.xBase * steps;
			}
			this.xOffset = this.nextX - this.m_startTime;
			this.sampleCount = 0;
			if (!this.m_bIncMode)
			{
				this.AllocDbl();
			}
		}
    }
}
