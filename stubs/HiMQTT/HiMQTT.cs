// STAND-IN for the HiMQTT device library (Rsi.HiMQTT), outside code that is not to be had here.
// It hands the protocol to the MQTTnet client and keeps only the members its callers use. The
// driver looks Init, Open, Close, Read and Write up by name, so none of them is overloaded.
// Text crosses the driver boundary in shift_jis as "name=value|name=value".
// Results: 0 success, 0x80000000 and above a failure, 0xC0000003 a timeout (nothing received).
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MQTTnet;

namespace Rsi
{
    public class HiMQTT
    {
        public const uint HI_OK = 0;
        public const uint HI_ERR_PARAMETER = 0x80000001;
        public const uint HI_ERR_NOT_CONNECTED = 0x80000002;
        public const uint HI_ERR_BROKER = 0x80000003;
        public const uint HI_ERR_TIMEOUT = 0xC0000003;

        /// <summary>Addresses below this read the received text; a write here publishes.</summary>
        public const uint OUTPUT_AREA = 0x2000;

        private bool useWebSocket;
        private string user;
        private string pass;
        private IMqttClient client;
        // The latest payload per topic since the last read at address 0, and that read's text.
        private readonly Dictionary<string, string> received = new Dictionary<string, string>();
        private byte[] lastText = new byte[0];

        private static Encoding Text
        {
            get { return Encoding.GetEncoding("shift_jis"); }
        }

        /// <summary>Takes '|' items: UseWebSocket, User=, Pass=.</summary>
        public uint Init(string apiName, string config, uint timeout)
        {
            foreach (string item in config.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = item.Split('=', 2);
                switch (kv[0])
                {
                    case "UseWebSocket": useWebSocket = true; break;
                    case "User": user = kv[1]; break;
                    case "Pass": pass = kv[1]; break;
                    default: return HI_ERR_PARAMETER;
                }
            }
            return HI_OK;
        }

        /// <summary>Connects to "host:port" (the first item) and subscribes each further item as a topic.</summary>
        public uint Open(string target, uint timeout)
        {
            Close();
            string[] items = target.Split('|', StringSplitOptions.RemoveEmptyEntries);
            string[] server = items.Length > 0 ? items[0].Split(':') : new string[0];
            int port = 1883;
            if (server.Length == 0 || server.Length > 2 || (server.Length == 2 && !int.TryParse(server[1], out port))) return HI_ERR_PARAMETER;

            MqttClientFactory factory = new MqttClientFactory();
            MqttClientOptionsBuilder options = factory.CreateClientOptionsBuilder();
            options = useWebSocket ? options.WithWebSocketServer(ws => ws.WithUri($"ws://{server[0]}:{port}/mqtt")) : options.WithTcpServer(server[0], port);
            if (user != null) options = options.WithCredentials(user, pass ?? "");
            IMqttClient c = factory.CreateMqttClient();
            c.ApplicationMessageReceivedAsync += e =>
            {
                lock (received) received[e.ApplicationMessage.Topic] = Text.GetString(e.ApplicationMessage.Payload.ToArray());
                return System.Threading.Tasks.Task.CompletedTask;
            };
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(timeout == 0 ? Timeout.Infinite : (int)Math.Min(timeout, int.MaxValue)))
                {
                    c.ConnectAsync(options.Build(), cts.Token).GetAwaiter().GetResult();
                    foreach (string topic in items.Skip(1))
                    {
                        c.SubscribeAsync(factory.CreateSubscribeOptionsBuilder().WithTopicFilter(topic).Build(), cts.Token).GetAwaiter().GetResult();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                c.Dispose();
                return HI_ERR_TIMEOUT;
            }
            catch (Exception)
            {
                c.Dispose();
                return HI_ERR_BROKER;
            }
            client = c;
            return HI_OK;
        }

        public uint Close()
        {
            if (client != null)
            {
                client.TryDisconnectAsync().GetAwaiter().GetResult();
                client.Dispose();
                client = null;
            }
            return HI_OK;
        }

        public uint Read(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            return fnRead(address, ref buffer, size, timeout);
        }

        /// <summary>
        /// Address 0 takes the messages received since the last read as "topic=payload|…" (waiting
        /// up to timeout milliseconds for one) and copies that text into the buffer; another address
        /// below 0x2000 copies size bytes of the same text from that offset.
        /// </summary>
        public uint fnRead(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            if (address >= OUTPUT_AREA || buffer == null) return HI_ERR_PARAMETER;
            if (client == null) return HI_ERR_NOT_CONNECTED;
            if (address == 0)
            {
                SpinWait.SpinUntil(() => { lock (received) return received.Count > 0; }, (int)Math.Min(timeout, int.MaxValue));
                lock (received)
                {
                    if (received.Count == 0) return HI_ERR_TIMEOUT;
                    lastText = Text.GetBytes(string.Join("|", received.Select(m => m.Key + "=" + m.Value)));
                    received.Clear();
                }
                size = (uint)buffer.Length;
            }
            Array.Clear(buffer, 0, (int)Math.Min(size, (uint)buffer.Length));
            if (address < lastText.Length)
            {
                Array.Copy(lastText, address, buffer, 0, Math.Min(Math.Min(size, (uint)buffer.Length), lastText.Length - address));
            }
            return HI_OK;
        }

        public uint Write(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            return fnWrite(address, ref buffer, size, timeout);
        }

        /// <summary>At 0x2000 publishes each "name=value" of the text to the topic name.</summary>
        public uint fnWrite(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            if (address != OUTPUT_AREA || buffer == null || size > buffer.Length) return HI_ERR_PARAMETER;
            if (client == null) return HI_ERR_NOT_CONNECTED;
            try
            {
                foreach (string item in Text.GetString(buffer, 0, (int)size).Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = item.Split('=', 2);
                    if (kv.Length < 2) return HI_ERR_PARAMETER;
                    MqttApplicationMessage message = new MqttApplicationMessageBuilder().WithTopic(kv[0]).WithPayload(Text.GetBytes(kv[1])).Build();
                    client.PublishAsync(message, CancellationToken.None).GetAwaiter().GetResult();
                }
                return HI_OK;
            }
            catch (Exception)
            {
                return HI_ERR_BROKER;
            }
        }
    }
}
