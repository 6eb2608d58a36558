using System;
using System.IO;
using Tachyon;
using Xunit;

namespace Setup.Tests
{
    public class PayloadTests
    {
        [Fact]
        public void PayloadIsTheBuiltApp()
        {
            byte[] payload = SetupProgram.Payload();
            Assert.NotNull(payload);
            Assert.True(payload.Length > 100000);
            Assert.Equal(0x4D, payload[0]);
            Assert.Equal(0x5A, payload[1]);
            Assert.True(Install.LinkTime(payload) > new DateTime(2025, 1, 1));

            // tests/Setup.Tests/bin/<Configuration>/net48 → 002_Tachyon/bin/<Configuration>/net48
            var here = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string built = Path.Combine(here.Parent.Parent.Parent.Parent.Parent.FullName,
                "002_Tachyon", "bin", here.Parent.Name, here.Name, "Tachyon.exe");
            Assert.Equal(File.ReadAllBytes(built), payload);
        }
    }
}
