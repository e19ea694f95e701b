/*
 * Static values, each set once when its type is first used: an id, the assembly version, a build
 * time taken from the assembly file's last write time in UTC, a support note and a helper that
 * turns a key into a valid XML local name.
 */
using System;
using System.IO;
using System.Xml;

namespace ZenviNia
{
    public static class Product
    {
        public static readonly string id = "ZenviNia";
        public static readonly string Version = typeof(Product).Assembly.GetName().Version.ToString();
    }
    public static class Timestamp
    {
        public static readonly DateTime BuildAt = buildTime();
        private static DateTime buildTime()
        {
            string location = typeof(Timestamp).Assembly.Location;
            // Gives DateTime.MinValue when the assembly has no file location or the file no longer
            // exists.
            return string.IsNullOrEmpty(location) || !File.Exists(location) ? DateTime.MinValue : File.GetLastWriteTimeUtc(location);
        }
    }
    public static class MessageText
    {
        public static readonly string Contact = "support@vendor.example";
        public static readonly string SupportNote = "Please send this message to " + Contact + ".";
    }
    public static class TagNames
    {
        public static string Resolve(string key)
        {
            return XmlConvert.EncodeLocalName(key);
        }
    }
}
