#region


#endregion

namespace Solrovia.Peripheral.Common
{
    #region enum AccessCommandBuzzerType
    /// <summary>
    /// 蜂鸣器指令控制类型
    /// </summary>
    public enum AccessCommandBuzzerType : int
    {
        /// <summary>
        /// 此状态指示蜂鸣器常响。
        /// </summary>
        On = 0x00,
        /// <summary>
        /// 此状态表示蜂鸣器为关闭状态。
        /// </summary>
        Off = 0x01,
        /// <summary>
        /// The card reader code's name for Pulse.
        /// </summary>
        Flash = Pulse,
        /// <summary>
        /// 蜂鸣器断续鸣响。
        /// </summary>
        Pulse = 0x02
    }
    #endregion
}
