// UACS エージェントサーバーのスタンドイン (代替実装) です。製品のエージェントサーバーではありません。
// .NET Message Framing (net.tcp) を自前で話し、Windows 認証 (NegotiateStream) のうえで
// 3 つのサービスコントラクトを汎用ディスパッチャで AgentServerState に振り分けます。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.AgentServerStub
{
    /// <summary>
    /// net.tcp でクライアントを受け付けるスタンドインのエージェントサーバーです。
    /// </summary>
    public class AgentServer : IDisposable
    {
        #region 変数

        private const string Ns = "http://tempuri.org/";
        private readonly IPAddress address;
        private readonly int port;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<Session> kernelSessions = new List<Session>();
        private TcpListener listener;
        #endregion
        #region コンストラクタ

        public AgentServer(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
            this.State = new AgentServerState(this.Notify);
        }
        #endregion
        #region プロパティ

        /// <summary>サーバーが保持する状態 (サービスの実装)。</summary>
        public AgentServerState State { get; }

        /// <summary>待ち受け中のポート番号。</summary>
        public int Port { get; private set; }
        #endregion
        #region 公開メソッド

        /// <summary>待ち受けを開始します。</summary>
        public void Start()
        {
            this.listener = new TcpListener(this.address, this.Port != 0 ? this.Port : this.port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            var current = this.listener;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await current.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    client.NoDelay = true;
                    lock (this.clients) { this.clients.Add(client); }
                    _ = Task.Run(() => this.Serve(client));
                }
            });
        }

        /// <summary>待ち受けを止め、すべての接続を切断します。</summary>
        public void Stop()
        {
            this.listener?.Stop();
            lock (this.clients)
            {
                this.clients.ForEach(c => c.Close());
                this.clients.Clear();
            }
        }

        public void Dispose()
        {
            this.Stop();
        }
        #endregion
        #region 接続処理

        private void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                var raw = client.GetStream();
                string via = string.Empty;
                int mode = 0, record;
                // The loop reads the version and encoding bytes without checking them and stops
                // only at an upgrade request. Any other record, including a preamble end sent
                // without a security upgrade, closes the connection with no reply. A WCF net.tcp
                // listener would answer such input with a framing fault record before closing.
                while ((record = raw.ReadByte()) != 0x09)
                {
                    switch (record)
                    {
                        case 0x00: ReadBytes(raw, 2); break;
                        case 0x01: mode = raw.ReadByte(); break;
                        case 0x02: via = Encoding.UTF8.GetString(ReadBytes(raw, ReadSize(raw))); break;
                        case 0x03: raw.ReadByte(); break;
                        default: return;
                    }
                }

                // The upgrade protocol name is read and discarded. WCF accepts only the upgrade
                // its binding is configured for.
                ReadBytes(raw, ReadSize(raw));
                raw.WriteByte(0x0A);
                var stream = new NegotiateStream(raw);
                stream.AuthenticateAsServer(CredentialCache.DefaultNetworkCredentials, ProtectionLevel.EncryptAndSign, TokenImpersonationLevel.Identification);
                if (stream.ReadByte() != 0x0C)
                {
                    return;
                }

                stream.WriteByte(0x0B);
                // The contract is chosen by the last path segment of the via, so the address must
                // end in one of the interface names in that namespace. WCF instead matches the via
                // against the endpoint addresses it has registered.
                var contract = typeof(IGeneralAgentServerContract).Assembly.GetType(typeof(IGeneralAgentServerContract).Namespace + "." + via.Substring(via.LastIndexOf('/') + 1));
                var factory = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory();
                if (mode == 0x01)
                {
                    // シングルトン・アンサイズド (ストリーミング): 1 接続 1 要求
                    var request = ReadUnsized(stream);
                    var reply = new MemoryStream();
                    factory.Encoder.WriteMessage(this.Dispatch(contract, factory.Encoder.ReadMessage(new ArraySegment<byte>(request), BufferManager.CreateBufferManager(0, 0))), reply);
                    stream.Write(Record(0x05, reply.ToArray(), true));
                    stream.WriteByte(0x07);
                    return;
                }

                // 二重セッション (バッファ): サイズ付きエンベロープの繰り返し
                session = new Session(stream, factory.CreateSessionEncoder());
                if (contract == typeof(IGeneralAgentServerContract))
                {
                    lock (this.kernelSessions) { this.kernelSessions.Add(session); }
                }

                while ((record = stream.ReadByte()) == 0x06)
                {
                    var bytes = ReadBytes(stream, ReadSize(stream));
                    Message request;
                    lock (session)
                    {
                        request = session.Encoder.ReadMessage(new ArraySegment<byte>(bytes), BufferManager.CreateBufferManager(0, 0));
                    }

                    // If Dispatch throws, for example because the action is unknown or the service
                    // method throws, the exception is not caught here. The finally block then
                    // closes the connection and no reply is sent. WCF would send back a SOAP fault
                    // message and keep the session open.
                    session.Send(this.Dispatch(contract, request));
                }

                if (record == 0x07)
                {
                    lock (session) { stream.WriteByte(0x07); }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is AuthenticationException)
            {
            }
            finally
            {
                lock (this.kernelSessions) { this.kernelSessions.Remove(session); }
                lock (this.clients) { this.clients.Remove(client); }
                client.Close();
            }
        }

        private void Notify(NotificationData notification)
        {
            List<Session> targets;
            lock (this.kernelSessions) { targets = this.kernelSessions.ToList(); }
            foreach (var target in targets)
            {
                var message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, Ns + nameof(IGeneralAgentServerContract) + "/" + nameof(IAgentServerNotification.NotifyFromAgentServer),
                    new ElementsBody(nameof(IAgentServerNotification.NotifyFromAgentServer), new[] { ("notification", typeof(NotificationData), (object)notification) }));
                try { target.Send(message); }
                catch (IOException) { }
            }
        }
        #endregion
        #region ディスパッチャ

        /// <summary>
        /// Action からコントラクトの操作を探し、引数を読み取って実装を呼び出し、応答メッセージを作ります。
        /// </summary>
        private Message Dispatch(Type contract, Message request)
        {
            var action = request.Headers.Action;
            var name = action.Substring(action.LastIndexOf('/') + 1);
            var method = contract.GetMethods().First(m => (m.GetCustomAttribute<OperationContractAttribute>().Name ?? m.Name) == name);
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            using (var reader = request.GetReaderAtBodyContents())
            {
                if (parameters.Length == 1 && parameters[0].ParameterType.IsDefined(typeof(MessageContractAttribute)))
                {
                    args[0] = ReadMessageContract(reader, parameters[0].ParameterType);
                }
                else
                {
                    reader.ReadStartElement(name, Ns);
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        if (!parameters[i].IsOut)
                        {
                            args[i] = Serializer(ValueType(parameters[i]), parameters[i].Name).ReadObject(reader, true);
                        }
                    }
                }
            }

            var result = method.Invoke(this.State, args);
            Message reply;
            if (method.ReturnType.IsDefined(typeof(MessageContractAttribute)))
            {
                reply = Message.CreateMessage(request.Version, action + "Response", new ElementsBody(method.ReturnType.Name,
                    method.ReturnType.GetProperties().Where(p => p.IsDefined(typeof(MessageBodyMemberAttribute))).Select(p => (p.Name, p.PropertyType, p.GetValue(result)))));
                foreach (var header in method.ReturnType.GetProperties().Where(p => p.IsDefined(typeof(MessageHeaderAttribute))))
                {
                    reply.Headers.Add(MessageHeader.CreateHeader(header.Name, Ns, header.GetValue(result)));
                }
            }
            else
            {
                reply = Message.CreateMessage(request.Version, action + "Response", new ElementsBody(name + "Response",
                    new[] { (name + "Result", method.ReturnType, result) }.Concat(parameters.Where(p => p.ParameterType.IsByRef).Select(p => (p.Name, ValueType(p), args[p.Position])))));
            }

            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static object ReadMessageContract(XmlDictionaryReader reader, Type type)
        {
            var value = Activator.CreateInstance(type);
            reader.ReadStartElement(type.Name, Ns);
            foreach (var member in type.GetProperties().Where(p => p.IsDefined(typeof(MessageBodyMemberAttribute))))
            {
                member.SetValue(value, Serializer(member.PropertyType, member.Name).ReadObject(reader, true));
            }

            return value;
        }

        private static Type ValueType(ParameterInfo parameter)
        {
            return parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type, name, Ns);
        }
        #endregion
        #region フレーミング

        private static int ReadSize(Stream stream)
        {
            int size = 0, value;
            for (var shift = 0; ; shift += 7)
            {
                if ((value = stream.ReadByte()) < 0)
                {
                    throw new EndOfStreamException();
                }

                size |= (value & 0x7F) << shift;
                if (value < 0x80)
                {
                    return size;
                }
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        private static byte[] ReadUnsized(Stream stream)
        {
            if (stream.ReadByte() != 0x05)
            {
                throw new IOException("Unsized envelope expected.");
            }

            var data = new MemoryStream();
            for (var size = ReadSize(stream); size > 0; size = ReadSize(stream))
            {
                data.Write(ReadBytes(stream, size));
            }

            return data.ToArray();
        }

        /// <summary>レコード種別・サイズ・データを 1 つのバイト列にします。unsized の場合は終端の 0 サイズチャンクを付けます。</summary>
        private static byte[] Record(byte type, byte[] data, bool unsized = false)
        {
            var record = new MemoryStream();
            record.WriteByte(type);
            for (var size = (uint)data.Length; ; size >>= 7)
            {
                record.WriteByte((byte)(size < 0x80 ? size : (size & 0x7F) | 0x80));
                if (size < 0x80)
                {
                    break;
                }
            }

            record.Write(data);
            if (unsized)
            {
                record.WriteByte(0x00);
            }

            return record.ToArray();
        }

        /// <summary>
        /// 二重セッションの接続 1 本分の送信側です。セッションエンコーダは接続ごとに 1 つで、読み書きを直列化します。
        /// </summary>
        private class Session
        {
            private readonly Stream stream;

            public Session(Stream stream, MessageEncoder encoder)
            {
                this.stream = stream;
                this.Encoder = encoder;
            }

            public MessageEncoder Encoder { get; }

            public void Send(Message message)
            {
                lock (this)
                {
                    var data = this.Encoder.WriteMessage(message, int.MaxValue, BufferManager.CreateBufferManager(0, 0));
                    this.stream.Write(Record(0x06, data.ToArray()));
                }
            }
        }

        /// <summary>
        /// ラッパー要素の下に、名前付きの値を DataContractSerializer で並べるメッセージ本文です。
        /// </summary>
        private class ElementsBody : BodyWriter
        {
            private readonly string wrapper;
            private readonly List<(string Name, Type Type, object Value)> elements;

            public ElementsBody(string wrapper, IEnumerable<(string, Type, object)> elements) : base(true)
            {
                this.wrapper = wrapper;
                this.elements = elements.ToList();
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(this.wrapper, Ns);
                foreach (var element in this.elements)
                {
                    // A Stream value is copied whole into memory and written as base64 inside the
                    // message. WCF's streamed transfer passes the data through without buffering
                    // all of it. A null stream writes no element at all.
                    if (typeof(Stream).IsAssignableFrom(element.Type))
                    {
                        if (element.Value != null)
                        {
                            var bytes = new MemoryStream();
                            ((Stream)element.Value).CopyTo(bytes);
                            writer.WriteStartElement(element.Name, Ns);
                            writer.WriteBase64(bytes.ToArray(), 0, (int)bytes.Length);
                            writer.WriteEndElement();
                        }
                    }
                    else
                    {
                        Serializer(element.Type, element.Name).WriteObject(writer, element.Value);
                    }
                }

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
