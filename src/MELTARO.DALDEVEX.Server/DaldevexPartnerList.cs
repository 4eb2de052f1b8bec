/*
 * Keeps a lock-guarded list of partner server infos, without the own instance, and answers lookups
 * by register number and mode. Every method that reads or changes _infos does so while holding
 * _mutex. ToOverview and GetInfoByRegisterNumber copy their results into a new list inside the
 * lock, so callers iterate outside it. AddInfo keeps one entry per InstanceGuid, and SetSelf
 * purges the own id. GetAnyConnectablePartner probes candidates in insertion order and drops those
 * that fail to connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTARO.DALDEVEX.Server
{
    /// <summary>
    /// Information on the partner instances. Thread-safe.
    /// </summary>
    public class DaldevexPartnerList
    {
        /// <summary>
        /// Guid.Empty until SetSelf is called, so AddInfo also skips infos whose InstanceGuid is
        /// Guid.Empty before then.
        /// </summary>
        Guid _currentGuid = Guid.Empty;

        /// <summary>
        /// Sets the own instance id and removes duplicate information.
        /// </summary>
        public void SetSelf(Guid guid)
        {
            lock (_mutex)
            {
                _infos.RemoveAll(i => i.InstanceGuid.Equals(_currentGuid));
                // Entries added earlier under the new own id would otherwise stay, because AddInfo
                // filters the own id only when adding.
                _infos.RemoveAll(i => i.InstanceGuid.Equals(guid));
                _currentGuid = guid;
            }
        }

        /// <summary>
        /// An info whose InstanceGuid is the own one is not added.
        /// </summary>
        public void AddInfo(MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo info)
        {
            if (info == null)
                return;

            lock (_mutex)
            {
                if (info.InstanceGuid.Equals(_currentGuid))
                    return;

                // An info with the same InstanceGuid is replaced, and the new one goes to the end,
                // so it loses its earlier place in the preference order.
                _infos.RemoveAll(i => i.InstanceGuid.Equals(info.InstanceGuid));
                // Entries for the same register number are also dropped if their Timestamp is more
                // than one minute old. For example, an entry stamped 90 seconds ago goes, while
                // one stamped 30 seconds ago stays.
                _infos.RemoveAll(i => i.RegisterNumber == info.RegisterNumber && i.Timestamp < DateTimeOffset.Now - TimeSpan.FromMinutes(1));
                _infos.Add(info);
            }
        }

        /// <summary>
        /// Produces an overview of the current information.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> ToOverview()
        {
            List<String> overview = new List<string>();

            lock (_mutex)
            {
                // ToString runs inside the lock, so all lines describe one consistent state of the
                // list.
                overview.AddRange(_infos.Select(partnerDaldevexServerInfo => partnerDaldevexServerInfo.ToString()));
            }

            return overview.AsReadOnly();
        }

        /// <summary>
        /// Returns an empty list if none is found.
        /// </summary>
        public IEnumerable<MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo> GetInfoByRegisterNumber(string registerNumber,
                                                                                               MELTARO.DALDEVEX.Common.Protocol.DALDEVEXMode desiredMode,
                                                                                               MELTARO.DALDEVEX.Common.RegisterState desiredOpMode)
        {
            List<MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo> result = new List<MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo>();

            lock (_mutex)
            {
                // Register number, mode and op mode must all match exactly.
                result.AddRange(_infos.Where(partnerDaldevexServerInfo => partnerDaldevexServerInfo.RegisterNumber == registerNumber
                                                                  && partnerDaldevexServerInfo.Mode == desiredMode
                                                                  && partnerDaldevexServerInfo.OpMode == desiredOpMode));
            }

            return result;
        }

        public MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo GetAnyConnectablePartner(String registerNumber, MELTARO.DALDEVEX.Common.Protocol.DALDEVEXMode desiredMode,
                                                                                   MELTARO.DALDEVEX.Common.TimeoutControl timeout)
        {
            // The lock is held across every connection attempt, so other callers wait until a
            // reachable partner is found or no candidate is left.
            lock (_mutex)
            {
                while (true)
                {
                    // A blank register number accepts any register, and the first match in
                    // insertion order is tried.
                    MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo checkedPartner =
                        string.IsNullOrWhiteSpace(registerNumber)
                            ? _infos.FirstOrDefault(i => i.Mode == desiredMode)
                            : _infos.FirstOrDefault(i => i.RegisterNumber == registerNumber && i.Mode == desiredMode);
                    if (checkedPartner == null)
                        return null;

                    // The client is disposed after the probe, so a successful result gives back
                    // only the info, not an open connection.
                    using (var client = new MELTARO.DALDEVEX.CloudClient.DALDEVEXClient(checkedPartner))
                    {
                        if (client.Connect(false, timeout))
                        {
                            return checkedPartner;
                        }
                    }

                    // Remove takes _mutex again, which C# lock allows on the same thread. Since
                    // each failed candidate leaves the list, the loop ends.
                    Remove(checkedPartner);
                }
            }
        }

        /// <summary>
        /// Picks any one, or returns null if there is none. The order of adding gives the preference.
        /// </summary>
        [Obsolete]
        public MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo GetAnyPartner(string registerNumber)
        {
            lock (_mutex)
            {
                // A blank register number returns the first entry whatever its mode.
                return string.IsNullOrWhiteSpace(registerNumber) ? _infos.FirstOrDefault() : _infos.FirstOrDefault(i => i.RegisterNumber == registerNumber);
            }
        }

        /// <summary>
        /// Clears all partner information.
        /// </summary>
        public void Clear()
        {
            lock (_mutex)
            {
                _infos.Clear();
            }
        }

        public void Remove(MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo checkedPartner)
        {
            if (checkedPartner == null)
                return;

            lock (_mutex)
            {
                // List.Remove drops only the first equal entry and ignores an entry that is
                // absent.
                _infos.Remove(checkedPartner);
            }
        }

        private readonly System.Object _mutex = new System.Object();
        private readonly List<MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo> _infos = new List<MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo>();
    }
}
