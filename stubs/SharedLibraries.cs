// Stand-in for the product's shared libraries that ProfileManager uses: the LOG foundation (published
// objects, logging, services, messaging with the host, settings), the localized dashboard names and the
// event manager's interface. Only the called members, kept small: settings live in the current user's
// registry, log lines and host commands go to standard error, published objects stay in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace PRIRETIA.ACE.LOG.Foundation
{
    public class MBRO : MarshalByRefObject
    {
    }

    public static class LogMessages
    {
        public static void LogError(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }

        public static void Exception(Exception exception)
        {
            Console.Error.WriteLine("EXCEPTION: " + exception.Message);
        }

        public static void Exception(Exception exception, string context)
        {
            Console.Error.WriteLine("EXCEPTION: " + context + ": " + exception.Message);
        }

        public static void ReportErrorAndThrowException(string message)
        {
            LogError(message);
            throw new InvalidOperationException(message);
        }

        public static void ReportNullArgumentAndThrowException(string name)
        {
            throw new ArgumentNullException(name);
        }

        public static void ReportExceptionAndThrowException(Exception exception)
        {
            Exception(exception);
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    public static class Services
    {
        public static string LocalAppDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIRETIA", "ACE");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static bool TRUE(string value)
        {
            return (value != null) && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || (value == "1"));
        }
    }

    public static class Communications
    {
        private static readonly Dictionary<string, object> Published_ = new Dictionary<string, object>();

        public static void PublishObject(object published, string name)
        {
            lock (Published_)
            {
                Published_[name] = published;
            }
        }

        public static void UnPublishObject(string name)
        {
            lock (Published_)
            {
                Published_.Remove(name);
            }
        }

        public static object ConnectToObject(string name)
        {
            object published;

            lock (Published_)
            {
                Published_.TryGetValue(name, out published);
            }

            return published;
        }

        /// <summary>
        /// Hands a command to the host program, which here is a line on standard error.
        /// </summary>
        public static void CallMOM(string[] command)
        {
            Console.Error.WriteLine("MOM: " + string.Join(" ", command));
        }
    }
}

namespace PRIRETIA.ACE.LOG.Foundation.Private
{
    public enum OSVersions { WinXP_SP3, Win8 }

    public static class Utilities
    {
        public static OSVersions OSVersion
        {
            get
            {
                bool old = (Environment.OSVersion.Platform == PlatformID.Win32NT) && (Environment.OSVersion.Version.Major < 6);
                return old ? OSVersions.WinXP_SP3 : OSVersions.Win8;
            }
        }
    }

    public class PackageInfo
    {
        public string Location { get; set; }
    }

    public class RegistrySetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The product's settings, under Software\PRIRETIA\ACE\Settings in the current user's registry; a path
    /// names the sub keys below it.
    /// </summary>
    public static class Settings
    {
        public static readonly string ROOT = @"Software\PRIRETIA\ACE\Settings";

        private static string KeyName(string[] path)
        {
            return string.Join("\\", new[] { ROOT }.Concat(path));
        }

        public static string ReadSetting(string[] path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(path)))
            {
                object value = (key == null) ? null : key.GetValue(name);
                return (value == null) ? null : value.ToString();
            }
        }

        public static RegistrySetting[] ReadSettings(string[] path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(path)))
            {
                if (key == null)
                {
                    return null;
                }

                return key.GetValueNames().Select(n => new RegistrySetting { Name = n, Value = key.GetValue(n).ToString() }).ToArray();
            }
        }

        public static void WriteSetting(string[] path, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(path)))
            {
                key.SetValue(name, value);
            }
        }

        public static void DeleteSetting(string[] path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(path), true))
            {
                if (key != null)
                {
                    key.DeleteValue(name, false);
                }
            }
        }

        public static PackageInfo ReadPackage(string name)
        {
            return new PackageInfo { Location = ReadSetting(new[] { "Packages", name }, "Location") };
        }
    }
}

namespace PRIRETIA.ACE.Localization.Foundation.Private
{
    public static class Dashboard
    {
        public static readonly string CCCTitle = "Control Center";
        public static readonly string Presets = "Presets";
    }
}

namespace PRIRETIA.ACE.NEWAEM.Foundation
{
    public interface IEventManager
    {
    }
}
