/*
 * Checks the Windows registry for NVIDIA display adapters and writes or removes performance values
 * for them, depending on whether an uninstall argument is passed. Main first walks
 * M_RegistryMatchEntries, probing each adapter key under the video control path for a device
 * description with a given prefix and setting or deleting a binary value there. Only if such a
 * device was found, or when uninstalling, does it then apply the fixed M_RegistryEntries under the
 * current user. Three flags shared across both passes (success, updatedRegistry,
 * tweakableDeviceFound) decide the final message and the exit code.
 */
using System;
using Microsoft.Win32;

namespace BridaZa
{
    class Program
    {
        /// <summary>
        /// Declares how a match entry compares a stored value against its pattern, though the
        /// matching in Main tests only with StartsWith.
        /// </summary>
        public enum RegistryMatchKind { BeginsWith, Contains };

        /// <summary>
        /// Describes one registry value written at a fixed path: the root key, the path beneath it,
        /// the value name, and the data with its registry type.
        /// </summary>
        public struct RegistryEntry {
            public RegistryKey parentKey;
            public string subKey;
            public string valueName;
            public object value;
            public RegistryValueKind kind;
            
            public RegistryEntry(RegistryKey parentKey, string subKey, string valueName, object value, RegistryValueKind kind) {
                this.parentKey = parentKey;
                this.subKey = subKey;
                this.valueName = valueName;
                this.value = value;
                this.kind = kind;
            }
        }

        /// <summary>
        /// Describes a value to write under every adapter key whose description matches. The full
        /// path is parentKey, then subKey, then an enumerated child name, then one of the subKeys
        /// suffixes.
        /// </summary>
        public struct RegistryMatchEntry
        {
            public RegistryKey parentKey;
            public string subKey;
            public string[] subKeys;
            public string valueNameMatch;
            public string valueMatch;
            public RegistryMatchKind kindMatch;
            public string valueName;
            public object value;
            public RegistryValueKind kind;

            public RegistryMatchEntry(RegistryKey parentKey, string subKey, string[] subKeys, string valueNameMatch, string valueMatch, RegistryMatchKind kindMatch, string valueName, object value, RegistryValueKind kind)
            {
                this.parentKey = parentKey;
                this.subKey = subKey;
                this.subKeys = subKeys;
                this.valueNameMatch = valueNameMatch;
                this.valueMatch = valueMatch;
                this.kindMatch = kindMatch;
                this.valueName = valueName;
                this.value = value;
                this.kind = kind;
            }
        }

        /// <summary>
        /// Applied after the adapter pass, and only when a matching device was found or when
        /// uninstalling.
        /// </summary>
        private static RegistryEntry[] M_RegistryEntries = {
            // Current user key overrides.
            new RegistryEntry(
                Registry.CurrentUser,
                "Software\\NVIDIA Corporation\\Global\\NVTweak",
                "PerfLevel", 0, RegistryValueKind.DWord),
        };

        /// <summary>
        /// Both entries compare the same description value at the same paths. Their prefixes differ
        /// at the last character, so one description can match at most one entry. For example,
        /// "NVIDIA GeForce GTX 280" matches only the second entry.
        /// </summary>
        private static RegistryMatchEntry[] M_RegistryMatchEntries = {
            // Video control panel overrides for GeForce 9XXX Series
            new RegistryMatchEntry(
                Registry.LocalMachine,
                "SYSTEM\\CurrentControlSet\\Control\\Video\\", new string[] { "\\0000", "\\0001" }, "Device Description", "NVIDIA GeForce 9", RegistryMatchKind.BeginsWith,
                "OverrideMaxPerf", new byte[] { 0x02, 0x00, 0x00, 0x00 }, RegistryValueKind.Binary),
            // Video control panel overrides for GeForce GTX XXX Series
            new RegistryMatchEntry(
                Registry.LocalMachine,
                "SYSTEM\\CurrentControlSet\\Control\\Video\\", new string[] { "\\0000", "\\0001" }, "Device Description", "NVIDIA GeForce G", RegistryMatchKind.BeginsWith,
                "OverrideMaxPerf", new byte[] { 0x03, 0x00, 0x00, 0x00 }, RegistryValueKind.Binary),

        };

