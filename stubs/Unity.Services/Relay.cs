// Stand-in for Unity.Services.Relay: an allocation is a free loopback UDP port, kept with its join code in the store.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    public enum RelayExceptionReason { AllocationNotFound, Forbidden, JoinCodeNotFound, NetworkError, RateLimited, Unauthorized }

    public class RelayServiceException : RequestFailedException
    {
        public RelayExceptionReason Reason { get; }

        internal RelayServiceException(RelayExceptionReason reason, string message) : base(message) { Reason = reason; }
    }

    public interface IRelayService
    {
        Task<List<Region>> ListRegionsAsync();
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        static readonly LoopbackRelay Service = new LoopbackRelay();
        public static IRelayService Instance => UnityServices.Require<IRelayService>(Service);
    }

    internal sealed class LoopbackRelay : IRelayService
    {
        /// <summary>The one region this relay serves: every allocation is on this machine's loopback.</summary>
        internal const string Loopback = "loopback";
        /// <summary>Allocations are forgotten this long after they were made.</summary>
        static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

        static Task<T> Run<T>(Func<List<Allocation>, T> work)
        {
            string me = AuthenticationService.Caller;
            return Task.Run(() =>
            {
                if (me == null) throw new RelayServiceException(RelayExceptionReason.Unauthorized, "the player is not signed in");
                return Store.Update("relay", (List<Allocation> all) =>
                {
                    all.RemoveAll(a => DateTime.UtcNow - a.Created > Lifetime);
                    return work(all);
                });
            });
        }

        /// <summary>
        /// Unity lists its cloud regions; this stub always lists just the loopback one.
        /// </summary>
        public Task<List<Region>> ListRegionsAsync() => Run(all => new List<Region> { new Region(Loopback) });

        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) => Run(all =>
        {
            if (maxConnections < 1 || maxConnections > 100) throw new ArgumentException("an allocation takes 1 to 100 connections");
            if (region != null && region != Loopback) throw new ArgumentException("no relay in region " + region);
            var a = new Allocation { AllocationId = Guid.NewGuid(), Region = Loopback, Created = DateTime.UtcNow };
            do a.Port = FreePort(); while (all.Exists(o => o.Port == a.Port));
            all.Add(a);
            return a;
        });

        static ushort FreePort()
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)s.LocalEndPoint).Port;
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId) => Run(all =>
        {
            var a = all.Find(o => o.AllocationId == allocationId)
                    ?? throw new RelayServiceException(RelayExceptionReason.AllocationNotFound, "allocation not found: " + allocationId);
            if (a.JoinCode == null)
                do a.JoinCode = Store.NewId(6, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"); while (all.FindAll(o => o.JoinCode == a.JoinCode).Count > 1);
            return a.JoinCode;
        });

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Run(all =>
        {
            var a = all.Find(o => string.Equals(o.JoinCode, joinCode, StringComparison.OrdinalIgnoreCase))
                    ?? throw new RelayServiceException(RelayExceptionReason.JoinCodeNotFound, "join code not found: " + joinCode);
            return new JoinAllocation { Port = a.Port };
        });
    }
}

namespace Unity.Services.Relay.Models
{
    public class Region
    {
        internal Region(string id) { Id = id; }

        public string Id { get; }
    }

    /// <summary>
    /// Unity's Allocation also exposes the relay server endpoints, key and connection data; this
    /// stub keeps only a loopback port, internal to it.
    /// </summary>
    public class Allocation
    {
        [JsonInclude] public Guid AllocationId { get; internal set; }
        [JsonInclude] public string Region { get; internal set; }
        [JsonInclude] internal ushort Port { get; set; }
        [JsonInclude] internal string JoinCode { get; set; }
        [JsonInclude] internal DateTime Created { get; set; }

        [JsonConstructor]
        internal Allocation() { }
    }

    public class JoinAllocation
    {
        internal ushort Port;
    }

    public static class AllocationUtils
    {
        /// <summary>"udp" and "dtls" both mean plain UDP to the allocation's loopback port here.</summary>
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType)
            => new RelayServerData(Checked(connectionType, allocation.Port), true);

        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType)
            => new RelayServerData(Checked(connectionType, allocation.Port), false);

        /// <summary>
        /// Unity also takes "ws" and "wss"; this stub throws for any type but "udp" and "dtls".
        /// </summary>
        static ushort Checked(string connectionType, ushort port)
            => connectionType == "udp" || connectionType == "dtls" ? port : throw new ArgumentException("unsupported connection type " + connectionType);
    }
}
