// Stand-in for the HD server's client interfaces (qualelia.HD.Client.Interfaces). The real client
// assemblies can't be had here; these are the members that qualelia.nordaVo calls, written from
// its calls.
using System;
using System.Collections.Generic;
using qualelia.HD.Common;

namespace qualelia.HD.Client.Interfaces
{
    public enum HdUserType
    {
        PdaClient
    }

    public enum HdNumericDataMode
    {
        Original
    }

    /// <summary>
    /// Which aggregates of each time base window a request asks for.
    /// </summary>
    [Flags]
    public enum HdTimeAggregate
    {
        Avg = 1,
        Min = 2,
        Max = 4
    }

    /// <summary>
    /// Answer to a time channel request: intermediate blocks carry the request id, the last one
    /// its complement ~id. An aggregate that was not asked for, or a request without samples,
    /// gives null iterators.
    /// </summary>
    public delegate void HdTimeResponse(int responseId, IHdTimeIterator avg, IHdTimeIterator min, IHdTimeIterator max);

    public class HdUserLoginInfo
    {
        public string UserName;
        public string Password;
    }

    public interface IHdReader : IDisposable
    {
        /// <summary>
        /// Called with null it returns the challenge; called with the answer it signs in.
        /// </summary>
        object Authenticate(object loginInfo);
        HdUserLoginInfo UserLoginInfo { get; }
        void Connect(string server, int port);
        bool IsConnected();
        string ConnectionError { get; }
        void Disconnect();
        IEnumerable<HdReaderStore> Stores { get; }
        event Action SignalsUpdated;
        event Action ConnectionChanged;
        IHdChannelManager ChannelManager { get; }
    }

    public interface IHdChannelManager
    {
        HdNumericDataMode NumericDataMode { get; set; }

        /// <summary>
        /// The time channel of a signal, by "store/signal id".
        /// </summary>
        IHdTimeChannel AddReference(string hdId);

        void RemoveReferences(string[] hdIds);
    }

    public interface IHdTimeChannel
    {
        /// <summary>
        /// Asks for [start, stop) at a time base, all in ticks; the answer comes to the callback
        /// from another thread. Returns the request id.
        /// </summary>
        int RequestData(long start, long stop, long timebase, HdTimeAggregate aggregates, HdTimeResponse callback);
    }

    /// <summary>
    /// One block of an answer: one value a time base window, X at the window start.
    /// </summary>
    public interface IHdTimeIterator
    {
        IHdChannelValue Y { get; }
        long XStart { get; }
        long XStop { get; }
        long X { get; }
        long Timebase { get; }
        void GotoX(long x);
        bool IsEob();
        void NextY();
    }

    public interface IHdChannelValue
    {
        Type RawType { get; }
        bool Scaled { get; }
        double ScaleOffset { get; }
        double ScaleGain { get; }
    }

    public interface IHdChannelValue<T> : IHdChannelValue
    {
        T TValue { get; }
    }
}
