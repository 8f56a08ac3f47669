/*
 * Decides, for each save state instance, whether the library lets the game read it and write it.
 * OnRead runs as a state is loaded and records a status in SaveStateTracker: Blocked,
 * PassedThrough, or Normalized once the registry is sealed. AllowWrite feeds that recorded status
 * and the library's state into DecideWrite. It then stamps the content map and parks insured
 * library items, refuses the write, or lets it pass. The Swap it returns must go to AfterWrite
 * once the write completes. A throw in OnRead blocks the state and a throw in AllowWrite refuses
 * the write, so the exception does not reach the game.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using Branedor.Sulfur.ContentLib.Registry;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib.Saves
{
    internal static class SaveGuard
    {
        internal static void OnRead(SulfurSaveState state, int slot, bool backup)
        {
            try
            {
                // States whose load did not succeed get no tracker entry, so AllowWrite later sees
                // an unknown status for them.
                if (state.loadResult != LoadResults.Success)
                    return;

                string where = backup ? $"slot {slot} backup" : $"slot {slot}";
                // A faulted library blocks for the session any state that holds library numbers. A
                // state without them is marked PassedThrough.
                if (LibraryState.IsFaulted)
                {
                    if (SaveNormalizer.ContainsLibraryNumbers(state))
                        Block(state, where + " holds library items and the library is faulted (" + LibraryState.FaultReason + ")");
                    else
                        SaveStateTracker.Set(state, SaveStateStatus.PassedThrough);
                    return;
                }

                // Before the registry is sealed the state is left as loaded. DecideWrite later
                // refuses to write it if it holds library numbers by then.
                if (LibraryState.Declarations.Phase != RegistryPhase.Sealed)
                {
                    SaveStateTracker.Set(state, SaveStateStatus.PassedThrough);
                    return;
                }

                // Tables is taken as non-null here because the registry is sealed and the library
                // is not faulted.
                NormalizeReport report = SaveNormalizer.Normalize(state, LibraryState.Tables!.LiveItemNumbers, LibraryState.Tables!.LiveEnchantmentKeyByItemKey);
                SaveStateTracker.Set(state, SaveStateStatus.Normalized);
                if (report.Changed)
                    LibraryLog.Source.LogInfo($"Read {where}: {report}.");
            }
            catch (Exception ex)
            {
                // Any throw during normalization blocks the state, and Blocked wins every later
                // write decision, so a half-normalized state is never written.
                Block(state, $"slot {slot}{(backup ? " backup" : string.Empty)} could not be normalized: {ex.Message}");
                LibraryLog.Source.LogDebug(ex.ToString());
            }
        }

        /// <summary>
        /// Returns true to let the game write and false when the write is refused. The swap is
        /// non-null only for a stamped write whose insured list held library items. A null state
        /// passes without any check.
        /// </summary>
        internal static bool AllowWrite(SulfurSaveState? state, Action<SaveResults>? onCompleted, out InsuredHold.Swap? swap)
        {
            swap = null;
            try
            {
                if (state == null)
                    return true;

                // An unknown state is passed as a null status rather than the PassedThrough
                // default that TryGet writes, because DecideWrite treats the two differently.
                bool known = SaveStateTracker.TryGet(state, out SaveStateStatus status, out string? blockedReason);
                WriteDecision decision = DecideWrite(
                    state,
                    LibraryState.Declarations.Phase == RegistryPhase.Sealed,
                    LibraryState.IsFaulted,
                    LibraryState.FaultReason,
                    known ? status : (SaveStateStatus?)null,
                    blockedReason,
                    LibraryState.Tables?.LiveItemNumbers,
                    out string? reason);
                switch (decision)
                {
                    case WriteDecision.Stamp:
                        // Both the stamp and the parked insured items change the state the game is
                        // about to serialize.
                        state.PLAYER_RECORDS ??= new SerializableDictionary<string, int>();
                        SaveMap.Stamp(state.PLAYER_RECORDS, LibraryState.Tables!.LiveItemNumbers);
                        swap = InsuredHold.Begin(state);
                        return true;
                    case WriteDecision.Refuse:
                        return Refuse(state, reason!, onCompleted);
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                return Refuse(state, "the write check threw " + ex.Message, onCompleted);
            }
        }

        internal static void AfterWrite(InsuredHold.Swap? swap)
        {
            // A null swap means nothing was parked, so there is nothing to restore.
            if (swap == null)
                return;
            try
            {
                swap.End();
            }
            catch (Exception ex)
            {
                // A failed restore is only logged, because the write has already happened.
                LibraryLog.Source.LogError($"Could not put the insured items back after a save write: {ex}");
            }
        }

        /// <summary>
        /// The write decision as data, so it can be tested without a game. Priority order:
        /// <list type="number">
        /// <item><see cref="SaveStateStatus.Blocked"/> always wins: a flagged state, active or not, can never
        /// be stamped or rewritten, and refusing it is the only way out.</item>
        /// <item>Otherwise, while the library is neither sealed nor faulted, the write passes
        /// unchanged.</item>
        /// <item>A faulted library refuses a state that holds library numbers.</item>
        /// <item><see cref="SaveStateStatus.PassedThrough"/> while sealed means the state was read
        /// before the library was ready, and is refused when it holds library numbers.</item>
        /// <item>An unknown status with a readable map that does not match this run is refused: it
        /// was not read through the save path and carries another run's map.</item>
        /// <item>Anything else is stamped as this library's.</item>
        /// </list>
        /// </summary>
        internal static WriteDecision DecideWrite(SulfurSaveState state, bool isSealed, bool isFaulted, string? faultReason,
            SaveStateStatus? status, string? blockedReason, IReadOnlyDictionary<string, ushort>? live, out string? reason)
        {
            reason = null;

            if (status == SaveStateStatus.Blocked)
            {
                reason = blockedReason;
                return WriteDecision.Refuse;
            }

            if (!isSealed && !isFaulted)
                return WriteDecision.Pass;

            // This scan of the state is done only after the cheaper checks above.
            bool holdsLibraryItems = SaveNormalizer.ContainsLibraryNumbers(state);

            if (isFaulted)
            {
                if (!holdsLibraryItems)
                    return WriteDecision.Pass;
                reason = "it holds library items and the library is faulted (" + faultReason + ")";
                return WriteDecision.Refuse;
            }

            if (status == SaveStateStatus.PassedThrough)
            {
                if (!holdsLibraryItems)
                    return WriteDecision.Pass;
                reason = "it was read before the library was ready and now holds library items";
                return WriteDecision.Refuse;
            }

            // Take a state OnRead never saw whose valid saved map gives key "a" the number 5,
            // while this run gives "a" the number 6: MapEquals fails and the write is refused.
            // With no library records at all, the same state is stamped.
            if (!status.HasValue && SaveMap.HasAnyRecord(state.PLAYER_RECORDS) && !MapEquals(SaveMap.Read(state.PLAYER_RECORDS), live))
            {
                reason = "it was not read through the game's save loader and carries a content map from another run";
                return WriteDecision.Refuse;
            }

            return WriteDecision.Stamp;
        }

        /// <summary>
        /// Equal counts plus every live pair found in the saved map means the two maps are
        /// identical. Two live keys sharing one number cannot both match. An absent or invalid
        /// saved map never equals the live map.
        /// </summary>
        private static bool MapEquals(SavedMap saved, IReadOnlyDictionary<string, ushort>? live)
        {
            if (saved.Status != SavedMapStatus.Valid || live == null || saved.KeyByNumber.Count != live.Count)
                return false;
            foreach (KeyValuePair<string, ushort> entry in live)
            {
                if (!saved.KeyByNumber.TryGetValue(entry.Value, out string? key) || key != entry.Key)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The reason is stored with the Blocked status and becomes the refusal reason for every
        /// later write of this instance.
        /// </summary>
        private static void Block(SulfurSaveState state, string reason)
        {
            SaveStateTracker.Set(state, SaveStateStatus.Blocked, reason);
            LibraryLog.Source.LogError($"SAVE PROTECTED: {reason}. The game will run on the save as it is on disk, and nothing will be written to it this session, so no item is lost or changed.");
        }

        private static bool Refuse(SulfurSaveState state, string reason, Action<SaveResults>? onCompleted)
        {
            int count = SaveStateTracker.CountBlockedWrite(state);
            // Logs on the first refusal and then on every twentieth (1, 20, 40, and so on) to
            // limit log volume.
            if (count == 1 || count % 20 == 0)
                LibraryLog.Source.LogError($"Save write for slot {state.slotIndex} blocked ({count} so far): {reason}. Progress in this session is not saved.");

            // The state is marked only when the alert was actually shown, so a failed alert, such
            // as one with no UIManager, is tried again on the next refusal.
            if (!SaveStateTracker.WasAlerted(state) && Alert("SULFUR Content Lib: this session is NOT being saved (" + reason + "). See the BepInEx log."))
                SaveStateTracker.MarkAlerted(state);

            try
            {
                // The game's callback still receives Error, so the caller learns that the save did
                // not happen.
                onCompleted?.Invoke(SaveResults.Error);
            }
            catch (Exception ex)
            {
                LibraryLog.Source.LogError($"A save completion callback threw: {ex}");
            }

            return false;
        }

        private static bool Alert(string text)
        {
            try
            {
                UIManager? ui = StaticInstance<UIManager>.Instance;
                if (ui == null)
                    return false;
                ui.ShowSmallAlert(text, 10f, UISounds.Error);
                return true;
            }
            catch (Exception ex)
            {
                LibraryLog.Source.LogDebug("Could not show the alert: " + ex.Message);
                return false;
            }
        }
    }
}