        /// <summary>
        /// Returns 1 only when every step succeeded, a matching device was found and the registry
        /// was changed. Every other outcome returns 0.
        /// </summary>
        static int Main(string[] args)
        {
            // Check to see if "u" argument was passed in. If it was the program will remove
            // all updated registry settings.
            bool removingValues = false;
            // Only the first argument is examined, and it is compared case-insensitively, so "-U"
            // and "Uninstall" also select removal.
            if (args.GetLength(0) > 0)
            {
                string arg = args[0];
                if (arg.ToLower().Equals("-u") || arg.ToLower().Equals("u")
                    || arg.ToLower().Equals("-uninstall") || arg.ToLower().Equals("uninstall"))
                {
                    removingValues = true;
                }
            }
            if (removingValues)
            {
                Console.WriteLine("BridaZa - Uninstalling registry settings.");
            }
            else
            {
                Console.WriteLine("BridaZa - Installing registry settings for Optimum 3D Performance");
            }

            // A failure in the adapter pass clears success, and so does a per-entry result in the
            // user pass. A missing key in the user pass is reported but leaves success unchanged.
            bool success = true;
            bool updatedRegistry = false;
            bool tweakableDeviceFound = false;
            foreach (RegistryMatchEntry matchEntry in M_RegistryMatchEntries)
            {
                try
                {
                    // Opened writable because values are set and deleted beneath it. If the key is
                    // missing, OpenSubKey returns null and GetSubKeyNames throws, which lands in
                    // the outer catch and reports the path as not found.
                    RegistryKey parentKey = matchEntry.parentKey.OpenSubKey(matchEntry.subKey, true);
                    // Search for key matching value.
                    foreach (string adapterSubKey in parentKey.GetSubKeyNames())
                    {
                        // Each enumerated child is combined with each suffix. A child named X
                        // yields the paths "X\\0000" and "X\\0001".
                        foreach (string deviceSubKey in matchEntry.subKeys)
                        {
                            try
                            {
                                // The suffixes begin with a backslash, so plain concatenation
                                // produces a valid relative path.
                                string subKey = adapterSubKey + deviceSubKey;
                                RegistryKey deviceKey = parentKey.OpenSubKey(subKey, true);
                                // If the key or the description value is missing, the call on null
                                // throws. The inner catch then skips just this path, and the next
                                // suffix or adapter is tried.
                                string deviceDescription = deviceKey.GetValue(matchEntry.valueNameMatch).ToString();
                                if (deviceDescription.StartsWith(matchEntry.valueMatch))
                                {
                                    // If this is a Tweakable NVidia Card.
                                    object valueData = deviceKey.GetValue(matchEntry.valueName);
                                    // If the stored value is not a byte array, this cast throws
                                    // and the inner catch skips the device. A null value casts to
                                    // a null reference without error.
                                    byte[] bytes1 = (byte[])valueData;
                                    byte[] bytes2 = (byte[])matchEntry.value;
                                    // The four branches cover these cases: no value present,
                                    // removal requested, stored bytes differ from the wanted
                                    // bytes, and stored bytes already equal.
                                    if (valueData == null)
                                    {
                                        if (removingValues)
                                        {
                                            // Found device, no data to remove.
                                            tweakableDeviceFound = true;
                                        }
                                        else
                                        {
                                            deviceKey.SetValue(matchEntry.valueName, matchEntry.value, matchEntry.kind);
                                            updatedRegistry = tweakableDeviceFound = true;
                                        }
                                    }
                                    else if (removingValues)
                                    {
                                        // Deletion happens only when the value exists, because the
                                        // null case above handles the absent case without calling
                                        // DeleteValue.
                                        deviceKey.DeleteValue(matchEntry.valueName);
                                        updatedRegistry = tweakableDeviceFound = true;
                                    }
                                    else if (!MemoryEqual(ref bytes1, ref bytes2))
                                    {
                                        deviceKey.SetValue(matchEntry.valueName, matchEntry.value, matchEntry.kind);
                                        updatedRegistry = tweakableDeviceFound = true;
                                    }
                                    else
                                    {
                                        tweakableDeviceFound = true;
                                    }

                                    // Tell the user what happened.
                                    if (removingValues) {
                                        // updatedRegistry is never reset between devices. After
                                        // one write, every later device, including ones that only
                                        // verified their data, prints the write or remove message.
                                        if (updatedRegistry)
                                        {
                                            Console.WriteLine("Found {0}. Removing value {1}.",
                                                matchEntry.parentKey.ToString() + "\\" + matchEntry.subKey + subKey,
                                                matchEntry.valueName);
                                        }
                                    } else {
                                        if (updatedRegistry)
                                        {
                                            Console.WriteLine("Found {0}. Writing data to value {1}.",
                                                matchEntry.parentKey.ToString() + "\\" + matchEntry.subKey + subKey,
                                                matchEntry.valueName);
                                        }
                                        else
                                        {
                                            Console.WriteLine("Found {0}. Verified data exists.",
                                                matchEntry.parentKey.ToString() + "\\" + matchEntry.subKey + subKey);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Can eat these exceptions since in most cases is that a subKey session isn't found.
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Found device not registered. So need to report it.
                    Console.WriteLine("Did not find {0}.",matchEntry.parentKey.ToString() + "\\" + matchEntry.subKey);
                    // Any unexpected error while opening or enumerating the parent key marks the
                    // whole run as failed.
                    success = false;
                }
            }

            // Only need to update the registry if a tweakable device has been found. So check for one.
            if (tweakableDeviceFound || removingValues)
            {
                // Each entry has its own try, so a missing key for one entry does not stop the
                // ones after it.
                foreach (RegistryEntry entry in M_RegistryEntries)
                {
                    // Try must be inside so can catch possible exception.
                    try
                    {
                        bool entrySuccess = false;
                        // When the key is absent, OpenSubKey returns null. GetValue then throws,
                        // and the catch below prints "Did not find" for this entry.
                        RegistryKey subKey = entry.parentKey.OpenSubKey(entry.subKey, true);
                        object valueData = subKey.GetValue(entry.valueName);
                        if (valueData == null) // Didn't find value name.
                        {
                            if (removingValues)
                            {
                                entrySuccess = true;
                            }
                            else
                            {
                                subKey.SetValue(entry.valueName, entry.value, entry.kind);
                                updatedRegistry = entrySuccess = true;
                            }
                        }
                        else if (removingValues) // Found value name need to delete it.
                        {
                            subKey.DeleteValue(entry.valueName);
                            updatedRegistry = entrySuccess = true;
                        }
                        else if (!valueData.Equals(entry.value)) // Found valueName but value is wrong.
                        {
                            // valueData.Equals compares boxed values. A DWORD read back as an int
                            // equals the boxed int 0 in the entry, so the value is rewritten only
                            // when its number differs.
                            subKey.SetValue(entry.valueName, entry.value, entry.kind);
                            updatedRegistry = entrySuccess = true;
                        }
                        else // Found valueName and right value
                        {
                            entrySuccess = true;
                        }

                        // Tell the user what happened.
                        if (removingValues)
                        {
                            if (updatedRegistry)
                            {
                                Console.WriteLine("Found {0}. Removing value {1}.",
                                    entry.parentKey.ToString() + "\\" + entry.subKey,
                                    entry.valueName);
                            }
                        }
                        else 
                        {
                            if (updatedRegistry)
                            {
                                Console.WriteLine("Found {0}. Writing data {1} to value {2}.",
                                    entry.parentKey.ToString() + "\\" + entry.subKey,
                                    entry.value,
                                    entry.valueName);
                            }
                            else
                            {
                                Console.WriteLine("Found {0}. Verified data exists.",
                                    entry.parentKey.ToString() + "\\" + entry.subKey);
                            }
                        }
                        // Every branch above sets entrySuccess to true, so success can be cleared
                        // only through the adapter pass.
                        if (!entrySuccess)
                        {
                            success = false;
                        }
                    }
                    catch (Exception)
                    {
                        // Didn't find registry key no need to try to write to it.
                        Console.WriteLine("Did not find {0}.", entry.parentKey.ToString() + "\\" + entry.subKey);
                    }
                }
            }
            // This message can appear during an uninstall too, when no matching adapter key was
            // found.
            if (!tweakableDeviceFound)
            {
                Console.WriteLine("Did not find a Tweakable Device.");
            }
            // "successfully updated" needs all three flags. If success holds without both a device
            // and a change, the run prints "verified" instead. A cleared success always prints the
            // failure message.
            if (success && tweakableDeviceFound == true && updatedRegistry == true)
            {
                Console.WriteLine("Registry settings successfully updated. You must restart the computer for the settings to take effect.");
            }
            else if (success)
            {
                Console.WriteLine("Registry settings verified.");
            }
            else
            {
                Console.WriteLine("Failed to update registry settings.");
            }
            // Waits for Enter before exiting, which keeps the console window open when the program
            // is started outside a terminal.
            Console.ReadLine();
            // Only the path with success, a found device and an update returns 1. The nested
            // branches all return 0 otherwise.
            if (success)
            {
                if (tweakableDeviceFound)
                {
                    if (updatedRegistry)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }


        }

        /// <summary>
        /// Returns true when both arrays have the same length and equal bytes at every index. For
        /// example, {2,0,0,0} against {3,0,0,0} returns false at index 0. Two empty arrays return
        /// true. A null array throws on GetLength, and in Main that throw is caught by the inner
        /// catch.
        /// </summary>
        private static bool MemoryEqual(ref byte[] bytes1, ref byte[] bytes2)
        {
            int byteCount1 = bytes1.GetLength(0);
            int byteCount2 = bytes2.GetLength(0);
            // Checking the lengths first keeps the loop from indexing past the end of the shorter
            // array.
            if (byteCount1 == byteCount2)
            {
                for (var count = 0; count < byteCount1; count++)
                {
                    if (bytes1[count] != bytes2[count])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
    }
}
