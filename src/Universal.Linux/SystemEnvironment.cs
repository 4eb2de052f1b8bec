/*
 * Gathers values that identify this machine into one dictionary: processor count and machine name
 * from the runtime, a processor identity parsed from /proc/cpuinfo, the serial and SMART power-on
 * hours of the disk holding the root file system, and the OS name with kernel release. Every file
 * read goes through ReadText, which turns a missing or unreadable file into null, so each reader
 * falls back to a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Universal.Linux
{
    /// <summary>
    /// Reads the identifying data of this machine from /proc, /sys and /etc (the Linux side of
    /// Universal.Windows.SystemEnvironment, loaded by name through Assembly.Load("Linux")).
    /// </summary>
    public static class SystemEnvironment
    {
        public static Dictionary<string, object> ReadSystemEnvironment()
        {
            // The root disk is found once and passed to both disk readers, so the serial and the
            // power-on hours describe the same device; a null disk gives "" and 0.
            string disk = FindRootDisk();
            return new Dictionary<string, object>
            {
                { "ProcessorCount", Environment.ProcessorCount },
                { "MachineName", Environment.MachineName },
                { "ProcessorId", ReadProcessorId() },
                { "DiskId", ReadDiskId(disk) },
                { "DiskPowerOnHours", ReadDiskPowerOnHours(disk) },
                { "OS", ReadOs() }
            };
        }

        private static string ReadText(string path)
        {
            try
            {
                // Trim drops the trailing newline of /proc and /sys files, so a dev file's "8:0"
                // compares equal to the mountinfo field.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// vendor, family, model and stepping of the first processor (x86), or implementer, part and variant (ARM)
        /// </summary>
        private static string ReadProcessorId()
        {
            var info = new Dictionary<string, string>();
            string cpuinfo = ReadText("/proc/cpuinfo") ?? "";
            foreach (var line in cpuinfo.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    // A blank line after at least one key ends the first processor's block; a
                    // blank line before any key, or a line without a colon, is skipped.
                    if (info.Count > 0 && line.Trim().Length == 0)
                    {
                        break; // first processor only
                    }
                    continue;
                }
                string key = line.Substring(0, colon).Trim();
                // The first value of a key wins, so a repeated key later in the block cannot
                // overwrite it.
                if (!info.ContainsKey(key))
                {
                    info[key] = line.Substring(colon + 1).Trim();
                }
            }
            // The key set depends on whether vendor_id is present; keys that are absent are
            // dropped, so values V, 6, 158, 10 give "V-6-158-10", and no matching keys give "".
            string[] keys = info.ContainsKey("vendor_id")
                ? new[] { "vendor_id", "cpu family", "model", "stepping" }
                : new[] { "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
            return string.Join("-", keys.Where(info.ContainsKey).Select(k => info[k]).ToArray());
        }

        /// <summary>
        /// the /sys/block directory of the disk holding the root file system (or of the first real disk)
        /// </summary>
        private static string FindRootDisk()
        {
            if (!Directory.Exists("/sys/block"))
            {
                return null;
            }
            // Sorting by ordinal name makes the fallback pick the same disk on every run.
            var disks = Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal).ToArray();
            string mountinfo = ReadText("/proc/self/mountinfo") ?? "";
            foreach (var line in mountinfo.Split('\n'))
            {
                var fields = line.Split(' ');
                // In mountinfo, field 4 is the mount point and field 2 the major:minor of the
                // mounted device, e.g. "8:2", which matches the dev file under sda/sda2.
                if (fields.Length > 4 && fields[4] == "/")
                {
                    foreach (var disk in disks)
                    {
                        // the disk itself or one of its partitions
                        if (ReadText(Path.Combine(disk, "dev")) == fields[2]
                            || Directory.GetDirectories(disk).Any(p => ReadText(Path.Combine(p, "dev")) == fields[2]))
                        {
                            return disk;
                        }
                    }
                }
            }
            // Used when no "/" line matches a disk or partition: the first disk whose name does
            // not start with loop, ram, zram, dm-, sr or md, or null if there is none.
            return disks.FirstOrDefault(d => !Regex.IsMatch(Path.GetFileName(d), "^(loop|ram|zram|dm-|sr|md)"));
        }

        private static string ReadDiskId(string disk)
        {
            if (disk == null)
            {
                return "";
            }
            // The first non-empty candidate wins; the model is the last fallback, then "".
            foreach (var name in new[] { "device/serial", "serial", "device/wwid", "wwid", "device/vpd_pg80" })
            {
                string id = ReadText(Path.Combine(disk, name));
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }
            return ReadText(Path.Combine(disk, "device/model")) ?? "";
        }

        /// <summary>
        /// SMART power-on hours via smartctl when it is installed, else 0
        /// </summary>
        private static int ReadDiskPowerOnHours(string disk)
        {
            if (disk == null)
            {
                return 0;
            }
            try
            {
                // The disk directory's name, e.g. "sda", becomes the device path /dev/sda; a
                // missing smartctl makes Process.Start throw Win32Exception.
                var psi = new ProcessStartInfo("smartctl", "-A /dev/" + Path.GetFileName(disk))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // The first form skips the seven columns after Power_On_Hours to reach the raw
                    // value; the second form is "Power On Hours:" followed by a number with , or .
                    // separators.
                    var m = Regex.Match(output, @"Power_On_Hours(?:\s+\S+){7}\s+(\d+)|Power On Hours:\s+([\d,.]+)");
                    if (m.Success)
                    {
                        // Separators are removed, so "1,234" becomes 1234; a value above
                        // int.MaxValue fails TryParse and gives 0.
                        string v = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Replace(",", "").Replace(".", "");
                        int hours;
                        return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out hours) ? hours : 0;
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // smartctl not installed
            }
            return 0;
        }

        private static string ReadOs()
        {
            string name = null;
            string osRelease = ReadText("/etc/os-release") ?? "";
            // Multiline lets ^ match at every line start; the surrounding quotes are optional.
            var m = Regex.Match(osRelease, "^PRETTY_NAME=\"?([^\"\\n]*)\"?", RegexOptions.Multiline);
            if (m.Success)
            {
                name = m.Groups[1].Value;
            }
            string kernel = ReadText("/proc/sys/kernel/osrelease");
            // With no os-release and kernel "6.1.0" this gives "Linux 6.1.0"; an empty PRETTY_NAME
            // leaves a leading space, which Trim removes.
            return ((name ?? "Linux") + " " + (kernel ?? Environment.OSVersion.Version.ToString())).Trim();
        }
    }
}
