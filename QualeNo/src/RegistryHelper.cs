/*
 * Reads, writes and deletes registry values under HKEY_LOCAL_MACHINE, HKEY_USERS and
 * HKEY_CLASSES_ROOT. Each public method fixes the hive, and for writes the value kind, then passes
 * the call to one private worker. The worker opens the base key in the 64-bit view on a 64-bit OS,
 * acts on the subkey, and disposes every key it opened. Workers catch exceptions and log the
 * message and the stack trace instead of throwing. When a key or value is missing, or a read
 * fails, string getters return an empty string and DWORD getters return -1.
 */
using System;
using Microsoft.Win32;

namespace QualeNo
{
    public class RegistryHelper
    {
        #region Local Machine

        // HKEY_LOCAL_MACHINE의 값 얻기
        public static string GetLocalMachineString(string subkey, string valueName)
        {
            // Any stored kind is converted to text, so a DWORD of 1 reads as "1". A missing key or
            // value leaves the empty string.
            string result = string.Empty;

            object o = GetValue(RegistryHive.LocalMachine, subkey, valueName);
            if (o != null)
            {
                result = Convert.ToString(o);
            }

            return result;
        }

        // HKEY_LOCAL_MACHINE에 값 설정하기
        public static void SetLocalMachineString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.LocalMachine, subkey, valueName, value, RegistryValueKind.String);
        }

        // HKEY_LOCAL_MACHINE의 값 DWORD 형식 얻기
        public static int GetLocalMachineDWord(string subkey, string valueName)
        {
            // -1 marks "not found", so a stored -1, or a DWORD of 0xFFFFFFFF, which .NET returns
            // as -1, cannot be told apart from a missing value.
            int result = -1;

            object o = GetValue(RegistryHive.LocalMachine, subkey, valueName);
            if (o != null)
            {
                result = Convert.ToInt32(o);
            }

            return result;
        }

        // HKEY_LOCAL_MACHINE에 값 DWORD 형식으로 설정하기
        public static void SetLocalMachineDWord(string subkey, string valueName, int value)
        {
            // The CreateSubKey call in SetValue creates any missing keys on the path before
            // writing.
            SetValue(RegistryHive.LocalMachine, subkey, valueName, value, RegistryValueKind.DWord);
        }

        // HKEY_LOCAL_MACHINE의 subkey 삭제하기
        public static void DeleteLocalMachineSubkey(string subkey)
        {
            // Deleting a subkey that still has child keys, or one that does not exist, throws
            // inside DeleteSubKey and is only logged.
            DeleteSubKey(RegistryHive.LocalMachine, subkey);
        }

        // HKEY_LOCAL_MACHINE의 subkey의 value 삭제하기
        public static void DeleteLocalMachineValue(string subkey, string valueName)
        {
            // A missing value is logged as an error, while a missing subkey is skipped without
            // logging.
            DeleteValue(RegistryHive.LocalMachine, subkey, valueName);
        }

        #endregion

        #region User

        // HKEY_USER의 문자열값 얻기
        public static string GetUserString(string subkey, string valueName)
        {
            string result = string.Empty;

            // The subkey path is relative to HKEY_USERS itself, so it must begin with the name of
            // a loaded user key.
            object o = GetValue(RegistryHive.Users, subkey, valueName);
            if (o != null)
            {
                result = Convert.ToString(o);
            }

            return result;
        }

        // HKEY_USER에 값 설정하기
        public static void SetUserString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.Users, subkey, valueName, value, RegistryValueKind.String);
        }

        // HKEY_USER의 DWORD값 얻기
        public static int GetUserDWord(string subkey, string valueName)
        {
            int result = -1;

            object o = GetValue(RegistryHive.Users, subkey, valueName);
            if (o != null)
            {
                result = Convert.ToInt32(o);
            }

            return result;
        }

        // HKEY_USER에 값 DWORD 형식으로 설정하기
        public static void SetUserDWord(string subkey, string valueName, int value)
        {
            SetValue(RegistryHive.Users, subkey, valueName, value, RegistryValueKind.DWord);
        }

        #endregion

        #region Classes

        // HKEY_CLASSES_ROOT의 문자열값 얻기
        public static string GetClassString(string subkey, string valueName)
        {
            string result = string.Empty;

            object o = GetValue(RegistryHive.ClassesRoot, subkey, valueName);
            if (o != null)
            {
                result = Convert.ToString(o);
            }

            return result;
        }

        // HKEY_CLASSES_ROOT에 문자열 설정하기
        public static void SetClassString(string subkey, string valueName, string value)
        {
            SetValue(RegistryHive.ClassesRoot, subkey, valueName, value, RegistryValueKind.String);
        }

        #endregion

        // 레지스트리 접근위해 RegistryKey 얻기
        private static RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey key;

            // The 64-bit view is chosen whenever the OS is 64-bit, so even a 32-bit process
            // reaches the native keys rather than the redirected 32-bit ones.
            if (Environment.Is64BitOperatingSystem)
            {
                key = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            }
            else
            {
                key = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
            }

            return key;
        }

        // 레지스트리 값 가져오기
        private static object GetValue(RegistryHive registryHive, string subKey, string valueName)
        {
            object o = null;

            try
            {
                // OpenSubKey opens the key read-only and returns null for a missing path, which
                // leaves o null.
                using (RegistryKey key = OpenView(registryHive))
                using (RegistryKey subkey = key.OpenSubKey(subKey))
                {
                    if (subkey != null)
                    {
                        o = subkey.GetValue(valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Each failure logs two lines through the string overload, so both carry the
                // prefix GetValue.
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }

            return o;
        }

        // 레지스트리 설정하기
        private static void SetValue(RegistryHive registryHive, string subKey, string valueName, object value, RegistryValueKind valueKind)
        {
            try
            {
                using (RegistryKey key = OpenView(registryHive))
                using (RegistryKey subkey = key.CreateSubKey(subKey))
                {
                    if (subkey != null)
                    {
                        subkey.SetValue(valueName, value, valueKind);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        // 지정된 주소의 레지스트리 서브키 삭제
        private static void DeleteSubKey(RegistryHive registryHive, string subkey)
        {
            try
            {
                using (RegistryKey key = OpenView(registryHive))
                {
                    // Only a subkey without child keys can be deleted this way.
                    key.DeleteSubKey(subkey);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }

        // 지정된 서브키의 지정된 값 삭제
        private static void DeleteValue(RegistryHive registryHive, string subkey, string valueName)
        {
            try
            {
                using (RegistryKey key = OpenView(registryHive))
                using (RegistryKey subKey = key.OpenSubKey(subkey, true))
                {
                    if (subKey != null)
                    {
                        // This throws when the value is absent, and the catch turns that into a
                        // log entry.
                        subKey.DeleteValue(valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.Message);
                LogManager.Instance.Write(ex.StackTrace);
            }
        }
    }
}
