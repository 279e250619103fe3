/*
 * Wraps a native Bluetooth stack for handsfree phone use: result codes, init parameters, a static
 * Bluetooth facade, the GAPI, HF and PB components, contact types and native string helpers.
 * Bluetooth.Initialize brings up the native layer through Module1, then builds the three
 * components and passes them LogOutput, raise_PhoneEvent and raise_PhonebookEvent, so their logs
 * and events reach the facade's static events. HF keeps its connection state in static fields, so
 * every HF instance shares them. UpdateHfState is where CurrentHfState changes before subscribers
 * are called. Initialize must succeed before Bluetooth.General, Phone and Phonebook are set.
 */
using Core;
using NativeStrings;
using BSDNETI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

#region Error Codes
namespace BSDNETI
{
    public delegate void LogHandler(string s);

    /// <summary>
    /// Integer results returned by the Int32 APIs. The derived codes work out to INCORRECT_STATE =
    /// 4096 + 1 = 4097 and BS_NOT_INITIALIZED = 8192 + 1 = 8193. Initialize returns INIT_FAILED or
    /// BS_NOT_INITIALIZED, and HF.Search returns GENERIC.
    /// </summary>
    public class BTError
    {
        public const Int32 NONE = 0;
        public const Int32 GENERIC = 1;
        public const Int32 OPERATION_FAILED = 4096;
        public const Int32 INCORRECT_STATE = OPERATION_FAILED + 1;
        public const Int32 INIT_FAILED = 8192;                                //!< Failed to Init
        public const Int32 BS_NOT_INITIALIZED = INIT_FAILED + 1;                        //!< Bluetooth is not initialized
        public const Int32 INVALID_PHONE_NUMBER = 40992;
        public const Int32 DEVICE_ALREADY_CONNECTED = 41056;                 //!< DEVICE ALREADY CONNECTED
        public const Int32 ALREADY_POLLING_HFCONN = 41057;                  //!< Already Polling Handsfree Connection
    }

    /// <summary>
    /// The constructor sets only the name and the discoverable flag. ActivationKey stays null and
    /// AtPollSignalBattery stays false unless the caller assigns them before calling
    /// Bluetooth.Initialize.
    /// </summary>
    public class BluetoothInitParams
    {
        public string DevName;
        public string ActivationKey;
        public bool DiscoverableAndPairable;
        public bool AtPollSignalBattery;
        public BluetoothInitParams(string devname, bool discoverablepairable)
        {
            DevName = devname;
            DiscoverableAndPairable = discoverablepairable;
        }
    }
}
#endregion

#region Logging Settings
namespace Flags
{
    class LogSettings
    {
        public static LogHandler LogCallback;
        public static bool LoggingEnabled;

        static private bool loggingActive;
        static public bool LoggingActive
        {
            get { return loggingActive; }
        }
    }
}

/// <summary>
/// One device result passed to an InquiryHandler, such as the handler that HF.Search gives to
/// BluetoothEngine.StartInquiry.
/// </summary>
public class InquiryInfo
{
    public UInt32 hDevHdl;
    public String bdaddr;
    public String bdname;
    public bool complete;
}
#endregion

#region GAPI Class
namespace BSDNETI
{
    /// <summary>
    /// Thin instance wrapper over static BluetoothEngine calls. It holds no state of its own, so
    /// every GAPI instance acts on the same stack.
    /// </summary>
    public class GAPI
    {

        public GAPI() { }


        public int SetLocalDevName(string strDevName)
        {
            return BluetoothEngine.SetLocalName(strDevName);
        }

        public int SetConnectability(bool pairable, bool discoverable)
        {
            // Pairable and discoverable are passed separately here, but Initialize sends the same
            // flag for both.
            return BluetoothEngine.SetDiscoveryMode(pairable, discoverable);
        }

        public unsafe string GetLocalDevAddress()
        {
            // The engine returns a native ANSI string, which AnsiToString turns into a managed
            // string.
            return NativeStringHelper.AnsiToString(BluetoothEngine.GetLocalAddress());
        }

        public void Dispose()
        {
            // Only suppresses finalization and frees nothing. The same holds for HF.Dispose and
            // PB.Dispose.
            GC.SuppressFinalize(this);
        }
    }
}
#endregion

#region -------------------- INQUIRY CALLBACK & DELEGATE ------------------------------
namespace Inquiries
{ internal delegate void InquiryHandler(InquiryInfo info); }

namespace Payloads
{
    class PayloadEntry
    {
        public string Text;
    }
}
#endregion

#region -------------------- SEARCH MODES, RESOLVERS & CALLBACKS ------------------------------
namespace Models
{
    class ModelEntry
    {
        public string Text;
    }
}

namespace Modes
{
    /// <summary>
    /// StartInquiry(handler) always uses Primary (0), so only a direct call to the two-argument
    /// overload picks another mode.
    /// </summary>
    internal enum SearchMode
    {
        Extended = 2,
        Secondary = 1,
        Primary = 0
    }
}

