// Tests of ConfigGuard's repair of hand-typed shortcuts in the config file.
using System;
using System.IO;
using Xunit;

namespace CysaRa.Tests
{
    public class ConfigGuardTests
    {
        // A shortcut typed modifier first is written back with the main key first, as the loader reads it.
        [Fact]
        public void AShortcutTypedModifierFirstGetsItsMainKeyFirst()
        {
            string path = Path.Combine(Path.GetTempPath(), "cysara-keys-" + Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, "[General]\n\n# Setting type: KeyboardShortcut\nOpen = ctrl+k\n");
            try
            {
                Assert.Equal(1, ConfigGuard.FixKeys(path, out string changed));
                Assert.Contains("Open = K + LeftControl", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
