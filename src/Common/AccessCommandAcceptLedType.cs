#region


#endregion

namespace Solrovia.Peripheral.Common
{
    #region enum AccessCommandAcceptLedType
    /// <summary>
    /// 指示灯指令控制类型 接受卡时响应控制
    /// </summary>

    public enum AccessCommandAcceptLedType : int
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
        /// The card reader code's name for Flashing.
        /// </summary>
        Flash = Flashing,
        /// <summary>
        /// 指示灯闪烁。
        /// </summary>
        Flashing = 0x02
    }
    #endregion
}
