// Stand-in for the Bluetooth stack's SDK and its radio. No Bluetooth stack or radio exists on
// this machine, so this module plays both: it keeps the local device's name, discovery mode and
// address, and the phones that the example or a test puts in range, and each phone answers the
// AT commands the library sends from its own values. It is not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

public static class Module1
{
    public const int BTSDK_OK = 0;
    public const int BTSDK_ER_NOT_READY = 1;
    public const int BTSDK_ER_NO_DEVICE = 2;
    public const int BTSDK_ER_NO_SERVICE = 3;
    public const int BTSDK_ER_NOT_PAIRED = 4;
    public const int BTSDK_ER_NO_CONNECTION = 5;
    public const int BTSDK_ER_PAIRING_REFUSED = 6;
    public const int BTSDK_ER_ACTIVATION_REFUSED = 7;

    public const ushort BTSDK_GENERAL_DISCOVERABLE = 0x01;
    public const ushort BTSDK_CONNECTABLE = 0x02;
    public const ushort BTSDK_PAIRABLE = 0x04;

    // Service classes (16-bit Bluetooth UUIDs) a phone may offer.
    public const ushort SerialPort = 0x1101;
    public const ushort DialupNetworking = 0x1103;
    public const ushort IrMCSync = 0x1104;
    public const ushort ObexObjectPush = 0x1105;
    public const ushort AudioSource = 0x110A;
    public const ushort AudioSink = 0x110B;
    public const ushort HeadsetAudioGateway = 0x1112;
    public const ushort HandsfreeAudioGateway = 0x111F;

    public delegate void InquiryResultCallback(uint deviceHandle);
    public delegate void InquiryCompleteCallback();
    public delegate void PairingResultCallback(uint deviceHandle, int result);

    /// <summary>A phone the example or a test has put in range.</summary>
    public class StandInPhone
    {
        public uint Handle;
        public byte[] Address;
        public string Name;
        public ushort[] Services;
        public bool InRange = true;
        public bool Paired;
        public int Service = 1, Signal = 5, Battery = 5;
        public string[] MissedCalls = new string[0], ReceivedCalls = new string[0], DialedCalls = new string[0];
        private string storage;

        private string[] Calls(string name)
        {
            return name == "MC" ? MissedCalls : name == "RC" ? ReceivedCalls : name == "DC" ? DialedCalls : null;
        }

        /// <summary>The phone's reply to one AT command.</summary>
        public string Answer(string command)
        {
            if (command == "AT+CIND?")
                return String.Format("+CIND: {0},0,0,0,{1},0,{2}\r\nOK", Service, Signal, Battery);
            if (command.StartsWith("AT+CPBS=\""))
            {
                storage = command.Substring(9).TrimEnd('"');
                return Calls(storage) != null ? "OK" : "ERROR";
            }
            string[] calls = Calls(storage);
            if (command == "AT+CPBR=?" && calls != null)
                return String.Format("+CPBR: (1-{0}),40,16\r\nOK", calls.Length);
            if (command.StartsWith("AT+CPBR=") && calls != null)
            {
                int[] range = command.Substring(8).Split(',').Select(Int32.Parse).ToArray();
                StringBuilder reply = new StringBuilder();
                for (int i = range[0]; i <= Math.Min(range[1], calls.Length); i++)
                    reply.AppendFormat("+CPBR: {0},\"{1}\",129\r\n", i, calls[i - 1]);
                return reply.Append("OK").ToString();
            }
            if (command.StartsWith("ATD") && command.EndsWith(";"))
            {
                DialedCalls = new[] { command.Substring(3, command.Length - 4) }.Concat(DialedCalls).ToArray();
                return "OK";
            }
            return "ERROR";
        }
    }

