/*
 * Runs the hands-free side of a phone connection. Setup registers for bond results and moves a
 * disabled state to not connected. ConnectDevice either tries once or starts a thread that
 * retries; each attempt browses the device's services, needs a hands-free audio gateway, connects,
 * and reads the missed, received and dialled lists over AT commands. Dial checks the number and
 * hands it to a worker thread that sends ATD, while PollSignalBattery keeps reading AT+CIND? and
 * reports changes. Every state change goes out through UpdateHfState, and connectionHandle, the
 * level fields and the polling flags are static, shared by these threads.
 */
using Core;
using NativeStrings;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

#region -------------------- HANDSFREE: CONNECTION, DIAL, POLL ----------------
namespace BSDNETI
{
    public partial class HF
    {
        /// <summary>
        /// Milliseconds between two AT+CIND? polls.
        /// </summary>
        private const int SignalPollInterval = 500;

        #region Setup
        private void Setup(LogHandler log)
        {
            try
            {
                logHandler = log;
                // instance lets the static poll loop reach IsConnected, so Setup must have run
                // before polling starts.
                instance = this;
                BluetoothEngine.SetBondCallback(new Callbacks.BondResultCallback(HFRE_Bond_Event));
                ready = (Module1.Btsdk_IsSDKInitialized() != 0) && (Module1.Btsdk_IsBluetoothReady() != 0);
                // Only a disabled state is moved on, so a repeated Setup does not reset the state
                // of a connection that already stands.
                if (CurrentHfState == PhoneState.BT_HF_STATE_DISABLED)
                    UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_NOT_CONNECTED, 0, null);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }

        private static void Log(string s)
        {
            if (logHandler != null) logHandler(s);
        }
        #endregion

        #region Connect
        private Int32 ConnectDevice(UInt32 hDevHdl, bool poll)
        {
            Int32 ret = BTError.NONE;
            try
            {
                // The checks run in this order, so a zero handle reports INCORRECT_STATE even
                // while a connection stands.
                if (hDevHdl == 0) return ret = BTError.INCORRECT_STATE;
                if (IsConnected) return ret = BTError.DEVICE_ALREADY_CONNECTED;
                // Without poll the attempt runs on the caller's thread and its result is returned;
                // with poll, NONE comes back at once and the outcome is known only from state
                // events.
                if (!poll) return ret = ConnectOnce(hDevHdl);
                // Only one poll thread runs at a time; PollConnect clears the flag when it stops.
                if (pollConnectActive) return ret = BTError.ALREADY_POLLING_HFCONN;
                pollConnectActive = true;
                keepPolling = true;
                pendingHandle = hDevHdl;
                pollThread = new System.Threading.Thread(new System.Threading.ThreadStart(PollConnect));
                pollThread.Start();
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            return ret;
        }

        /// <summary>
        /// Retries the connection about once a second until it stands or CancelPollConnect clears
        /// keepPolling, which the wait notices within 50 ms.
        /// </summary>
        private void PollConnect()
        {
            try
            {
                // Each failed attempt raises CONNECT_ERROR and NOT_CONNECTED, so a long poll
                // reports that pair about once a second, after 20 sleeps of 50 ms each.
                while (keepPolling && (ConnectOnce(pendingHandle) != BTError.NONE))
                    for (int i = 0; (i < 20) && keepPolling; i++) System.Threading.Thread.Sleep(50);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            // Cleared outside the try, so it is also cleared after an exception and ConnectDevice
            // can start a new poll.
            pollConnectActive = false;
        }

        private Int32 ConnectOnce(UInt32 hDevHdl)
        {
            UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_CONNECTING, 0, null);
            // Reset before the search, because HFRE_Sdp_Event sets it during StartSearch; the next
            // line relies on the search having reported before StartSearch returns.
            serviceFound = false;
            SdpSearch.SdpSearcher.StartSearch(hDevHdl, new ServiceSearchHandler(HFRE_Sdp_Event));
            // Btsdk_Connect is tried only when the service was found; any failure reports
            // CONNECT_ERROR, then NOT_CONNECTED, before returning.
            if (!serviceFound || (Module1.Btsdk_Connect(hDevHdl, Module1.HandsfreeAudioGateway, out connectionHandle) != Module1.BTSDK_OK))
            {
                UpdateHfState(PhoneEvent.BT_HF_EVENT_CONNECT_ERROR, PhoneState.BT_HF_STATE_CONNECTING, 0, null);
                UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_NOT_CONNECTED, 0, null);
                return BTError.OPERATION_FAILED;
            }
            deviceName = BluetoothEngine.GetRemoteDeviceName(hDevHdl);
            UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_STANDBY, hDevHdl, deviceName);
            Log("Connected to " + deviceName);
            // The lists are read after STANDBY has been announced, so a listener reacting to
            // STANDBY may still see the previous connection's lists.
            MissedCalls = ReadCallList("MC");
            ReceivedCalls = ReadCallList("RC");
            DialedCalls = ReadCallList("DC");
            // A new connection reports its levels afresh, also to a poll still running from the last one.
            signalLevel = batteryLevel = serviceLevel = -1;
            // pollSignalBattery stays set across connections, so the poll is requested again for
            // the new one.
            if (pollSignalBattery) AtPollSignalBattery(true);
            return BTError.NONE;
        }

