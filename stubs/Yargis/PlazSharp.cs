// Stand-in for PlazSharp, the game's utility library: JSON (handed on to Newtonsoft.Json), the
// serialization attributes, the network defaults and the Windows service manager (ServiceInstaller
// keeps one file per installed service in a Services folder beside the exe).
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using PlazSharp.Network.Server;

namespace PlazSharp
{
    public static class DefaultNetworkSettings
    {
        /// <summary>Address the server binds to; null for all addresses.</summary>
        public static IPAddress ServerIP;
        public static TCPServerSettings DefaultTCPServerSettings = new TCPServerSettings();
        public static UDPServerSettings DefaultUDPServerSettings = new UDPServerSettings();
    }
}

namespace PlazSharp.Network.Server
{
    public class TCPServerSettings
    {
        public int TCPServer_RecvSleepTime { get; set; } = 1;
        public int TCPServer_SendSleepTime { get; set; } = 1;
    }

    public class UDPServerSettings
    {
        public int UDPServer_SleepTime { get; set; } = 1;
    }
}

namespace PlazSharp.Serialization
{
    /// <summary>An object told before it is written and after it is read.</summary>
    public interface IGameSerializable
    {
        void OnSerialize();
        void OnDeserialize();
    }

    /// <summary>The property is written although it is read-only in editors.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SerializeIgnoreReadOnlyAttribute : Attribute { }

    /// <summary>The property is edited as text of several lines.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EditorMultiLineStringAttribute : Attribute { }

    public static class JSON
    {
        public static T DeserializeStream<T>(Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
            {
                return JsonSerializer.CreateDefault().Deserialize<T>(reader);
            }
        }

        public static string Serialize(object value, bool indent)
        {
            return JsonConvert.SerializeObject(value, indent ? Formatting.Indented : Formatting.None);
        }
    }
}

namespace PlazSharp.Services
{
    public enum FailEvent
    {
        Restart,
        RebootOnFail,
        CrashOnFail,
    }

    /// <summary>
    /// The service manager: one file per installed service, in the Services folder beside the exe,
    /// holding its command line, names, description and fail action.
    /// </summary>
    public static class ServiceInstaller
    {
        private static string RecordPath(string serviceName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Services", serviceName + ".service");
        }

        public static bool InstallService(string commandLine, string serviceName, string displayName, string description, FailEvent failEvent)
        {
            string path = RecordPath(serviceName);
            if (File.Exists(path))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[]
            {
                "CommandLine=" + commandLine,
                "ServiceName=" + serviceName,
                "DisplayName=" + displayName,
                "Description=" + description,
                "FailAction=" + failEvent,
            });
            return true;
        }

        public static bool UninstallService(string serviceName)
        {
            string path = RecordPath(serviceName);
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            return File.Exists(RecordPath(serviceName));
        }
    }
}
