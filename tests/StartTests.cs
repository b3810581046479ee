/*
 * Loads the built game assembly from the test output folder. It checks that each of four named
 * embedded resources exists and begins with the expected eight-byte header.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace MosaicRoll.ThreeD.Tests;

public class StartTests
{
    [Fact]
    public void TheGameAssemblyCarriesItsFourImages()
    {
        Assembly game = Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "MosaicRoll3D.dll"));
        foreach (string name in new[] { "cover", "ceramic", "mat", "icon" })
        {
            using Stream stream = game.GetManifestResourceStream(name);
            Assert.NotNull(stream);
            byte[] head = new byte[8];
            // ReadExactly throws if a resource holds fewer than eight bytes.
            stream.ReadExactly(head);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, head);
        }
    }
}