namespace Resolvers
{
    internal delegate string AddressResolver();
}

namespace Callbacks
{
    /// <summary>
    /// MarshalAs U1 marshals the bool as a single byte when native code calls this delegate.
    /// </summary>
    internal delegate void BondResultCallback(uint deviceHandle, [MarshalAs(UnmanagedType.U1)] bool success);
}
#endregion

#region -------------------- BLUETOOTH ENGINE ------------------------------
namespace Core
{
    partial class BluetoothEngine
    {
        #region ------------------ PRIVATE/PROTECTED DATA MEMBERS -------------------------
        /// <summary>
        /// Public and static, so every caller of the engine shares one value.
        /// </summary>
        public static uint DeviceHandle;

        public static System.Threading.Thread WorkerThread;
        public static LogHandler Logger;
        public static Inquiries.InquiryHandler InquiryCallback;

        public static Callbacks.BondResultCallback BondCallback;

        public static Resolvers.AddressResolver AddressResolver;

        public static System.Timers.Timer PollTimer;

        public static System.Timers.Timer RetryTimer;

        static private bool initialized;

        static private int retryCount;
        static private int pollCount;

        static private uint pendingHandle;

        private static bool inquiryActive;
        private static bool bondActive;

        private static IntPtr nativeHandle;
        private static String localName;
        private static String localAddress;

        private static uint lastHandle;
        private static bool shuttingDown;
        private static bool resetPending;
        #endregion

        #region ---------------------- PUBLIC METHODS -------------------------------------
        #region Pass the Inquiry Handler on, and start inquiry
        /// <summary>
        /// HF.Search reaches the engine through this overload, which fixes the mode at Primary.
        /// </summary>
        static public int StartInquiry(Inquiries.InquiryHandler handler)
        {
            return StartInquiry(Modes.SearchMode.Primary, handler);
        }
        #endregion


