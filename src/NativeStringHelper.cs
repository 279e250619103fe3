using System;
using System.Runtime.InteropServices;

#region Native String Helpers: conversion and error hand-off
namespace NativeStrings
{
    internal partial class NativeStringHelper
    {
        /// <summary>
        /// Native ANSI string to managed string; null for a null pointer.
        /// </summary>
        public static unsafe string AnsiToString(sbyte* s)
        {
            try
            {
                return Marshal.PtrToStringAnsi(new IntPtr(s));
            }
            catch (Exception e)
            {
                LogError(e.Message, e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Hands a caught error on to the log callback while logging is enabled.
        /// </summary>
        public static void LogError(string message, string stackTrace)
        {
            if (Flags.LogSettings.LoggingEnabled && (Flags.LogSettings.LogCallback != null))
                Flags.LogSettings.LogCallback(message + Environment.NewLine + stackTrace);
        }
    }
}
#endregion
