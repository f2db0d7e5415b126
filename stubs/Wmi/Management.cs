// Stand-in for WMI (System.Management), which Mono does not implement: only what LicenseManager
// calls. It answers each table.field that LicenseManager asks for from this machine's own
// identifiers (DMI files, /proc/cpuinfo, /etc/os-release, /etc/machine-id); a table or field that
// it does not know, or that this machine has no value for, has no value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static readonly Dictionary<string, Func<string>> Sources = new Dictionary<string, Func<string>>
        {
            ["Win32_BIOS.SerialNumber"] = () => ReadFile("/sys/class/dmi/id/product_serial"),
            ["Win32_BaseBoard.SerialNumber"] = () => ReadFile("/sys/class/dmi/id/board_serial"),
            ["Win32_ComputerSystem.Manufacturer"] = () => ReadFile("/sys/class/dmi/id/sys_vendor"),
            ["Win32_Processor.ProcessorId"] = () => ReadField("/proc/cpuinfo", ':', "Serial"),
            ["Win32_Processor.Name"] = () => ReadField("/proc/cpuinfo", ':', "model name"),
            ["Win32_OperatingSystem.SerialNumber"] = () => ReadFile("/etc/machine-id"),
            ["Win32_OperatingSystem.Caption"] = () => ReadField("/etc/os-release", '=', "PRETTY_NAME")
        };

        private readonly string table;
        private readonly string field;

        /// <summary>
        /// Takes a query of the form "SELECT field FROM table"; the scope is not used.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query)
        {
            var match = Regex.Match(query, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            field = match.Groups[1].Value;
            table = match.Groups[2].Value;
        }

        /// <summary>
        /// One object, holding the asked field when this machine has a value for it.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            Func<string> source;
            string value = Sources.TryGetValue(table + "." + field, out source) ? source() : null;
            return new[] { new ManagementObject(field, value) };
        }

        private static string ReadFile(string path)
        {
            try
            {
                return NoValue(File.ReadAllText(path));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The value of the first "key separator value" line of a file, without quotes.
        /// </summary>
        private static string ReadField(string path, char separator, string key)
        {
            var text = ReadFile(path);
            if (text == null)
            {
                return null;
            }
            var line = text.Split('\n')
                .Select(l => l.Split(new[] { separator }, 2))
                .FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim() == key);
            return line == null ? null : NoValue(line[1].Trim().Trim('"'));
        }

        private static string NoValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    public class ManagementObject
    {
        private readonly string field;
        private readonly string value;

        internal ManagementObject(string field, string value)
        {
            this.field = field;
            this.value = value;
        }

        public object this[string name]
        {
            get { return name == field ? value : null; }
        }
    }
}
