/*
 * Entity mapped to the Users table. Entity Framework stores RoleType as its integer value, so 0 is
 * Administrator.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Mivolix.PrintAdmin.User.Model
{
    /// <summary>
    /// ユーザー情報テーブルのエンティティ
    /// </summary>
    [Table("Users")]
    public class UserInfo
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public RoleType RoleType { get; set; }
    }
}