        #region Register the address resolver
        /// <summary>
        /// Plain assignment, so a new resolver replaces any earlier one. Only one resolver is held
        /// at a time, never a chain.
        /// </summary>
        public static void SetAddressResolver(Resolvers.AddressResolver resolver)
        {
            try
            {
                AddressResolver = null;
                AddressResolver = resolver;
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        #endregion

        #region Register the bond result callback
        /// <summary>
        /// Stores the managed callback in BondCallback, then registers the engine's PairingResult
        /// with the native pairing-result hook. Any exception is logged and the method returns
        /// normally.
        /// </summary>
        public static void SetBondCallback(Callbacks.BondResultCallback callback)
        {
            try
            {
                BondCallback = null;
                BondCallback = callback;
                Module1.Btsdk_RegisterPairingResultCallback(PairingResult);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        #endregion
        #endregion
    }
}
#endregion

#region -------------------- HANDSFREE ----------------
namespace BSDNETI
{
    /// <summary>
    /// Plain record for one remote device. IsDefault is left false by the constructor.
    /// </summary>
    public class Phone
    {
        public UInt32 Handle;
        public String BdName;
        public String BdAddr;
        public bool IsDefault;

        public Phone(UInt32 hdl, string bdname, string bdaddr)
        {
            Handle = hdl;
            BdName = bdname;
            BdAddr = bdaddr;
        }
    }

    public partial class HF
    {
        #region Variables
        public string[] MissedCalls;
        public string[] ReceivedCalls;
        public string[] DialedCalls;

        protected static UInt32 HfSetupEnumerator;
        /// <summary>
        /// Static, so all HF instances share it. IsConnected, InBandRingTone and
        /// AtPollSignalBattery compare it numerically against BT_HF_STATE_STANDBY, so the order of
        /// the PhoneState values matters.
        /// </summary>
        protected static PhoneState CurrentHfState;
        private static PhoneEventHandler handsfreeEventCb;
        private static HF instance;
        private static UInt32 deviceHandle;
        private static UInt32 pendingHandle;
        private static unsafe ushort* wideBuffer;
        private static UInt32 connectionHandle;
        private static UInt32 audioHandle;
        private static bool audioOpen;
        private static bool inquiryActive;
        private static bool serviceFound;
        private static bool bondPending;
        private static bool connectPending;
        private static bool pollConnectActive;
        private static bool disconnectPending;
        private static bool ready;
        private static bool reconnectAfterInquiry;
        private static bool inBandRingDisabled;
        private static bool callWaiting;
        private static bool sdpPending;
        private static bool audioRequested;
        private static ushort volumeLevel;
        private static bool micMuted;
        private static bool speakerMuted;
        private static bool dialPending;
        private static bool answerPending;
        private static bool hangupPending;
        private static bool keepPolling;
        private static SdpInfo sdpInfo;
        private static string lastNumber;
        private static string callerId;
        private static string callerName;
        private static string deviceName;
        private static string deviceAddress;
        /// <summary>
        /// Starts true, but the constructor overwrites it with the atPollSigBat argument after
        /// Setup has run.
        /// </summary>
        private static bool pollSignalBattery = true;
        private static bool signalPollRunning = false;

        /// <summary>
        /// The signal, battery and service levels start at -1 before any level is stored.
        /// </summary>
        private static int signalLevel = -1;
        private static int batteryLevel = -1;
        private static int serviceLevel = -1;

        private System.Threading.Thread pollThread;
        private static System.Threading.Thread signalPollThread;
        #endregion

        private static LogHandler logHandler;

        /// <summary>
        /// The handler is registered before Setup runs. Because UpdateHfState drops a STATE_CHANGE
        /// whose state equals CurrentHfState, registration raises nothing here. Bluetooth
        /// subscribers receive the current state later from NotifyCurrentState.
        /// </summary>
        public HF(LogHandler s, PhoneEventHandler HfEventHandler, bool atPollSigBat)
        {
            RegisterEventHandler(HfEventHandler);
            Setup(s);
            pollSignalBattery = atPollSigBat;
        }

        /// <summary>
        /// Returns the current state of the Handsfree connection
        /// </summary>
        public PhoneState State
        {
            get { return CurrentHfState; }
        }

        /// <summary>
        /// Returns true if the Handsfree connection is currently connected
        /// </summary>
        public bool IsConnected
        {
            // True from STANDBY (3) upward, so NO_SERVICE (4), DIALING and every call state count
            // as connected, while CONNECTING (2) does not.
            get { return CurrentHfState >= PhoneState.BT_HF_STATE_STANDBY; }
        }

        public bool InBandRingTone
        {
            get { return (CurrentHfState >= PhoneState.BT_HF_STATE_STANDBY) && (!inBandRingDisabled); }
        }

        /// <summary>
        /// Connect to the bonded device
        /// </summary>
        public Int32 Connect(bool poll) { return ConnectDevice(deviceHandle, poll); }

        /// <summary>
        /// Clears the static keepPolling flag, then waits up to 100 sleeps of 25 ms, about 2.5 s,
        /// for the instance's pollThread to end. The check reads waits before incrementing it: a
        /// thread still alive after 100 sleeps hits the break with waits at 101, and Abort is then
        /// called. A thread that ends after k sleeps leaves waits at k.
        /// </summary>
        public void CancelPollConnect()
        {
            Int32 waits;
            try
            {
                waits = 0;
                keepPolling = false;
                if (pollThread != null)
                {
                    while (pollThread.IsAlive)
                    {
                        if (waits++ >= 100) break;
                        else System.Threading.Thread.Sleep(25);
                    }
                    if (waits >= 100) pollThread.Abort();
                    pollThread = null;
                }
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public Int32 Disconnect() { return Disconnect(false); }

        /// <summary>
        /// Inquiry for all bluetooth devices
        /// </summary>
        public Int32 Search(bool cancel)
        {
            // With cancel false, an active poll-connect is stopped first and marked for
            // reconnection, and then an inquiry starts with HFRE_Inquiry_Event as its handler.
            // With cancel true, the inquiry is cancelled and any pending reconnection runs. The
            // result is GENERIC when not ready, otherwise the engine's result. If an exception
            // occurs, it is the last value assigned.
            Int32 ret = BTError.NONE;

            try
            {
                // Returns GENERIC without touching the stack while the handsfree unit is not ready.
                if (!ready) return ret = BTError.GENERIC;
                if (!cancel)
                {
                    if (pollConnectActive)
                    {
                        CancelPollConnect();
                        reconnectAfterInquiry = true;
                    }
                    inquiryActive = true;
                    ret = BluetoothEngine.StartInquiry(new Inquiries.InquiryHandler(HFRE_Inquiry_Event));
                }
                else
                {
                    ret = BluetoothEngine.CancelInquiry();
                    inquiryActive = false;
                    if (reconnectAfterInquiry)
                    {
                        // Blocks the calling thread for 750 ms before Connect(true). A
                        // reconnection after bonding in HFRE_Bond_Event waits 500 ms instead.
                        System.Threading.Thread.Sleep(750);
                        Connect(true);
                        reconnectAfterInquiry = false;
                    }
                }
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            return ret;
        }

        #region Handsfree Event API's
        /// <summary>
        /// Registers the Phone Event Handler
        /// </summary>
        public void RegisterEventHandler(PhoneEventHandler HfEventHandler)
        {
            try
            {
                // Null handlers are ignored. Adding the same handler twice makes it run twice per
                // event, following multicast delegate rules.
                if (HfEventHandler != null) HandsfreeEventCb += HfEventHandler;
                UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, CurrentHfState, 0, null);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Removes The Phone Event Handler
        /// </summary>
        public void UnregisterEventHandler(PhoneEventHandler HfEventHandler)
        {
            try
            {
                // Removes one occurrence. Removing a handler that was never added leaves the list
                // unchanged.
                if (HfEventHandler != null) HandsfreeEventCb -= HfEventHandler;
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Sets whether the connected device is polled for signal and battery status
        /// </summary>
        public void AtPollSignalBattery(bool on)
        {
            // Turning polling on sets the flag, then starts a PollTask thread only when the state
            // is at least STANDBY and both native checks return nonzero. Otherwise the flag stays
            // set and no thread starts. Turning it off only clears the flag and does not stop or
            // join signalPollThread.
            try
            {
                if (on)
                {
                    if (!signalPollRunning)
                    {
                        pollSignalBattery = true;
                        if (CurrentHfState < PhoneState.BT_HF_STATE_STANDBY) return;
                        if (Module1.Btsdk_IsSDKInitialized() == 0) return;
                        if (Module1.Btsdk_IsBluetoothReady() == 0) return;
                        signalPollThread = new System.Threading.Thread(new System.Threading.ThreadStart(PollTask.Run));
                        signalPollThread.Start();
                    }
                }
                else pollSignalBattery = false;
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        #endregion

        #region Internal & Event-Fired Actions

        /// <summary>
        /// A STATE_CHANGE whose state equals CurrentHfState is dropped. Every other call stores the
        /// state and raises the event. For example, a RING carrying INCOMING_CALL while already in
        /// INCOMING_CALL is still delivered. Subscribers run synchronously on the caller's thread;
        /// if one throws, the rest of the chain is skipped and the exception is logged.
        /// </summary>
        protected static void UpdateHfState(PhoneEvent hfEvent, PhoneState hfState, UInt32 intData, UInt32 intExData, String strData)
        {
            PhoneInfo info = null;

            try
            {
                if ((hfEvent == PhoneEvent.BT_HF_EVENT_STATE_CHANGE) && (CurrentHfState == hfState)) return;
                CurrentHfState = hfState;
                info = new PhoneInfo();
                info.hf_event = hfEvent;
                info.hf_state = hfState;
                info.int_data = intData;
                info.int_exdata = intExData;
                info.str_data = strData;
                raise_HandsfreeEventCb(info);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Convenience overload that passes 0 as intExData.
        /// </summary>
        protected static void UpdateHfState(PhoneEvent hfEvent, PhoneState hfState, UInt32 intData, String strData)
        {
            UpdateHfState(hfEvent, hfState, intData, 0, strData);
        }

        /// <summary>
        /// A successful bond with a nonzero handle caches the remote name and stores the handle
        /// that Connect later uses. A failure keeps the previous handle. inquiryActive and
        /// bondPending are always cleared. BOND_RESULT is raised directly with int_data 1 or 0 and
        /// the unchanged state, so CurrentHfState is not touched. A pending reconnection then waits
        /// 500 ms and goes through the static instance.
        /// </summary>
        protected static void HFRE_Bond_Event(UInt32 hDevHdl, bool success)
        { 
            PhoneInfo info = null;

            try
            {
                if (success && (hDevHdl != 0)) 
                {
                    DeviceNames.DeviceNameCache.SetName(BluetoothEngine.GetRemoteDeviceName(hDevHdl));
                    deviceHandle = hDevHdl;
                }
                inquiryActive = false;
                bondPending = false;

                info = new PhoneInfo();
                info.hf_event = PhoneEvent.BT_HF_EVENT_BOND_RESULT;
                info.hf_state = CurrentHfState;
                info.int_data = success ? (UInt32)1 : 0;
                raise_HandsfreeEventCb(info);

                if (reconnectAfterInquiry)
                {
                    System.Threading.Thread.Sleep(500);
                    instance.Connect(true);
                    reconnectAfterInquiry = false;
                }
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        #endregion

        #region --------------------- CALLBACK EVENT PUBLISHER [ raise_HandsfreeEventCb() ] ---------------
        /// <summary>
        /// Synchronized static accessors lock on the type, so additions and removals are
        /// serialized. The raise method reads the field without that lock.
        /// </summary>
        protected static event PhoneEventHandler HandsfreeEventCb
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add { handsfreeEventCb += value; }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove { handsfreeEventCb -= value; }
        }

        /// <summary>
        /// With no subscribers nothing runs. Otherwise each handler is called in order on the
        /// current thread.
        /// </summary>
        protected static void raise_HandsfreeEventCb(PhoneInfo i1)
        {
            if (handsfreeEventCb != null) handsfreeEventCb(i1);
        }
        #endregion

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #region ------------------------------ NESTED CLASSES -------------------------------------------

        /// <summary>
        /// The constructor writes a static field and Run is static so it fits ThreadStart. Run
        /// therefore dials the number from the most recently constructed DialTask: if two tasks are
        /// built before either runs, both dial the second number.
        /// </summary>
        private class DialTask
        {
            static string number;

            public DialTask(string s)
            {
                number = s;
            }

            public static void Run() { DialNumber(number); }
        }


        /// <summary>
        /// Static entry point for the signal and battery poll thread that AtPollSignalBattery
        /// starts.
        /// </summary>
        private class PollTask
        {
            public PollTask() { }
            public static void Run() { PollSignalBattery(); }
        }

        /// <summary>
        /// Same static-field pattern as DialTask, so Run closes the handle from the latest
        /// CloseTask constructed.
        /// </summary>
        private class CloseTask
        {
            static uint handle;

            public CloseTask(uint connectionHandle)
            {
                handle = connectionHandle;
            }

            public static void Run() { BluetoothEngine.CloseConnection(handle); }
        }
        #endregion
    }
}

namespace Tracking
{
	internal class TrackingState
	{
		#region ------------------ PRIVATE/PROTECTED DATA MEMBERS -------------------------
		public static LogHandler Logger;

		private static uint trackedHandle;
		private static uint trackedCount;
		private static bool tracking;
		private static bool trackingDone;
		#endregion
	}
}
#endregion

#region --------------- PUBLIC CALLBACK EVENT DELEGATE [ Note: LogHandler, PhonebookModHandler ] -
namespace BSDNETI
{
    /// <summary>
    /// The numeric values are what event handlers receive. For BT_HF_EVENT_BOND_RESULT, int_data is
    /// 1 for success and 0 for failure, as set by HFRE_Bond_Event.
    /// </summary>
    public enum PhoneEvent
    {
        BT_HF_EVENT_CONNECT_ERROR = 12,
        BT_HF_EVENT_BLUETOOTH_RESET = 11,
        BT_HF_EVENT_AUDIO_STATE_CHANGE = 10,
        BT_HF_EVENT_BOND_RESULT = 9,
        BT_HF_EVENT_PINCODE_REQUEST = 8,
        BT_HF_EVENT_INQUIRY_CMPT = 7,
        BT_HF_EVENT_DEVICE_FOUND = 6,
        BT_HF_EVENT_BATTERY_STATUS = 5,
        BT_HF_EVENT_SIGNAL_STATUS = 4,
        BT_HF_EVENT_CALL_WAITING = 3,
        BT_HF_EVENT_CALLER_ID = 2,
        BT_HF_EVENT_RING = 1,
        BT_HF_EVENT_STATE_CHANGE = 0
    }

    /// <summary>
    /// The numeric order is relied on. Every value from STANDBY (3) upward is treated as connected,
    /// and everything below it is not.
    /// </summary>
    public enum PhoneState
    {

        BT_HF_STATE_ACTIVE_CALLS_3WAY = 10,
        BT_HF_STATE_ACTIVE_CALLS_LINE2 = 9,
        BT_HF_STATE_ACTIVE_CALLS_LINE1 = 8,
        BT_HF_STATE_ACTIVE_CALL = 7,
        BT_HF_STATE_INCOMING_CALL = 6,
        BT_HF_STATE_DIALING = 5,
        BT_HF_STATE_NO_SERVICE = 4,
        BT_HF_STATE_STANDBY = 3,
        BT_HF_STATE_CONNECTING = 2,
        BT_HF_STATE_NOT_CONNECTED = 1,
        BT_HF_STATE_DISABLED = 0
    }

    public enum MultiCall
    {
        BT_HF_MULTICALL_CONNECTCALLS = 0x800F,
        BT_HF_MULTICALL_ADDHELD = 0x800E,
        BT_HF_MULTICALL_SWAP_ACTIVE_HELD = 0x800D,
        BT_HF_MULTICALL_RELEASEACTIVE_ACCEPTHELD = 0x800C,
        BT_HF_MULTICALL_RELEASEHELD = 0x800B
    }

    public delegate void PhoneEventHandler(PhoneInfo p0);

    /// <summary>
    /// One event payload. int_exdata is 0 unless the five-argument UpdateHfState supplies it, and
    /// str_data is null in the state notifications sent by Bluetooth.NotifyCurrentState.
    /// </summary>
    public class PhoneInfo
    {
        public PhoneState hf_state;
        public PhoneEvent hf_event;
        public String str_data;
        public UInt32 int_data;
        public UInt32 int_exdata;
    }

    public delegate void PhonebookModHandler();

}

namespace Sessions
{
    internal class SessionRegistry
    {
        #region ------------------ PRIVATE/PROTECTED DATA MEMBERS -------------------------
        public static LogHandler LogCallback;
        public static System.Collections.Hashtable sessions;
        static private bool initialized;
        #endregion
    }
}

namespace DeviceNames
{
    /// <summary>
    /// Holds only the most recent name. HFRE_Bond_Event overwrites it on each successful bond.
    /// </summary>
    class DeviceNameCache
    {
        static string cachedName;

        public static void SetName(string s) { cachedName = s; }
    }
}

namespace Transfers
{ unsafe delegate void RawDataHandler(uint a1, ushort a2, byte* a3); }
#endregion

#region ------------------- PB Class ---------------------------
namespace BSDNETI
{
    public partial class PB
    {
		/// <summary>
		/// Starts as an empty array rather than null, so readers can iterate even if ReadContacts
		/// finds nothing.
		/// </summary>
		public Contact[] Contacts;

		private static PhonebookModHandler pbEventHandler;
        protected static LogHandler PbLogEvent;

        //Public Functions
		#region Construction
		public PB(LogHandler s, PhonebookModHandler PbHndlr)
        {
            // Both handlers are static, so constructing a second PB replaces the log and change
            // handlers for all instances.
            PbLogEvent = s;
			pbEventHandler = PbHndlr;
            Contacts = new Contact[0];
			ReadContacts();
        }
		#endregion

		#region Refresh
		/// <summary>
		/// Re-runs the same ReadContacts path that the constructor uses.
		/// </summary>
		public void Refresh()
        {
            ReadContacts();
        }
		#endregion

        #region properties: "Phonebook.Folder"
        public static string Folder
        {
            get { return GetFolder(); }
        }
		#endregion

        #region API's for internal use
		/// <summary>
		/// Treats the buffer as a 65536-byte data area followed by an Int32 count of held bytes,
		/// and drops count bytes from the front. If count is at least the held count, the area is
		/// emptied. Otherwise the rest is shifted down and the count reduced. Example: 10 held,
		/// count 4: bytes 4 to 9 move to 0 to 5, held becomes 6, and data[6] is set to 0.
		/// </summary>
		private static unsafe void ConsumeBuffer(PhonebookBuffer* buffer, uint count)
		{
			try
			{
				byte* data = (byte*)buffer;
				Int32* held = (Int32*)(data + 65536);
				uint length;

				length = (uint)*held;
				if (count >= length) *held = 0;
				else
				{
					Module1.memmove(data, data + count, (length - count));
					*held -= (Int32)count;
				}
				*(data + *held) = 0;
			}
			catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
		}
		#endregion

		#region --------------------------- Event/Delegate Mechanism ---------------------------------
		/// <summary>
		/// Same type-locked accessor pattern as HF.HandsfreeEventCb, guarding the handler set by
		/// the constructor.
		/// </summary>
		protected static event PhonebookModHandler PbEvent
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { pbEventHandler += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { pbEventHandler -= value; }
		}

		protected static void raise_PbEvent()
		{
			if (pbEventHandler != null) pbEventHandler();
		}
		#endregion

		#region Dispose
		public void Dispose()
		{
			System.GC.SuppressFinalize(this);
		}
		#endregion
	}
}
#endregion

#region ------------------- Bluetooth class -------------------------------------
namespace BSDNETI
{
    /// <summary>
    /// Static facade, so the process has a single set of components and one subscriber list per
    /// event.
    /// </summary>
    public class Bluetooth
    { 
		#region -------------------------- Class Members -------------------------------------
		#region Components
		public static GAPI General;
		public static HF Phone;
		public static PB Phonebook;
		#endregion

		#region State
		private static LogHandler logEvent;
		private static PhoneEventHandler phoneEvent;
		private static PhonebookModHandler phonebookEvent;

		private static bool initialized;
		private static bool started;
		private static bool shuttingDown;
		private static bool resetting;

		private static System.Threading.Mutex mutex;   

		private static BluetoothInitParams initParams;
		#endregion

		#region properties: IsInitialized(), IsResetting, IsShuttingDown, IsActivated
		/// <summary>
		/// Returns true if the Bluetooth Stack has been Initialized using Initialize()
		/// </summary>
		public static bool IsInitialized
		{
			get { return initialized; }
		}

		
		/// <summary>
		/// Returns true if Bluetooth is Resetting internally
		/// </summary>
		public static bool IsResetting
		{
			get { return resetting; }
		}

		/// <summary>
		/// Returns true if Bluetooth is Shutting Down internally
		/// </summary>
		public static bool IsShuttingDown
		{
			get { return shuttingDown; }
		}

		/// <summary>
		/// Returns true if the Bluetooth SDK has been Activated
		/// </summary>
		public static bool IsActivated
		{
			// True exactly when the native limit check returns 0.
			get { bool on = (Module1.Btsdk_Is5MBLimit() == 0) ? true : false; return on; }
		}
		#endregion
		#endregion

		#region --------------------------- Initialize -----------------------------------------
		/// <summary>
		/// Starts the stack, hands on the activation key, creates General, Phone and Phonebook and
		/// applies the device name and discovery mode; subscribers get the current state a second later.
		/// </summary>
		public static Int32 Initialize(BluetoothInitParams p)
		{
			// Returns INIT_FAILED or BS_NOT_INITIALIZED before any component is built, leaving
			// initialized false. An exception is logged and NONE is still returned. The result of
			// the activation call is not checked.
			Int32 ret = BTError.NONE;
			try
			{
				initParams = p;
				Flags.LogSettings.LogCallback = LogOutput;
				Flags.LogSettings.LoggingEnabled = true;
				// The native init must succeed before the readiness query is made.
				if (Module1.Btsdk_Init() != Module1.BTSDK_OK) return ret = BTError.INIT_FAILED;
				if (Module1.Btsdk_IsBluetoothReady() == 0) return ret = BTError.BS_NOT_INITIALIZED;
				if (!String.IsNullOrEmpty(p.ActivationKey)) Module1.Btsdk_ActivateSDK(p.ActivationKey);
				General = new GAPI();
				// Passing raise_PhoneEvent as HF's handler forwards every handsfree event to
				// Bluetooth.PhoneEvent subscribers. Phonebook changes reach PhonebookEvent the
				// same way.
				Phone = new HF(LogOutput, raise_PhoneEvent, p.AtPollSignalBattery);
				Phonebook = new PB(LogOutput, raise_PhonebookEvent);
				General.SetLocalDevName(p.DevName);
				General.SetConnectability(p.DiscoverableAndPairable, p.DiscoverableAndPairable);
				initialized = true;
				// initialized is already true when the notifier thread starts, so the call returns
				// without waiting for the one-second delay.
				new System.Threading.Thread(new System.Threading.ThreadStart(NotifyCurrentState)).Start();
			}
			catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
			return ret;
		}
		#endregion

		#region --------------------------- Logging --------------------------------------------
		/// <summary>
		/// Also installed as Flags.LogSettings.LogCallback, so both paths feed LogEvent
		/// subscribers.
		/// </summary>
		protected static void LogOutput(String s)
		{
			raise_LogEvent(s);
		}
		#endregion

		#region ---------------- Current state notification -----------------
		/// <summary>
		/// The one-second sleep gives callers time to subscribe after Initialize returns. The event
		/// is raised directly, not through UpdateHfState, so it is sent even when the state has not
		/// changed. If Phone is null, the exception is logged.
		/// </summary>
		private static void NotifyCurrentState()
		{
			PhoneInfo info;
			try
			{
				System.Threading.Thread.Sleep(1000);
				info = new PhoneInfo();
				info.hf_event = BSDNETI.PhoneEvent.BT_HF_EVENT_STATE_CHANGE;
				info.hf_state = Phone.State;
				raise_PhoneEvent(info);
			}
			catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
		}
		#endregion

		#region ---------------------- Event & Delegate Mechanisms -------------------------------
		/// <summary>
		/// Logging Event Delegate
		/// </summary>
		public static event LogHandler LogEvent
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { logEvent += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { logEvent -= value; }
		}

		/// <summary>
		/// Handlers run on whichever thread produced the log text.
		/// </summary>
		protected static void raise_LogEvent(String i1)
		{ if (logEvent != null) logEvent(i1); }

		/// <summary>
		/// Bluetooth / HF Event Delegate
		/// </summary>
		public static event PhoneEventHandler PhoneEvent
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { phoneEvent += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { phoneEvent -= value; }
		}

		protected static void raise_PhoneEvent(PhoneInfo i1)
		{ if (phoneEvent != null) phoneEvent(i1); }

		/// <summary>
		/// Phonebook Modification Event
		/// </summary>
		public static event PhonebookModHandler PhonebookEvent
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add { phonebookEvent += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { phonebookEvent -= value; }
		}

		protected static void raise_PhonebookEvent()
		{ if (phonebookEvent != null) phonebookEvent(); }
		#endregion
	}
}
#endregion

#region Bond Removal
namespace BondRemoval
{
    /// <summary>
    /// Keeps its handle in an instance field, so each remover unpairs its own device.
    /// </summary>
    class BondRemover
    {
        private uint deviceHandle;

        public BondRemover(uint handle)
        {
            deviceHandle = handle;
        }
        public void Remove()
        {
            try
            {
                SdpSearch.SdpSearcher.UnpairDevice(deviceHandle);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
    }
}
#endregion

#region Device Disconnect
namespace Teardown
{
    /// <summary>
    /// The handle is static, so the static Disconnect acts on the handle from the last
    /// DeviceDisconnector constructed.
    /// </summary>
    class DeviceDisconnector
    {
        static uint deviceHandle;

        public DeviceDisconnector(uint handle)
        {
            deviceHandle = handle;
        }

        public static void Disconnect() { BluetoothEngine.DisconnectDevice(deviceHandle); }
    }
}
#endregion

#region Labels
namespace Labels
{
    class LabelEntry
    {
        public string Text;
    }
}
#endregion

#region Entries
namespace Records
{
    class RecordEntry
    {
        public string Text;
    }
}

namespace Messages
{
    class MessageEntry
    {
        public string Text;
    }
}

namespace Placeholders
{
    class Placeholder
    {
    }
}


#endregion


#region -------------------- CONTACT STRUCTURES -----------------
namespace BSDNETI
{
	/// <summary>
	/// Address Information Structure
	/// </summary>
	public class Address
	{
		public String Street;
		public String Street2;
		public String City;
		public String State;
		public String Zip;
		public String Country;
	}

	/// <summary>
	/// PhoneNumberInformation Structure
	/// </summary>
	public class PhoneNumber
	{
		public String Home;
		public String Work;
		public String Mobile;
		public String Other;
	}

	/// <summary>
	/// Contact Information Structure structure representing a Contact
	/// </summary>
	public class Contact
	{
		public String CFID;
		public String LUID;
		public String FirstName;
		public String LastName;
		public String Email;
		public String Company;

		public PhoneNumber PhoneNumbers;

		public Address HomeAddr;
		public Address BusAddr;
	}
}
#endregion

#region Native String Helpers
namespace NativeStrings
{
    internal partial class NativeStringHelper
    {
        /// <summary>
        /// Narrows each UTF-16 unit by keeping its low byte in the default unchecked context:
        /// 0x00E9 becomes 0xE9, and 0x4E2D becomes 0x2D. Copying stops at the first zero unit and
        /// then writes a terminator, so dest needs room for the source length plus one. Returns the
        /// start of dest.
        /// </summary>
        public static unsafe sbyte* CopyWideToAnsi(sbyte* dest, ushort* src)
        {
            sbyte* start = dest;
            try
            {
                while (*src != 0)
                {
                    *dest = (sbyte)*src;
                    dest++;
                    src++;
                }
                *dest = 0;
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
            return start;
        }

        /// <summary>
        /// Widens each byte as unsigned, so bytes 0x80 to 0xFF become 0x0080 to 0x00FF. The
        /// destination needs room for the source length plus a terminator.
        /// </summary>
        public static unsafe ushort* CopyAnsiToWide(ushort* dest, sbyte* src)
        {
            ushort* start = dest;
            try
            {
                while (*src != 0)
                {
                    *dest = (ushort)(byte)*src;
                    dest++;
                    src++;
                }
                *dest = 0;
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
            return start;
        }

        /// <summary>
        /// A null string gives a null pointer. Otherwise the memory comes from the unmanaged heap
        /// and must be released with FreeAnsi. An exception is logged and also yields null.
        /// </summary>
        public static unsafe sbyte* AllocAnsi(string s)
        {
            try
            {
                if (s == null) return null;
                return (sbyte*)Marshal.StringToHGlobalAnsi(s).ToPointer();
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Produces a terminated UTF-16 copy on the unmanaged heap. Release it with FreeWide, and
        /// expect null for null input.
        /// </summary>
        public static unsafe ushort* AllocWide(string s)
        {
            try
            {
                if (s == null) return null;
                return (ushort*)Marshal.StringToHGlobalUni(s).ToPointer();
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Null is ignored, so results from AllocAnsi can be passed back without checking.
        /// </summary>
        public static unsafe void FreeAnsi(sbyte* s)
        {
            try
            {
                if (s == null) return;
                Marshal.FreeHGlobal(new IntPtr(s));
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
        }

        public static unsafe void FreeWide(ushort* s)
        {
            try
            {
                if (s == null) return;
                Marshal.FreeHGlobal(new IntPtr(s));
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
        }
    }
}
#endregion

#region Handsfree Service Query Delegate & Commonly Used Structure
/// <summary>
/// SdpInfo structure representing the accessible SDP services on a device
/// </summary>
public class SdpInfo
{
    /// <summary>
    /// Handle of the device whose services these flags describe.
    /// </summary>
    public UInt32 hDevHdl;

    public Boolean hf;
    public Boolean hs;

    public Boolean obex;

    public Boolean dun;

    public Boolean ser;

    public Boolean sync;

    public Boolean a2dpsrc;
    public Boolean a2dpsink;
}

/// <summary>
/// Receives search results through SdpSearcher.raise_SdpSearchCb.
/// </summary>
public delegate void ServiceSearchHandler(SdpInfo SdpData);
#endregion

#region SDP Search
namespace SdpSearch
{
    internal partial class SdpSearcher
    {
        protected static LogHandler LogSink;
        private static ServiceSearchHandler searchCallback;
        private static bool searching;

        /// <summary>
        /// Does nothing unless a search is flagged. Otherwise it clears LogSink and the flag, and
        /// leaves searchCallback registered.
        /// </summary>
        public static void ClearState()
        {
            try
            {
                if (!searching) return;
                LogSink = null;
                searching = false;
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        /// <summary>
        /// Both entry points call SearchServices with true. The background form passes no callback,
        /// so only handlers already on SdpSearch would see its results.
        /// </summary>
        public static int StartSearch(UInt32 hDevHdl, ServiceSearchHandler CalleeMethod)
        {
            return SearchServices(hDevHdl, CalleeMethod, true);
        }
        /// <summary>
        /// Search SDP for services on hDevHdl
        /// </summary>
        public static int StartBackgroundSearch(UInt32 hDevHdl)
        {
            return SearchServices(hDevHdl, null, true);
        }

        protected static event ServiceSearchHandler SdpSearch
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add { searchCallback += value; }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove { searchCallback -= value; }
        }

        /// <summary>
        /// With no subscribers the results are dropped. Otherwise handlers run on the calling
        /// thread.
        /// </summary>
        protected static void raise_SdpSearchCb(SdpInfo info)
        {
            if (searchCallback != null) searchCallback(info);
        }
    }
}
#endregion
