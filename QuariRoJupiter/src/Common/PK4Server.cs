/*
 * Receives PK4 datagrams from panels over UDP, decodes them, replies on the same socket, and
 * forwards events to the guard center over TCP as Contact ID lines. OnReceiveMessage updates each
 * panel's address, time mark and protocol type, answers date/time requests and messages, and puts
 * converted and system events into _outputMessages. A background thread sends that queue one
 * message at a time and waits for an ACK byte before the next. A second thread reads command
 * notifications into each panel's SendQueue, and a timer sends, times out and removes those
 * commands, reporting each stage as a system event. Start creates the log and the listener whose
 * socket Send uses, so nothing here works before it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Linq;
using AndromedaEventSourceConfig;
using QuariRo.Jupiter.Network;
using QuariRo.Jupiter.Protocol;
using QuariRo.Jupiter.Common.Protocol;

namespace QuariRo.Jupiter.Common
{
	public class PK4Server
	{
		private IPEndPoint _localEndPoint;
		private EventSourceConfig _config;
		private UdpListener _listener;
		private Panels _panels;
		private TcpClient _guardCenterClient;
		private TcpClient _notificationServerClient;
		private Thread _guardCenterConnectThread;
		private Thread _notificationConnectThread;
		private Timer _sendCommandTimer;
		private NetworkStream _guardCenterStream;
		private NetworkStream _notificationStream;
		/// <summary>
		/// Last subpackage number handed out by GetAnswerNumber; read and changed only under
		/// _numeratorLocker, and cycles through 1..255.
		/// </summary>
		private byte _messageNumber;
		/// <summary>
		/// Passed to every PK4Decoder and PK4Coder created here, so they all share one lock object.
		/// </summary>
		private object _cipherLocker = new object();
		private object _numeratorLocker = new object();
		/// <summary>
		/// Taken around reconnecting, writing to the guard center stream and reading its ACK/NAK
		/// reply, so these never overlap.
		/// </summary>
		private object _guardCenterConnectionLocker = new object();
		private object _notificationServerConnectionLocker = new object();
		/// <summary>
		/// Stays false until the first guard center connection; while false, OnReceiveMessage drops
		/// every datagram, and a write failure clears it to force a reconnect.
		/// </summary>
		private bool _guardCenterConnected;
		private bool _notificationServerConnected;
		private AutoResetEvent _receiveEvent = new AutoResetEvent(false);
		/// <summary>
		/// Contact ID events waiting for the guard center thread; ProcessMessage and every
		/// SendSystemMessage overload add to it, and only DoGuardCenterWork takes from it.
		/// </summary>
		private SafeQueue<ContactIdMessage> _outputMessages = new SafeQueue<ContactIdMessage>();
		private Log _log;
		private event LogMessageHandler _logMessageEvent;
		private bool _useConsole = false;

		public const string LogReceiveCode = "RECV";
		public const string LogSendCode = "SEND";

		/// <summary>
		/// Only stores settings; no socket or thread exists until Start.
		/// </summary>
		public PK4Server(EventSourceConfig config, Panels panels)
		{
			_config = config;
			_localEndPoint = config.LocalEndPoint;
			_panels = panels;
		}

		public event LogMessageHandler LogMessageEvent
		{
			add { _logMessageEvent += value; }
			remove { _logMessageEvent -= value; }
		}

		private Log Log
		{
			get { return _log; }
		}
		public bool UseConsole
		{
			get { return _useConsole; }
			set { _useConsole = value; }
		}

		public Version Version { get; set; }


		/// <summary>
		/// Handler for the listener's NewMessage event. The datagram is checked, logged as raw
		/// bytes, decoded with the panel set, and each subpackage is dispatched by type; any
		/// exception is logged, not rethrown.
		/// </summary>
		public void OnReceiveMessage(object sender, EventArgs e)
		{
			NewMessage message = e as NewMessage;

			// Datagrams that arrive before the guard center connects are not buffered and are
			// lost.
			if (_guardCenterConnected && message != null)
			{
				EndPoint remoteEndPoint = message.EndPoint;

				PK4Decoder decoder = new PK4Decoder(_cipherLocker);

				_receiveEvent.Set();
				try
				{
					_receiveEvent.WaitOne();

					bool isCorrect;
					byte[] messageBody = decoder.ExtractMessageBody(message.Message, out isCorrect);
					AppendToLogInfoRecv(remoteEndPoint, messageBody);

					// A body that fails the format check gets no reply at all.
					if (!isCorrect)
					{
						AppendToLogInfoRecv(remoteEndPoint, "Неверен формат сообщения.");
						return;
					}

					PK4Package package = decoder.Decode(messageBody, _panels, OnDecodedMessageLog);

					AppendToLogInfoRecv(remoteEndPoint, package);

					// A package without a sender level, or with a crypto error, is not answered;
					// instead the package's own system event code is queued for the guard center.
					if (package.SenderLevel != null
						&& package.SenderLevel.CryptoState != CryptoState.Error)
					{
						if (package.SenderLevel.Body != null)
						{
							byte[] timeMark = package.SenderLevel.Body.TimeMark;
							byte[] senderId = package.SenderLevel.Body.SenderId;
							string senderIdStr = ByteHelper.ArrayToString(senderId); 
						    // The reply protocol type is stored on the panel below, so commands
						    // sent later by the timer use the same value.
						    byte protocolType = PK4Protocol.GetResponseProtocolType(package.SenderLevel.Body.ProtocolType);

							// Done before dispatch so SendSubpackage and later commands find the
							// panel's current address and time mark.
							_panels.RefreshPanel(senderIdStr, remoteEndPoint, timeMark, protocolType);

							List<Subpackage> subpackages = package.SenderLevel.Body.Subpackages;
							if (subpackages.Count > 0)
							{
								foreach (Subpackage subpackage in subpackages)
								{
									switch(subpackage.PackageType)
									{
										// A ping needs no reply; the refresh above is all it
										// causes.
										case SubPackageType.Ping:
											break;

										case SubPackageType.DateTimeRequest:
											SendDateTimeResponce(remoteEndPoint, protocolType, senderId, timeMark, DateTime.Now);
											break;

										// Confirms a command this server sent earlier; nothing is
										// sent back.
										case SubPackageType.AcknowledgeOk:
											ProcessAcknowledge(senderId, subpackage);
											break;

										case SubPackageType.Message:
											// The acknowledgement goes out before conversion, so
											// the panel gets it even if ProcessMessage throws.
											SendAcknowledge(remoteEndPoint, protocolType, senderId, timeMark, subpackage);
											ProcessMessage(senderIdStr, subpackage);

											break;
										
										default:
											// Every other type, self-test included, is
											// acknowledged and otherwise ignored.
											SendAcknowledge(remoteEndPoint, protocolType, senderId, timeMark, subpackage);
											break;
									}
								}
							}
						}
					}
					else
					{
						SendSystemMessage(package);
					}
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}
			}
		}
		protected void InitializeLog()
		{
			_log = new Log(_localEndPoint, "server", _useConsole);
		}
		/// <summary>
		/// Each step has its own try, so one failure is logged and the later steps still run. The
		/// listener is created only once, but each call creates new threads and a new timer.
		/// </summary>
		public void Start()
		{
			try
			{
				InitializeLog();
				AppendToLogInfo(
					string.Format("Start v{0}", Version));

				if(_listener == null)
				{
					_listener = new UdpListener(_localEndPoint);
					_listener.NewMessage += OnReceiveMessage;

					AppendToLogInfo(
						_localEndPoint, 
						string.Format("Прием сообщений запущен на {0}", _localEndPoint)
					);
				}
			}
			catch(Exception ex)
			{
				string message =
					string.Format("Не удалось запустить процесс прослушки на {0}",
								  _localEndPoint);
				Log.Error(message);
				Log.Exception(ex);
			}

			try
			{
				_guardCenterConnectThread = new Thread(DoGuardCenterWork);
				_guardCenterConnectThread.IsBackground = true;
				_guardCenterConnectThread.Name = "ConnectGuardCenter";
				_guardCenterConnectThread.Start();
			}
			catch (Exception ex)
			{
				string message =
					string.Format("Не удалось запустить процесс подключения к Event Manager",
								  _localEndPoint);
				Log.Error(message);
				Log.Exception(ex);
			}

			try
			{
				_notificationConnectThread = new Thread(DoNotificationWork);
				_notificationConnectThread.IsBackground = true;
				_notificationConnectThread.Name = "ReadNotifications";
				_notificationConnectThread.Start();
			}
			catch (Exception ex)
			{
				string message =
					string.Format("Не удалось запустить процесс подключения к службе нотификации Event Manager",
								  _localEndPoint);
				Log.Error(message);
				Log.Exception(ex);
			}

			try
			{
				// First tick 30 s after start, then one every 5 s.
				_sendCommandTimer = new Timer(DoSendCommandsWork, null, 30000, 5000);
			}
			catch (Exception ex)
			{
				string message =
					string.Format("Не удалось запустить процесс отправки команд",
								  _localEndPoint);
				Log.Error(message);
				Log.Exception(ex);
			}
		}
		/// <summary>
		/// Guard center sender thread: blocks in TryGuardCenterConnect until connected, then sends
		/// queued messages strictly one at a time. Each message is written, then polled every 100
		/// ms until OnMessageSent marks it acknowledged; there is no limit on resends, so every
		/// later message waits behind an unacknowledged one.
		/// </summary>
		private void DoGuardCenterWork()
		{
			TryGuardCenterConnect();
			if (_guardCenterClient.Connected)
			{
				while (true)
				{
					// When this gives null, the loop only sleeps 100 ms and tries again.
					ContactIdMessage message = _outputMessages.Dequeue();
					if (message != null)
					{
						string line = message.Serialize(_config);
						byte[] body = System.Text.Encoding.UTF8.GetBytes(line);

						SendState ss = new SendState();
						ss.Message = message;
						ss.Stream = _guardCenterStream;

						// Time of the latest write, used for the 5 s resend below.
						DateTime orightLtime = DateTime.Now;

						try
						{
							lock (_guardCenterConnectionLocker)
							{
								// OnMessageSent finishes the write and reads the reply, setting
								// HasAck or Resent on this message.
								_guardCenterStream.BeginWrite(
									body, 0, body.Length, OnMessageSent, ss);
							}
						}
						catch (Exception ex)
						{
							// Clearing the flag first is required: TryGuardCenterConnect does
							// nothing while it is still true.
							_guardCenterConnected = false;
							Log.Exception(ex);

							TryGuardCenterConnect();
						}

						Thread.Sleep(100);

						while (true)
						{
							if (message.HasAck)
								break;

							TimeSpan span = DateTime.Now - orightLtime;
							// Sent again 5 seconds after the last attempt, or at once after a NAK,
							// whose Resent flag is cleared with the resend.
							if (span.TotalSeconds > 5 || message.Resent)
							{
								try
								{
									lock (_guardCenterConnectionLocker)
									{
										_guardCenterStream.BeginWrite(
											body, 0, body.Length, OnMessageSent, ss);
										
										orightLtime = DateTime.Now;
										message.Resent = false;
									}
								}
								catch (Exception ex)
								{
									_guardCenterConnected = false;
									Log.Exception(ex);

									TryGuardCenterConnect();
								}
							}
							Thread.Sleep(100);
						}
					}
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// Retries once a second until a connection succeeds, closing any old client first so each
		/// attempt uses a fresh TcpClient. Returns at once if the flag is already true.
		/// </summary>
		private void TryGuardCenterConnect()
		{
			while (!_guardCenterConnected)
			{
				try
				{
					lock (_guardCenterConnectionLocker)
					{
						if (_guardCenterClient != null)
						{
							_guardCenterClient.Close();
						}

						_guardCenterClient = new TcpClient();

						_guardCenterClient.Connect(Config.GuardCenterEndPoint);
						_guardCenterConnected = true;
						// The stream is replaced on every reconnect; writers read the field again
						// under the same lock.
						_guardCenterStream = _guardCenterClient.GetStream();
					}
					
					AppendToLogInfo(
						string.Format(
							"Установлено подключение к ЦО по адресу {0}", Config.GuardCenterEndPoint)
					);
				}
				catch (Exception ex)
				{
					_guardCenterConnected = false;
					Log.Exception(ex);

					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Notification reader thread: after connecting, blocks on Read and treats each read of up
		/// to 1024 bytes as one notification for EventManagerNotification.Parse.
		/// </summary>
		private void DoNotificationWork()
		{
			TryNotificationServerConnect();
			if (_notificationServerClient.Connected)
			{
				while (true)
				{
					try
					{
						if (_notificationStream.CanRead)
						{
							byte[] buffer = new byte[1024];

							int count = _notificationStream.Read(buffer, 0, buffer.Length);

							if (count > 0)
							{
								byte[] notification = new byte[count];

								// Only the bytes actually read are passed on, not the whole
								// 1024-byte buffer.
								Array.Copy(buffer, notification, count);

								EventManagerNotification data =
									EventManagerNotification.Parse(notification);

								// Only command requests that parsed without error
								// become panel commands; all others are ignored.
								if (!data.ErrorState && data.DataType == EventManagerNotification.CommandRequestDataType)
								{
									AppendToLogInfo(ByteHelper.ArrayToString(notification));

									EnqueueToPanel(data);
								}
							}
							else
							{
								// The server closed the connection: connect again.
								_notificationServerConnected = false;
								TryNotificationServerConnect();
							}
						}
					}
					catch (Exception ex)
					{
						// After an error it reconnects only if the client reports it is
						// disconnected; otherwise it simply reads again.
						AppendToLogInfo(ex.GetBaseException().Message);
						if (!_notificationServerClient.Connected)
						{
							_notificationServerConnected = false;
							TryNotificationServerConnect();
						}
					}
					finally
					{
						Thread.Sleep(1);
					}
				}
			}
		}

		private void TryNotificationServerConnect()
		{
			while (!_notificationServerConnected)
			{
				try
				{
					lock (_notificationServerConnectionLocker)
					{
						if (_notificationServerClient != null)
						{
							_notificationServerClient.Close();
						}

						_notificationServerClient = new TcpClient();

						_notificationServerClient.Connect(Config.NotificationServerEndPoint);
						_notificationServerConnected = true;
						_notificationStream = _notificationServerClient.GetStream();
					}

					AppendToLogInfo(
						string.Format("Установлено подключение к сервису нотификации по адресу {0}",
						              Config.NotificationServerEndPoint)
					);
				}
				catch (Exception ex)
				{
					_notificationServerConnected = false;
					Log.Exception(ex);

					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Completion callback for BeginWrite: finishes the write, then reads up to 5 reply bytes
		/// under the lock, and looks only at the first. 6 and 21 are the ASCII ACK and NAK codes.
		/// If the read fails, the buffer stays zero, neither flag is set, and the 5 s resend in
		/// DoGuardCenterWork applies.
		/// </summary>
		private void OnMessageSent(IAsyncResult ar)
		{
			SendState ss = (SendState)ar.AsyncState;

			byte[] buffer = new byte[5];

			try
			{
				lock (_guardCenterConnectionLocker)
				{
					_guardCenterStream.EndWrite(ar);
					_guardCenterStream.Read(buffer, 0, 5);
				}
			}
			catch (Exception ex)
			{
				_guardCenterConnected = false;
				Log.Exception(ex);

				TryGuardCenterConnect();
			}

			if (buffer[0] == 6) //ACK
			{
				ss.Message.HasAck = true;
			}
			if (buffer[0] == 21) //NAK
			{
				ss.Message.Resent = true;
			}
		}

		private void OnMessageRead(IAsyncResult ar)
		{
			SendState ss = (SendState)ar.AsyncState;

			NetworkStream stream = ss.Stream;

			stream.EndRead(ar);
		}

		/// <summary>
		/// Carried through BeginWrite as the async state, so OnMessageSent knows which message to
		/// flag.
		/// </summary>
		private class SendState
		{
			public ContactIdMessage Message { get; set; }

			public NetworkStream Stream { get; set; }
		}

		/// <summary>
		/// Undoes Start: aborts both worker threads, closes both TCP clients, disposes the listener
		/// and timer, then flushes NLog so buffered log lines are written.
		/// </summary>
		public void Stop()
		{
			if(_guardCenterConnectThread.ThreadState != ThreadState.Stopped)
			{
				_guardCenterConnectThread.Abort();
			}

			if (_notificationConnectThread.ThreadState != ThreadState.Stopped)
			{
				_notificationConnectThread.Abort();
			}

			_guardCenterClient?.Close();
			_notificationServerClient?.Close();

			if (_listener != null)
			{
				_listener.Dispose();
				_listener = null;
			}

			if (_sendCommandTimer != null)
			{
				_sendCommandTimer.Dispose();
				_sendCommandTimer = null;
			}

			NLog.LogManager.Flush();
		}

		/// <summary>
		/// Converts the panel's text to a Contact ID event, stamps it with the panel's object
		/// number, and queues it only if an event code was recognised.
		/// </summary>
		private void ProcessMessage(string panelId, Subpackage subpackage)
		{
			MessageBody body = subpackage.Body as MessageBody;

			if(body != null)
			{
				string message = body.Text;

				ContactIdConverter converter = new ContactIdConverter();

				ContactIdMessage contactId = converter.Parse(message);

				Panel panel = _panels[panelId];

				if (!_panels.IsValid)
				{
					_panels.Refresh();
				}
				contactId.ObjectNumber = panel.ObjectNumber;

				// Texts that produce no event code are dropped silently.
				if (!string.IsNullOrEmpty(contactId.EventCode))
				{
					_outputMessages.Enqueue(contactId);
				}
			}
		}

		/// <summary>
		/// Matches the acknowledged number against the command subpackage numbers of not yet
		/// acknowledged entries in that panel's SendQueue. Numbers wrap at 255, so the match is on
		/// number only. Each match is flagged for removal, which DoSendCommandsWork carries out,
		/// and is reported as ZZUE.
		/// </summary>
		private void ProcessAcknowledge(byte[] senderId, Subpackage subpackage)
		{
			string panelId = ByteHelper.ArrayToString(senderId);

			AcknowledgeOk ack = subpackage.Body as AcknowledgeOk;
			if (ack != null && _panels.ContainsKey(panelId))
			{
				Panel panel = _panels[panelId];
				foreach (var commandMessage in panel.SendQueue.Where(message => message.Command.Number == ack.Number && !message.HasAck))
				{
					commandMessage.HasAck = true;
					commandMessage.RemoveFlag = true;
					SendSystemMessage("ZZUE", commandMessage.ObjectNumber);
				}
			}
		}

		/// <summary>
		/// Builds a Contact ID event stamped with the current time. An object number of -1 means
		/// the server's own InternalNumber from config.
		/// </summary>
		private void SendSystemMessage(string eventCode, int zoneNumber, int partNumber, int objectNumber)
		{
			ContactIdMessage msg = new ContactIdMessage();
			msg.EventCode = eventCode;
			msg.EventDate = DateTime.Now;
			msg.ZoneNumber = zoneNumber;
			msg.PartNumber = partNumber;
			msg.ObjectNumber = objectNumber == -1 ? (int) _config.InternalNumber : objectNumber;

			_outputMessages.Enqueue(msg);
		}

		private void SendSystemMessage(string eventCode, int objectNumber)
		{
			// Zone and part are both 0 for these events.
			SendSystemMessage(eventCode, 0, 0, objectNumber); 
		}

		private void SendSystemMessage(PK4Package package)
		{
			// Used for packages rejected at sender level; code and object number come from the
			// decoded package.
			SendSystemMessage(package.ContactIdSystemEventCode, package.ObjectNumber);
		}

		/// <summary>
		/// Decoder and coder log callback. When raw bytes are attached, they are put after the text
		/// as hex: Source {0x01,0xAB} and message "x" give "x : 01 AB". This writes only to the log
		/// and does not raise LogMessageEvent.
		/// </summary>
		private void OnDecodedMessageLog(object sender, LogMessageEventArgs e)
		{
			if(e.Source != null)
			{
				e.Message = string.Format("{1} : {0}", ByteHelper.ArrayToString(e.Source), e.Message);
			}
			
			if (!string.IsNullOrEmpty(e.Message))
			{
				Log.Info(e.Message);
			}
		}
		// ответ на запрос даты/времени
		public void SendDateTimeResponce(EndPoint remoteEndPoint, Byte protocolType, Byte[] senderId, Byte[] timeMark, DateTime dt)
		{
			Subpackage dateTimeResponce = DateTimeResponce.CreateResponce(GetAnswerNumber(), dt);
			SendSubpackage(remoteEndPoint, protocolType, senderId, timeMark, dateTimeResponce);
		}

		public void SendAcknowledge(EndPoint remoteEndPoint, byte protocolType, Byte[] senderId, Byte[] timeMark,
		                            Subpackage atSubpackage)
		{
			// The acknowledgement carries the acknowledged subpackage's number, so the panel can
			// match it.
			Subpackage ackSubpackage = AcknowledgeOk.CreateAck(atSubpackage);
			SendSubpackage(remoteEndPoint, protocolType, senderId, timeMark, ackSubpackage);
		}


		/// <summary>
		/// Turns a command notification into a queued panel command: type 1 takes protection, type
		/// 2 removes it, and any other type is ignored. The subpackage number is set only when the
		/// command is sent; a null SentTime marks it as unsent.
		/// </summary>
		public void EnqueueToPanel(EventManagerNotification notification)
		{
			Panel panel = _panels[notification.ObjectId];
			if (panel != null)
			{
				Subpackage commandSubpackage = null;
				if (notification.CommandType == 1)
				{
					commandSubpackage = Command.CreateTakeProtection(0, 0, (byte)notification.PartNumber);
				}
				else if (notification.CommandType == 2)
				{
					commandSubpackage = Command.CreateRemoveProtection(0, 0, (byte)notification.PartNumber);
				}

				if (commandSubpackage != null)
				{
					CommandMessage message = new CommandMessage()
					                         	{
					                         		Command = commandSubpackage,
					                         		EnqueueTime = DateTime.Now,
					                         		HasAck = false,
					                         		SentTime = null,
													ObjectNumber = panel.ObjectNumber
					                         	};
					panel.SendQueue.Add(message);
				}
			}
		}
		/// <summary>
		/// Timer callback, run every 5 s for each panel. First pass: a sent, unacknowledged command
		/// expires after WaitCommandAcknowledgeTimeoutSec (ZZUF). An unsent one expires
		/// SendCommandTimeoutSec after being enqueued (ZZUD); otherwise it is sent once the panel
		/// is reachable. For example, with a 60 s send timeout, a command whose panel stays silent
		/// is dropped on the first tick 60 s or more after enqueueing.
		/// </summary>
		public void DoSendCommandsWork(object state)
		{
			foreach (Panel panel in _panels.GetPanels())
			{
				for (int i = 0; i < panel.SendQueue.Count; i++)
				{
					CommandMessage commandMessage = panel.SendQueue[i];

					// если квитанция не получена в течении таймаута
					if(commandMessage.SentTime != null && !commandMessage.HasAck)
					{
						TimeSpan diff = DateTime.Now - commandMessage.SentTime.Value;
						if(diff.TotalSeconds >= Config.WaitCommandAcknowledgeTimeoutSec)
						{
							// Flagged commands are removed later in this same tick, so each
							// timeout is reported only once.
							commandMessage.RemoveFlag = true;
							SendSystemMessage("ZZUF", commandMessage.ObjectNumber);
						}
					}
					if (commandMessage.SentTime == null)
					{
						// если возник таймаунт с момента первой попытки
						// отправки
						TimeSpan diff = DateTime.Now - commandMessage.EnqueueTime;
						if (diff.TotalSeconds >= Config.SendCommandTimeoutSec)
						{
							commandMessage.RemoveFlag = true;
							SendSystemMessage("ZZUD", commandMessage.ObjectNumber);
						}

						// A command is sent only to a panel with a known address that counts as
						// current now, and only while it has not expired.
						if (panel.EndPoint != null
							&& panel.IsActual(DateTime.Now)
							&& !commandMessage.HasAck
							&& !commandMessage.RemoveFlag)
						{
							if (commandMessage.SentTime == null)
							{
								SendPanelCommandSubpackage(panel, commandMessage);
							}
						}
					}
				}

				// Removal runs backwards so RemoveAt does not shift entries that are not yet
				// checked.
				for (int i = panel.SendQueue.Count - 1; i >= 0; i--)
				{
					CommandMessage commandMessage = panel.SendQueue[i];
					if (commandMessage.RemoveFlag)
					{
						panel.SendQueue.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// Отправляет подпакет с командой на объект охраны
		/// </summary>
		public void SendPanelCommandSubpackage(Panel panel, CommandMessage message)
		{
			Subpackage subpackage = message.Command;
			subpackage.Number = GetAnswerNumber();

			SendSubpackage(
				panel.EndPoint, panel.ProtocolType, panel.Id, panel.TimeMark, subpackage);

			message.SentTime = DateTime.Now;
			SendSystemMessage(
				"ZZUC", message.ObjectNumber);
		}

		/// <summary>
		/// Sent at once with a new number; unlike queued commands, it is not tracked for
		/// acknowledgement or timeout.
		/// </summary>
		public void SendTakeProtection(EndPoint remoteEndPoint, byte protocolType, byte[] senderId, byte[] timeMark, TakeProtectionArgs args)
		{
			Subpackage ackSubpackage = Command.CreateTakeProtection(GetAnswerNumber(), protocolType, args.SectionNumber);
			SendSubpackage(remoteEndPoint, protocolType, senderId, timeMark, ackSubpackage);
		}

		public void SendRemoveProtection(EndPoint remoteEndPoint, byte protocolType, byte[] senderId, byte[] timeMark, TakeProtectionArgs args)
		{
			Subpackage ackSubpackage = Command.CreateRemoveProtection(GetAnswerNumber(), protocolType, args.SectionNumber);
			SendSubpackage(remoteEndPoint, protocolType, senderId, timeMark, ackSubpackage);
		}

		/// <summary>
		/// Looks up the panel key by sender id, builds and logs the package, encodes it and sends
		/// it. The sender must already be known to _panels.
		/// </summary>
		private void SendSubpackage(EndPoint remoteEndPoint, Byte protocolType, Byte[] senderId, Byte[] timeMark,
		                            Subpackage subpackage)
		{
			uint[] panelKey = GetPanelKey(senderId);

			PK4Coder coder = new PK4Coder(panelKey, _cipherLocker);
			coder.OnLogMessageHandler = OnDecodedMessageLog;

			PK4Package package = coder.CreatePackage(senderId, protocolType, timeMark, subpackage);
			AppendToLogInfoSend(remoteEndPoint, package);

			byte[] encodePackage = coder.EncodePackage(package);

			Send(remoteEndPoint, encodePackage);
		}

		private uint[] GetPanelKey(byte[] senderId)
		{
			Panel panel =
				_panels[ByteHelper.ArrayToString(senderId)];
			return panel.Key;
		}

		/// <summary>
		/// Uses the listener's socket, so replies leave from the port the panels send to. A send
		/// error is logged and not thrown.
		/// </summary>
		private void Send(EndPoint remoteEndPoint, byte[] package)
		{
			Socket socket = _listener.Socket;

			try
			{
				socket.SendTo(package, remoteEndPoint);
				AppendToLogInfoSend(remoteEndPoint, package);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Returns the next subpackage number under the lock; it wraps from 255 to 1 and never
		/// returns 0. Starting from 0 the first number is 1; 254 gives 255, and 255 gives 1.
		/// </summary>
		private byte GetAnswerNumber()
		{
			byte number;

			lock (_numeratorLocker)
			{
				if (_messageNumber >= 0xFF)
				{
					_messageNumber = 0x01;
				}
				else
				{
					_messageNumber++;
				}

				number = _messageNumber;
			}

			return number;
		}

		/// <summary>
		/// Each AppendToLog* overload writes to the log and raises LogMessageEvent; they differ
		/// only in what endpoint, raw bytes or package they attach.
		/// </summary>
		private void AppendToLogInfo(string message)
		{
			Log.Info(message);
			OnLogMessageFire(new LogMessageEventArgs {Message = message});
		}

		private void AppendToLogInfo(EndPoint endPoint, string message)
		{
			Log.Info(message);
			OnLogMessageFire(new LogMessageEventArgs
								 {
									 EndPoint = endPoint,
									 Message = message
								 });
		}

		public void AppendToLogInfoRecv(EndPoint endPoint, string message)
		{
			Log.InfoRecv(endPoint, message);
			OnLogMessageFire(new LogMessageEventArgs
			{
				EndPoint = endPoint,
				Message = message
			});
		}

		/// <summary>
		/// The event text is the RECV code, and the raw bytes go in Source.
		/// </summary>
		public void AppendToLogInfoRecv(EndPoint endPoint, byte[] messageBody)
		{
			Log.InfoRecv(endPoint, messageBody);
			OnLogMessageFire(new LogMessageEventArgs
			{
				EndPoint = endPoint,
				Message = LogReceiveCode,
				Source = messageBody
			});
		}

		public void AppendToLogInfoRecv(EndPoint endPoint, PK4Package package)
		{
			Log.InfoRecv(endPoint, package.ToString());
			OnLogMessageFire(new LogMessageEventArgs
			{
				EndPoint = endPoint,
				Package = package,
				Message = LogReceiveCode
			});
		}

		public void AppendToLogInfoSend(EndPoint endPoint, string message)
		{
			Log.InfoSend(endPoint, message);
			OnLogMessageFire(new LogMessageEventArgs
			{
				EndPoint = endPoint,
				Message = message
			});
		}

		public void AppendToLogInfoSend(EndPoint endPoint, byte[] messageBody)
		{
			Log.InfoSend(endPoint, messageBody);
			OnLogMessageFire(new LogMessageEventArgs
			{
				EndPoint = endPoint,
				Source = messageBody,
				Message = LogSendCode
			});
		}

		public void AppendToLogInfoSend(EndPoint endPoint, PK4Package package)
		{
			Log.InfoSend(endPoint, package.ToString());
			OnLogMessageFire(new LogMessageEventArgs
			{
				EndPoint = endPoint,
				Package = package,
			});
		}

		/// <summary>
		/// Raises the event only when a handler is subscribed.
		/// </summary>
		private void OnLogMessageFire(LogMessageEventArgs e)
		{
			if (_logMessageEvent != null)
				_logMessageEvent(this, e);
		}
	}

}
