using System;

namespace Classmate_Function
{
    public static class Functions
    {
        /// <summary>The address of an exported function; null when the module does not export it.</summary>
        public static unsafe void* cmGetProcAddress(void* hModule, string cProcName)
        {
            return VOWin32APILibrary.Functions.GetProcAddress(hModule, cProcName);
        }

        /// <summary>Reports that a memory block could not be allocated.</summary>
        public static void ThrowOutOfMemoryError(string cSubsystem)
        {
            throw new OutOfMemoryException(cSubsystem + ": out of memory");
        }
    }
}
