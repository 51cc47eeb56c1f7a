// Stand-in for the HD server's client (qualelia.HD.Client) and for the HD server itself. The real
// client assemblies and server can't be had here. HdServer is an in-process stand-in server that a
// test creates on a port of this machine and fills with stores, signals and samples; the reader
// that HdClient.CreateReader makes finds it by Connect("localhost", port). HdReaderAuthenticator is
// a plain sign-in stand-in.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using qualelia.HD.Client.Interfaces;
using qualelia.HD.Common;

namespace qualelia.HD.Client
{
    public static class HdClient
    {
        public static IHdReader CreateReader(HdUserType userType)
        {
            return new HdReader();
        }
    }

    /// <summary>
    /// Answers the challenge of a reader.
    /// </summary>
    public static class HdReaderAuthenticator
    {
        public static object GetInfo(object challenge)
        {
            return "PdaClient:" + challenge;
        }
    }

    /// <summary>
    /// The in-process stand-in HD server on a port of this machine.
    /// </summary>
    public class HdServer
    {
        static readonly Dictionary<int, HdServer> s_servers = new Dictionary<int, HdServer>();
        readonly List<HdReaderStore> m_stores = new List<HdReaderStore>();
        readonly List<HdReader> m_clients = new List<HdReader>();
        readonly int m_port;

        public HdServer(int port)
        {
            m_port = port;
            lock (s_servers) s_servers.Add(port, this);
        }

        public HdReaderStore AddStore(string name, HdStoreType type)
        {
            HdReaderStore store = new HdReaderStore(name, type);
            store.m_signalsChanged = SignalsChanged;
            lock (m_stores) m_stores.Add(store);
            SignalsChanged();
            return store;
        }

        /// <summary>
        /// Stops the server: its port is free again and every connected reader loses its connection.
        /// </summary>
        public void Stop()
        {
            lock (s_servers) s_servers.Remove(m_port);
            foreach (HdReader client in Clients())
                client.Lose("HD server stopped");
        }

        internal List<HdReaderStore> Stores()
        {
            lock (m_stores) return new List<HdReaderStore>(m_stores);
        }

        internal static HdServer Find(string host, int port)
        {
            IPAddress address;
            bool local = host == "localhost" || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
            HdServer server = null;
            lock (s_servers)
            {
                if (local)
                    s_servers.TryGetValue(port, out server);
            }
            return server;
        }

        internal void Attach(HdReader client, bool attach)
        {
            lock (m_clients)
            {
                if (attach)
                    m_clients.Add(client);
                else
                    m_clients.Remove(client);
            }
        }

        List<HdReader> Clients()
        {
            lock (m_clients) return new List<HdReader>(m_clients);
        }

        void SignalsChanged()
        {
            foreach (HdReader client in Clients())
                client.RaiseSignalsUpdated();
        }
    }

    class HdReader : IHdReader, IHdChannelManager
    {
        readonly HdUserLoginInfo m_login = new HdUserLoginInfo();
        string m_challenge;
        bool m_signedIn;
        HdServer m_server;
        string m_error;

        public event Action SignalsUpdated;
        public event Action ConnectionChanged;

        public object Authenticate(object loginInfo)
        {
            if (loginInfo == null)
                return m_challenge = Guid.NewGuid().ToString();
            m_signedIn = Equals(loginInfo, HdReaderAuthenticator.GetInfo(m_challenge));
            return m_signedIn;
        }

        public HdUserLoginInfo UserLoginInfo { get { return m_login; } }

        public void Connect(string server, int port)
        {
            Disconnect();
            m_server = m_signedIn ? HdServer.Find(server, port) : null;
            m_error = !m_signedIn ? "Not signed in" : m_server == null ? "No HD server at " + server + ":" + port : null;
            if (m_server != null)
                m_server.Attach(this, true);
            if (ConnectionChanged != null)
                ConnectionChanged();
        }

        public bool IsConnected()
        {
            return m_server != null;
        }

        public string ConnectionError { get { return m_error; } }

        public void Disconnect()
        {
            if (m_server != null)
                Lose("Disconnected");
        }

        internal void Lose(string reason)
        {
            m_server.Attach(this, false);
            m_server = null;
            m_error = reason;
            RaiseSignalsUpdated();
            if (ConnectionChanged != null)
                ConnectionChanged();
        }

        internal void RaiseSignalsUpdated()
        {
            if (SignalsUpdated != null)
                SignalsUpdated();
        }

        public IEnumerable<HdReaderStore> Stores
        {
            get { return m_server == null ? new List<HdReaderStore>() : m_server.Stores(); }
        }

        public IHdChannelManager ChannelManager { get { return this; } }

        public HdNumericDataMode NumericDataMode { get; set; }

        public IHdTimeChannel AddReference(string hdId)
        {
            HdSignal signal = FindSignal(hdId);
            if (signal == null)
                throw new ArgumentException("No signal " + hdId + " on the HD server" + (m_error == null ? "" : ": " + m_error));
            Interlocked.Increment(ref signal.References);
            return signal;
        }

        public void RemoveReferences(string[] hdIds)
        {
            foreach (string hdId in hdIds)
            {
                HdSignal signal = FindSignal(hdId);
                if (signal != null)
                    Interlocked.Decrement(ref signal.References);
            }
        }

        /// <summary>
        /// The signal of a "store/signal id", or null.
        /// </summary>
        HdSignal FindSignal(string hdId)
        {
            int slash = hdId.LastIndexOf('/');
            foreach (HdReaderStore store in Stores)
            {
                HdSignal signal = store.Id.StoreName == hdId.Substring(0, slash) ? store.FindSignal(hdId.Substring(slash + 1)) : null;
                if (signal != null)
                    return signal;
            }
            return null;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
