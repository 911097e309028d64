/*
 * Builds a WCF net.tcp client channel for the contract type `TWCFContract` to the
 * AgentServerWCFService on a given IP address and port. The binding uses transport security with
 * Windows credentials, and its timeouts and sizes come from the config. The channel is opened
 * asynchronously, and a bounded wait loop can be stopped through `IsAborted`. The factory of the
 * last opened channel is kept under a lock and ended by `EndSession`, which `MakeEndPoint` and
 * `Dispose` also call. `AgentServerNotification` passes duplex callbacks on to subscribers.
 */
using System;
using System.Net;
using System.ServiceModel;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.ServerTool.Logger;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator {
	public class WCFEndPoint<TWCFContract> {

		/// <summary>
		/// This is the factory of the last successfully opened channel. It is replaced only under
		/// `synFactoryObj` and is set to null by `EndSession`.
		/// </summary>
		private ChannelFactory<TWCFContract> factory;


		private object synFactoryObj = new object();

		/// <summary>
		/// The open wait loop checks this on every pass, so setting it from another thread ends the
		/// wait early and the open is treated as failed.
		/// </summary>
		internal volatile bool IsAborted;

		internal WCFEndPoint() {
		}

		~WCFEndPoint() {
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// When `disposing` is false nothing is released, and the finalizer is empty.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				EndSession(true);
			}
		}

		public TWCFContract MakeEndPoint(IPAddress serverIPAddress, int accessPort, ConfigParam config) {
			// Invalid input gives the default value of `TWCFContract` without opening anything.
			if (serverIPAddress == null || accessPort <= 0 || config == null) return default(TWCFContract);

			EndpointAddress endpointAddress = CreateEndpointAddress(serverIPAddress, accessPort);
			NetTcpBinding binding = CreateBinding(config);

			ChannelFactory<TWCFContract> newFactory = new ChannelFactory<TWCFContract>(binding, endpointAddress);

			TWCFContract opendChannel = default(TWCFContract);
			try {
				opendChannel = OpenChannel(newFactory, config, binding.OpenTimeout);
                return opendChannel;

			} finally {
				// If the open failed or threw, `opendChannel` stays null and only the new factory
				// is aborted. On success the previous factory is ended before the new one is
				// stored.
				if (opendChannel == null) {
					newFactory.Abort();
				} else {
					lock (synFactoryObj) {
						EndSession(true);
						factory = newFactory;
					}
				}
			}
		}


		public TWCFContract MakeEndPoint(IPAddress serverIPAddress, int accessPort, ConfigParam config, AgentServerNotification notifyClass) {
			if (serverIPAddress == null || accessPort <= 0 || config == null || notifyClass == null) return default(TWCFContract);

			EndpointAddress endpointAddress = CreateEndpointAddress(serverIPAddress, accessPort);
			NetTcpBinding binding = CreateBinding(config);

			// `notifyClass` becomes the callback instance that receives server notifications on
			// this duplex channel.
			ChannelFactory<TWCFContract> newFactory = new DuplexChannelFactory<TWCFContract>(new InstanceContext(notifyClass), binding, endpointAddress);

			TWCFContract opendChannel = default(TWCFContract);
			try
			{
				opendChannel = OpenChannel(newFactory, config, binding.OpenTimeout);
                return opendChannel;
			}
			finally
			{
				if (opendChannel == null)
				{
					newFactory.Abort();
				}
				else
				{
					lock (synFactoryObj)
					{
						EndSession(true);
						factory = newFactory;
					}
				}
			}
		}

		private static EndpointAddress CreateEndpointAddress(IPAddress serverIPAddress, int accessPort) {
			// For example, port 8000 and a contract type named IFoo give an address ending in
			// ':8000/AgentServerWCFService/IFoo'.
			return new EndpointAddress(string.Format("net.tcp://{0}:{1}/AgentServerWCFService/", serverIPAddress.ToString(), accessPort) + typeof(TWCFContract).Name);
		}

		private static NetTcpBinding CreateBinding(ConfigParam config) {
			NetTcpBinding binding = new NetTcpBinding(SecurityMode.Transport);

			// Config timeouts are whole seconds, for example 30 becomes 00:00:30.
			binding.ReceiveTimeout = new TimeSpan(0, 0, config.Paramater.ReceiveTimeout);
			binding.SendTimeout = new TimeSpan(0, 0, config.Paramater.SendTimeout);
			binding.MaxBufferSize = config.Paramater.MaxBufferSize;
			binding.TransferMode = config.Paramater.TransferMode;

			binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
			binding.MaxReceivedMessageSize = config.Paramater.MaxReceivedMessageSize;
			binding.OpenTimeout = new TimeSpan(0, 0, config.Paramater.OpenTimeout);
			binding.ReaderQuotas.MaxArrayLength = config.Paramater.MaxArrayLength;

			UACSServerLogger.GetInstance().WriteInfo(0, string.Format("{0}: {1}.", "SendTimeout", binding.SendTimeout));
			UACSServerLogger.GetInstance().WriteInfo(0, string.Format("{0}: {1}.", "ReceiveTimeout", binding.ReceiveTimeout));
			UACSServerLogger.GetInstance().WriteInfo(0, string.Format("{0}: {1}.", "OpenTimeout", binding.OpenTimeout));
			UACSServerLogger.GetInstance().WriteInfo(0, string.Format("{0}: {1}.", "MaxBufferSize", binding.MaxBufferSize));
			UACSServerLogger.GetInstance().WriteInfo(0, string.Format("{0}: {1}.", "MaxReceivedMessageSize", binding.MaxReceivedMessageSize));

			return binding;
		}

		private TWCFContract OpenChannel(ChannelFactory<TWCFContract> newFactory, ConfigParam config, TimeSpan openTimeout) {
			TWCFContract channel = default(TWCFContract);
			IContextChannel newChannel = null;
			IAsyncResult iar = null;
			bool iarCompleted = false;
			int delay = 0;

			try {
				channel = newFactory.CreateChannel();
				newChannel = (IContextChannel)channel;

				newChannel.OperationTimeout = new TimeSpan(0, 0, config.Paramater.OperationTimeout);


				UACSServerLogger.GetInstance().WriteInfo(0, string.Format("{0}: {1}.", "OperationTimeout", newChannel.OperationTimeout));

				iar = newChannel.BeginOpen(OpenChannelCallback, null);

				// 無限待ちを避けるための機構
				if (iar != null) {
					iarCompleted = iar.IsCompleted;
					// Each pass waits up to 1 ms, and `delay` counts passes as milliseconds
					// against `openTimeout`. With a 5 s OpenTimeout the loop stops after about
					// 5000 passes, which can take longer in real time.
					while (!IsAborted && iar != null && !iar.IsCompleted && !iarCompleted && openTimeout > new TimeSpan(0, 0, 0, 0, delay++)) {
						iarCompleted = iar.AsyncWaitHandle.WaitOne(1, true);
					}
				}
			} finally {
				// A completed open is finished with `EndOpen`. If it failed, the channel is
				// cleaned up and the error rethrown. A timed-out or aborted open is cleaned up and
				// returns the default value without an exception.
				if (iar != null && (iarCompleted || iar.IsCompleted)) {
					iar.AsyncWaitHandle.Close();
					try {
						newChannel.EndOpen(iar);
					} catch {
						channel = Cleanup(newChannel);
						throw;
					}
				} else {
					channel = Cleanup(newChannel);
				}
			}
			return channel;
		}

		private TWCFContract Cleanup(IContextChannel channel) {
			channel.Abort();
			IClientChannel clientChannel = channel as IClientChannel;
			if (clientChannel != null) {
				clientChannel.Dispose();
			}
			// The default value is returned so callers can clear their channel variable in the
			// same assignment.
			return default(TWCFContract);
		}

		private void OpenChannelCallback(IAsyncResult result) {
			if (result == null) {
				return;
			}
			// 待機ハンドルは完了を待ち終えたOpenChannelがfinallyで閉じる(ここで閉じると待機中のWaitOneが失敗する)
		}

		/// <summary>
		/// With `forceAbort` the factory is aborted at once. Otherwise `Close` is tried and `Abort`
		/// is used if it throws. Either way the factory is cleared, and `APINotInitial` means there
		/// was no factory to end.
		/// </summary>
		public UACSRtnCode EndSession(bool forceAbort)
		{
			lock (synFactoryObj) {
                if (factory != null) {
                    if (forceAbort) {
                        factory.Abort();
                        factory = null;
                        return UACSRtnCode.Success;
                    } else {
                        try {
                            factory.Close();
                        } catch {
                            factory.Abort();
                        } finally {
                            factory = null;
                        }
                        return UACSRtnCode.Success;
                    }
                } else {
                    return UACSRtnCode.APINotInitial;
                }
			}
		}
	}

	public class AgentServerNotification : IAgentServerNotification
	{

		// 通知元の定義
		public event RecvServerNotification RecvAgentServerNotification;

		// デリゲートの定義
		public delegate void RecvServerNotification(NotificationData notification);

		// 通知を行う処理
		public void NotifyFromAgentServer(NotificationData notification)
		{
			// 呼び出しリストに誰か登録していれば実行
			if (notification != null )
			{
				// Null notifications are dropped, and the null-conditional call skips the call
				// when no handler is subscribed.
				RecvAgentServerNotification?.Invoke(notification);
			}
		}

	}
}
