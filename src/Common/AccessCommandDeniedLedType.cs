#region


#endregion

namespace Solrovia.Peripheral.Common
{
    #region enum AccessCommandDeniedLedType
    /// <summary>
    /// 指示灯指令控制类型 拒绝接受卡时响应控制
    /// </summary>

    public enum AccessCommandDeniedLedType : int
    {

        /// <summary>
        /// 此状态指示灯常亮。
        /// </summary>
        On = 0x00,
        /// <summary>
        /// 此状态指示灯不亮。
        /// </summary>
        Off = 0x01,
        /// <summary>
        /// 指示灯闪烁。
        /// </summary>
        Flashing = 0x02
    }
    #endregion
}