    private static readonly List<StandInPhone> phones = new List<StandInPhone>();
    private static readonly Dictionary<uint, StandInPhone> connections = new Dictionary<uint, StandInPhone>();
    private static uint lastConnection;
    private static int discoveryRun;
    private static bool sdkStarted;
    private static InquiryResultCallback inquiryResult;
    private static InquiryCompleteCallback inquiryComplete;
    private static PairingResultCallback pairingResult;

    /// <summary>False plays a machine whose Bluetooth radio is missing or switched off.</summary>
    public static bool RadioPresent = true;
    public static readonly byte[] LocalAddress = { 0x00, 0x0A, 0x3A, 0x5C, 0x7E, 0x91 };
    public static string LocalName { get; private set; }
    public static ushort DiscoveryMode { get; private set; }

    #region Playing the radio and the phones
    /// <summary>Takes every phone out of range and drops every connection.</summary>
    public static void Reset()
    {
        lock (phones) { phones.Clear(); connections.Clear(); }
        RadioPresent = true;
    }

    public static StandInPhone PutPhoneInRange(string address, string name, params ushort[] services)
    {
        StandInPhone phone = new StandInPhone();
        phone.Address = address.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
        phone.Name = name;
        phone.Services = services;
        lock (phones) { phones.Add(phone); phone.Handle = 0x10000 + (uint)phones.Count; }
        return phone;
    }

    /// <summary>The phone asks to pair; the stack accepts only while the local device is pairable.</summary>
    public static void StartPairing(StandInPhone phone)
    {
        bool accepted = (DiscoveryMode & BTSDK_PAIRABLE) != 0;
        if (accepted) phone.Paired = true;
        if (pairingResult != null) pairingResult(phone.Handle, accepted ? BTSDK_OK : BTSDK_ER_PAIRING_REFUSED);
    }

    private static StandInPhone Find(uint deviceHandle)
    {
        lock (phones) return phones.FirstOrDefault(p => p.Handle == deviceHandle);
    }
    #endregion

    #region SDK start, activation
    public static int Btsdk_Init() { sdkStarted = true; return BTSDK_OK; }
    public static int Btsdk_IsSDKInitialized() { return sdkStarted ? 1 : 0; }
    public static int Btsdk_IsBluetoothReady() { return (sdkStarted && RadioPresent) ? 1 : 0; }
    /// <summary>The stand-in holds no key: every activation is refused.</summary>
    public static int Btsdk_ActivateSDK(string key) { return BTSDK_ER_ACTIVATION_REFUSED; }
    /// <summary>Not activated, so the size limit is always on.</summary>
    public static int Btsdk_Is5MBLimit() { return 1; }
    #endregion

    #region Local device
    public static int Btsdk_SetLocalName(string name) { LocalName = name; return BTSDK_OK; }
    public static int Btsdk_SetDiscoveryMode(ushort mode) { DiscoveryMode = mode; return BTSDK_OK; }
    public static int Btsdk_GetLocalDeviceAddress(byte[] address)
    {
        LocalAddress.CopyTo(address, 0);
        return BTSDK_OK;
    }
    #endregion

    #region Discovery and remote devices
    public static void Btsdk_RegisterInquiryResultCallback(InquiryResultCallback callback) { inquiryResult = callback; }
    public static void Btsdk_RegisterInquiryCompleteCallback(InquiryCompleteCallback callback) { inquiryComplete = callback; }
    public static void Btsdk_RegisterPairingResultCallback(PairingResultCallback callback) { pairingResult = callback; }

    /// <summary>Reports each phone in range about 200 ms apart, then the end of the discovery.</summary>
    public static int Btsdk_StartDeviceDiscovery()
    {
        if (Btsdk_IsBluetoothReady() == 0) return BTSDK_ER_NOT_READY;
        int run = Interlocked.Increment(ref discoveryRun);
        StandInPhone[] found;
        lock (phones) found = phones.Where(p => p.InRange).ToArray();
        new Thread(() =>
        {
            foreach (StandInPhone phone in found)
            {
                Thread.Sleep(200);
                if (run != discoveryRun) return;
                inquiryResult(phone.Handle);
            }
            Thread.Sleep(200);
            if (run == discoveryRun) inquiryComplete();
        }).Start();
        return BTSDK_OK;
    }

