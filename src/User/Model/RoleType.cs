namespace Mivolix.PrintAdmin.User.Model
{
    /// <summary>
    /// ユーザーの権限
    /// </summary>
    public enum RoleType
    {
        Administrator = 0
    }
}
