/*
 * Bundles an edge_API and a MYSTATE; copies of the struct share one MYSTATE.
 */
using ExtCommon;                       // MYSTATE

namespace eWrap
{
    public struct HiApiCallConfig
    {
        public RTedge.edge_API C_EGAPI;
        public MYSTATE C_STATE;
    }
}
