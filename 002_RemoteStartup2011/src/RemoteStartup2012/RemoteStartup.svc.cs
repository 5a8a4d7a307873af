/*
 * WCF service whose one operation wakes a named computer over the network with a Wake-on-LAN magic
 * packet and reports the outcome as an integer code. BootPC first pings the host, and if the ping
 * answers it stops there. Otherwise ReadReg loads the UDP port, the target addresses and the MAC
 * file path into fields, and it checks either an activation key or a trial date held in a registry
 * blob. GetMacAddress then looks the host up in that file, Mac2Byte and CreatePayload build the
 * packet, and SendMagicPacket sends it to every target address. ReadReg must run before the lookup
 * and the send, because they depend on the fields it sets. Failures are thrown as RsException
 * codes and turned into return values.
 */
using RemoteStartup2011;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RemoteStartup2012
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract(Namespace = "belbetro.net")]
    public class RemoteStartup
    {
        private const string regKey = @"Software\Belbetro\RemoteStartup";
        /// <summary>
        /// The magic packet starts with 6 bytes of 0xFF, then holds 16 copies of the 6-byte MAC,
        /// for 6 + 6*16 = 102 bytes.
        /// </summary>
        private const int HEADER = 6;
        private const int BYTELENGHT = 6;
        private const int MAGICPACKETLENGTH = 16;
        /// <summary>
        /// These are indexes into the registry Data blob; the byte stored at each index is itself
        /// an offset to where the marker, key hash or date begins.
        /// </summary>
        private const int HD_POS_START = 7;
        private const int HD_POS_KEYSTART = 251;
        private const int HD_POS_DATESTART = 251;

        /// <summary>
        /// The default UDP port is 9; ReadReg replaces it with the registry Port value, which also
        /// defaults to 9.
        /// </summary>
        private int wolPortAddr = 9;
        /// <summary>
        /// ReadReg appends to this list on each call, and SendMagicPacket sends one packet per
        /// entry.
        /// </summary>
        private List<IPAddress> wolIPAddr = new List<IPAddress>();
        private string strMacFilePath;

        [OperationContract]
        public int BootPC(string strHostName)
        {
            int result = 0;
            try
            {
                if (PingHost(strHostName))
                    result = (int)RsErrors.HOST_ALREADY_RUNNING;
                else
                {
                    ReadReg();
                    SendMagicPacket(GetMacAddress(strHostName.ToLower()));
                }
            }
            catch (RsException rsE)
            {
                result = rsE.Code;
            }
            catch (Exception e)
            {
                string str = e.Message;
                result = (int)RsErrors.INTERNAL_ERROR;
            }
            return result;
        }

        /// <summary>
        /// Waits up to 1000 ms. Any exception, such as a name that cannot be resolved, counts as
        /// not running, so BootPC goes on to the MAC lookup.
        /// </summary>
        private bool PingHost(string strHostName)
        {
            bool result = false;
            try
            {
                Ping myPing = new Ping();
                PingReply reply = myPing.Send(strHostName, 1000);
                if (reply.Status == IPStatus.Success)
                    result = true;
            }
            catch (Exception e)
            {
                string str = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Drops every non-hex character and then needs exactly 12 hex digits. For example,
        /// "00:1A:2b-3C 4D.5E" becomes "001A2b3C4D5E", which parses pair by pair to 0x00, 0x1A,
        /// 0x2B, 0x3C, 0x4D and 0x5E; 11 or 13 digits throw INVALID_MAC.
        /// </summary>
        private byte[] Mac2Byte(string strMacAddress)
        {
            string tmpStrHex;
            byte[] bMacAddress = new byte[BYTELENGHT];
            tmpStrHex = Regex.Replace(strMacAddress, "[^0-9A-Fa-f]", "");
            if (tmpStrHex.Length != 12)
                throw new RsException((int)RsErrors.INVALID_MAC);

            for (int i = 0; i < bMacAddress.Length; i++)
            {
                string s = new String(new char[] { tmpStrHex[i * 2], tmpStrHex[i * 2 + 1] });
                bMacAddress[i] = Byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
            }
            return bMacAddress;
        }

        /// <summary>
        /// Copy i of the MAC byte j lands at index HEADER + i*6 + j; for example, copy 1, byte 0
        /// goes to index 12 and the last byte goes to index 101.
        /// </summary>
        private byte[] CreatePayload(byte[] bMacAddress)
        {
            byte[] pkt = new byte[HEADER + BYTELENGHT * MAGICPACKETLENGTH];

            for (int i = 0; i < HEADER; i++)
                pkt[i] = Byte.Parse("FF", System.Globalization.NumberStyles.HexNumber);

            for (int i = 0; i < MAGICPACKETLENGTH; i++)
                for (int j = 0; j < BYTELENGHT; j++)
                    pkt[i * BYTELENGHT + j + HEADER] = bMacAddress[j];

            return pkt;
        }

        /// <summary>
        /// Returns the total number of bytes sent, which is 102 per target address. A
        /// SocketException on one address propagates to BootPC, and the addresses after it are not
        /// tried.
        /// </summary>
        private int SendMagicPacket(string strMacAddress)
        {
            int nBytes = 0;
            byte[] bMacAddress;
            byte[] pkt;
            IPEndPoint iep;
            Socket sck;

            bMacAddress = Mac2Byte(strMacAddress);
            pkt = CreatePayload(bMacAddress);

            // Send payload
            foreach (IPAddress ip in wolIPAddr)
            {
                iep = new IPEndPoint(ip, wolPortAddr);
                sck = new Socket(iep.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Needed to send to a broadcast address such as the default 255.255.255.255.
                sck.EnableBroadcast = true;
                try
                {
                    // Connecting a UDP socket only sets its default destination, so Send needs no
                    // endpoint.
                    sck.Connect(iep);
                    nBytes += sck.Send(pkt, 0, pkt.Length, SocketFlags.None);
                }
                catch (SocketException ex)
                {
                    throw ex;
                }
                finally
                {
                    sck.Close();
                }
            }
            return nBytes;
        }

        /// <summary>
        /// Each line holds a MAC, then spaces or tabs, then a name. The first non-comment line
        /// whose trimmed, lower-cased name starts with the requested name wins. A missing file
        /// throws outside RsException and becomes INTERNAL_ERROR in BootPC.
        /// </summary>
        private string GetMacAddress(string strHostName)
        {
            string result = "";
            string strLine;
            string[] strParts;
            StreamReader sr = new StreamReader(strMacFilePath);

            while (!sr.EndOfStream)
            {
                strLine = sr.ReadLine();
                strLine = strLine.TrimStart(new char[] { ' ', '\t' });
                // Lines starting with '#' are comments, and lines shorter than 14 characters are
                // skipped as too short to hold 12 hex digits, a separator and a name.
                if (!strLine.StartsWith("#") && strLine.Length >= 14)
                {
                    // The split is at the first space or tab only, so the name part keeps any
                    // later whitespace.
                    strParts = strLine.Split(new char[] { ' ', '\t' }, 2);
                    if (strParts.Length >= 2)
                    {
                        if (strParts[1].Trim().ToLower().StartsWith(strHostName))
                        {
                            result = strParts[0];
                            break;
                        }
                    }
                }
            }
            sr.Close();

            if (result.Length == 0)
                throw new RsException((int)RsErrors.HOST_UNKNOWN);

            return result;
        }

        /// <summary>
        /// Reads the 64-bit view of HKLM. If the subkey is missing, the first GetValue fails with a
        /// general exception, which BootPC reports as INTERNAL_ERROR.
        /// </summary>
        private void ReadReg()
        {
            int tmpRegistered;
            string tmpEMail;
            string tmpActivationKey;
            byte[] tmpData;
            byte[] bKeyName = new byte[2];
            string strIP;
            RegistryKey rk;
            RegistryKey subkey;
            rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            subkey = rk.OpenSubKey(regKey);
            tmpRegistered = (int)subkey.GetValue("Registered", 0);
            tmpEMail = (string)subkey.GetValue("Email", "");
            tmpActivationKey = (string)subkey.GetValue("ActivationKey", "");
            strMacFilePath = (string)subkey.GetValue("MacFilePath", "");
            // The default is a 2-byte array, so a missing Data value fails the 255-byte check
            // below as CORRUPT_REGISTRY.
            tmpData = (byte[])subkey.GetValue("Data", bKeyName);
            wolPortAddr = (int)subkey.GetValue("Port", 9);
            strIP = (string)subkey.GetValue("IPAddress");
            subkey.Close();
            if (!string.IsNullOrWhiteSpace(strIP))
            {
                string[] wolStrIPAddr = strIP.Split(' ');
                foreach (string strIPtmp in wolStrIPAddr)
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(strIPtmp, out ip))
                        wolIPAddr.Add(ip);
                }
            }
            if (wolIPAddr.Count == 0)
                wolIPAddr.Add(IPAddress.Broadcast);

            if (tmpData == null || tmpData.Length < 255)
                throw new RsException((int)RsErrors.CORRUPT_REGISTRY);

            int startPos = (int)tmpData[HD_POS_START];

            // The key check builds a 20-byte SHA-1 of the UTF-16 text made of the literal prefix,
            // the email, Calc() and the activation key. It compares that hash byte by byte with
            // the blob at the key offset, and the first mismatch throws INVALID_KEY.
            if (tmpRegistered == 1 && tmpData[startPos] == 'R')
                // Wenn das Programm registriert ist und die Startzelle mit 'R"
                // markiert ist, wird der Registration-Key geprüft ...
            {
                UnicodeEncoding tmpEncoding = new UnicodeEncoding();
                SHA1 tmpSHA = new SHA1Managed();
                byte[] tmpVal = tmpEncoding.GetBytes("rs2016" + tmpEMail +
                                                     Calc() + tmpActivationKey);
                byte[] tmpHash = tmpSHA.ComputeHash(tmpVal);
                startPos = (int)tmpData[HD_POS_KEYSTART];
                for (int i = 0; i < tmpHash.Length; i++)
                    if (tmpData[startPos + i] != tmpHash[i])
                        throw new RsException((int)RsErrors.INVALID_KEY);
            }
            else
            {
                // In trial mode, the 8 bytes at the date offset are read as DateTime binary, and a
                // stored moment earlier than now throws TRIAL_EXPIRED.
                startPos = (int)tmpData[HD_POS_DATESTART];
                Int64 tmpLong = BitConverter.ToInt64(tmpData, startPos);
                DateTime tmpDate = DateTime.FromBinary(tmpLong);
                DateTime now = DateTime.Now;
                if (tmpDate < now)
                    throw new RsException((int)RsErrors.TRIAL_EXPIRED);
            }
        }

        //--------------------------------------

        private string Calc()
        {
            // Returns the SHA-1 of "MachineName/UserDomainName" in UTF-16 as 40 uppercase hex
            // characters, which ties the expected key hash to this computer and its domain.
            UnicodeEncoding tmpEncoding = new UnicodeEncoding();
            SHA1 tmpSHA = new SHA1Managed();

            string tmpStr = System.Environment.MachineName +
                            "/" +
                            System.Environment.UserDomainName;
            byte[] tmpVal = tmpEncoding.GetBytes(tmpStr);
            byte[] tmpHash = tmpSHA.ComputeHash(tmpVal);

            StringBuilder str = new StringBuilder(tmpHash.Length * 2);
            foreach (byte x in tmpHash)
            {
                str.AppendFormat(x.ToString("X2"));
            }
            return str.ToString();
        }

        //--------------------------------------

        private enum RsErrors
        {
            /// <summary>
            /// These are the codes that BootPC returns; success is 0, which has no member here.
            /// </summary>
            HOST_ALREADY_RUNNING = 1,
            CORRUPT_REGISTRY = 100,
            TRIAL_EXPIRED = 100,
            INVALID_KEY = 101,
            HOST_UNKNOWN = 102,
            INVALID_MAC = 103,
            INTERNAL_ERROR = 900
        }

        #region Nested type: RsException

        /// <summary>
        /// Carries an RsErrors value in Code, which BootPC catches and returns unchanged.
        /// </summary>
        private class RsException : Exception
        {
            public RsException(int value)
            {
                Code = value;
            }

            public int Code { get; set; }
        }

        #endregion
    }
}
