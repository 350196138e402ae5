/*
 * Defines one base exception with a message-and-cause constructor and three subclasses, for a bad
 * argument, an invalid operation and a failed mail send. Callers can catch the base type or a
 * single case.
 */
namespace Mivolix.PrintAdmin.Common.Exception
{
    /// <summary>
    /// PrintAdminの例外
    /// </summary>
    public class PrintAdminException : System.Exception
    {
        public PrintAdminException()
        {
        }

        /// <summary>
        /// Lets subclasses pass both a message and the underlying cause.
        /// </summary>
        public PrintAdminException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// 引数が不正な場合の例外
    /// </summary>
    public class PrintAdminArgumentException : PrintAdminException
    {
        /// <param name="paramName">不正な引数の名前</param>
        public PrintAdminArgumentException(string paramName)
            : base(paramName, null)
        {
        }
    }

    /// <summary>
    /// 操作が不正な場合の例外
    /// </summary>
    public class PrintAdminInvalidOperationException : PrintAdminException
    {
    }

    /// <summary>
    /// メール送信に失敗した場合の例外
    /// </summary>
    public class PrintAdminMailSendException : PrintAdminException
    {
        /// <summary>
        /// MailTests expect this type from SendExpireNotifyMail when the SMTP server is stopped.
        /// </summary>
        public PrintAdminMailSendException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
