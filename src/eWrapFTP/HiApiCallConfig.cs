/*
 * Bundles an edge API object with one MYSTATE state instance.
 */
using ExtCommon;
using RTedge;

namespace eWrap
{
    /// <summary>
    /// HiApiCall 設定構造体
    /// </summary>
    public struct HiApiCallConfig
    {
        public edge_API C_EGAPI;
        public MYSTATE C_STATE;
    }
}
