using System;
using System.Runtime.InteropServices;

namespace Tachyon
{
    /// <summary>
    /// NVIDIA driver settings (the NVIDIA Control Panel's 3D settings) as DWORDs in the current
    /// global profile, through nvapi64.dll's driver settings (DRS) API. Every call opens a fresh
    /// session, loads the settings and closes it again, so a read always sees what the driver
    /// has stored. In sandbox mode a write is made in its session but never saved, so it is gone
    /// when the session closes.
    /// </summary>
    public static class NvDrs
    {
        // nvapi64.dll exports only nvapi_QueryInterface; every function is fetched by its id.
        const uint IdInitialize = 0x0150E828;
        const uint IdCreateSession = 0x0694D52E;
        const uint IdDestroySession = 0xDAD9CFF8;
        const uint IdLoadSettings = 0x375DBD6B;
        const uint IdSaveSettings = 0xFCBC7E14;
        const uint IdGetCurrentGlobalProfile = 0x617BFF9F;
        const uint IdGetSetting = 0x73BF8338;
        const uint IdSetSetting = 0x577DD202;
        const uint IdRestoreProfileDefaultSetting = 0x53F0381E;
        const uint IdDeleteProfileSetting = 0xE4A26362;
        const uint IdGetSettingNameFromId = 0xD61CBE6E;

        const int SettingNotFound = -160;   // NVAPI_SETTING_NOT_FOUND

        // NVDRS_SETTING_V1: 12320 bytes. The offsets are those of the public header.
        const int SettingSize = 12320;
        const uint SettingVersion = SettingSize | (1 << 16);
        const int OffId = 4100, OffType = 4104, OffCurrent = 8220;
        const int DwordType = 0;            // NVDRS_DWORD_TYPE

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr QueryInterface(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int InitializeFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateSessionFn(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionFn(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetProfileFn(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetSettingFn(IntPtr session, IntPtr profile, uint id, byte[] setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetSettingFn(IntPtr session, IntPtr profile, byte[] setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ProfileSettingFn(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int NameFn(uint id, byte[] name);

        static T Fn<T>(uint id) where T : class
        {
            IntPtr p = QueryInterface(id);
            if (p == IntPtr.Zero) throw new InvalidOperationException("The NVIDIA driver doesn't offer function 0x" + id.ToString("X8") + ".");
            return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
        }

        static bool? available;

        /// <summary>
        /// True when the NVIDIA driver library loads, initialises and opens a settings session.
        /// False on any PC without an NVIDIA driver, and off Windows. Worked out once.
        /// </summary>
        public static bool Available
        {
            get
            {
                if (available == null)
                {
                    try
                    {
                        if (Fn<InitializeFn>(IdInitialize)() != 0) available = false;
                        else
                        {
                            IntPtr session;
                            available = Fn<CreateSessionFn>(IdCreateSession)(out session) == 0;
                            if (available == true) Fn<SessionFn>(IdDestroySession)(session);
                        }
                    }
                    catch (DllNotFoundException) { available = false; }
                    catch (EntryPointNotFoundException) { available = false; }
                    catch (BadImageFormatException) { available = false; }
                    catch (InvalidOperationException) { available = false; }
                }
                return available.Value;
            }
        }

        static void Check(int status, string what)
        {
            if (status != 0) throw new InvalidOperationException("The NVIDIA driver refused to " + what + " (status " + status + ").");
        }

        // Opens a session with the stored settings loaded, hands it and the current global
        // profile to the work, and always closes it. Nothing is saved unless the work saves.
        static T InSession<T>(Func<IntPtr, IntPtr, T> work)
        {
            if (Fn<InitializeFn>(IdInitialize)() != 0) throw new InvalidOperationException("The NVIDIA driver couldn't be initialised.");
            IntPtr session;
            Check(Fn<CreateSessionFn>(IdCreateSession)(out session), "open a settings session");
            try
            {
                Check(Fn<SessionFn>(IdLoadSettings)(session), "load its settings");
                IntPtr profile;
                Check(Fn<GetProfileFn>(IdGetCurrentGlobalProfile)(session, out profile), "name its global profile");
                return work(session, profile);
            }
            finally { Fn<SessionFn>(IdDestroySession)(session); }
        }

        // SaveSettings makes a change permanent. The sandbox never gets that far.
        static void Save(IntPtr session)
        {
            if (!Guard.Sandbox) Check(Fn<SessionFn>(IdSaveSettings)(session), "save the settings");
        }

        /// <summary>The setting's current value in the global profile; null when it isn't set there.</summary>
        public static uint? Read(uint id)
        {
            return InSession<uint?>((session, profile) =>
            {
                var setting = new byte[SettingSize];
                BitConverter.GetBytes(SettingVersion).CopyTo(setting, 0);
                int status = Fn<GetSettingFn>(IdGetSetting)(session, profile, id, setting);
                if (status == SettingNotFound) return null;
                Check(status, "read setting 0x" + id.ToString("X8"));
                return BitConverter.ToUInt32(setting, OffCurrent);
            });
        }

        public static void Write(uint id, uint value)
        {
            Guard.Require();
            InSession((session, profile) =>
            {
                var setting = new byte[SettingSize];
                BitConverter.GetBytes(SettingVersion).CopyTo(setting, 0);
                BitConverter.GetBytes(id).CopyTo(setting, OffId);
                BitConverter.GetBytes(DwordType).CopyTo(setting, OffType);
                BitConverter.GetBytes(value).CopyTo(setting, OffCurrent);
                Check(Fn<SetSettingFn>(IdSetSetting)(session, profile, setting), "write setting 0x" + id.ToString("X8"));
                Save(session);
                return true;
            });
        }

        /// <summary>
        /// Puts the setting back to the driver's default. A setting with no predefined value
        /// can't be restored, so it is removed from the profile instead, which has the same
        /// effect; one that isn't in the profile at all already is at its default.
        /// </summary>
        public static void RestoreDefault(uint id)
        {
            Guard.Require();
            InSession((session, profile) =>
            {
                if (Fn<ProfileSettingFn>(IdRestoreProfileDefaultSetting)(session, profile, id) != 0)
                {
                    int status = Fn<ProfileSettingFn>(IdDeleteProfileSetting)(session, profile, id);
                    if (status != SettingNotFound) Check(status, "restore setting 0x" + id.ToString("X8"));
                }
                Save(session);
                return true;
            });
        }

        /// <summary>The driver's own name for a setting id, or null when it doesn't know it.</summary>
        public static string NameOf(uint id)
        {
            if (!Available) return null;
            var name = new byte[2048 * 2];   // NvAPI_UnicodeString: 2048 UTF-16 characters
            if (Fn<NameFn>(IdGetSettingNameFromId)(id, name) != 0) return null;
            string s = System.Text.Encoding.Unicode.GetString(name);
            int end = s.IndexOf('\0');
            return end < 0 ? s : s.Substring(0, end);
        }
    }
}