    public static int Btsdk_StopDeviceDiscovery() { Interlocked.Increment(ref discoveryRun); return BTSDK_OK; }

    public static int Btsdk_GetRemoteDeviceAddress(uint deviceHandle, byte[] address)
    {
        StandInPhone phone = Find(deviceHandle);
        if (phone == null) return BTSDK_ER_NO_DEVICE;
        phone.Address.CopyTo(address, 0);
        return BTSDK_OK;
    }

    public static int Btsdk_GetRemoteDeviceName(uint deviceHandle, StringBuilder name)
    {
        StandInPhone phone = Find(deviceHandle);
        if (phone == null) return BTSDK_ER_NO_DEVICE;
        name.Append(phone.Name);
        return BTSDK_OK;
    }

    public static int Btsdk_UnPairDevice(uint deviceHandle)
    {
        StandInPhone phone = Find(deviceHandle);
        if (phone == null) return BTSDK_ER_NO_DEVICE;
        phone.Paired = false;
        return BTSDK_OK;
    }

    /// <summary>Copies the service classes the phone offers; count holds the room on entry.</summary>
    public static int Btsdk_BrowseRemoteServices(uint deviceHandle, ushort[] serviceClasses, ref int count)
    {
        StandInPhone phone = Find(deviceHandle);
        if (phone == null || !phone.InRange) return BTSDK_ER_NO_DEVICE;
        count = Math.Min(count, phone.Services.Length);
        Array.Copy(phone.Services, serviceClasses, count);
        return BTSDK_OK;
    }
    #endregion

    #region Connections
    public static int Btsdk_Connect(uint deviceHandle, ushort serviceClass, out uint connectionHandle)
    {
        connectionHandle = 0;
        StandInPhone phone = Find(deviceHandle);
        if (phone == null || !phone.InRange) return BTSDK_ER_NO_DEVICE;
        if (!phone.Paired) return BTSDK_ER_NOT_PAIRED;
        if (!phone.Services.Contains(serviceClass)) return BTSDK_ER_NO_SERVICE;
        lock (phones) connections[connectionHandle = ++lastConnection] = phone;
        return BTSDK_OK;
    }

    public static int Btsdk_Disconnect(uint connectionHandle)
    {
        lock (phones) return connections.Remove(connectionHandle) ? BTSDK_OK : BTSDK_ER_NO_CONNECTION;
    }

    /// <summary>Drops every connection to the device.</summary>
    public static int Btsdk_DisconnectDevice(uint deviceHandle)
    {
        lock (phones)
            foreach (uint connection in connections.Where(c => c.Value.Handle == deviceHandle).Select(c => c.Key).ToArray())
                connections.Remove(connection);
        return BTSDK_OK;
    }

    /// <summary>True while the phone has a connection to this unit.</summary>
    public static bool IsConnected(StandInPhone phone)
    {
        lock (phones) return connections.ContainsValue(phone);
    }

    /// <summary>Sends one AT command on a connection and appends the phone's reply.</summary>
    public static int Btsdk_SendATCommand(uint connectionHandle, string command, StringBuilder reply)
    {
        StandInPhone phone;
        lock (phones) if (!connections.TryGetValue(connectionHandle, out phone)) return BTSDK_ER_NO_CONNECTION;
        if (!phone.InRange) return BTSDK_ER_NO_DEVICE;
        reply.Append(phone.Answer(command));
        return BTSDK_OK;
    }
    #endregion

    /// <summary>The C runtime's memmove: copies count bytes, the areas may overlap.</summary>
    public static unsafe void memmove(byte* dest, byte* src, uint count)
    {
        Buffer.MemoryCopy(src, dest, count, count);
    }
}