        private static void HFRE_Sdp_Event(SdpInfo info)
        {
            sdpInfo = info;
            // Only the hands-free audio gateway counts; a device offering just a headset gateway
            // leaves serviceFound false.
            serviceFound = info.hf;
        }

        /// <summary>
        /// The numbers in one of the phone's call lists: "MC" missed, "RC" received, "DC" dialled.
        /// </summary>
        private static string[] ReadCallList(string storage)
        {
            List<string> numbers = new List<string>();
            // AT+CPBS selects the list; AT+CPBR=? answers something like "+CPBR: (1-2),40,16",
            // giving the range 1 to 2, which is then read in one AT+CPBR=1,2.
            SendAtCommand("AT+CPBS=\"" + storage + "\"");
            Match range = Regex.Match(SendAtCommand("AT+CPBR=?"), @"\((\d+)-(\d+)\)");
            if (range.Success)
            {
                string entries = SendAtCommand("AT+CPBR=" + range.Groups[1].Value + "," + range.Groups[2].Value);
                // Only the quoted number of each entry is kept: +CPBR: 1,"5550102",129 gives
                // 5550102. If no range comes back, for example because the storage was answered
                // with ERROR, the list is empty.
                foreach (Match m in Regex.Matches(entries, "\\+CPBR: \\d+,\"([^\"]*)\"")) numbers.Add(m.Groups[1].Value);
            }
            return numbers.ToArray();
        }

        /// <summary>
        /// Sends an AT command on the connection; the phone's reply, empty when it could not be sent.
        /// </summary>
        private static string SendAtCommand(string command)
        {
            StringBuilder reply = new StringBuilder(4096);
            // A failed send returns the empty string, so callers see no match instead of an error.
            if (Module1.Btsdk_SendATCommand(connectionHandle, command, reply) != Module1.BTSDK_OK) return "";
            return reply.ToString();
        }
        #endregion

        #region Disconnect
        /// <summary>
        /// Disconnect from the device; with removeBond also remove the pairing
        /// </summary>
        public Int32 Disconnect(bool removeBond)
        {
            Int32 ret = BTError.NONE;
            try
            {
                // The connection is closed on its own thread while the device is disconnected on
                // this one; Disconnect does not wait for the close.
                new CloseTask(connectionHandle);
                new System.Threading.Thread(new System.Threading.ThreadStart(CloseTask.Run)).Start();
                new Teardown.DeviceDisconnector(deviceHandle);
                Teardown.DeviceDisconnector.Disconnect();
                // Without removeBond, deviceHandle is kept for a later connection.
                if (removeBond)
                {
                    new BondRemoval.BondRemover(deviceHandle).Remove();
                    deviceHandle = 0;
                }
                // NOT_CONNECTED is reported whatever the stack answered; ret becomes
                // OPERATION_FAILED only when an exception reaches the catch.
                UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_NOT_CONNECTED, 0, null);
                Log(removeBond ? "Disconnected and removed the pairing" : "Disconnected");
            }
            catch (Exception e)
            {
                ret = BTError.OPERATION_FAILED;
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            return ret;
        }
        #endregion

