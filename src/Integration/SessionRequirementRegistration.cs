using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace Branedor.Sulfur.ContentLib.Integration
{
    /// <summary>
    /// Registers this library's session requirement with SULFUR Together when that mod is running, so a co-op host and its client
    /// cannot start a session over different content-item databases.
    ///
    /// Everything that touches the SULFUR Together assembly is reached only through <see cref="SulfurTogetherSessionRequirement"/>,
    /// which is NoInlining, so a load failure there is caught here and the library keeps working without the protection.
    /// </summary>
    internal static class SessionRequirementRegistration
    {
        internal static void TryRegister()
        {
            // This check comes first, so without the mod the SULFUR Together types are never
            // touched.
            if (!Chainloader.PluginInfos.ContainsKey(KnownMods.SulfurTogetherGuid))
            {
                LibraryLog.Source.LogInfo("SULFUR Together is not loaded; no co-op session requirement to register.");
                return;
            }
            try
            {
                Register();
            }
            catch (Exception e) when (e is TypeLoadException || e is MissingMethodException || e is MissingFieldException
                || e is System.IO.FileNotFoundException || e is System.IO.FileLoadException || e is BadImageFormatException)
            {
                LibraryLog.Source.LogWarning("SULFUR Together's session requirement API could not be used (" + e.GetType().Name
                    + ": " + e.Message + "). Library items are NOT protected in co-op: play only with the same content mods on "
                    + "every machine. A SULFUR Together older than the API gives this message; updating it resolves that.");
            }
            catch (Exception e)
            {
                LibraryLog.Source.LogError("Registering the co-op session requirement failed: " + e
                    + ". Library items are NOT protected in co-op.");
            }
        }

        /// <summary>
        /// Because this method is not inlined, compiling TryRegister never binds the other
        /// assembly. A bind failure then surfaces when this call is made, inside the try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register()
        {
            int version;
            if (SulfurTogetherSessionRequirement.Register(out version))
                LibraryLog.Source.LogInfo("Registered the co-op session requirement with SULFUR Together (API "
                    + version + ").");
            else
                LibraryLog.Source.LogError("SULFUR Together refused the co-op session requirement; its "
                    + "\"[SessionReq] refused\" line (BepInEx log, or the game's own log) has the reason. Unless that "
                    + "reason is that the requirement is already registered, library items are NOT protected in co-op.");
        }
    }

    internal static class SulfurTogetherSessionRequirement
    {
        /// <summary>False when SULFUR Together refuses the requirement; its own log says why.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Register(out int apiVersion)
        {
            // The version is read before registering, so it is logged even when the registration
            // is refused.
            apiVersion = SULFURTogether.Api.NetSessionRequirements.ApiVersion;
            // The digest is passed as a delegate, not a string, so it is computed whenever SULFUR
            // Together invokes it, not once here.
            return SULFURTogether.Api.NetSessionRequirements.Register(
                ContentLibPlugin.PluginGuid,
                SULFURTogether.Api.SessionRequirementTier.Required,
                ContentLibPlugin.PluginName,
                Registry.ContentDigest.Current,
                new SULFURTogether.Api.SessionIdClaim[]
                {
                    SULFURTogether.Api.SessionIdClaim.Items(Registry.Numbering.ItemFirst, Registry.Numbering.ItemEndExclusive - 1)
                });
        }
    }
}
