using System.Data.Common;
using System.Data.Entity;
using Mivolix.PrintAdmin.Common.Entity;
using Mivolix.PrintAdmin.Licence.Model;


namespace Mivolix.PrintAdmin.Licence.Internal.Entity
{
    /// <summary>
    /// Licence情報データベースのDbContextコンテキストです。
    /// </summary>
    public class LicenceDbContext : PrintAdminDbContext
    {
        /// <summary>
        /// コンストラクターです。
        /// </summary>
        /// <param name="connection">データベース コネクションのインスタンス</param>
        public LicenceDbContext(DbConnection connection)
            : base(connection, true)
        {
        }


        /// <summary>
        /// デフォルトコンストラクターです。
        /// ツールで使用するため、デフォルトコンストラクターも必要になる。
        /// ツール使用時以外で、デフォルトコンストラクターを使用すると、
        /// 実行時エラーが発生する。
        /// </summary>
        public LicenceDbContext()
        {
        }


        /// <summary>
        /// 認証情報テーブルのDbSetクラスのインスタンス
        /// </summary>
        public DbSet<LicenceKey> LicenceKeys { get; set; }


        /// <summary>
        /// オブジェクトの作成 デザイン時：システムで利用
        /// </summary>
        /// <returns>オブジェクトのインスタンス</returns>
        public static LicenceDbContext CreateDbContext()
        {
            // Returns a context built with the parameterless constructor, which the class comment
            // limits to tooling use; runtime code gets a working context from the DbConnection
            // constructor, which passes true to the base.
            return new LicenceDbContext();
        }
    }
}
