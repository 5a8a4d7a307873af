/*
 * Runs dhcp2file.exe under mono with a throwaway settings folder and checks its exit code and
 * console output, and calls two of its static helpers through reflection. Each run gets its own
 * folder from Programs.WriteSettings, passed in through MONO_REGISTRY_PATH.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace Tests
{
    public class Dhcp2fileTests
    {
        static readonly string NL = Environment.NewLine;

        [Fact]
        public void BadArgumentsPrintUsageOrTheParseError()
        {
            string settings = Programs.WriteSettings(9, "");
            string output;
            // With only two arguments the program exits with code 1 and prints the Usage resource.
            int code = Programs.Run("dhcp2file.exe", settings, "127.0.0.1 127.0.0.0", out output);

            Assert.Equal(1, code);
            Assert.Equal(Programs.Resource("dhcp2file", "Usage") + NL, output);

            // With three arguments the second is parsed as an address. The expected text comes
            // from the same runtime's FormatException, so it matches whatever wording that runtime
            // uses.
            code = Programs.Run("dhcp2file.exe", settings, "127.0.0.1 subnet list.txt", out output);

            Assert.Equal(1, code);
            Assert.Equal(Assert.Throws<FormatException>(() => IPAddress.Parse("subnet")).Message + NL, output);
        }

        [Fact]
        public void LicenceCheckStopsTheRunBeforeTheListFileIsWritten()
        {
            string list = Path.GetTempFileName();
            File.WriteAllText(list, "00-11-22-33-44-55\tpc1\n");
            string output;
            int code = Programs.Run("dhcp2file.exe", Programs.WriteSettings(9, ""), "127.0.0.1 127.0.0.0 \"" + list + "\"", out output);

            Assert.Equal(1, code);
            Assert.Equal(Programs.Resource("dhcp2file", "TestOver") + NL, output);
            // The list file must keep its original content.
            Assert.Equal("00-11-22-33-44-55\tpc1\n", File.ReadAllText(list));
        }

        [Fact]
        public void AddressesUseHostByteOrderAndErrorCodesTheirConstantNames()
        {
            Type program = Type.GetType("dhcp2file.Program, dhcp2file");
            Type w32 = Type.GetType("dhcp2file.W32Result, dhcp2file");

            // Octets fill the value from the high byte down: 192 is 0xC0, 168 is 0xA8, then 0x01
            // and 0x05.
            Assert.Equal(0xC0A80105u, Programs.Call(program, null, "StringIPAddressToUInt32", "192.168.1.5"));
            Assert.Equal("192.168.1.5", Programs.Call(program, null, "UInt32IPAddressToString", 0xC0A80105u));
            Assert.Equal("ERROR_DHCP_SUBNET_NOT_PRESENT", w32.GetMethod("GetErrorName").Invoke(null, new object[] { 20005u }));
            // A code with no known name gives an empty string, not an exception.
            Assert.Equal("", w32.GetMethod("GetErrorName").Invoke(null, new object[] { 12345u }));
        }
    }
}
