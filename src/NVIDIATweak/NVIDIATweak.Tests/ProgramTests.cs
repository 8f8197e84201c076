/*
 * Tests a console program that writes registry values for NVIDIA display adapters by invoking its
 * entry point in-process against a throwaway Mono registry folder. The static constructor points
 * Mono at a fresh temporary path before any registry use. Each instance constructor clears the
 * Video tree and the PerfLevel value. Device builds fake adapter keys, Run captures the exit code
 * and console output, and PerfLevel reads back the per-user value.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace BridaZa.Tests
{
    public class ProgramTests
    {
        private const string VideoKey = "SYSTEM\\CurrentControlSet\\Control\\Video";
        private const string TweakKey = "Software\\NVIDIA Corporation\\Global\\NVTweak";

        static ProgramTests()
        {
            // Mono reads the HKLM folder once, at the first use of the registry.
            string path = Path.Combine(Path.GetTempPath(), "NVIDIATweak.Tests." + Guid.NewGuid());
            // Setting this in the static constructor guarantees it precedes the instance
            // constructor's first registry call, and the GUID gives every test run its own empty
            // folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
        }

        public ProgramTests()
        {
            // Passing false avoids an exception when the tree does not exist yet, as on the first
            // test.
            Registry.LocalMachine.DeleteSubKeyTree(VideoKey, false);
            // Creating the NVTweak key here keeps it present, so PerfLevel's OpenSubKey never
            // returns null even after an uninstall test.
            Registry.CurrentUser.CreateSubKey(TweakKey).DeleteValue("PerfLevel", false);
        }

        private static RegistryKey Device(string subKey, string description)
        {
            RegistryKey deviceKey = Registry.LocalMachine.CreateSubKey(VideoKey + "\\" + subKey);
            deviceKey.SetValue("Device Description", description);
            return deviceKey;
        }

        private static int Run(out string output, params string[] args)
        {
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            // An empty reader makes any console read return at once instead of waiting for input.
            Console.SetIn(new StringReader(""));
            // The args array is wrapped in an object array so it reaches the entry point as its
            // single string[] parameter.
            int result = (int)Assembly.Load("NVIDIATweak").EntryPoint.Invoke(null, new object[] { args });
            output = writer.ToString();
            return result;
        }

        private static object PerfLevel()
        {
            return Registry.CurrentUser.OpenSubKey(TweakKey).GetValue("PerfLevel");
        }

        [Fact]
        public void InstallWritesOverridesForNVIDIADevices()
        {
            RegistryKey geForce9 = Device("{a}\\0000", "NVIDIA GeForce 9800 GT");
            RegistryKey gtx = Device("{b}\\0001", "NVIDIA GeForce GTX 280");
            RegistryKey other = Device("{c}\\0000", "ATI Radeon HD 4870");

            string output;
            // Exit code 1 is expected when the run had to write values.
            Assert.Equal(1, Run(out output));

            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x00 }, geForce9.GetValue("OverrideMaxPerf"));
            Assert.Equal(new byte[] { 0x03, 0x00, 0x00, 0x00 }, gtx.GetValue("OverrideMaxPerf"));
            Assert.Null(other.GetValue("OverrideMaxPerf"));
            // PerfLevel is expected as the boxed integer 0.
            Assert.Equal(0, PerfLevel());
            Assert.Contains("Found HKEY_LOCAL_MACHINE\\" + VideoKey + "\\{a}\\0000. Writing data to value OverrideMaxPerf.", output);
        }

        [Fact]
        public void UninstallRemovesValues()
        {
            RegistryKey gtx = Device("{b}\\0000", "NVIDIA GeForce GTX 280");
            gtx.SetValue("OverrideMaxPerf", new byte[] { 0x03, 0x00, 0x00, 0x00 }, RegistryValueKind.Binary);
            Registry.CurrentUser.OpenSubKey(TweakKey, true).SetValue("PerfLevel", 0, RegistryValueKind.DWord);

            string output;
            Assert.Equal(1, Run(out output, "-U"));

            Assert.Null(gtx.GetValue("OverrideMaxPerf"));
            Assert.Null(PerfLevel());
        }

        [Fact]
        public void InstallOverwritesStaleValueThenVerifies()
        {
            RegistryKey geForce9 = Device("{a}\\0000", "NVIDIA GeForce 9600 GT");
            geForce9.SetValue("OverrideMaxPerf", new byte[] { 0x01, 0x00, 0x00, 0x00 }, RegistryValueKind.Binary);

            string output;
            Assert.Equal(1, Run(out output));
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x00 }, geForce9.GetValue("OverrideMaxPerf"));

            // The second run finds the values already in place, so it reports verification and
            // returns 0.
            Assert.Equal(0, Run(out output));
            Assert.Contains("Registry settings verified.", output);
        }

        [Fact]
        public void InstallWithoutNVIDIADeviceWritesNothing()
        {
            Device("{c}\\0000", "ATI Radeon HD 4870");

            string output;
            // With no matching device, the run exits with 0 and leaves PerfLevel unset.
            Assert.Equal(0, Run(out output));

            Assert.Null(PerfLevel());
            Assert.Contains("Did not find a Tweakable Device.", output);
        }
    }
}
