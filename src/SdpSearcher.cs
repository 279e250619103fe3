/*
 * Finds which services a remote device offers and reports them, and removes pairings.
 * SearchServices asks the stack for up to 32 service classes and sets one SdpInfo flag for each
 * known class found. It then raises the result with the caller's handler attached for that one
 * raise only. UnpairDevice maps the stack's answer to BTError.
 */
using BSDNETI;
using NativeStrings;
using System;

#region SDP Search: browse and unpair
namespace SdpSearch
{
    internal partial class SdpSearcher
    {
        /// <summary>
        /// Browses the device's services, fills an SdpInfo and raises it through SdpSearch. Both
        /// callers wait for the result, so the browse runs on the caller's thread.
        /// </summary>
        private static int SearchServices(UInt32 hDevHdl, ServiceSearchHandler CalleeMethod, bool wait)
        {
            int ret = BTError.OPERATION_FAILED;
            try
            {
                // Room for 32 classes; count goes in as the room and comes back as the number
                // filled.
                ushort[] classes = new ushort[32];
                int count = classes.Length;
                searching = true;
                if (Module1.Btsdk_BrowseRemoteServices(hDevHdl, classes, ref count) == Module1.BTSDK_OK)
                {
                    SdpInfo info = new SdpInfo();
                    info.hDevHdl = hDevHdl;
                    // Only the filled part is scanned, and unknown classes are ignored: 0x111F and
                    // 0x1105 set hf and obex.
                    foreach (ushort c in new ArraySegment<ushort>(classes, 0, count))
                    {
                        info.hf |= (c == Module1.HandsfreeAudioGateway);
                        info.hs |= (c == Module1.HeadsetAudioGateway);
                        info.obex |= (c == Module1.ObexObjectPush);
                        info.dun |= (c == Module1.DialupNetworking);
                        info.ser |= (c == Module1.SerialPort);
                        info.sync |= (c == Module1.IrMCSync);
                        info.a2dpsrc |= (c == Module1.AudioSource);
                        info.a2dpsink |= (c == Module1.AudioSink);
                    }
                    // The handler is subscribed for this raise only, so it receives just this
                    // result; any other subscribers receive it too.
                    if (CalleeMethod != null) SdpSearch += CalleeMethod;
                    raise_SdpSearchCb(info);
                    if (CalleeMethod != null) SdpSearch -= CalleeMethod;
                    ret = BTError.NONE;
                }
            }
            catch (Exception e)
            {
                NativeStringHelper.LogError(e.Message, e.StackTrace);
            }
            // If the browse fails, no SdpInfo is raised, so a caller waiting on its handler hears
            // nothing; ConnectOnce then keeps serviceFound false.
            searching = false;
            return ret;
        }

        /// <summary>
        /// Removes the pairing with the device from the stack.
        /// </summary>
        public static int UnpairDevice(UInt32 hDevHdl)
        {
            return Core.BluetoothEngine.StackResult(Module1.Btsdk_UnPairDevice(hDevHdl));
        }
    }
}
#endregion
