// Stand-ins for the Unity services (Core, Authentication, Relay): the members that the scripts call.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new();
        public bool IsSignedIn { get; private set; }
        public Task SignInAnonymouslyAsync()
        {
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

    public class RelayService
    {
        public static RelayService Instance { get; } = new();
        public Task<Allocation> CreateAllocationAsync(int maxConnections) =>
            throw new NotSupportedException("Relay allocations are not served by this stand-in.");
        public Task<string> GetJoinCodeAsync(Guid allocationId) =>
            throw new NotSupportedException("Relay join codes are not served by this stand-in.");
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) =>
            throw new NotSupportedException("Relay allocations are not served by this stand-in.");
    }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType) =>
            new("127.0.0.1", allocation.Port, true);
        public static RelayServerData ToRelayServerData(JoinAllocation allocation, string connectionType) =>
            new("127.0.0.1", allocation.Port, false);
    }
}
