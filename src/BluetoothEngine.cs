/*
 * Wraps the stack's Module1 calls for the engine: each call returns BTError.NONE when the stack
 * answers BTSDK_OK and OPERATION_FAILED for any other code, and a caught exception is logged
 * rather than thrown. Device discovery registers InquiryResult and InquiryComplete with the stack,
 * then forwards each found device, and finally the completion, as an InquiryInfo to the handler
 * kept in InquiryCallback. Pairing results reach BondCallback as a success flag only.
 * FormatAddress turns six-byte addresses into colon-separated hex, and GetLocalAddress also keeps
 * that text in native memory for callers that need a pointer.
 */
using BSDNETI;
using NativeStrings;
using System;
using System.Text;

#region -------------------- BLUETOOTH ENGINE: STACK CALLS ------------------------------
namespace Core
{
    partial class BluetoothEngine
    {
        #region Stack results
        internal static int StackResult(int result)
        {
            // Every stack code collapses to one of two values: BTSDK_ER_NOT_PAIRED (4), for
            // example, becomes OPERATION_FAILED, so callers cannot tell stack errors apart.
            return (result == Module1.BTSDK_OK) ? BTError.NONE : BTError.OPERATION_FAILED;
        }

        /// <summary>
        /// A six-byte device address as "00:11:22:33:44:55".
        /// </summary>
        private static string FormatAddress(byte[] address)
        {
            // BitConverter gives "00-0A-3A-5C-7E-91" for those six bytes, and swapping the dashes
            // gives "00:0A:3A:5C:7E:91"; the byte order stays as the stack supplied it.
            return BitConverter.ToString(address).Replace('-', ':');
        }
        #endregion

        #region Local device
        public static int SetLocalName(string name)
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                // localName is set before the stack call, so it holds the new name even when the
                // stack rejects it.
                localName = name;
                ret = StackResult(Module1.Btsdk_SetLocalName(name));
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }

        public static int SetDiscoveryMode(bool pairable, bool discoverable)
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                // The device is always connectable; pairable but not discoverable gives 0x02 |
                // 0x04 = 0x06.
                ushort mode = Module1.BTSDK_CONNECTABLE;
                if (pairable) mode |= Module1.BTSDK_PAIRABLE;
                if (discoverable) mode |= Module1.BTSDK_GENERAL_DISCOVERABLE;
                ret = StackResult(Module1.Btsdk_SetDiscoveryMode(mode));
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }

        /// <summary>
        /// The local address as "00:11:22:33:44:55" in native ANSI memory that the engine keeps
        /// until the next call; null when the stack gives none.
        /// </summary>
        public static unsafe sbyte* GetLocalAddress()
        {
            sbyte* ret = null;
            try
            {
                byte[] address = new byte[6];
                // On a stack error null is returned, and the string from the last successful call
                // stays allocated.
                if (Module1.Btsdk_GetLocalDeviceAddress(address) != Module1.BTSDK_OK) return null;
                localAddress = FormatAddress(address);
                // The previous call's string is freed before a new one is made, so a pointer
                // returned earlier must not be used after calling again.
                NativeStringHelper.FreeAnsi((sbyte*)nativeHandle.ToPointer());
                ret = NativeStringHelper.AllocAnsi(localAddress);
                // nativeHandle keeps the new pointer so that the next call can free it.
                nativeHandle = new IntPtr(ret);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }
        #endregion

        #region Device discovery
        private static int StartInquiry(Modes.SearchMode mode, Inquiries.InquiryHandler handler)
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                // The handler is stored before discovery starts, because the stack may report
                // devices from another thread as soon as it is started.
                InquiryCallback = handler;
                Module1.Btsdk_RegisterInquiryResultCallback(InquiryResult);
                Module1.Btsdk_RegisterInquiryCompleteCallback(InquiryComplete);
                ret = StackResult(Module1.Btsdk_StartDeviceDiscovery());
                // inquiryActive is set only on a successful start; InquiryComplete and
                // CancelInquiry clear it.
                inquiryActive = (ret == BTError.NONE);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }

        public static int CancelInquiry()
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                ret = StackResult(Module1.Btsdk_StopDeviceDiscovery());
                // Cleared even when the stack reports a failure to stop.
                inquiryActive = false;
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }

        private static void InquiryResult(uint deviceHandle)
        {
            try
            {
                byte[] address = new byte[6];
                InquiryInfo info = new InquiryInfo();
                info.hDevHdl = deviceHandle;
                // The handle is always filled in; if the address lookup fails, bdaddr stays unset
                // but the device is still reported.
                if (Module1.Btsdk_GetRemoteDeviceAddress(deviceHandle, address) == Module1.BTSDK_OK)
                    info.bdaddr = FormatAddress(address);
                info.bdname = GetRemoteDeviceName(deviceHandle);
                if (InquiryCallback != null) InquiryCallback(info);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
        }

        private static void InquiryComplete()
        {
            try
            {
                inquiryActive = false;
                InquiryInfo info = new InquiryInfo();
                // Completion is signalled by an InquiryInfo that has only complete set and carries
                // no device data.
                info.complete = true;
                if (InquiryCallback != null) InquiryCallback(info);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
        }
        #endregion

        #region Remote devices and connections
        public static string GetRemoteDeviceName(uint deviceHandle)
        {
            // Room for 248 characters, the Bluetooth name limit; if the lookup fails or throws,
            // the empty string is returned.
            StringBuilder name = new StringBuilder(248);
            try
            {
                Module1.Btsdk_GetRemoteDeviceName(deviceHandle, name);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return name.ToString();
        }

        private static void PairingResult(uint deviceHandle, int result)
        {
            try
            {
                // Only success or failure reaches BondCallback; a refusal code such as
                // BTSDK_ER_PAIRING_REFUSED is reduced to false.
                if (BondCallback != null) BondCallback(deviceHandle, result == Module1.BTSDK_OK);
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
        }

        public static int CloseConnection(uint connectionHandle)
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                // Closes one connection by its connection handle, whereas DisconnectDevice below
                // drops every connection to a device by its device handle.
                ret = StackResult(Module1.Btsdk_Disconnect(connectionHandle));
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }

        public static int DisconnectDevice(uint deviceHandle)
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                ret = StackResult(Module1.Btsdk_DisconnectDevice(deviceHandle));
            }
            catch (Exception e) { NativeStringHelper.LogError(e.Message, e.StackTrace); }
            return ret;
        }
        #endregion
    }
}
#endregion
