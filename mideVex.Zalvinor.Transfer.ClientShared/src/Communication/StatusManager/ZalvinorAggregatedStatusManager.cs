/*
 * Ranks child statuses: any Configuration wins, then any Working, then any Error, and Ok only if
 * every child is Ok. No children also gives Ok, since All is true on an empty set; any other mix
 * throws.
 */
using System;
using mideVex.Zalvinor.Transfer.ClientShared.Data;

namespace mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager {
    public class ZalvinorAggregatedStatusManager : AbstractAggregatedStatusManager<ZalvinorStatus> {
        public ZalvinorAggregatedStatusManager(string name)
            : base(name)
        { }

        protected override ZalvinorStatus CalculateStatus()
        {
            // The order sets priority: with one child in Error and one Working, the result is
            // Working.
            if ( Any( ZalvinorStatus.Configuration))
                return ZalvinorStatus.Configuration;

            if ( Any( ZalvinorStatus.Working))
                return ZalvinorStatus.Working;

            if ( Any( ZalvinorStatus.Error))
                return ZalvinorStatus.Error;

            if ( All( ZalvinorStatus.Ok))
                return ZalvinorStatus.Ok;

            throw new InvalidOperationException("The status manager was unexpectedly unable to determine status.");
        }
    }
}
