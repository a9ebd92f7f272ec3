using System;
using System.Runtime.InteropServices;

namespace NeoBuilder
{
    // Routines of the native library libMAMEPostProcessings (MAMEPostProcessings.cpp)
    public static class MAMEPostProcessings
    {
        // Throws DllNotFoundException when the library or its runtime can't load
        [DllImport("MAMEPostProcessings", CallingConvention = CallingConvention.Cdecl)]
        public static extern void check_runtime_installed();
    }
}
