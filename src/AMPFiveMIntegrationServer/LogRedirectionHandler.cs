/*
 * Forwards server console output, chat messages and player joins and leaves as UDP datagrams to a
 * host:port read from the udpLogAddress convar. The constructor parses the address and creates the
 * client, then subscribes a one-shot tick handler. That tick registers the events, commands and
 * console listener, then sends a ready line. Every outgoing line goes through SendPacket, which
 * puts a zeroed 7-byte prefix before the text and CR, LF and NUL after it.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;

using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AMPFiveMIntegrationServer
{
    public class LogRedirectionHandler : BaseScript
    {
        /// <summary>
        /// Stays null when the convar is missing or malformed; then no tick handler is attached, so
        /// none of the sending handlers are registered.
        /// </summary>
        private readonly UdpClient client;
        private bool IsSetup = false;

        public LogRedirectionHandler()
        {
            var udpLogAddress = API.GetConvar("udpLogAddress", "");

            if (string.IsNullOrWhiteSpace(udpLogAddress))
            {
                Debug.WriteLine("UDP Logger not configured, please set udpLogAddress to your chosen host:port");
                return;
            }

            var splitHost = udpLogAddress.Split(':');

            if (splitHost.Length != 2) return;
            
            var host = splitHost[0];
            if (!int.TryParse(splitHost[1], out var port)) return;

            client = new UdpClient(host, port);

            Debug.WriteLine($"Starting UDP Logger, sending to udp://{host}:{port}");

            // We can't use API functions here yet, need to use a tick to wait for the engine to connect our script
            Tick += OnTick;
        }

        Task OnTick()
        {
            SetupConsoleListener();
            // Unsubscribing after the first tick makes setup run once; IsSetup also stops a second
            // call from registering handlers twice.
            Tick -= OnTick;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Awkward workaround to the problem where the Cfx loader replaces the console listener with its own
        /// So we must wait for that to happen before we replace it back with ours
        /// </summary>
        void SetupConsoleListener()
        {
            if (IsSetup)
                return;

            EventHandlers["chatMessage"] += new Action<string, string, string, string>(OnChatMessage);
            EventHandlers["playerDropped"] += new Action<Player, string>(OnPlayerDropped);
            EventHandlers["playerConnecting"] += new Action<Player, string, dynamic, dynamic>(OnPlayerConnecting);
            API.RegisterCommand("shutdown", new Action(OnShutdownRequested), true);
            API.RegisterCommand("playerlist", new Action(OnPlayerList), true);

            API.RegisterConsoleListener(new Action<string, string>(OnConsoleMessage));
            Debug.WriteLine("Console Listener setup OK");

            SendPacket("[AMP] Ready");
            IsSetup = true;
        }

        void OnShutdownRequested()
        {
            Debug.WriteLine("Shutdown Requested...");
            foreach (var player in Players)
                API.DropPlayer(player.Handle, "Server shutting down");
            Debug.WriteLine("Goodbye!");
            Environment.Exit(0);
        }
        void OnPlayerList()
        {
            Debug.WriteLine("Name,Id,Ping");
            foreach (var player in Players)
                Debug.WriteLine($"{player.Name},{player.Identifiers["license"]},{player.Ping}ms");
        }

        void OnPlayerDropped([FromSource] Player player, string reason)
        {
            SendPacket($"[Player] {player.Name} disconnected ({reason})");
        }

        void OnPlayerConnecting([FromSource] Player player, string playerName, dynamic setKickReason, dynamic deferrals)
        {
            SendPacket($"[Player] {playerName} ({player.Identifiers["license"]}) joined from {player.EndPoint}");
        }

        void OnChatMessage(string netID, string name, string message, string guid)
        {
            SendPacket("[Chat] " + name + ": " + message);
        }

        void OnConsoleMessage(string channel, string message)
        {
            // Caret-digit colour codes are stripped, so "^1Error^0" becomes "Error". Each
            // character of Environment.NewLine is its own separator, so with a two-character
            // newline a CRLF also yields an empty entry, which is sent as a bare "[Console] "
            // line.
            foreach (var line in Regex.Replace(message, @"\^\d", "").Split(Environment.NewLine.ToCharArray()))
            {
                SendPacket( "[Console] " + line);
            }
        }

        void SendPacket(string message)
        {
            // Any exception is swallowed, so a failed send never propagates into the engine
            // callback that triggered it.
            try
            {
                var packetByteCount = Encoding.UTF8.GetByteCount(message);
                // For "Hi" (2 bytes) the packet is 12 bytes: indexes 0 to 6 zero, 7 and 8 the
                // text, 9 CR, 10 LF, 11 NUL.
                var packet = new byte[packetByteCount + 10];
                Encoding.UTF8.GetBytes(message, 0, message.Length, packet, 7);
                packet[packetByteCount + 7] = 13; // CR
                packet[packetByteCount + 8] = 10; // LF
                packet[packetByteCount + 9] = 0;

                client.Send(packet, packet.Length);
            }
            catch {}
        }
    }
}
