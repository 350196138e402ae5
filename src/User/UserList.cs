/*
 * Reads the users with a given role from the user database, opening a context for each call.
 */
using System.Collections.Generic;
using System.Linq;
using Mivolix.PrintAdmin.User.Internal.Entity;
using Mivolix.PrintAdmin.User.Model;

namespace Mivolix.PrintAdmin.User
{
    /// <summary>
    /// ユーザー一覧
    /// </summary>
    public class UserList
    {
        /// <summary>
        /// 指定した権限のユーザー一覧を取得します。
        /// </summary>
        /// <param name="roleType">権限</param>
        /// <returns>ユーザー一覧</returns>
        public List<UserInfo> GetUserList(RoleType roleType)
        {
            using (UserDbContext dbContext = UserDbContext.CreateDbContext())
            {
                // ToList runs the query before the context is disposed. A deferred query returned
                // from here would fail once the using block has ended.
                return dbContext.Users.Where(user => user.RoleType == roleType).ToList();
            }
        }
    }
}
