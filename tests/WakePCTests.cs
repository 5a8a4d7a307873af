/*
 * Runs WakePC.exe under mono for the usage and early-stop cases. It also calls the static
 * SendMagicPacket and Mac2Byte by reflection after setting static fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class WakePCTests
    {
        static readonly string NL = Environment.NewLine;
        static readonly Type Program = Type.GetType("WakePC.Program, WakePC");

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            string output;
            // An empty argument list gives exit code 1 and the Usage resource.
            int code = Programs.Run("WakePC.exe", Programs.WriteSettings(9, ""), "", out output);

            Assert.Equal(1, code);
            Assert.Equal(Programs.Resource("WakePC", "Usage") + NL, output);
        }

        [Fact]
        public void LicenceCheckStopsTheRunBeforeAnyPacket()
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                string output;
                int code = Programs.Run("WakePC.exe", Programs.WriteSettings(port, ""), "00-11-22-33-44-55", out output);

                Assert.Equal(1, code);
                Assert.Equal(Programs.Resource("WakePC", "TestOver") + NL, output);
                // The settings point at this listener, so an empty queue shows no packet was sent
                // before the exit.
                Assert.Equal(0, listener.Available);
            }
        }

        [Fact]
        public void MagicPacketGoesToEveryConfiguredAddressBroadcastsIncluded()
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                listener.Client.ReceiveTimeout = 5000;
                // These are static fields, set with a null target, and they stay set for the rest
                // of the test process.
                Programs.Set(Program, null, "wolPortAddr", ((IPEndPoint)listener.Client.LocalEndPoint).Port);
                Programs.Set(Program, null, "wolIPAddr", new List<IPAddress> { IPAddress.Loopback, Programs.LoopbackBroadcast });

                // Separators ':' '-' '.' and none are mixed, as are letter cases, yet the MAC
                // parses to 00 1A 2B 3C 4D 5E. The result 204 is 2 addresses × 102 bytes.
                Assert.Equal(204, Programs.Call(Program, null, "SendMagicPacket", "00:1a-2B.3c4d5E"));

                byte[] expected = Programs.MagicPacket(0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E);
                IPEndPoint from = null;
                // One datagram arrives per address; both are identical, so arrival order doesn't
                // matter.
                Assert.Equal(expected, listener.Receive(ref from));
                Assert.Equal(expected, listener.Receive(ref from));
            }
        }

        [Fact]
        public void MacWithElevenHexDigitsIsRefused()
        {
            // Eleven hex digits are refused with an ArgumentException carrying the ErrorMac
            // resource text.
            var e = Assert.Throws<ArgumentException>(() => Programs.Call(Program, null, "Mac2Byte", "00-11-22-33-44-5"));
            Assert.Equal(Programs.Resource("WakePC", "ErrorMac"), e.Message);
        }
    }
}
