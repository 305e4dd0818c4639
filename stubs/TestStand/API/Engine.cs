// Stand-in for TestStand's engine (NI's product): only the members the TestStand Utility calls. Resource and error
// strings come from language files (INI: [CATEGORY], SYMBOL = "text"): those in the Language folder beside this
// assembly and those in <environment folder>/Language. The environment folder is the folder of the environment file
// set with EngineInitializationSettings.SetEnvironmentPath (kept for engines created afterwards, in any AppDomain),
// else %AppData%/National Instruments/TestStand; the engine's configuration files are in its Cfg folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TSError
    {
        TS_Err_NoError = 0,
        TS_Err_PropertyNotFound = -17300,
        TS_Err_UnexpectedType = -17301,
        TS_Err_ArrayIndexOutOfBounds = -17302,
    }

    public interface Engine
    {
        string ConfigDirectory { get; }
        bool GetErrorString(TSError errorCode, out string errorString);
        string GetResourceString(string category, string symbol, string defaultString, out object found);
        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options);
    }

    public interface EngineInitializationSettings
    {
        void SetEnvironmentPath(string environmentPath);
    }

    public class EngineInitializationSettingsClass : EngineInitializationSettings
    {
        internal const string EnvironmentVariable = "TESTSTAND_ENVIRONMENT_PATH";

        public void SetEnvironmentPath(string environmentPath)
        {
            Environment.SetEnvironmentVariable(EnvironmentVariable, environmentPath);
        }
    }

    public class EngineClass : ComObject, Engine
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string environmentDirectory;

        // Mono creates a class derived from a [ComImport] class around an unmanaged IUnknown, which it would ask COM
        // for: this callback hands it a minimal IUnknown of its own instead (QueryInterface answers itself, counts stay).
        private delegate int QueryInterfaceMethod(IntPtr self, ref Guid iid, out IntPtr instance);
        private delegate uint CountMethod(IntPtr self);
        private static readonly QueryInterfaceMethod queryInterface = (IntPtr self, ref Guid iid, out IntPtr instance) => { instance = self; return 0; };
        private static readonly CountMethod addRefOrRelease = self => 1;

        static EngineClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator =>
            {
                IntPtr vtable = Marshal.AllocHGlobal(3 * IntPtr.Size);
                Marshal.WriteIntPtr(vtable, 0, Marshal.GetFunctionPointerForDelegate(queryInterface));
                Marshal.WriteIntPtr(vtable, IntPtr.Size, Marshal.GetFunctionPointerForDelegate(addRefOrRelease));
                Marshal.WriteIntPtr(vtable, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(addRefOrRelease));
                IntPtr unknown = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(unknown, vtable);
                return unknown;
            });
        }

        public EngineClass()
        {
            string environmentPath = Environment.GetEnvironmentVariable(EngineInitializationSettingsClass.EnvironmentVariable);
            environmentDirectory = string.IsNullOrEmpty(environmentPath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "National Instruments", "TestStand")
                : Path.GetDirectoryName(Path.GetFullPath(environmentPath));
            LoadLanguageFiles(Path.Combine(Path.GetDirectoryName(typeof(EngineClass).Assembly.Location), "Language"));
            LoadLanguageFiles(Path.Combine(environmentDirectory, "Language"));
        }

        public string ConfigDirectory
        {
            get { return Path.Combine(environmentDirectory, "Cfg"); }
        }

        private void LoadLanguageFiles(string directory)
        {
            if (!Directory.Exists(directory))
                return;
            foreach (string file in Directory.GetFiles(directory, "*.ini"))
            {
                string category = "";
                foreach (string line in File.ReadAllLines(file))
                {
                    Match section = Regex.Match(line, @"^\s*\[(.+)\]\s*$");
                    Match entry = Regex.Match(line, "^\\s*([^=;]+?)\\s*=\\s*\"?(.*?)\"?\\s*$");
                    if (section.Success)
                        category = section.Groups[1].Value;
                    else if (entry.Success)
                        strings[category + "\n" + entry.Groups[1].Value] = entry.Groups[2].Value.Replace("\\n", "\n");
                }
            }
        }

        public string GetResourceString(string category, string symbol, string defaultString, out object found)
        {
            string text;
            found = strings.TryGetValue(category + "\n" + symbol, out text);
            return (bool)found ? text : defaultString;
        }

        public bool GetErrorString(TSError errorCode, out string errorString)
        {
            object found;
            errorString = GetResourceString("TS_ERRORS", errorCode.ToString(), null, out found);
            if ((bool)found)
                return true;
            errorString = GetResourceString("TS_ERRORS", "UNKNOWN_ERROR", "Unknown error code.", out found);
            return false;
        }

        /// <summary>
        /// This stub ignores typeNameParam and options and always builds a plain PropertyObject of
        /// the value type, as an array or not; TestStand's engine uses typeNameParam to name the
        /// type of the new object when the value type is a named type.
        /// </summary>
        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return new PropertyObject(valueType, asArray);
        }
    }
}
