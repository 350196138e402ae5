/*
 * Entity Framework context for the Users table. It takes its connection from the base class's
 * named connection string.
 */
using System.Data.Entity;
using Mivolix.PrintAdmin.Common.Entity;
using Mivolix.PrintAdmin.User.Model;

namespace Mivolix.PrintAdmin.User.Internal.Entity
{
    /// <summary>
    /// ユーザー情報データベースのDbContextコンテキストです。
    /// </summary>
    public class UserDbContext : PrintAdminDbContext
    {
        /// <summary>
        /// ユーザー情報テーブルのDbSetクラスのインスタンス
        /// </summary>
        public DbSet<UserInfo> Users { get; set; }

        /// <summary>
        /// オブジェクトの作成
        /// </summary>
        /// <returns>オブジェクトのインスタンス</returns>
        public static UserDbContext CreateDbContext()
        {
            // The caller owns the new context and must dispose it, as UserList does with a using
            // block.
            return new UserDbContext();
        }
    }
}
