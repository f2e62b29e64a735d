/*
 * Starts the stub server as a child process whose udpLogAddress convar points at a loopback UDP
 * socket, pipes console input to it, and compares the exact UDP packets received there.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace AMPFiveMIntegrationServer.Tests
{
    public class LogRedirectionHandlerTests
    {
        static List<string> Run(string udpLogAddress, string input)
        {
            using var amp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // {0} in the address becomes the socket's port, and "." makes the current directory
            // the resource folder.
            using var server = Process.Start(new ProcessStartInfo("dotnet", $"CitizenFX.Core.dll +set udpLogAddress \"{string.Format(udpLogAddress, ((IPEndPoint)amp.Client.LocalEndPoint).Port)}\" .") { RedirectStandardInput = true });
            server.StandardInput.Write(input);
            server.StandardInput.Close();
            server.WaitForExit();
            Assert.Equal(0, server.ExitCode);

            var packets = new List<string>();
            // Poll waits 500000 microseconds, half a second, so collection stops at the first
            // half-second with no packet.
            while (amp.Client.Poll(500000, SelectMode.SelectRead))
                packets.Add(Encoding.UTF8.GetString(amp.ReceiveAsync().Result.Buffer));
            return packets;
        }

        [Theory]
        [InlineData("")]
        [InlineData("^1hello ^2world", "[Console] hello world")]
        [InlineData("chat Bob hi there", "[Chat] Bob: hi there")]
        [InlineData("drop Bob timed out", "[Player] Bob disconnected (timed out)")]
        [InlineData("playerlist", "[Console] Name,Id,Ping", "[Console] Bob,license:abc,42ms")]
        [InlineData("shutdown\nlate", "[Console] Shutdown Requested...", "[Player] Bob disconnected (Server shutting down)", "[Console] Goodbye!")]
        public void ForwardsEachJobToAmp(string input, params string[] expected)
        {
            // Every run first connects Bob, so three packets always come before the expected ones.
            var sent = new[] { "[Console] Console Listener setup OK", "[AMP] Ready", "[Player] Bob (license:abc) joined from 1.2.3.4" }.Concat(expected);

            // Each packet must be seven NUL bytes, the text, CRLF and one more NUL.
            Assert.Equal(sent.Select(text => $"\0\0\0\0\0\0\0{text}\r\n\0"), Run("127.0.0.1:{0}", "connect Bob license:abc 1.2.3.4 42\n" + input));
        }

        [Theory]
        [InlineData("")]
        [InlineData("127.0.0.1")]
        [InlineData("127.0.0.1:{0}x")]
        public void SendsNothingWithoutAHostAndPort(string udpLogAddress)
        {
            Assert.Empty(Run(udpLogAddress, "^1hello"));
        }
    }
}
