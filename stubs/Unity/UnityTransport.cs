// Stand-in for Unity Transport (com.unity.transport): the members that the Ixvonex server calls,
// doing real networking on this machine's TCP sockets. On the wire each message is what
// WriteFixedString4096 writes: a 2-byte little-endian length, then that many bytes of UTF-8.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    public class NetworkSettings
    {
        /// <summary>
        /// This stub ignores every argument and returns the same settings unchanged; Unity
        /// Transport applies these values to the driver's configuration.
        /// </summary>
        public NetworkSettings WithNetworkConfigParameters(int connectTimeoutMS, int maxConnectAttempts,
            int disconnectTimeoutMS, int heartbeatTimeoutMS, int reconnectionTimeoutMS, int maxFrameTimeMS,
            int fixedFrameTimeMS, int receiveQueueCapacity, int sendQueueCapacity, int maxMessageSize)
        {
            return this;
        }
    }

    public struct ReliableSequencedPipelineStage
    {
    }

    public struct UnreliableSequencedPipelineStage
    {
    }

    /// <summary>A label only: TCP delivers every message, in order.</summary>
    public record struct NetworkPipeline(int Id);

    public struct NetworkEndpoint
    {
        public IPAddress Address;
        public ushort Port;

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint { Address = IPAddress.Any };
    }

    public record struct NetworkConnection(int Id)
    {
        public bool IsCreated => Id != 0;
    }

    public static class NetworkEvent
    {
        public enum Type
        {
            Empty,
            Data,
            Disconnect
        }
    }

    public struct DataStreamReader
    {
        public FixedString4096Bytes message;

        public FixedString4096Bytes ReadFixedString4096()
        {
            return message;
        }
    }

    public struct DataStreamWriter
    {
        public NetworkConnection connection;
        public byte[] data;

        /// <summary>
        /// This stub always returns true and makes no size check, while Unity returns false when
        /// the string does not fit in the writer.
        /// </summary>
        public bool WriteFixedString4096(FixedString4096Bytes str)
        {
            data = new byte[2 + str.bytes.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)str.bytes.Length);
            str.bytes.CopyTo(data, 2);
            return true;
        }
    }

    public class NetworkDriver
    {
        class Peer
        {
            public Socket socket;
            public List<byte> received = new List<byte>();
            public Queue<byte[]> messages = new Queue<byte[]>();
            public bool closed;
        }

        Socket listener;
        byte[] buffer = new byte[4096];
        int lastConnectionId;
        int lastPipelineId;
        Dictionary<NetworkConnection, Peer> peers = new Dictionary<NetworkConnection, Peer>();

        public static NetworkDriver Create(NetworkSettings settings)
        {
            return new NetworkDriver();
        }

        /// <summary>
        /// This stub ignores the stages and only numbers the pipelines; Unity Transport builds the
        /// pipeline from the given stages.
        /// </summary>
        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            return new NetworkPipeline(++lastPipelineId);
        }

        /// <summary>0 when bound, non-zero when the port can't be had.</summary>
        public int Bind(NetworkEndpoint endpoint)
        {
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(endpoint.Address, endpoint.Port));
                return 0;
            }
            catch (SocketException)
            {
                listener.Dispose();
                listener = null;
                return -1;
            }
        }

        public int Listen()
        {
            listener.Listen();
            return 0;
        }

        /// <summary>Each new client once, then default.</summary>
        public NetworkConnection Accept()
        {
            if (listener == null || !listener.Poll(0, SelectMode.SelectRead))
            {
                return default;
            }
            NetworkConnection connection = new NetworkConnection(++lastConnectionId);
            peers[connection] = new Peer { socket = listener.Accept() };
            peers[connection].socket.NoDelay = true;
            return connection;
        }

        /// <summary>Reads what has arrived on every connection and splits it into messages.</summary>
        public JobHandle ScheduleUpdate()
        {
            foreach (Peer peer in peers.Values)
            {
                try
                {
                    while (!peer.closed && peer.socket.Poll(0, SelectMode.SelectRead))
                    {
                        int count = peer.socket.Receive(buffer);
                        peer.closed = count == 0;
                        peer.received.AddRange(buffer.AsSpan(0, count));
                    }
                }
                catch (SocketException)
                {
                    peer.closed = true;
                }
                int length;
                while (peer.received.Count >= 2 && peer.received.Count >= 2 + (length = peer.received[0] | peer.received[1] << 8))
                {
                    peer.messages.Enqueue(peer.received.GetRange(2, length).ToArray());
                    peer.received.RemoveRange(0, 2 + length);
                }
            }
            return default;
        }

        /// <summary>Each message as Data, then a closed client once as Disconnect, else Empty.</summary>
        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader)
        {
            reader = default;
            if (!peers.TryGetValue(connection, out Peer peer))
            {
                return NetworkEvent.Type.Empty;
            }
            if (peer.messages.Count > 0)
            {
                reader.message = new FixedString4096Bytes { bytes = peer.messages.Dequeue() };
                return NetworkEvent.Type.Data;
            }
            if (peer.closed)
            {
                peer.socket.Dispose();
                peers.Remove(connection);
                return NetworkEvent.Type.Disconnect;
            }
            return NetworkEvent.Type.Empty;
        }

        /// <summary>0 for a live connection; non-zero for a default or closed one.</summary>
        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer)
        {
            writer = new DataStreamWriter { connection = connection };
            return peers.TryGetValue(connection, out Peer peer) && !peer.closed ? 0 : -1;
        }

        public int EndSend(DataStreamWriter writer)
        {
            Peer peer = peers[writer.connection];
            try
            {
                return peer.socket.Send(writer.data);
            }
            catch (SocketException)
            {
                peer.closed = true;
                return -1;
            }
        }

        public void Dispose()
        {
            listener?.Dispose();
            foreach (Peer peer in peers.Values)
            {
                peer.socket.Dispose();
            }
        }
    }
}
