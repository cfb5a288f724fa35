// Stand-ins for the Unity services (Core, Authentication, Relay), which are a game's server with
// sign-in: sign-in is anonymous and local, and a Relay allocation is a port on 127.0.0.1 whose join
// code is kept in a file of this machine's temp folder, where the other players' processes find it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        /// <summary>
        /// Completes at once and does nothing, whereas Unity's InitializeAsync sets up the services
        /// before any of them can be used.
        /// </summary>
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new();
        public bool IsSignedIn { get; private set; }
        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            // Each call makes a new random ID locally, whereas Unity's anonymous sign-in gets the
            // player ID from the Authentication server and keeps it for the same device across
            // sign-ins.
            PlayerId = Guid.NewGuid().ToString("N");
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        public Guid AllocationId { get; set; }
        public int Port { get; set; }
    }

    public class JoinAllocation
    {
        public Guid AllocationId { get; set; }
        public int Port { get; set; }
    }

    public readonly struct RelayServerData
    {
        public readonly string Address;
        public readonly int Port;
        public readonly bool IsHost;
        public RelayServerData(string address, int port, bool isHost) { Address = address; Port = port; IsHost = isHost; }
    }
}

namespace Unity.Services.Relay
{
    using Models;

    public class RelayServiceException : Exception
    {
        public RelayServiceException(string message) : base(message) { }
    }

    public class RelayService
    {
        private const string CodeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "relay-stand-in");
        private static readonly Random Rng = new();
        private readonly Dictionary<Guid, int> _allocations = new();
        private readonly List<string> _codes = new();

        public static RelayService Instance { get; } = new();

        private RelayService()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => _codes.ForEach(code => File.Delete(Path.Combine(Folder, code)));
        }

        /// <summary>A free port on this machine, where the host will listen.</summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            // maxConnections is ignored here, while Unity Relay uses it to cap how many players
            // can join the allocation.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var allocation = new Allocation { AllocationId = Guid.NewGuid(), Port = ((IPEndPoint)probe.LocalEndpoint).Port };
            probe.Stop();
            _allocations[allocation.AllocationId] = allocation.Port;
            return Task.FromResult(allocation);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            if (!_allocations.TryGetValue(allocationId, out var port)) throw new RelayServiceException("Allocation not found.");
            Directory.CreateDirectory(Folder);
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => CodeCharacters[Rng.Next(CodeCharacters.Length)]).ToArray());
            while (File.Exists(Path.Combine(Folder, code)));
            File.WriteAllText(Path.Combine(Folder, code), port.ToString());
            _codes.Add(code);
            return Task.FromResult(code);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            var file = Path.Combine(Folder, joinCode);
            if (joinCode.Length == 0 || joinCode.Any(c => !CodeCharacters.Contains(c)) || !File.Exists(file))
                throw new RelayServiceException($"Join code '{joinCode}' not found.");
            return Task.FromResult(new JoinAllocation { AllocationId = Guid.NewGuid(), Port = int.Parse(File.ReadAllText(file)) });
        }
    }

    public static class AllocationUtils
    {
        /// <summary>
        /// connectionType is ignored and the address is always loopback, whereas Unity builds the
        /// relay server's endpoint for the chosen connection type.
        /// </summary>
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType) =>
            new("127.0.0.1", allocation.Port, true);

        public static RelayServerData ToRelayServerData(JoinAllocation allocation, string connectionType) =>
            new("127.0.0.1", allocation.Port, false);
    }
}
