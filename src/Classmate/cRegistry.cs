using System;
using System.Text;
using XSharp;

namespace Classmate
{
    /// <summary>Reads values from the Windows registry.</summary>
    public class cRegistry
    {
        private const uint REG_SZ = 1;

        /// <summary>Opens a subkey; on failure pKey is null.</summary>
        public virtual unsafe bool OpenKey(int hKey, string cSubKey, uint nAccess, out void* pKey)
        {
            return VOWin32APILibrary.Functions.RegOpenKeyExW((void*)hKey, cSubKey, 0, nAccess, out pKey) == 0;
        }

        /// <summary>The string of a REG_SZ value; NIL when there is no such value.</summary>
        public virtual unsafe __Usual GetValue(void* pKey, string cValueName)
        {
            uint nType, nSize = 0;

            // First the size, then the data.
            if (VOWin32APILibrary.Functions.RegQueryValueExW(pKey, cValueName, null, &nType, null, &nSize) != 0 || nType != REG_SZ)
            {
                return __Usual._NIL;
            }
            byte[] aData = new byte[nSize];
            fixed (byte* pData = aData)
            {
                if (VOWin32APILibrary.Functions.RegQueryValueExW(pKey, cValueName, null, &nType, pData, &nSize) != 0)
                {
                    return __Usual._NIL;
                }
            }
            return Encoding.Unicode.GetString(aData, 0, (int)nSize).TrimEnd('\0');
        }

        /// <summary>Closes a key; a key that did not open is left alone.</summary>
        public virtual unsafe void CloseKey(void* pKey)
        {
            VOWin32APILibrary.Functions.RegCloseKey(pKey);
        }
    }
}
