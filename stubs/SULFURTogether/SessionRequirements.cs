// Stand-in for the co-op mod: a BepInEx plugin that keeps the session requirements other mods register with it.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;

namespace SULFURTogether
{
    [BepInPlugin("com.branedor.sulfur.together", "Co-op mod", "1.0.0")]
    public sealed class SulfurTogetherPlugin : BaseUnityPlugin
    {
    }
}

namespace SULFURTogether.Api
{
    public enum SessionRequirementTier
    {
        Required = 2,
    }

    /// <summary>A range of ids that a requirement claims for its own.</summary>
    public sealed class SessionIdClaim
    {
        private SessionIdClaim(ushort first, ushort last)
        {
            First = first;
            Last = last;
        }

        public ushort First { get; }

        public ushort Last { get; }

        public static SessionIdClaim Items(ushort first, ushort last) => new SessionIdClaim(first, last);
    }

    public sealed class SessionRequirement
    {
        internal SessionRequirement(string id, SessionRequirementTier tier, Func<string> digest, SessionIdClaim[] claims)
        {
            Id = id;
            Tier = tier;
            Digest = digest;
            Claims = claims;
        }

        public string Id { get; }

        public SessionRequirementTier Tier { get; }

        /// <summary>Asked whenever a session compares peers.</summary>
        public Func<string> Digest { get; }

        public IReadOnlyList<SessionIdClaim> Claims { get; }
    }

    public static class NetSessionRequirements
    {
        public const int ApiVersion = 1;

        private static readonly ManualLogSource Log = Logger.CreateLogSource("Co-op mod");
        private static readonly List<SessionRequirement> Requirements = new List<SessionRequirement>();

        public static IReadOnlyList<SessionRequirement> Registered => Requirements;

        /// <summary>False, with a "[SessionReq] refused" line, for an empty id or one already registered.</summary>
        public static bool Register(string id, SessionRequirementTier tier, string displayName, Func<string> digest, SessionIdClaim[] claims)
        {
            string refused = string.IsNullOrEmpty(id) ? "the id is empty"
                : Requirements.Exists(r => r.Id == id) ? "'" + id + "' is already registered"
                : null;
            if (refused != null)
            {
                Log.LogWarning("[SessionReq] refused: " + refused);
                return false;
            }
            Requirements.Add(new SessionRequirement(id, tier, digest, claims));
            Log.LogInfo("[SessionReq] registered '" + id + "' (" + tier + ")");
            return true;
        }
    }
}
