namespace Mivolix.PrintAdmin.Licence.Model
{
    public enum PeriodType
    {
        /// <summary>
        /// Values are the raw type nibble of the key.
        /// </summary>
        None        = 0x00,

        /// <summary>
        /// 有効日
        /// </summary>
        ExpiredDate = 0x01,  // 1 - 12

        /// <summary>
        /// 有効時間指定
        /// </summary>
        ExpiredTime = 0x0D,  // 13 - 15
    }
}
