/*
 * Runs the eWrapMQTT.dll driver through Service against an in-process MQTTnet broker on a free
 * loopback port. Two broker hooks record the driver's side effects: each publish not injected by
 * the test is stored as "topic=payload", and each subscription is counted. Publish injects
 * messages under client id "test", which the publish hook skips, so published holds only what the
 * driver sent. Config sets mode and OutputDifferent and appends the test's tag and port lines. One
 * test checks conversion into typed input tags; the theory checks which output passes publish
 * under each OutputDifferent setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MQTTnet;
using MQTTnet.Server;
using Xunit;

namespace EdgeIO.Tests
{
    /// <summary>The MQTT driver (eWrapMQTT.dll) against the MQTTnet broker on 127.0.0.1.</summary>
    public class MqttTests : IDisposable
    {
        private readonly MqttServer broker;
        private readonly int port;
        /// <summary>
        /// Filled on broker threads, so additions take the lock.
        /// </summary>
        private readonly List<string> published = new List<string>();
        /// <summary>
        /// Incremented with Interlocked because the broker raises the event off the test thread.
        /// </summary>
        private int subscriptions;

        public MqttTests()
        {
            // Port 0 makes the OS pick a free port, which is read back and released for the broker
            // to bind.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
                .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
            broker.InterceptingPublishAsync += e =>
            {
                // Skips the test's own injected messages so only driver output is recorded.
                if (e.ClientId != "test") lock (published) published.Add(e.ApplicationMessage.Topic + "=" + e.ApplicationMessage.ConvertPayloadToString());
                return System.Threading.Tasks.Task.CompletedTask;
            };
            broker.ClientSubscribedTopicAsync += e =>
            {
                System.Threading.Interlocked.Increment(ref subscriptions);
                return System.Threading.Tasks.Task.CompletedTask;
            };
            broker.StartAsync().Wait();
        }

        private void Publish(string topic, string payload)
        {
            MqttApplicationMessage message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(Encoding.ASCII.GetBytes(payload)).Build();
            // Injecting through the broker reaches the driver's subscriptions without a separate
            // client connection; Wait blocks until the injection task completes.
            broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "test" }).Wait();
        }

        private string Config(int mode, int outputDifferent, string tags)
        {
            // Cycle 100 ms, ProcessMode 2, one in and one out thread; ServerSetting is host:port,
            // and {{S}} produces the {S} that Service replaces.
            return $"tag SERVICE.{{S}}.Mode USINT {mode}\ntag SERVICE.{{S}}.Cycle UDINT 100\ntag SERVICE.{{S}}.ProcessMode USINT 2\n" +
                $"tag SERVICE.{{S}}.OutputDifferent USINT {outputDifferent}\ntag SERVICE.{{S}}.InThreadNum USINT 1\ntag SERVICE.{{S}}.OutThreadNum USINT 1\n" +
                $"tag SERVICE.{{S}}.Timeout UDINT 1000\ntag SERVICE.{{S}}.UseWebSocket BOOL 0\ntag SERVICE.{{S}}.ServerSetting STRING - 127.0.0.1:{port}\n" +
                "tag SERVICE.{S}.User STRING - edge\ntag SERVICE.{S}.Pass STRING - pw\n" + tags;
        }

        [Fact]
        public void MessagesLandInTypedTags()
        {
            // The valid port Part sorts between Flag and the other two: each port takes its own path.
            string tags = "tag Flag BOOL\ntag Count DINT\ntag Temp REAL\ntag Part STRING\nin Flag\nin Count 6\nin Temp 6\nin Part 5 - 1\n";
            using (Service s = new Service("eWrapMQTT.dll", "HiMQTT_1", Config(1, 0, tags)))
            {
                Assert.Contains("End HiInit config[User=edge|Pass=pw]", s.Log);
                s.Command(102);
                Assert.Contains($"End HiOpen target[127.0.0.1:{port}|Flag|Count|Temp|Part] Status[00000000H]", s.Log);
                // Four in ports give four subscriptions; under standard MQTT, a non-retained
                // message published before a subscription exists is not delivered, so the
                // publishes wait for all four.
                Service.WaitFor(() => subscriptions == 4, "subscriptions");

                Publish("Flag", "true");
                Publish("Count", "-42");
                Publish("Temp", "21.75");
                // Each text payload is converted to its tag's type: "true" to BOOL, "-42" to DINT,
                // "21.75" to REAL.
                Service.WaitFor(() => (float)s.Tag("Temp") == 21.75f && (int)s.Tag("Count") == -42 && (bool)s.Tag("Flag"), "typed input");

                // An unconvertible payload leaves its tag as it was.
                Publish("Count", "abc");
                // Sent after "abc", so Flag turning false shows the Count message has had its turn
                // before Count is checked.
                Publish("Flag", "0");
                Service.WaitFor(() => !(bool)s.Tag("Flag"), "BOOL from 0");
                // -42 still holds, so "abc" changed nothing.
                Assert.Equal(-42, s.Tag("Count"));

                // The valid port reads the received text "Flag=1" from offset 5 into the STRING tag.
                Publish("Flag", "1");
                Service.WaitFor(() => (bool)s.Tag("Flag") && (string)s.Tag("Part") == "1", "BOOL from 1 and the valid port");
            }
        }

        [Theory]
        [InlineData(0, new[] { "Setpoint=20.5", "Setpoint=18.25" })]
        [InlineData(1, new[] { "Setpoint=20.5", "Setpoint=20.5", "Setpoint=18.25" })]
        public void ChangedOutputsArePublished(int outputDifferent, string[] expected)
        {
            // Valid is first in the list but sorts after Setpoint, First sorts before it: only their
            // own ports keep them from being sent.
            string tags = "tag Valid UDINT 7\ntag Setpoint REAL 20.5\ntag First UDINT 3\nout Valid 10 - 1\nout Setpoint 5 - 0\nout First 0 - 1\n";
            // Mode 3: outputs run only on command 104.
            using (Service s = new Service("eWrapMQTT.dll", "HiMQTT_2", Config(3, outputDifferent, tags)))
            {
                s.Command(102);
                s.Command(104);
                // The first pass publishes Setpoint=20.5.
                Service.WaitFor(() => published.Count == 1, "first output");
                s.Command(104);
                // The second pass has the same value and may publish nothing, so its end is
                // detected by the pass counter instead.
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiMQTT_2.OutThread00_Cnt") == 2, "second output");
                // The count goes up as the pass starts; give the pass its time.
                System.Threading.Thread.Sleep(300);
                // A new value makes the third pass publish 18.25 under both settings; with 0 the
                // unchanged second pass sent nothing, with 1 it sent 20.5 again.
                s.Set("Setpoint", 18.25f);
                s.Command(104);
                Service.WaitFor(() => published.Contains("Setpoint=18.25"), "changed output");
                // Compares order as well as content.
                Assert.Equal(expected, published.ToArray());
            }
        }

        public void Dispose()
        {
            // Stops the broker before disposing it.
            broker.StopAsync(new MqttServerStopOptions()).Wait();
            broker.Dispose();
        }
    }
}
