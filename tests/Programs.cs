using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Tests
{
    /// <summary>
    /// Runs the built programs under mono with their own settings folder, and reaches their
    /// internal members by reflection.
    /// </summary>
    static class Programs
    {
        public static readonly string BinDir = Path.GetDirectoryName(typeof(Programs).Assembly.Location);

        /// <summary>
        /// The broadcast address of the loopback network: sending to it needs the broadcast
        /// option, as 255.255.255.255 does, and the packet stays on this machine.
        /// </summary>
        public static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");

        /// <summary>
        /// Writes a Mono registry folder holding the shared settings key with the given values
        /// and returns its path, for MONO_REGISTRY_PATH.
        /// </summary>
        public static string WriteSettings(int port, string macFilePath)
        {
            string root = Path.Combine(Path.GetTempPath(), "rs-tests-" + Guid.NewGuid().ToString("N"));
            string key = Path.Combine(root, "LocalMachine", "software", "belbetro", "remotestartup");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n" +
                "<value name=\"IPAddress\" type=\"string\">127.0.0.1</value>\n" +
                "<value name=\"Port\" type=\"int\">" + port + "</value>\n" +
                "<value name=\"MacFilePath\" type=\"string\">" + macFilePath + "</value>\n" +
                "</values>\n");
            return root;
        }

        /// <summary>
        /// 6 bytes 0xFF, then the MAC 16 times.
        /// </summary>
        public static byte[] MagicPacket(params byte[] mac)
        {
            return Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b)).ToArray();
        }

        public static int Run(string exe, string settings, string arguments, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = settings;
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static string Resource(string assembly, string name)
        {
            return (string)Type.GetType(assembly + ".Properties.Resources, " + assembly)
                .GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        public static object Call(Type type, object target, string method, params object[] args)
        {
            try
            {
                return type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static void Set(Type type, object target, string field, object value)
        {
            type.GetField(field, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
