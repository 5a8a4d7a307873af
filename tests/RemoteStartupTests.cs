/*
 * Tests the RemoteStartup class in-process. BootPC is checked against a settings registry that
 * points at a loopback UDP listener. GetMacAddress and SendMagicPacket are private, so the tests
 * first write private fields with Programs.Set and then invoke the methods with Programs.Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RemoteStartup2012;
using Xunit;

namespace Tests
{
    public class RemoteStartupTests
    {
        static readonly Type Service = typeof(RemoteStartup);

        /// <summary>
        /// Programs.Call rethrows the inner exception, so the exception caught here is the one the
        /// method threw. Its public Code property is read by reflection and cast to int.
        /// </summary>
        static int Code(Action call)
        {
            Exception e = Assert.ThrowsAny<Exception>(call);
            return (int)e.GetType().GetProperty("Code").GetValue(e);
        }

        [Fact]
        public void BootPCAnswersRunningHostsAndStopsAtTheLicenceCheck()
        {
            // Port 0 lets the system pick a free port, and that port is written into the settings
            // as Port.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The registry under Mono reads MONO_REGISTRY_PATH once per process; only this
                // test reads the settings in-process.
                int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Programs.WriteSettings(port, "maclist.txt"));

                Assert.Equal(1, new RemoteStartup().BootPC("localhost"));
                // A name with blanks fails to resolve without asking a DNS server.
                Assert.Equal(100, new RemoteStartup().BootPC("no such host"));
                // No datagram may have reached the listener after either call.
                Assert.Equal(0, listener.Available);
            }
        }

        [Fact]
        public void GetMacAddressTakesTheFirstLineWhoseNameStartsWithTheHost()
        {
            string list = Path.GetTempFileName();
            // The pc1 line starts with '#', so "pc" falls through to pc2, whose MAC is written
            // without dashes and is returned as written. The PC-Office line has leading blanks and
            // upper case, yet it matches "pc-o".
            File.WriteAllText(list,
                "#00-00-00-00-00-01\tpc1\n" +
                "000000000002 pc2\n" +
                "  00-00-00-00-00-03\tPC-Office\n" +
                "00-00-00-00-00-04\tpc4\n");
            var service = new RemoteStartup();
            // Setting the path directly means this test doesn't need the settings registry.
            Programs.Set(Service, service, "strMacFilePath", list);

            Assert.Equal("000000000002", Programs.Call(Service, service, "GetMacAddress", "pc"));
            Assert.Equal("00-00-00-00-00-03", Programs.Call(Service, service, "GetMacAddress", "pc-o"));
            // When no line matches, the method throws an exception whose Code is 102.
            Assert.Equal(102, Code(() => Programs.Call(Service, service, "GetMacAddress", "laptop")));
        }

        [Fact]
        public void SendMagicPacketDeliversToTheBroadcastListenerAndRefusesBadMacs()
        {
            using (var listener = new UdpClient(new IPEndPoint(Programs.LoopbackBroadcast, 0)))
            {
                listener.Client.ReceiveTimeout = 5000;
                var service = new RemoteStartup();
                Programs.Set(Service, service, "wolIPAddr", new List<IPAddress> { Programs.LoopbackBroadcast });
                Programs.Set(Service, service, "wolPortAddr", ((IPEndPoint)listener.Client.LocalEndPoint).Port);

                // The return value of 102 equals the packet length, 6 + 16 × 6 bytes.
                Assert.Equal(102, Programs.Call(Service, service, "SendMagicPacket", "00-11-22-33-44-55"));
                IPEndPoint from = null;
                Assert.Equal(Programs.MagicPacket(0x00, 0x11, 0x22, 0x33, 0x44, 0x55), listener.Receive(ref from));

                // Seven groups make the MAC invalid, giving code 103 with nothing sent.
                Assert.Equal(103, Code(() => Programs.Call(Service, service, "SendMagicPacket", "00-11-22-33-44-55-6")));
                Assert.Equal(0, listener.Available);
            }
        }
    }
}
