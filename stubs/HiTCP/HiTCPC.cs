// STAND-IN for the HiTCP device library (Rsi.HiTCPC), outside code that is not to be had here.
// A small TCP client on System.Net.Sockets with only the members its callers use. The drivers
// look Init, Open, Close, Read and Write up by name, so none of them is overloaded.
// Results: 0 success, 0x80000000 and above a failure, 0xC0000003 a timeout.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Rsi
{
    public class HiTCPC
    {
        public const uint HI_OK = 0;
        public const uint HI_ERR_PARAMETER = 0x80000001;
        public const uint HI_ERR_NOT_CONNECTED = 0x80000002;
        public const uint HI_ERR_SOCKET = 0x80000003;
        public const uint HI_ERR_TIMEOUT = 0xC0000003;

        /// <summary>Addresses below this are the receive area; this one is the send area.</summary>
        public const uint SEND_AREA = 8192;

        private Socket socket;
        private bool keepAlive;
        private int keepAliveTime;
        private int keepAliveInterval;
        private IPAddress localIP;
        private bool reuseAddr;
        // The last data received: a 2-byte little-endian length, then the data.
        private readonly byte[] recvArea = new byte[SEND_AREA];
        // The last data sent, read back at the send area.
        private byte[] sent = new byte[0];

        /// <summary>
        /// Takes '|' items: KeepAlive or KeepAliveEnable, KeepAliveTime=ms, KeepAliveInterval=ms,
        /// LocalIP=address, ReUseAddr. They apply to the socket of the next Open.
        /// </summary>
        public uint Init(string apiName, string config, uint timeout)
        {
            try
            {
                foreach (string item in config.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = item.Split('=', 2);
                    switch (kv[0].Trim())
                    {
                        case "KeepAlive":
                        case "KeepAliveEnable": keepAlive = true; break;
                        case "KeepAliveTime": keepAliveTime = int.Parse(kv[1]); break;
                        case "KeepAliveInterval": keepAliveInterval = int.Parse(kv[1]); break;
                        case "LocalIP": localIP = IPAddress.Parse(kv[1]); break;
                        case "ReUseAddr": reuseAddr = true; break;
                        default: return HI_ERR_PARAMETER;
                    }
                }
                return HI_OK;
            }
            catch (Exception)
            {
                return HI_ERR_PARAMETER;
            }
        }

        /// <summary>Connects to "ip:port" within timeout milliseconds (0: no limit).</summary>
        public uint Open(string target, uint timeout)
        {
            Close();
            IPEndPoint peer;
            if (!IPEndPoint.TryParse(target ?? "", out peer) || peer.Port == 0)
            {
                return HI_ERR_PARAMETER;
            }
            Socket s = new Socket(peer.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (reuseAddr) s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                if (keepAlive)
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    // The socket takes seconds; the configuration gives milliseconds.
                    if (keepAliveTime > 0) s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, Math.Max(1, keepAliveTime / 1000));
                    if (keepAliveInterval > 0) s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, Math.Max(1, keepAliveInterval / 1000));
                }
                if (localIP != null) s.Bind(new IPEndPoint(localIP, 0));
                Task connect = s.ConnectAsync(peer);
                if (!connect.Wait(timeout == 0 ? -1 : (int)Math.Min(timeout, int.MaxValue)))
                {
                    s.Close();
                    return HI_ERR_TIMEOUT;
                }
            }
            catch (Exception)
            {
                s.Close();
                return HI_ERR_SOCKET;
            }
            Array.Clear(recvArea);
            sent = new byte[0];
            socket = s;
            return HI_OK;
        }

        public uint Close()
        {
            socket?.Close();
            socket = null;
            return HI_OK;
        }

        public uint Read(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            return HiReadOffset(address, ref buffer, size, timeout);
        }

        /// <summary>
        /// Reads size bytes (0: as much as the buffer holds) of the receive area from address into
        /// the buffer. What the peer sent since the last read replaces the area first; at address 0
        /// the read waits up to timeout milliseconds for it. At the send area it reads back what
        /// was last sent.
        /// </summary>
        public uint HiReadOffset(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            if (address > SEND_AREA || buffer == null || size > buffer.Length) return HI_ERR_PARAMETER;
            if (socket == null) return HI_ERR_NOT_CONNECTED;
            int count = (size == 0) ? buffer.Length : (int)size;
            if (address == SEND_AREA)
            {
                Array.Copy(sent, buffer, Math.Min(count, sent.Length));
                return HI_OK;
            }
            try
            {
                if (address == 0 && !socket.Poll((int)Math.Min(timeout * 1000L, int.MaxValue), SelectMode.SelectRead))
                {
                    return HI_ERR_TIMEOUT;
                }
                if (socket.Poll(0, SelectMode.SelectRead))
                {
                    byte[] data = new byte[SEND_AREA - 2];
                    int length = socket.Receive(data);
                    // Readable with nothing to read: the peer has closed the connection.
                    if (length == 0) return HI_ERR_NOT_CONNECTED;
                    while (length < data.Length && socket.Available > 0)
                    {
                        length += socket.Receive(data, length, data.Length - length, SocketFlags.None);
                    }
                    Array.Clear(recvArea);
                    BitConverter.GetBytes((ushort)length).CopyTo(recvArea, 0);
                    Array.Copy(data, 0, recvArea, 2, length);
                }
                Array.Copy(recvArea, address, buffer, 0, Math.Min(count, recvArea.Length - address));
                return HI_OK;
            }
            catch (SocketException)
            {
                return HI_ERR_SOCKET;
            }
        }

        public uint Write(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            return HiWriteOffset(address, ref buffer, size, timeout);
        }

        /// <summary>At the send area, sends size bytes of the buffer to the peer.</summary>
        public uint HiWriteOffset(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            if (address != SEND_AREA || buffer == null || size > buffer.Length) return HI_ERR_PARAMETER;
            if (socket == null) return HI_ERR_NOT_CONNECTED;
            try
            {
                socket.SendTimeout = (int)Math.Min(timeout, int.MaxValue);
                socket.Send(buffer, (int)size, SocketFlags.None);
                sent = buffer.AsSpan(0, (int)size).ToArray();
                return HI_OK;
            }
            catch (SocketException)
            {
                return HI_ERR_SOCKET;
            }
        }
    }
}
