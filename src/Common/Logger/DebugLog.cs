/*
 * Writes trace lines that name the calling method, for method entry, method return and free-form
 * values. Every public method goes through CallerName, which reads a fixed stack depth, and then
 * through Output, which formats one line as kind, method and comma-joined values.
 */
using System.Diagnostics;
using System.Linq;

namespace Mivolix.PrintAdmin.Common.Logger
{
    /// <summary>
    /// デバッグログ（呼び出し元メソッド名と値をトレースへ出力する）
    /// </summary>
    public static class DebugLog
    {
        /// <summary>
        /// 値を出力するデリゲート
        /// </summary>
        /// <param name="values">出力する値</param>
        public delegate void Writer(params object[] values);

        /// <summary>
        /// メソッドの開始と引数を出力する
        /// </summary>
        public static void Method(params object[] values)
        {
            Output(CallerName(), "Method", values);
        }

        /// <summary>
        /// メソッドの終了を出力する
        /// </summary>
        public static void Return()
        {
            Output(CallerName(), "Return", new object[0]);
        }

        /// <summary>
        /// メソッドの終了と戻り値を出力する
        /// </summary>
        public static void Return(object value)
        {
            Output(CallerName(), "Return", new object[] { value });
        }

        /// <summary>
        /// 呼び出し元メソッド名つきで値を出力するデリゲートを返す
        /// </summary>
        public static Writer Write()
        {
            // The name is captured now, so the returned delegate reports the method that called
            // Write, not the place where the delegate is later invoked.
            string method = CallerName();
            return values => Output(method, "Write", values);
        }

        private static string CallerName()
        {
            // Frame 0 is CallerName and frame 1 is the public DebugLog method, so frame 2 is its
            // caller. Calling CallerName from any other depth would name the wrong method.
            var method = new StackFrame(2).GetMethod();
            return method == null ? string.Empty : method.DeclaringType?.Name + "." + method.Name;
        }

        private static void Output(string method, string kind, object[] values)
        {
            // Null values print as "null". For example, Method(1, null) from Foo.Bar gives "Method
            // Foo.Bar: 1, null".
            Trace.WriteLine(string.Format("{0} {1}: {2}", kind, method,
                string.Join(", ", values.Select(value => value ?? "null"))));
        }
    }
}
