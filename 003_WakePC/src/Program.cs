/*
 * Reads settings from the 64-bit HKLM registry view, checks either an activation key or a trial
 * expiry date, and then sends Wake-on-LAN magic packets over UDP. Main fills the shared static
 * port and address list before any packet is sent, so SendMagicPacket depends on that order. The
 * target is either one MAC address given as the first argument, or a file named after a leading
 * "@" that lists one MAC address and name per line. Each MAC string goes through Mac2Byte, then
 * CreatePayload, and the payload is sent once to every configured address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using WakePC.Properties;
using Microsoft.Win32;

namespace WakePC
{
    class Program
    {
        /// <summary>
        /// Starts at 9 and is replaced in Main by the registry "Port" value, which also defaults to
        /// 9.
        /// </summary>
        static int wolPortAddr = 9;
        /// <summary>
        /// Filled in Main from the registry, or with the limited broadcast address if nothing
        /// parses; SendMagicPacket sends one datagram to each entry.
        /// </summary>
        static List<IPAddress> wolIPAddr = new List<IPAddress>();
        const int HEADER = 6;
        const int BYTELENGHT = 6;
        /// <summary>
        /// Together these size the payload as 6 + 6 * 16 = 102 bytes.
        /// </summary>
        const int MAGICPACKETLENGTH = 16;

        /// <summary>
        /// Removes every non-hex character so separators are accepted: "00-1A-2B-3C-4D-5E" becomes
        /// "001A2B3C4D5E" and then the bytes 0x00, 0x1A … 0x5E. Anything other than exactly 12 hex
        /// digits throws ArgumentException.
        /// </summary>
        private static byte[] Mac2Byte(string strMacAddress)
        {
            string strAddress, strByte;
            byte[] bMacAddress = new byte[BYTELENGHT];
            // Cleanup dell'indirizzo in arrivo
            strAddress = Regex.Replace(strMacAddress, "[^0-9A-Fa-f]", string.Empty);
            if (strAddress.Length != 12)
            {
                throw new ArgumentException(Resources.ErrorMac);
            }
            for (int i = 0; i < bMacAddress.Length; i++)
            {
                char[] cByte = { strAddress[i * 2], strAddress[i * 2 + 1] };
                strByte = new string(cByte);
                bMacAddress[i] = byte.Parse(strByte, System.Globalization.NumberStyles.HexNumber);
            }
            return bMacAddress;
        }

        /// <summary>
        /// Writes six 0xFF bytes and then the MAC sixteen times; repetition i, byte j lands at i*6
        /// + j + 6, so repetition 1 starts at index 12.
        /// </summary>
        private static byte[] CreatePayload(byte[] bMacAddress)
        {
            int i, j;
            byte[] bPayload = new byte[HEADER + BYTELENGHT * MAGICPACKETLENGTH];

            for (i = 0; i < HEADER; i++)
            {
                bPayload[i] = byte.Parse("FF", System.Globalization.NumberStyles.HexNumber);
            } 
            for (i = 0; i < MAGICPACKETLENGTH; i++)
            {
                for (j = 0; j < BYTELENGHT; j++)
                {
                    bPayload[i * BYTELENGHT + j + HEADER] = bMacAddress[j];
                }
            }
            return bPayload;
        }

        /// <summary>
        /// Returns the bytes sent summed over all addresses, for example 204 for two addresses;
        /// Main ignores it. A socket error on one address stops the loop, and the finally block
        /// still closes that socket.
        /// </summary>
        private static int SendMagicPacket(string strMacAddress)
        {
            int iBytesSent = 0;
            byte[] bMacAddress, bPayload;
            IPEndPoint endPoint;
            Socket socket;
            
            bMacAddress = Mac2Byte(strMacAddress);
            bPayload = CreatePayload(bMacAddress);
            foreach (IPAddress wolIP in wolIPAddr)
            {
                endPoint = new IPEndPoint(wolIP, wolPortAddr);
                socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Needed to send to a broadcast address such as the default 255.255.255.255.
                socket.EnableBroadcast = true;
                try
                {
                    // For UDP, Connect only fixes the default destination for Send; no handshake
                    // takes place.
                    socket.Connect(endPoint);
                    iBytesSent += socket.Send(bPayload, 0, bPayload.Length, SocketFlags.None);
                }
                catch (SocketException se)
                {
                    throw se;
                }
                finally
                {
                    socket.Close();
                }
            }

            return iBytesSent;
        }

        /// <summary>
        /// Returns the SHA-1 of "machine/domain", encoded as UTF-16, as 40 uppercase hex
        /// characters, which ties the activation check to this machine and domain.
        /// </summary>
        private static string Mak()
        {
            System.Text.Encoding enc = new System.Text.UnicodeEncoding();
            System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1Managed();

            string A = System.Environment.MachineName + "/" + System.Environment.UserDomainName;
            byte[] B = enc.GetBytes(A);
            byte[] C = sha1.ComputeHash(B);

            System.Text.StringBuilder sb = new System.Text.StringBuilder(C.Length * 2);

            foreach (byte b in C)
            {
                sb.AppendFormat(b.ToString("X2"));
            }

            return sb.ToString();
        }

        static void Main(string[] args)
        {
            // The values are cast directly, so each one must be stored with the matching registry
            // type.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            key = key.OpenSubKey(Resources.RegKey);
            int Registered = (int)key.GetValue("Registered", 0);
            string Email = (string)key.GetValue("Email", "");
            string ActivationKey = (string)key.GetValue("ActivationKey", "");
            // The 2-byte default fails the 255-byte length check below, so a missing value is
            // reported as an expired trial.
            byte[] Data = (byte[])key.GetValue("Data", new byte[2]);
            wolPortAddr = (int)key.GetValue("Port", 9);
            string WOLIP = (string)key.GetValue("IPAddress");
            key.Close();

            if (!string.IsNullOrWhiteSpace(WOLIP))
            {
                // Tokens are separated by spaces, and any token that does not parse as an IP
                // address is silently dropped.
                foreach (string stip in WOLIP.Split(' '))
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(stip, out ip))
                    {
                        wolIPAddr.Add(ip);
                    }
                }
            }
            if (wolIPAddr.Count == 0)
            {
                wolIPAddr.Add(IPAddress.Broadcast);
            }
            
            // The usage check comes after the registry read, so a missing key fails before usage
            // is shown.
            if (args.Length < 1)
            {
                Console.WriteLine(Resources.Usage);
                Environment.ExitCode = 1;
                return;
            }
            String TargetMacAddress = args[0];
            // Verifica scadenza di prova o chiave di attivazione
            try
            {
                if ((Data == null) || (Data.Length < 255))
                {
                    throw new Exception(Resources.TestOver);
                }
                // The byte at index 7 gives the position of a marker byte; the activated path
                // needs both Registered == 1 and that marker equal to 82.
                int Offset = (int)Data[7];
                if ((Registered == 1) && (Data[Offset] == 82))
                {
                    System.Text.Encoding enc = new System.Text.UnicodeEncoding();
                    System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1Managed();

                    // The hash of the concatenated strings must match, byte for byte, the 20 bytes
                    // that start at the offset stored in Data[251].
                    byte[] A = enc.GetBytes("rs2016" + Email + WakePC.Program.Mak() + ActivationKey);
                    byte[] C = sha1.ComputeHash(A);

                    Offset = (int)Data[251];
                    for (int i = 0; i < C.Length; i++)
                    {
                        if (Data[Offset + i] != C[i])
                        {
                            throw new Exception(Resources.ErrorKey);
                        }
                    }
                }
                else
                {
                    // In trial mode, 8 bytes at the offset from Data[251] are read as DateTime
                    // binary form, and the run fails once that moment is earlier than the local
                    // time now.
                    Offset = (int)Data[251];
                    long TestOverTicks = BitConverter.ToInt64(Data, Offset);
                    DateTime TestOverDate = DateTime.FromBinary(TestOverTicks);
                    DateTime NowDate = DateTime.Now;
                    if (TestOverDate < NowDate)
                    {
                        throw new Exception(Resources.TestOver);
                    }
                }
                // Cerca se si tratta di un wake file
                if (TargetMacAddress.StartsWith("@"))
                {
                    char[] ifsplit = { ' ', '\t' };
                    string strWakeFile = (TargetMacAddress.Substring(1));
                    StreamReader readfile = new StreamReader(strWakeFile);
                    while (!readfile.EndOfStream)
                    {
                        string line = readfile.ReadLine().TrimStart(ifsplit);
                        // Lines shorter than 14 characters are skipped, along with comment lines.
                        // Such a line cannot hold 12 hex digits, a separator and a name.
                        if (line.StartsWith("#") || (line.Length < 14))
                        {
                            continue;
                        }
                        // Splitting only at the first space or tab keeps the whole rest of the
                        // line as the name: "001A2B3C4D5E office pc" gives the MAC and "office
                        // pc".
                        string[] words = line.Split(ifsplit, 2);
                        if (words.Length >= 2)
                        {
                            Console.WriteLine("Wake PC: " + words[1]);
                            SendMagicPacket(words[0]);
                            // 10 secondi di attesa se previsto un restart stand-by, restart o altro..
                            Thread.Sleep(10000);
                        }
                    }
                    readfile.Close();
                }
                else
                {
                    SendMagicPacket(TargetMacAddress);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Environment.ExitCode = 1;
                return;
            }
        }
    }
}
