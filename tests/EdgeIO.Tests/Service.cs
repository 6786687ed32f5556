using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EdgeCode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdgeIO.Tests
{
    /// <summary>
    /// Starts the service through Program.Start on a configuration the test writes, and ends it
    /// with command 101 as the runtime's controller does.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public readonly edgeCode Edge;
        public readonly int InitResult;
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
        private readonly string configPath = Path.GetTempFileName();
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter stdout = Console.Out, stderr = Console.Error;

        public const string Indicators =
            "tag SERVICE.{0}.Status USINT\ntag SERVICE.{0}.Error BOOL\ntag SERVICE.{0}.Run BOOL\ntag SERVICE.{0}.Live UDINT\n";

        static Service()
        {
            // The service keeps its cycle and connection-check loops on pool threads for good; the
            // services of earlier tests are released, but a small pool grows slowly.
            ThreadPool.SetMinThreads(16, 16);
        }

        public Service(string driver, string service, string config)
        {
            File.WriteAllText(configPath, "service " + service + "\n" + string.Format(Indicators, service) + config.Replace("{S}", service));
            Environment.SetEnvironmentVariable("EDGE_CONFIG", configPath);
            Console.SetOut(TextWriter.Synchronized(log));
            Console.SetError(Console.Out);
            // As in the console program, no synchronization context: xunit's would wait for the
            // service's async void workers, which run until the service is released.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            InitResult = Program.Start(driver == null ? new string[0] : new[] { driver }, Ended.Set, out Edge);
            SynchronizationContext.SetSynchronizationContext(context);
            // Each worker takes its first trigger at once; the runtime's commands come after that.
            if (InitResult == 0)
            {
                WaitFor(() => Edge.mEgFwDesc.ThreadInTbl.Concat(Edge.mEgFwDesc.ThreadOutTbl).All(t => t.hTrigSem.CurrentCount == 0), "idle workers");
            }
        }

        /// <summary>What the service and the runtime logged so far.</summary>
        public string Log
        {
            get { lock (Console.Out) return log.ToString(); }
        }

        public object Tag(string name)
        {
            object value = null;
            Assert.Equal(0, Edge.EGAPI.EgTagRead(name, ref value, false));
            return value;
        }

        public void Set(string name, object value)
        {
            Assert.Equal(0, Edge.EGAPI.EgTagWrite(name, value));
        }

        public int Command(int messNo)
        {
            return Edge.MsgHandler("test", messNo, null);
        }

        public static void WaitFor(Func<bool> condition, string what, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException(what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            if (!Ended.IsSet) Command(101);
            File.Delete(configPath);
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }
}
