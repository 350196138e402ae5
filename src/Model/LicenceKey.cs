/*
 * Entity for a stored licence key. SetupTime is not mapped; it converts to and from
 * SetupUniversalTime, which Entity Framework stores in the SetupTime column as UTC.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mivolix.PrintAdmin.Licence.Model
{
    public class LicenceKey
    {
        #region property
        public int Id { get; set; }

        public string SerialNumber { get; set; }

        public string Key { get; set; }

        [NotMapped] // EF5.0対応のため、プロパティ自体はNotMapped(の属性)を与える
        public DateTime SetupTime
        {
            // SpecifyKind marks the loaded value as UTC, so ToLocalTime converts it whatever Kind
            // it arrived with.
            get { return DateTime.SpecifyKind(SetupUniversalTime, DateTimeKind.Utc).ToLocalTime(); }
            set { SetupUniversalTime = value.ToUniversalTime(); }
        }

        public DateTime? SendMailTime { get; set; }

        public bool IsActive { get; set; }

        public bool IsNotifyExpired { get; set; }

        // EF5.0対応のため、フィールドをマッピングする別名のプロパティを立てる
        [Column("SetupTime")]
        public DateTime SetupUniversalTime { get; set; }
        #endregion
    }
}
