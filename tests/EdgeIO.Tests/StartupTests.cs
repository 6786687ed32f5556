/*
 * Checks that starting a service through Service reads the SERVICE.* properties into the edgeCode
 * STATE, creates the per-thread and connection indicator tags, and loads the driver class from the
 * named DLL. A null driver path instead makes init return -1 with no class loaded.
 */
using System;
using Xunit;

namespace EdgeIO.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Each property gets a distinct value so every assertion shows which one was read; the
        /// BOOLs are written both as "true" and as "1".
        /// </summary>
        private const string Props =
            "tag SERVICE.{S}.Mode USINT 3\ntag SERVICE.{S}.Cycle UDINT 250\ntag SERVICE.{S}.InThreadNum USINT 2\n" +
            "tag SERVICE.{S}.OutThreadNum USINT 1\ntag SERVICE.{S}.Timeout UDINT 300\ntag SERVICE.{S}.ProcessMode USINT 1\n" +
            "tag SERVICE.{S}.ExecuteReConnect BOOL true\ntag SERVICE.{S}.Measure BOOL 1\ntag SERVICE.{S}.ReConnectCount UDINT 4\n" +
            "tag SERVICE.{S}.OutputDifferent USINT 1\ntag SERVICE.{S}.IntervalCycle UDINT 0\ntag SERVICE.{S}.ConnectChkCycle UDINT 500\n";

        [Fact]
        public void StartReadsPropertiesCreatesTagsAndLoadsDriver()
        {
            using (Service s = new Service("eWrap.dll", "HiTCP_3", Props))
            {
                Assert.Equal(0, s.InitResult);
                Assert.Equal(3, s.Edge.STATE.Mode);
                Assert.Equal(250u, s.Edge.STATE.Cycle);
                Assert.Equal(2, s.Edge.STATE.InThreadNum);
                Assert.Equal(300u, s.Edge.STATE.Timeout);
                Assert.Equal(1, s.Edge.STATE.ProcMode);
                Assert.True(s.Edge.STATE.ExecuteReConnect);
                Assert.Equal(4u, s.Edge.STATE.dwReConnectCount);
                Assert.Equal(1, s.Edge.STATE.OutputDifferentFlag);
                // InPriority is missing from the configuration: its default stands.
                Assert.Equal(148, s.Edge.STATE.InPriority);

                // InThreadNum 2 gives threads 00 and 01, so the InThread01 counter exists and
                // starts at 0.
                Assert.Equal(0u, s.Tag("SERVICE.HiTCP_3.InThread01_Cnt"));
                Assert.Equal(0f, s.Tag("SERVICE.HiTCP_3.OutThread00_TimeMax"));
                Assert.Equal(false, s.Tag("SERVICE.HiTCP_3.Connected"));
                Assert.Equal(0u, s.Tag("SERVICE.HiTCP_3.ConnectLastError"));
                // Status reads 1 after init and before any 102.
                Assert.Equal((byte)1, s.Tag("SERVICE.HiTCP_3.Status"));
                Assert.Equal(2, s.Edge.mEgFwDesc.ThreadInTbl.Count);
                Assert.Equal("eWrap.HiApiCall", s.Edge.mEgFwDesc.ClassType.FullName);
                // The service name "HiTCP_3" gives "HiTCP" with its "_3" suffix dropped.
                Assert.Equal("HiTCP", s.Edge.HiApiName);
            }
        }

        [Fact]
        public void NoDriverPathFailsInit()
        {
            // A null driver makes Service pass an empty argument array to Program.Start.
            using (Service s = new Service(null, "HiTCP_4", Props))
            {
                Assert.Equal(-1, s.InitResult);
                Assert.Null(s.Edge.mEgFwDesc.dyClass);
            }
        }
    }
}
