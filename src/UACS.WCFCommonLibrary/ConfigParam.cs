/*
 * Builds the communication settings for one agent kind from an XML file named after the enum value
 * in the assembly's folder, and falls back to built-in defaults when that file is absent. The
 * constructor picks the source once. CreateXmlFile can then write the current settings to the
 * file, so later runs read them from there.
 */
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;

namespace Welbetor.IA.iPCS.UACS.WCFCommonLibrary
{
    /// <summary>
    /// エージェント種別ごとの通信設定です。
    /// <para>アセンブリと同じフォルダにある種別ごとの XML ファイルを読み込み、ファイルがない場合は既定値を使用します。</para>
    /// </summary>
    public class ConfigParam
    {
        /// <summary>
        /// 設定の種別です。
        /// </summary>
        public enum ConfigTypeNo
        {
            /// <summary>KernelAgent 用</summary>
            KernelAgentConfig,
            /// <summary>HistoricalAgent 用</summary>
            HistoricalAgentConfig,
            /// <summary>StreamingAgent 用</summary>
            StreamingType,
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="typeNo">設定の種別</param>
        public ConfigParam(ConfigTypeNo typeNo)
        {
            // The file name is the enum member name, so StreamingType gives StreamingType.xml next
            // to the library assembly.
            this.FilePath = Path.Combine(Path.GetDirectoryName(typeof(ConfigParam).Assembly.Location), typeNo + ".xml");
            if (File.Exists(this.FilePath))
            {
                using (var stream = File.OpenRead(this.FilePath))
                {
                    // Properties missing from the XML keep the initializer defaults of
                    // ConfigParameter, because XmlSerializer constructs the object before it
                    // applies the elements; the streaming overrides below are not applied on this
                    // path.
                    this.Paramater = (ConfigParameter)new XmlSerializer(typeof(ConfigParameter)).Deserialize(stream);
                }
            }
            else
            {
                this.Paramater = new ConfigParameter();
                // Only the streaming kind without a file gets streamed transfer and a 65536-byte
                // buffer instead of the buffered 16777216-byte default.
                if (typeNo == ConfigTypeNo.StreamingType)
                {
                    this.Paramater.TransferMode = TransferMode.Streamed;
                    this.Paramater.MaxBufferSize = 65536;
                }
            }
        }

        /// <summary>
        /// 設定ファイルのパスを取得します。
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// 通信パラメータを取得します。
        /// </summary>
        public ConfigParameter Paramater { get; private set; }

        /// <summary>
        /// 設定ファイルがない場合に、現在の設定で作成します。
        /// </summary>
        public void CreateXmlFile()
        {
            // An existing file is never overwritten, so edits made to it survive repeated calls.
            if (File.Exists(this.FilePath))
            {
                return;
            }

            using (var stream = File.Create(this.FilePath))
            {
                // The written values are whatever Paramater holds, including the streaming
                // defaults when no file existed.
                new XmlSerializer(typeof(ConfigParameter)).Serialize(stream, this.Paramater);
            }
        }
    }

    /// <summary>
    /// 通信パラメータです。タイムアウトは秒単位です。
    /// </summary>
    public class ConfigParameter
    {
        /// <summary>受信タイムアウト (秒)</summary>
        public int ReceiveTimeout { get; set; } = 600;

        /// <summary>送信タイムアウト (秒)</summary>
        public int SendTimeout { get; set; } = 60;

        /// <summary>接続タイムアウト (秒)</summary>
        public int OpenTimeout { get; set; } = 30;

        /// <summary>操作タイムアウト (秒)</summary>
        public int OperationTimeout { get; set; } = 60;

        /// <summary>最大バッファサイズ</summary>
        public int MaxBufferSize { get; set; } = 16777216;

        /// <summary>最大受信メッセージサイズ</summary>
        public long MaxReceivedMessageSize { get; set; } = 16777216;

        /// <summary>配列の最大長</summary>
        public int MaxArrayLength { get; set; } = 16777216;

        /// <summary>転送モード</summary>
        public TransferMode TransferMode { get; set; } = TransferMode.Buffered;
    }
}
