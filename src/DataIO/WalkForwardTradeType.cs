/*
 * Four trade-direction filters, each with a Description attribute giving a short label such as
 * LO+SO.
 */
using System.ComponentModel;

namespace DataIO
{
    public enum WalkForwardTradeType
    {
        [Description( "ALL" )]
        ALL,

        [Description( "Long Only" )]
        LongOnly,

        [Description( "Short Only" )]
        ShortOnly,

        [Description( "LO+SO" )]
        LongOnlyAndShortOnly
    }
}
