/*
 * Writes log records through one shared logger. Each public Write method pairs a level name with a
 * numeric code and passes it to Write. Write stamps the local time on the record and appends it as
 * a single line to a file in the folder the assembly was loaded from. A lock on one private object
 * keeps appends from different threads apart.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Welbetor.IA.iPCS.UACS.ServerTool.Logger
{
    /// <summary>
    /// ログメッセージの分類コードです。
    /// </summary>
    public enum MessageCode : uint
    {
        /// <summary>デバッグログ</summary>
        eDebugLog,
    }

    /// <summary>
    /// UACS のログ出力クラスです。アセンブリと同じフォルダのログファイルに 1 件 1 行で追記します。
    /// </summary>
    public class UACSServerLogger
    {
        #region 変数

        /// <summary>
        /// Created once, when the type is initialized, so every caller of GetInstance shares this
        /// object and its lock.
        /// </summary>
        private static readonly UACSServerLogger instance = new UACSServerLogger();
        private readonly object writeLock = new object();
        #endregion
        #region コンストラクタ

        private UACSServerLogger()
        {
            this.FilePath = Path.Combine(Path.GetDirectoryName(typeof(UACSServerLogger).Assembly.Location), "UACSServerLogger.log");
        }
        #endregion
        #region プロパティ

        /// <summary>
        /// ログファイルのパスを取得します。
        /// </summary>
        public string FilePath { get; private set; }
        #endregion
        #region 公開メソッド

        /// <summary>
        /// ロガーのインスタンスを取得します。
        /// </summary>
        /// <returns>唯一のインスタンス。</returns>
        public static UACSServerLogger GetInstance()
        {
            return instance;
        }

        /// <summary>デバッグログを出力します。</summary>
        public void WriteDebug(uint code, string message)
        {
            this.Write("DEBUG", code, message);
        }

        /// <summary>情報ログを出力します。</summary>
        public void WriteInfo(uint code, string message)
        {
            this.Write("INFO", code, message);
        }

        /// <summary>呼び出し元の情報付きで情報ログを出力します。</summary>
        public void WriteInfo(MessageCode code, string message, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            // The caller attributes are filled in at each call site, so a call from method Foo
            // appends " (Foo <source path>:<line>)" after the message text.
            this.Write("INFO", (uint)code, string.Format("{0} ({1} {2}:{3})", message, method, file, line));
        }

        /// <summary>警告ログを出力します。</summary>
        public void WriteWarn(uint code, string message)
        {
            this.Write("WARN", code, message);
        }

        /// <summary>エラーログを出力します。</summary>
        public void WriteError(uint code, string message)
        {
            this.Write("ERROR", code, message);
        }
        #endregion
        #region 内部メソッド

        private void Write(string level, uint code, string message)
        {
            // The code is printed in hex with at least four digits. For example, WriteWarn(0x10,
            // "x") gives "<time> WARN 0x0010 x" followed by a line break, while a code of 0x12345
            // prints all five digits.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} 0x{2:X4} {3}{4}", DateTime.Now, level, code, message, Environment.NewLine);
            // The lock only orders threads in this process. AppendAllText opens and closes the
            // file on each call, so no handle stays open between records.
            lock (this.writeLock)
            {
                File.AppendAllText(this.FilePath, line);
            }
        }
        #endregion
    }
}
