using System.Data.Common;
using System.Data.Entity;

namespace Mivolix.PrintAdmin.Common.Entity
{
    /// <summary>
    /// PrintAdminデータベースのDbContextの基底クラスです。
    /// </summary>
    public abstract class PrintAdminDbContext : DbContext
    {
        /// <summary>
        /// 設定ファイルの接続文字列の名前
        /// </summary>
        private const string ConnectionStringName = "name=PrintAdminDbContext";

        /// <summary>
        /// 設定ファイルの接続文字列でデータベースに接続します。
        /// </summary>
        protected PrintAdminDbContext()
            : base(ConnectionStringName)
        {
        }

        /// <param name="connection">データベース コネクションのインスタンス</param>
        /// <param name="contextOwnsConnection">破棄時にコネクションも破棄するかどうか</param>
        protected PrintAdminDbContext(DbConnection connection, bool contextOwnsConnection)
            : base(connection, contextOwnsConnection)
        {
        }
    }
}
