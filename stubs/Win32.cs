// Stand-in for the Win32 API calls of VOWin32APILibrary that the module reaches: the library loader,
// on NativeLibrary, and the registry, kept as folders (keys) and files (REG_SZ values) under the
// folder that the environment variable REGISTRY_ROOT names.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace VOWin32APILibrary
{
    public static unsafe class Functions
    {
        private const int ERROR_SUCCESS = 0, ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_MORE_DATA = 234;
        private const uint REG_SZ = 1;

        // The open keys by handle, as paths below REGISTRY_ROOT; the predefined key is always open.
        private static readonly ConcurrentDictionary<IntPtr, string> aKeys = new ConcurrentDictionary<IntPtr, string>
        {
            [(IntPtr)unchecked((int)0x80000002)] = "HKEY_LOCAL_MACHINE",
        };
        private static long nLastKey;

        /// <summary>Looks for the library beside the application first, then by name.</summary>
        public static void* LoadLibraryW(string lpLibFileName)
        {
            string cBeside = Path.Combine(AppContext.BaseDirectory, lpLibFileName);
            IntPtr hModule;
            NativeLibrary.TryLoad(File.Exists(cBeside) ? cBeside : lpLibFileName, out hModule);
            return (void*)hModule;
        }

        public static bool FreeLibrary(void* hLibModule)
        {
            NativeLibrary.Free((IntPtr)hLibModule);
            return true;
        }

        public static void* GetProcAddress(void* hModule, string lpProcName)
        {
            IntPtr pProc;
            NativeLibrary.TryGetExport((IntPtr)hModule, lpProcName, out pProc);
            return (void*)pProc;
        }

        public static int RegOpenKeyExW(void* hKey, string lpSubKey, uint ulOptions, uint samDesired, out void* phkResult)
        {
            string cRoot = Environment.GetEnvironmentVariable("REGISTRY_ROOT"), cKey;
            phkResult = null;
            if (!aKeys.TryGetValue((IntPtr)hKey, out cKey))
            {
                return ERROR_INVALID_HANDLE;
            }
            cKey = Path.Combine(cKey, lpSubKey.Replace('\\', '/'));
            if (string.IsNullOrEmpty(cRoot) || !Directory.Exists(Path.Combine(cRoot, cKey)))
            {
                return ERROR_FILE_NOT_FOUND;
            }
            IntPtr hNewKey = (IntPtr)Interlocked.Increment(ref nLastKey);
            aKeys[hNewKey] = cKey;
            phkResult = (void*)hNewKey;
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Gives a REG_SZ value as UTF-16 with its terminating zero; with no data buffer, or one
        /// too small, only the size.
        /// </summary>
        public static int RegQueryValueExW(void* hKey, string lpValueName, uint* lpReserved, uint* lpType, byte* lpData, uint* lpcbData)
        {
            string cKey, cFile;
            if (!aKeys.TryGetValue((IntPtr)hKey, out cKey))
            {
                return ERROR_INVALID_HANDLE;
            }
            cFile = Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT") ?? "", cKey, lpValueName);
            if (!File.Exists(cFile))
            {
                return ERROR_FILE_NOT_FOUND;
            }
            string cValue = File.ReadAllText(cFile);
            cValue = cValue.EndsWith("\r\n") ? cValue[..^2] : cValue.EndsWith("\n") ? cValue[..^1] : cValue;
            uint nSize = (uint)(cValue.Length + 1) * 2, nBuffer = lpcbData != null ? *lpcbData : 0;
            if (lpType != null)
            {
                *lpType = REG_SZ;
            }
            if (lpcbData != null)
            {
                *lpcbData = nSize;
            }
            if (lpData == null)
            {
                return ERROR_SUCCESS;
            }
            if (nBuffer < nSize)
            {
                return ERROR_MORE_DATA;
            }
            fixed (char* pValue = cValue)
            {
                Buffer.MemoryCopy(pValue, lpData, nBuffer, nSize);
            }
            return ERROR_SUCCESS;
        }

        public static int RegCloseKey(void* hKey)
        {
            string cKey;
            return (long)hKey > 0 && aKeys.TryRemove((IntPtr)hKey, out cKey) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
        }
    }
}
