using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace clishare.Tests
{
    public class NetworkingExtensionsTests
    {
        [Fact]
        public void ToIPAddress_ParsesLiterals_ResolvesNames_AndNamesTheHostItCannotFind()
        {
            Assert.Equal(IPAddress.Parse("192.0.2.7"), "192.0.2.7".ToIPAddress(false));
            IPAddress local = "localhost".ToIPAddress(false);
            Assert.Equal(AddressFamily.InterNetwork, local.AddressFamily);
            Assert.True(IPAddress.IsLoopback(local));
            var e = Assert.ThrowsAny<Exception>(() => "nohost.invalid".ToIPAddress(false));
            Assert.Contains("nohost.invalid", e.Message);
        }

        [Fact]
        public void GetAvailableUDPPort_PassesOverAPortInUse()
        {
            CommandLine.Parameters = new CommandLineParameters();
            using (var held = new UdpClient(0))
            {
                int port = ((IPEndPoint)held.Client.LocalEndPoint).Port;
                Assert.NotEqual(port, NetworkingExtensions.getAvailableUDPPort("", port));
            }
        }

        [Fact]
        public void GetLocalIP_GivesAnIPv4Address()
        {
            Assert.Equal(AddressFamily.InterNetwork, NetworkingExtensions.getLocalIP().AddressFamily);
        }
    }
}
