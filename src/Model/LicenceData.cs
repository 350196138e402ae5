/*
 * Holds a licence key as a packed binary record and exposes its parts as typed properties. ToBytes
 * marshals the fields in declaration order with no padding, and Create rebuilds an instance from
 * such bytes, so field order and types define the key format. periodData packs the expiry settings
 * into bit fields that are read through a byte swap, and option carries three flags. The
 * parameterless constructor applies trial defaults through the property setters.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Mivolix.PrintAdmin.Licence.Model
{
    [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
    public class LicenceData
    {
        #region *制限値
        /// <summary>
        /// Defaults applied only by the constructor: a 90-day trial limited to two printers.
        /// </summary>
        private const int TrialPeriodValue = 90;
        private const int TrialMaxPrinters = 2;
        #endregion

        #region enum
        /// <summary>
        /// 接続拠点：Localはキーを作ったホストだけで、Serverはどのホストでも復号できる
        /// </summary>
        public enum Host
        {
            Local,
            Server
        }
        #endregion

        #region class variable
        /// <summary>
        /// With the default ANSI marshaling each char becomes one byte, so the record is
        /// 5+2+1+2+2+2+1+1 = 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private char[] header;
        private ushort serialNumber;
        public byte KeyVersion;
        /// <summary>
        /// Zero reads back through MaxUsers as unlimited, and the constructor sets it so.
        /// </summary>
        public UInt16 maxUsers;
        public UInt16 maxPrinters;
        /// <summary>
        /// Getters swap the two bytes and read the result, flip, as: bits 15-12 type, 11-10 unit,
        /// 9-1 value minus one, 0 unusable flag. When the type nibble is 1-12 it is the month
        /// instead, with bits 11-6 year minus 2013 and bits 5-1 day minus one, so date fields
        /// overlap unit and value.
        /// </summary>
        private UInt16 periodData;
        /// <summary>
        /// Bit 7 is AvailableLdap, bit 6 Trial and bit 5 UnlimitedFormat; no other bits are read in
        /// this class.
        /// </summary>
        private byte option;
        private byte reserved;
        #endregion

        #region constructor
        public LicenceData()
        {
            Trial = true;
            maxPrinters = TrialMaxPrinters;
            maxUsers = 0;
            // Each setter masks only its own bits, so these combine. Traced, periodData ends as
            // 0xB3D8, whose swap 0xD8B3 reads back as type 13 (ExpiredTime), unit 2 (Day), value
            // 89+1 = 90 and the unusable bit set.
            PeriodType = PeriodType.ExpiredTime;
            PeriodUnit = PeriodUnit.Day;
            PeriodValue = TrialPeriodValue;
            PeriodUnusable = true;
            AvailableLdap = false;
            UnlimitedFormat = true;
        }
        #endregion

        #region property
        public string SerialNumber
        {
            get
            {
                string serial = string.Format(
                    "{0}{1:D5}",
                    new string(header),
                    serialNumber);
                return serial;
            }
            // Needs at least five characters followed by digits that fit a UInt16, or ToCharArray
            // or Parse throws. For example, "ABCDE123" stores header ABCDE and 123, and the getter
            // pads it back as "ABCDE00123".
            set
            {
                header = value.ToCharArray(0, 5);
                serialNumber = UInt16.Parse(value.Substring(5), CultureInfo.InvariantCulture);
            }
        }

        public LicenceMemberCount MaxUsers
        {
            get { return new LicenceMemberCount(maxUsers); }
        }

        public LicenceMemberCount MaxPrinters
        {
            get { return new LicenceMemberCount(maxPrinters); }
        }

        /// <summary>
        /// 有効期限種別
        /// </summary>
        public PeriodType PeriodType
        {
            get
            {
                UInt16 flip;

                // Type nibbles 1-12 are months, so every dated key reports ExpiredDate. Other
                // nibbles go through Enum.Parse by number, such as 0 to None and 13 to
                // ExpiredTime.
                flip = (UInt16)((periodData << 8 & 0xFF00) | (periodData >> 8 & 0x00FF));
                UInt16 tmpType = (UInt16)((flip >> 12) & 0x000F);
                if (1 <= tmpType && tmpType <= 12)
                {
                    return PeriodType.ExpiredDate;
                }
                return (PeriodType)Enum.Parse(typeof(PeriodType), tmpType.ToString());
            }
            set
            {
                // The type nibble sits in raw bits 7-4, which become flip bits 15-12 after the
                // swap. Setting ExpiredDate writes nibble 1, which PeriodDate reads as January.
                periodData &= 0xFF0F;
                periodData |= (UInt16)((UInt16)value << 4);
            }
        }

        /// <summary>
        /// 有効単位
        /// </summary>
        public PeriodUnit PeriodUnit
        {
            get
            {
                UInt16 flip;
                flip = (UInt16)((periodData << 8 & 0xFF00) | (periodData >> 8 & 0x00FF));

                // On a dated key these bits are the upper two year bits.
                UInt16 tmpFlip = (UInt16)((flip >> 10) & 0x0003);
                int unit = tmpFlip;
                return (PeriodUnit)(unit);
            }
            set
            {
                periodData &= 0xfff3;
                periodData |= (UInt16)((UInt16)value << 2);
            }
        }

        /// <summary>
        /// 有効年月日
        /// </summary>
        public DateTime? PeriodDate
        {
            get
            {
                UInt16 flip;
                flip = (UInt16)((periodData << 8 & 0xFF00) | (periodData >> 8 & 0x00FF));
                UInt16 tmpType = (UInt16)((flip >> 12) & 0x000F);
                DateTime? date = null;
                // Example: flip 0x31DC gives month 3, year 7+2013 = 2020 and day 14+1 = 15, so 15
                // March 2020. The day field reaches 32, and impossible dates such as 31 February
                // return null.
                if (1 <= tmpType && tmpType <= 12)
                {
                    UInt16 tmpMY = (UInt16)((flip >> 6) & 0x003F);
                    int year = tmpMY + 2013;
                    UInt16 tmpDay = (UInt16)((flip >> 1) & 0x001F);
                    int day = tmpDay + 1;
                    try
                    {
                        date = new DateTime(year, tmpType, day);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        /* Ignore */
                    }
                }
                return date;
            }
        }

        /// <summary>
        /// 有効値
        /// </summary>
        public int PeriodValue
        {
            get
            {
                UInt16 flip;
                flip = (UInt16)((periodData << 8 & 0xFF00) | (periodData >> 8 & 0x00FF));

                UInt16 tmpFlip = (UInt16)((flip >> 1) & 0x01FF);
                int value = tmpFlip + 1;
                return value;
            }
            set
            {
                // 0x01FC keeps type, unit and the unusable bit, and clears the nine value bits,
                // which straddle both raw bytes.
                periodData &= 0x01fc;
                value--; //0始まり対応
                // Example: 90 becomes 89, shifted to 0xB2 and swapped to raw 0xB200. Values
                // outside 1-512 wrap within the nine bits.
                UInt16 tmpValue = (UInt16)(((UInt16)value << 1) & 0x03FE);
                tmpValue = (UInt16)(((tmpValue << 8) & 0xFF00) | (tmpValue >> 8 & 0x00FF));
                periodData |= tmpValue;
            }
        }

        /// <summary>
        /// 起動不可連動有無
        /// </summary>
        public bool PeriodUnusable
        {
            get
            {
                UInt16 flip;
                flip = (UInt16)((periodData << 8 & 0xFF00) | (periodData >> 8 & 0x00FF));
                // Flip bit 0, stored as raw 0x0100, is the unusable flag in both layouts.
                return ((UInt16)(flip & 0x0001)).Equals((UInt16)1);
            }
            set
            {
                if (value)
                {
                    periodData |= 0x0100;
                }
                else
                {
                    periodData &= 0xfeff;
                }
            }
        }

        /// <summary>
        /// Timeアクセス制御可否
        /// </summary>
        public bool AvailableLdap
        {
            get { return ((UInt16)((option >> 7) & 0x01)).Equals((UInt16)1); }
            set
            {
                if (value)
                {
                    option |= 0x80;
                }
                else
                {
                    option &= 0x7f;
                }
            }
        }

        /// <summary>
        /// LDAPユーザーが無制限か
        /// </summary>
        /// <remarks>
        /// AvailableLdap が未定義のライセンスキーでは常にfalseを返す
        /// </remarks>
        public bool IsUnlimitedLdapUsers
        {
            // True only when the LDAP bit is set and maxUsers is 0; a limited user count always
            // gives false.
            get { return (AvailableLdap && !MaxUsers.IsLimited); }
        }

        /// <summary>
        /// 試用可否
        /// </summary>
        public bool Trial
        {
            get { return ((UInt16)((option >> 6) & 0x01)).Equals((UInt16)1); }
            set
            {
                if (value)
                {
                    option |= 0x40;
                }
                else
                {
                    option &= 0xbf;
                }
            }
        }

        /// <summary>
        /// 印刷書式の無制限利用で使用
        /// </summary>
        public bool UnlimitedFormat
        {
            get { return ((UInt16)((option >> 5) & 0x01)).Equals((UInt16)1); }
            set
            {
                if (value)
                {
                    option |= 0x20;
                }
                else
                {
                    option &= 0xdf;
                }
            }
        }
        #endregion

        #region public
        public byte[] ToBytes()
        {
            int size = Marshal.SizeOf(this);
            byte[] arr = new byte[size];

            // Pinning lets StructureToPtr write straight into the managed array. fDeleteOld is
            // false because the array holds no earlier marshaled data.
            GCHandle h = GCHandle.Alloc(arr, GCHandleType.Pinned);
            Marshal.StructureToPtr(this, h.AddrOfPinnedObject(), false);
            h.Free();
            return arr;
        }

        public static LicenceData Create(byte[] bytes)
        {
            // The array must hold a full record in ToBytes layout, since PtrToStructure reads a
            // whole LicenceData from its start.
            GCHandle h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            LicenceData tmp = (LicenceData)Marshal.PtrToStructure(
                h.AddrOfPinnedObject(),
                typeof(LicenceData));
            h.Free();

            return tmp;
        }

        public void Dump()
        {
            byte[] bytes = ToBytes();
            Console.WriteLine("==========================================");
            // Rows of eight bytes rely on the record length being a multiple of eight, as the
            // 16-byte layout is; otherwise ConstrainedCopy would throw on the last row.
            for (int i = 0; i < bytes.Length; i += 8)
            {
                // ブロックを切り出す
                byte[] range = new byte[8];
                Array.ConstrainedCopy(bytes, i, range, 0, 8);
                foreach (byte oneByte in range)
                {
                    Console.Write("{0} ", oneByte.ToString("x2"));
                }
                Console.WriteLine();
            }
            Console.WriteLine("==========================================");

            Console.WriteLine("SerialNumber:{0} ", SerialNumber);
            Console.WriteLine("KeyVersion:{0} ", KeyVersion);
            Console.WriteLine("MaxUsers:{0} ", MaxUsers);
            Console.WriteLine("MaxPrinters:{0} ", MaxPrinters);
            Console.WriteLine("MaxUsers:{0} ", MaxUsers);
            Console.WriteLine("PeriodData:{0} ", periodData);
            Console.WriteLine("Option:{0} ", option);
            Console.WriteLine("------------------------------------------");
            Console.WriteLine("PeriodType:{0} ", PeriodType);
            Console.WriteLine("PeriodUnit:{0} ", PeriodUnit);
            Console.WriteLine("PeriodValue:{0} ", PeriodValue);
            Console.WriteLine("PeriodDate:{0} ", PeriodDate);
            Console.WriteLine("PeriodUnusable:{0} ", PeriodUnusable);
            Console.WriteLine("AvailableLdap:{0} ", AvailableLdap);
            Console.WriteLine("Trial:{0} ", Trial);
            Console.WriteLine("UnlimitedFormat:{0} ", UnlimitedFormat);
            Console.WriteLine("==========================================");

            Console.WriteLine();
        }
        #endregion
    }
}
