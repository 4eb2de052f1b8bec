/*
 * Loads the Linux assembly by name, finds its SystemEnvironment type case-insensitively, and
 * checks the dictionary returned by its static reader against the running process and kernel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace DALDEVEX.Tests.Universal
{
    public class LinuxTests
    {
        [Fact]
        public void SystemEnvironmentLoadedByName()
        {
            // the same late binding as the FileLayer's RegisterEnvironmentV7 uses
            var type = Assembly.Load("Linux").GetType("Universal.Linux.SystemEnvironment", true, true);
            // A null target and empty arguments require a static, parameterless method.
            var result = (Dictionary<string, object>)type.GetMethod("ReadSystemEnvironment").Invoke(null, new object[0]);
            Assert.Equal(Environment.ProcessorCount, result["ProcessorCount"]);
            Assert.Equal(Environment.MachineName, result["MachineName"]);
            // IsType demands exactly int, so a boxed long fails.
            Assert.IsType<int>(result["DiskPowerOnHours"]);
            Assert.IsType<string>(result["DiskId"]);
            Assert.False(string.IsNullOrEmpty((string)result["ProcessorId"]));
            // Reading /proc confines this test to Linux hosts.
            Assert.Contains(System.IO.File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), (string)result["OS"]);
        }
    }
}
