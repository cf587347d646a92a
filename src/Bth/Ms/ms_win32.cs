/*
 * Declares two sequential-layout structs for native interop: a pointer to a socket address paired
 * with its byte length, and a time value made of eight 16-bit fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Zentevik.LanmeBex.DataSDK.Bth.Ms {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SOCK_ADDRESS {
        public IntPtr lpSockaddr;
        public int iSockaddrLength;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SYSTEMTIME {
#pragma warning disable 169 // The field 'SYSTEMTIME.XXX' is never used.
        /// <summary>
        /// Field order and 16-bit width fix the native layout, so none may be reordered or retyped.
        /// </summary>
        short wYear;
        short wMonth;
        short wDayOfWeek;
        short wDay;
        short wHour;
        short wMinute;
        short wSecond;
        short wMilliseconds;
#pragma warning restore 169
    }
}