        #region Inquiry
        protected static void HFRE_Inquiry_Event(InquiryInfo i1)
        {
            try
            {
                // The completion InquiryInfo has complete set; any other one is a found device,
                // whose handle and name travel in the event while the state stays as it is.
                if (i1.complete)
                {
                    inquiryActive = false;
                    UpdateHfState(PhoneEvent.BT_HF_EVENT_INQUIRY_CMPT, CurrentHfState, 0, null);
                }
                else UpdateHfState(PhoneEvent.BT_HF_EVENT_DEVICE_FOUND, CurrentHfState, i1.hDevHdl, i1.bdname);
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        #endregion

        #region Dial
        /// <summary>
        /// Dials a number of digits, '+', '*' and '#' on the connected phone
        /// </summary>
        public Int32 Dial(string number)
        {
            Int32 ret = BTError.NONE;
            try
            {
                // The format is checked before the connection: "555-0101" fails on the dash even
                // while disconnected, whereas "+15550104" passes.
                if (String.IsNullOrEmpty(number) || !Regex.IsMatch(number, @"^[0-9+*#]+$")) return ret = BTError.INVALID_PHONE_NUMBER;
                if (!IsConnected) return ret = BTError.INCORRECT_STATE;
                // Dial returns once the thread is started; success shows only as the DIALING state
                // event raised by DialNumber.
                new DialTask(number);
                new System.Threading.Thread(new System.Threading.ThreadStart(DialTask.Run)).Start();
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            return ret;
        }

        private static void DialNumber(string number)
        {
            try
            {
                // Only a reply ending in OK counts; on ERROR or a failed send nothing is recorded,
                // reported or logged.
                if (SendAtCommand("ATD" + number + ";").EndsWith("OK"))
                {
                    lastNumber = number;
                    UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_DIALING, 0, number);
                    Log("Dialled " + number);
                }
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
        }
        #endregion

        #region Signal and battery poll
        /// <summary>
        /// Reads service, signal and battery from AT+CIND? (service, call, callsetup, callheld,
        /// signal, roam, battchg) and reports each change until polling is switched off or the
        /// connection ends.
        /// </summary>
        private static void PollSignalBattery()
        {
            try
            {
                // Set for the whole loop and cleared outside the try, so it is false again even
                // after an exception.
                signalPollRunning = true;
                // Both conditions are checked only between polls, so the loop can take up to
                // SignalPollInterval to stop.
                while (pollSignalBattery && instance.IsConnected)
                {
                    // The pattern takes fields 1, 5 and 7: "+CIND: 1,0,0,0,4,0,3" gives service 1,
                    // signal 4 and battery 3. A reply that does not match is skipped until the
                    // next poll.
                    Match m = Regex.Match(SendAtCommand("AT+CIND?"), @"\+CIND: (\d+),\d+,\d+,\d+,(\d+),\d+,(\d+)");
                    if (m.Success)
                    {
                        int service = Int32.Parse(m.Groups[1].Value);
                        int signal = Int32.Parse(m.Groups[2].Value);
                        int battery = Int32.Parse(m.Groups[3].Value);
                        // Only changes are reported; because ConnectOnce sets the levels to -1,
                        // the first reading on a new connection reports both.
                        if (signal != signalLevel)
                        {
                            signalLevel = signal;
                            UpdateHfState(PhoneEvent.BT_HF_EVENT_SIGNAL_STATUS, CurrentHfState, (UInt32)signal, null);
                        }
                        if (battery != batteryLevel)
                        {
                            batteryLevel = battery;
                            UpdateHfState(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS, CurrentHfState, (UInt32)battery, null);
                        }
                        serviceLevel = service;
                        // Service 0 moves STANDBY to NO_SERVICE and a nonzero value moves it back;
                        // other states such as DIALING are left alone.
                        if ((service == 0) && (CurrentHfState == PhoneState.BT_HF_STATE_STANDBY))
                            UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_NO_SERVICE, 0, null);
                        else if ((service != 0) && (CurrentHfState == PhoneState.BT_HF_STATE_NO_SERVICE))
                            UpdateHfState(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_STANDBY, 0, null);
                    }
                    System.Threading.Thread.Sleep(SignalPollInterval);
                }
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            signalPollRunning = false;
        }
        #endregion
    }
}
#endregion
