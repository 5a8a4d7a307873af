using System;
using System.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace dhcp2file
{
    /// <summary>
    /// Exit codes are 0 on success, 1 for usage, license or other exceptions, 2 for a DHCP API
    /// error and 3 when the subnet has no clients.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            RegistryKey registry64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            RegistryKey localKey = registry64.OpenSubKey(dhcp2file.Properties.Resources.RegKey);
            Int32 Registered = (Int32)localKey.GetValue("Registered", 0);
            String Email = (String)localKey.GetValue("Email", "");
            String ActivationKey = (String)localKey.GetValue("ActivationKey", "");
            // The two-byte default is shorter than 255, so a missing Data value always ends in the
            // TestOver message.
            byte[] data = (byte[])localKey.GetValue("Data", new byte[] { 0x00, 0x00 });
            localKey.Close();

            char[] separators = new char[] { ' ', '\t' };

            // The arguments are, in order, the server address, the subnet address and the output
            // file path. Fewer than three prints the usage text and gives exit code 1.
            if (args.Length < 3)
            {
                Console.WriteLine(dhcp2file.Properties.Resources.Usage);
                Environment.ExitCode = 1;
                return;
            }

            string serverip = args[0];
            string listfile = args[2];

            uint result = 0;

            uint ResumeHandle = 0;
            uint ElementsRead = 0;
            uint ElementsTotal = 0;

            IntPtr ClientInfo;

            Dictionary<String, String> table = new Dictionary<String, String>();

            try
            {
                uint subnet = StringIPAddressToUInt32(args[1]);

                // Each line is a MAC, then a space or tab, then a name. A missing file simply
                // starts with an empty table.
                if (File.Exists(listfile))
                {
                    StreamReader sr = new StreamReader(listfile);
                    while (!sr.EndOfStream)
                    {
                        string tmp = sr.ReadLine().Trim();
                        // Lines starting with # and lines shorter than the 17-character MAC are
                        // skipped. A line written for a client with a short or empty name is kept,
                        // so its MAC is not appended again.
                        if (!tmp.StartsWith("#") && (tmp.Length >= 17))
                        {
                            // The split is limited to two parts, so a host name that contains
                            // spaces stays whole.
                            string[] c = tmp.Split(separators, 2);
                            // When a MAC appears more than once in the file, the first entry wins.
                            if (!table.ContainsKey(c[0]))
                            {
                                table.Add(c[0], c.Length >= 2 ? c[1] : "");
                            }
                        }
                    }
                    sr.Close();
                }

                // This check runs after the existing file has been read but before any DHCP call,
                // so an expired or missing license never writes to the file.
                if ((data == null) || (data.Length < 255))
                {
                    throw new Exception(dhcp2file.Properties.Resources.TestOver);
                }
                // Byte 7 of the stored blob holds the index of a marker byte. The blob is at least
                // 255 bytes long here, so an index up to 254 stays inside it.
                Int32 Offset = data[0x07];

                // The activation check runs only when Registered is 1 and the marker byte equals
                // 0x52. Any other combination falls through to the trial expiry check.
                if ((Registered == 1) && data[Offset] == 0x52)
                {
                    UnicodeEncoding ByteConverter = new UnicodeEncoding();
                    SHA1 SHA256 = new SHA1Managed();

                    // The hash input is the prefix, Email, the machine hash and ActivationKey, in
                    // that order and in UTF-16. Changing the order, the prefix or the encoding
                    // makes every stored hash fail to match.
                    byte[] EmailHash = ByteConverter.GetBytes("rs2016" + Email + GetMk() + ActivationKey);
                    byte[] hash = SHA256.ComputeHash(EmailHash);

                    // Byte 0xFB holds the start of the stored 20-byte SHA-1 digest. The loop
                    // compares byte by byte and stops at the first difference.
                    Offset = data[0xFB];

                    for (Int32 i = 0; i < hash.Length; i++)
                    {
                        if (data[Offset + i] != hash[i])
                        {
                            throw new Exception(dhcp2file.Properties.Resources.ErrorKey);
                        }
                    }
                } else
                {
                    // Here the same index points to an 8-byte DateTime.ToBinary value, the trial
                    // end. The run stops once that moment is earlier than local Now.
                    Offset = data[0xFB];
                    Int64 dt = BitConverter.ToInt64(data, Offset);
                    DateTime dateTime = DateTime.FromBinary(dt);

                    DateTime NowTime = System.DateTime.Now;

                    if (dateTime < NowTime)
                    {
                        throw new Exception(dhcp2file.Properties.Resources.TestOver);
                    }
                }

                // The first call with ResumeHandle 0 reads from the start, with a preferred buffer
                // of 0x10000 bytes. ERROR_MORE_DATA returns one batch and asks for another call with
                // the updated ResumeHandle; the last batch comes with success. Any other result
                // ends the run with exit code 2.
                do
                {
                    result = DhcpEnumSubnetClients(serverip, subnet, ref ResumeHandle, 0x10000, out ClientInfo, ref ElementsRead, ref ElementsTotal);

                    if ((result != W32Result.ERROR_SUCCESS) && (result != W32Result.ERROR_MORE_DATA))
                    {
                        Console.WriteLine(W32Result.GetErrorName(result));
                        Environment.ExitCode = 2;
                        return;
                    }

                    // An empty subnet gives exit code 3 and leaves the file untouched.
                    if (ElementsRead == 0)
                    {
                        Console.WriteLine(dhcp2file.Properties.Resources.ErrorNoCl);
                        Environment.ExitCode = 3;
                        return;
                    }

                    DHCP_CLIENT_INFO_ARRAY infoArray = (DHCP_CLIENT_INFO_ARRAY)Marshal.PtrToStructure(ClientInfo, typeof(DHCP_CLIENT_INFO_ARRAY));
                    int size = (int)infoArray.NumElements;
                    IntPtr[] clientPointers = new IntPtr[size];
                    // Clients points to an array of pointers, one per DHCP_CLIENT_INFO. The pointers
                    // are copied out first and each structure is marshalled afterwards.
                    IntPtr iPtr = infoArray.Clients;

                    for (int i = 0; i < size; i++)
                    {
                        clientPointers[i] = Marshal.ReadIntPtr(iPtr);
                        iPtr = IntPtr.Add(iPtr, Marshal.SizeOf(typeof(IntPtr)));
                    }

                    // The file is opened in append mode and created if it does not exist. Existing
                    // lines are never rewritten.
                    StreamWriter sw = new StreamWriter(listfile, true);

                    for (int i = 0; i < size; i++)
                    {
                        var item = (DHCP_CLIENT_INFO)Marshal.PtrToStructure(clientPointers[i], typeof(DHCP_CLIENT_INFO));

                        var res = UInt32IPAddressToString(item.ClientIpAddress);
                        var client = item.ClientName;

                        // Only the first six bytes are formatted, as lowercase hex separated by
                        // dashes. This is the same form the file keys take, so a MAC written by an
                        // earlier run is recognised. Dictionary keys are case-sensitive, so an
                        // uppercase MAC typed into the file by hand would not match.
                        string mac = string.Format("{0:x2}-{1:x2}-{2:x2}-{3:x2}-{4:x2}-{5:x2}",
                            Marshal.ReadByte(item.ClientHardwareAddress.Data, 0),
                            Marshal.ReadByte(item.ClientHardwareAddress.Data, 1),
                            Marshal.ReadByte(item.ClientHardwareAddress.Data, 2),
                            Marshal.ReadByte(item.ClientHardwareAddress.Data, 3),
                            Marshal.ReadByte(item.ClientHardwareAddress.Data, 4),
                            Marshal.ReadByte(item.ClientHardwareAddress.Data, 5)
                            );

                        // The table holds both the file's entries and the entries added in this run,
                        // so a MAC repeated within one enumeration is also written only once.
                        if (!table.ContainsKey(mac))
                        {
                            table.Add(mac, client);
                            sw.WriteLine(mac + "\t" + client);
                        }
                    }

                    sw.Close();
                } while (result == W32Result.ERROR_MORE_DATA);
            }
            catch (Exception err)
            {
                // Any exception, including a license failure, a bad IP argument or a file error,
                // prints its message and gives exit code 1.
                Console.WriteLine(err.Message);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// This ties the activation to the machine name and user domain. It returns 40 uppercase
        /// hex characters of SHA-1, so renaming the machine or changing the domain makes the stored
        /// hash stop matching.
        /// </summary>
        static string GetMk()
        {
            UnicodeEncoding ByteConverter = new UnicodeEncoding();
            SHA1 SHA256 = new SHA1Managed();

            string str = Environment.MachineName + "/" + Environment.UserDomainName;
            byte[] PassString = ByteConverter.GetBytes(str);
            byte[] hash = SHA256.ComputeHash(PassString);
            StringBuilder sb = new StringBuilder(hash.Length * 2);

            foreach (byte b in hash)
            {
                sb.AppendFormat(b.ToString("X2"));
            }
            return sb.ToString();
        }

        static uint StringIPAddressToUInt32(string ip_string)
        {
            IPAddress ip_addr = IPAddress.Parse(ip_string);
            byte[] ip_bytes = ip_addr.GetAddressBytes();
            uint ret = ((uint)ip_bytes[0]) << 24;
            ret += (uint)ip_bytes[1] << 16;
            ret += (uint)ip_bytes[2] << 8;
            ret += (uint)ip_bytes[3];
            return ret;
        }

        static string UInt32IPAddressToString(uint ipAddress)
        {
            IPAddress i = new IPAddress(ipAddress);
            String s = i.ToString();
            String[] p = s.Split('.');
            return p[3] + "." + p[2] + "." + p[1] + "." + p[0];
        }

        [DllImport("dhcpsapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint DhcpEnumSubnetClients(string ServerIpAddress, uint SubnetAddress, ref uint ResumeHandle, uint PreferredMaximum, out IntPtr ClientInfo, ref uint ElementsRead, ref uint ElementsTotal);
    }

    class W32Result
    {
        public const int ERROR_SUCCESS = 0;   // The operation completed successfully.
        public const int ERROR_INVALID_FUNCTION = 1;   // Incorrect function.
        public const int ERROR_FILE_NOT_FOUND = 2;   // The system cannot find the file specified. 
        public const int ERROR_PATH_NOT_FOUND = 3;   // The system cannot find the path specified. 
        public const int ERROR_TOO_MANY_OPEN_FILES = 4;   // The system cannot open the file. 
        public const int ERROR_ACCESS_DENIED = 5;   // Access is denied. 
        public const int ERROR_INVALID_HANDLE = 6;   // The handle is invalid. 
        public const int ERROR_MORE_DATA = 234;   // More data is available. (Value is translated from 0x000000EA)

        public const int ERROR_DHCP_REGISTRY_INIT_FAILED = 20000;   // The DHCP Server failed to open the Registry key for the DHCP server parameters.The DHCP Server will shut down. 
        public const int ERROR_DHCP_DATABASE_INIT_FAILED = 20001;   // The DHCP Server failed to start because it could not access or create the Jet database file to save DHCP client information. 
        public const int ERROR_DHCP_RPC_INIT_FAILED = 20002;   // The DHCP Server failed to startup because it was unable to start the RPC listen for management calls. 
        public const int ERROR_DHCP_NETWORK_INIT_FAILED = 20003;   // The DHCP Server failed to startup because it could not initialize UDP communications. 
        public const int ERROR_DHCP_SUBNET_EXISTS = 20004;   // The specified subnet already exists. 
        public const int ERROR_DHCP_SUBNET_NOT_PRESENT = 20005;   // The specified subnet does not exist on the server. 
        public const int ERROR_DHCP_PRIMARY_NOT_FOUND = 20006;   // The primary network interface for the DHCP server is down. 
        public const int ERROR_DHCP_ELEMENT_CANT_REMOVE = 20007;   // The specified element cannot be removed because it's not empty. 
        public const int ERROR_DHCP_OPTION_EXISTS = 20009;   // The specified option already exists. 
        public const int ERROR_DHCP_OPTION_NOT_PRESENT = 20010;   // The specified option does not exist on server. 
        public const int ERROR_DHCP_ADDRESS_NOT_AVAILABLE = 20011;
        public const int ERROR_DHCP_RANGE_FULL = 20012;   // The DHCP address range if full; no more addresses are available. 
        public const int ERROR_DHCP_JET_ERROR = 20013;   // A Jet database call failed. The DHCP server is probably low on memory. 
        public const int ERROR_DHCP_CLIENT_EXISTS = 20014;   // The specified client already exists. 
        public const int ERROR_DHCP_INVALID_DHCP_MESSAGE = 20015;   // Received an invalid message from a DHCP client. The message is silently discarded. 
        public const int ERROR_DHCP_INVALID_DHCP_CLIENT = 20016;   // Received a message from an unknown or invalid client. The message was silently discarded. 
        public const int ERROR_DHCP_SERVICE_PAUSED = 20017;   // Received a message while the service is paused. The message was silently discarded. 
        public const int ERROR_DHCP_NOT_RESERVED_CLIENT = 20018;   // Received a request other than dynamic BOOTP while a client reservation exists. 
        public const int ERROR_DHCP_RESERVED_CLIENT = 20019;   // Received a dynamic BOOTP request while a client reservation exists. 
        public const int ERROR_DHCP_RANGE_TOO_SMALL = 20020;   // The specified new address range for this subnet is too small to contain all existing exclusions and reservations. 
        public const int ERROR_DHCP_IPRANGE_EXISTS = 20021;   // The specified IP address range (including all ends) already exists. 
        public const int ERROR_DHCP_RESERVEDIP_EXISTS = 20022;   // The specified Reserved IP address already exists. 
        public const int ERROR_DHCP_INVALID_RANGE = 20023;
        public const int ERROR_DHCP_RANGE_EXTENDED = 20024;   // The IP address range was successfully extended. 
        public const int ERROR_DHCP_RANGE_EXTENSION_TOO_SMALL = 20025;   // The specified extension to the IP address range is too small. 
        public const int ERROR_DHCP_WARNING_RANGE_EXTENDED_LESS = 20026;
        public const int ERROR_DHCP_JET_CONV_REQUIRED = 20027;   // Jet conversion is required to convert the old-style Jet database to the new jet database. The DHCP server will re-try. 
        public const int ERROR_DHCP_SERVER_INVALID_BOOT_FILE_TABLE = 20028;   // One or more entries in the Boot File Table are invalid. The default boot file will be used. 
        public const int ERROR_DHCP_SERVER_UNKNOWN_BOOT_FILE_NAME = 20029;   // One or more of the entries in the Boot File Table is of unknown type. The entry has been ignored. 
        public const int ERROR_DHCP_SUPER_SCOPE_NAME_TOO_LONG = 20030;   // The specified name is too long; ignored. 
        public const int ERROR_DHCP_IP_ADDRESS_IN_USE = 20032;   // A client requested an explicit address. The address was not offered since it is in use. A NACK was sent to the client. 
        public const int ERROR_DHCP_LOG_FILE_PATH_TOO_LONG = 20033;   // The path name for the DHCP audit-logfile is too long. 
        public const int ERROR_DHCP_UNSUPPORTED_CLIENT = 20034;
        public const int ERROR_DHCP_SERVER_INTERFACE_NOTIFICATION_EVENT = 20035;   // Window event object wait for browser computer list change 
        public const int ERROR_DHCP_JET97_CONV_REQUIRED = 20036;
        public const int ERROR_DHCP_ROGUE_INIT_FAILED = 20037;   // DHCP Server failed to init due to error in rogue initialization 
        public const int ERROR_DHCP_ROGUE_SAMSHUTDOWN = 20038;   // SAM shutdown event triggered 
        public const int ERROR_DHCP_ROGUE_NOT_AUTHORIZED = 20039;   // DHCP is shutting down because the DHCP server computer is not authorized in the directory service 
        public const int ERROR_DHCP_ROGUE_DS_UNREACHABLE = 20040;   // DHCP is shutting down because the DHCP server computer is not authorized and the directory service is unreachable 
        public const int ERROR_DHCP_ROGUE_DS_CONFLICT = 20041;   // DHCP is shutting down because the DHCP server computer is not authorized and a DHCP server for the domain has already been detected 
        public const int ERROR_DHCP_ROGUE_NOT_OUR_ENTERPRISE = 20042;   // DHCP is shutting down because the DHCP server computer is not authorized and the directory service reported an enterprise that does not contain this machine 
        public const int ERROR_DHCP_STANDALONE_IN_DS = 20043;   // the NT4 machine was rebooted, or the service was restarted, and has found DS info indicating that it was authorized, even though it is no longer a member of a domain. 
        public const int ERROR_DHCP_CLASS_NOT_FOUND = 20044;   // A specified DHCP Class could not be found. 
        public const int ERROR_DHCP_CLASS_ALREADY_EXISTS = 20045;   // A specified DHCP Class name is already in use on this server. 
        public const int ERROR_DHCP_SCOPE_NAME_TOO_LONG = 20046;   // The name specified for a scope is too long (too many characters). 
        public const int ERROR_DHCP_DEFAULT_SCOPE_EXISTS = 20047;   // An attempt was made to add a default scope when one already exists. 
        public const int ERROR_DHCP_CANT_CHANGE_ATTRIBUTE = 20048;   // Cannot change a new attribute value since it is specified to not allow changes. 
        public const int ERROR_DHCP_IPRANGE_CONV_ILLEGAL = 20049;   // The specified range is not contained in a current super-scope. 
        public const int ERROR_DHCP_NETWORK_CHANGED = 20050;   // The network configuration on the server has changed - e.g.a new card has been added or the IP address on an existing card has changed. 
        public const int ERROR_DHCP_CANNOT_MODIFY_BINDINGS = 20051;   // Bindings cannot be modified at this time. Only allowed when the service is running. 
        public const int ERROR_DHCP_SUBNET_EXISTS_ = 20052;   // A subnet with the given address already exists. 
        public const int ERROR_DHCP_MSCOPE_EXISTS = 20053;   // An MScope with the given name already exists. 
        public const int ERROR_DHCP_MSCOPE_RANGE_TOO_SMALL = 20054;   // The specifed new range is too small for this mScope. It might contain existing multicast leases. 
        public const int ERROR_DDS_NO_DS_AVAILABLE = 20070;   // The Directory Service has no directory service instance available. 
        public const int ERROR_DDS_NO_DHCP_ROOT = 20071;   // The root of the dhcp location object was not found in the Directory Service. 
        public const int ERROR_DDS_UNEXPECTED_ERROR = 20072;   // An unexpected Directory Service error has occurred. 
        public const int ERROR_DDS_TOO_MANY_ERRORS = 20073;   // Too many errors have occurred reading/processing Directory Service Information. 
        public const int ERROR_DDS_DHCP_SERVER_NOT_FOUND = 20074;   // No such server was found in the directory service. 
        public const int ERROR_DDS_OPTION_ALREADY_EXISTS = 20075;   // Option the specified already exists. 
        public const int ERROR_DDS_OPTION_DOES_NOT_EXIST = 20076;   // Option the specified does not exist on the server. 
        public const int ERROR_DDS_CLASS_EXISTS = 20077;   // A specified DHCP Class already exists in the directory service. 
        public const int ERROR_DDS_CLASS_DOES_NOT_EXIST = 20078;   // A specified DHCP Class could not be found in the directory service. 
        public const int ERROR_DDS_SERVER_ALREADY_EXISTS = 20079;   // The specified server already exists in the directory service. 
        public const int ERROR_DDS_SERVER_DOES_NOT_EXIST = 20080;   // The specified server could not be found. 
        public const int ERROR_DDS_SERVER_ADDRESS_MISMATCH = 20081;   // The specified server is configured with a different address than expected. 
        public const int ERROR_DDS_SUBNET_EXISTS = 20082;   // A subnet with the given address already exists. 
        public const int ERROR_DDS_SUBNET_HAS_DIFF_SUPER_SCOPE = 20083;   // The specified subnet already belongs to a different, existing superscope. 
        public const int ERROR_DDS_SUBNET_NOT_PRESENT = 20084;   // A subnet with the given address does not exist. 
        public const int ERROR_DDS_RESERVATION_NOT_PRESENT = 20085;   // A reservation with the given address does not exist. 
        public const int ERROR_DDS_RESERVATION_CONFLICT = 20086;   // A reservation with the given address already exists. 
        public const int ERROR_DDS_POSSIBLE_RANGE_CONFLICT = 20087;   // The specified ip address range conflicts either wholly or partially with an existing range. 
        public const int ERROR_DDS_RANGE_DOES_NOT_EXIST = 20088;   // No such IP range exists. 

        public static string GetErrorName(uint result)
        {
            // GetErrorName returns the name of the first constant whose value equals the code. A
            // code with no matching constant prints an empty line.
            System.Reflection.FieldInfo[] infoFieldInfos = typeof(W32Result).GetFields();
            foreach (System.Reflection.FieldInfo field in infoFieldInfos)
            {
                if ((int)field.GetValue(null) == result)
                    return field.Name;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// This has the same layout as a Win32 FILETIME: two 32-bit halves, low half first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DATE_TIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DHCP_CLIENT_UID
    {
        //The length of the data. This member MUST contain the length of the data pointed to by the Data member.
        public uint DataLength;
        //Pointer to a client unique identifier. This unique identifier MUST be obtained from either DHCP standard options or BOOTP fields. 
        //The type of hardware address in the unique identifier MUST be in the ARP HardwareType field. 
        //The length of the hardware address MUST be in the ARP HardwareAddressLength field. 
        //Information about DHCP standard options can be found in [RFC2131]. 
        //Information about BOOTP fields can be found in [RFC951].
        public IntPtr Data;
    }

    /// <summary>
    /// The field order and the LPWStr strings must match the native structure exactly, because
    /// Marshal.PtrToStructure reads it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DHCP_CLIENT_INFO
    {
        //The IP address of the client.
        public uint ClientIpAddress;
        //The IP subnet mask for the subnet on which the client is being provided service.
        public uint SubnetMask;
        //A client hardware address. This unique ID is used to identify a client and is obtained from either DHCP standard options or BOOTP fields. For more information, see [RFC2131] and [RFC951].
        public DHCP_CLIENT_UID ClientHardwareAddress;
        //The machine name of the client.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ClientName;
        //Additional comment about the client, if any.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ClientComment;
        //This parameter provides information on the state of the lease at the requested moment. It specifies that the lease is set to expire at a particular date and time (in UTC), in the future; or that the lease is set to expire never; or that the lease is not set to expire. A DHCP Server implementation MAY set the ReservedOrUsed field of this parameter to "not set" instead of the "never" format when possible to enhance scalability. A DHCP Server implementation MAY also accept the "never" format when creating a reservation.
        public DATE_TIME ClientLeaseExpires;
        //The DHCP server on which these parameters are set.
        public DHCP_HOST_INFO OwnerHost;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DHCP_HOST_INFO
    {
        //The IP address of the DHCP server.
        public uint IpAddress;
        //The NetBIOS name of the DHCP server.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string NetBiosName;
        //The host name of the DHCP server.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string HostName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DHCP_CLIENT_INFO_ARRAY
    {
        //The number of elements in the array.
        public uint NumElements;
        //The pointer to the array of pointers to the DHCP_CLIENT_INFO structure, a structure that contains client information.
        public IntPtr Clients;
    }

    public struct CUSTOM_CLIENT_INFO
    {
        //The machine name of the client.
        public string ClientName;
        //The IP address of the client.
        public string IpAddress;
        //A client hardware address.
        public string MacAddress;
    }

}
