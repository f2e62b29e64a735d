// Stand-in for FXServer and the CitizenFX.Core API that the resource calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    /// <summary>
    /// Reads the leading +set name/value triples into convars, loads every BaseScript subclass from
    /// the assemblies that fxmanifest.lua names, then turns stdin lines into commands or connect,
    /// chat and drop events. Unlike FXServer, which runs Tick handlers every frame, each script's
    /// Tick runs only once here, before any input is read.
    /// </summary>
    internal static class Server
    {
        public static Dictionary<string, string> Convars = new();
        public static Dictionary<string, Delegate> Commands = new();
        public static Delegate ConsoleListeners;
        public static Dictionary<string, Player> Players = new();

        static void Main(string[] args)
        {
            var i = 0;
            for (; args[i] == "+set"; i += 3)
                Convars[args[i + 1]] = args[i + 2];

            foreach (Match script in Regex.Matches(System.IO.File.ReadAllText(args[i] + "/fxmanifest.lua"), @"server_script\s+'([^']+)'"))
                foreach (var type in Assembly.LoadFrom(args[i] + "/" + script.Groups[1].Value).GetTypes())
                    if (type.IsSubclassOf(typeof(BaseScript)))
                        ((BaseScript)Activator.CreateInstance(type)).RunTick();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ');
                var rest = string.Join(" ", words.Skip(2));
                if (Commands.TryGetValue(words[0], out var command))
                    command.DynamicInvoke();
                else if (words[0] == "connect")
                {
                    var player = new Player { Handle = words[1], Name = words[1], EndPoint = words[3], Ping = int.Parse(words[4]), Identifiers = { ["license"] = words[2] } };
                    Players[player.Handle] = player;
                    Raise("playerConnecting", player, player.Name, null, null);
                }
                else if (words[0] == "chat")
                    Raise("chatMessage", words[1], words[1], rest, null);
                else if (words[0] == "drop")
                    Native.API.DropPlayer(words[1], rest);
                else
                    Debug.WriteLine(line);
            }
        }

        public static void Raise(string eventName, params object[] args)
        {
            foreach (var handler in BaseScript.EventHandlers[eventName])
                handler.DynamicInvoke(args);
        }
    }

    public abstract class BaseScript
    {
        public event Func<Task> Tick;

        protected internal static EventHandlerDictionary EventHandlers = new();

        // A copy, as scripts drop players while looping
        protected IEnumerable<Player> Players => Server.Players.Values.ToList();

        internal void RunTick() => Tick?.Invoke()?.Wait();
    }

    public class EventHandlerDictionary : Dictionary<string, EventHandlerEntry>
    {
        public new EventHandlerEntry this[string eventName]
        {
            get => TryGetValue(eventName, out var entry) ? entry : new();
            set => base[eventName] = value;
        }
    }

    public class EventHandlerEntry : List<Delegate>
    {
        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler)
        {
            entry.Add(handler);
            return entry;
        }
    }

    public class Player
    {
        public string Handle, Name, EndPoint;
        public int Ping;
        public Dictionary<string, string> Identifiers = new();
    }

    public class FromSourceAttribute : Attribute
    {
    }

    public static class Debug
    {
        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
            Server.ConsoleListeners?.DynamicInvoke("", text);
        }
    }
}

namespace CitizenFX.Core.Native
{
    public static class API
    {
        public static string GetConvar(string name, string defaultValue) => Server.Convars.TryGetValue(name, out var value) ? value : defaultValue;

        /// <summary>
        /// The restricted flag is ignored here, whereas FXServer checks permissions before running
        /// a restricted command.
        /// </summary>
        public static void RegisterCommand(string name, Delegate handler, bool restricted) => Server.Commands[name] = handler;

        public static void RegisterConsoleListener(Delegate listener) => Server.ConsoleListeners = Delegate.Combine(Server.ConsoleListeners, listener);

        public static void DropPlayer(string handle, string reason)
        {
            Server.Raise("playerDropped", Server.Players[handle], reason);
            Server.Players.Remove(handle);
        }
    }
}
