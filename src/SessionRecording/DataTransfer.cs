/*
 * Sends recorded session data to a server over one of two transports, chosen by TransferMethod,
 * which each constructor sets: a blocking HTTP POST, or a request/reply exchange over a datagram
 * WebSocket connection. On the WebSocket path, SendDataByWS wraps the bytes in a protobuf
 * WsMSGWrapper and WS2SendData sends it under a lock. WS2SendData then waits until
 * DatagramClient_DatagramReceived copies the reply into the shared m_ws2Buf and signals
 * m_ws2RcvEvt. InitWs2 connects either directly (Internal) or through the NGS proxy (External),
 * trying Internal then External while the mode is Unknown. ConnectAndSetupWebSocket then queries
 * STA tickets and starts a timer that queries again at half the ticket lifetime if data was sent
 * since the last query. Send failures dispose the client and may reconnect with the stored
 * properties.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Datagram;
using Google.Protobuf;
using SessionRecording.Messages;
using SessionRecordingAgent.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Yove.Proxy;

namespace SessionRecording
{
	/// <summary>
	/// Holds either an HttpClient or a DatagramClient, depending on which constructor built it; the
	/// other transport's fields stay null, and Dispose checks each one before use.
	/// </summary>
	public class DataTransfer
	{

		private HttpClient m_sender;
		/// <summary>
		/// Chooses Internal versus External in InitWs2, the STA query type in BuildQuerySTABuf and
		/// the extra HTTP header; InitWs2 rewrites it during auto-detection and sets it back to
		/// Unknown when every attempt fails.
		/// </summary>
		private C2S_StoreReachabilityMode m_storeReachabilityMode;

		/// <summary>
		/// Shared log context dictionary (thread-safe).
		/// </summary>
		private ConcurrentDictionary<string, string> m_logContext;
		/// <summary>
		/// Set only by the WebSocket constructor; the general exception handler in SendDataByWS
		/// reconnects only for Cep or Hybrid.
		/// </summary>
		private C2S_StoreType m_storeType;
		/// <summary>
		/// Created by SetupStaQueryTimer and replaced on each successful connect; SendDataByWS
		/// stops it before reconnecting, and Dispose stops and disposes it.
		/// </summary>
		private System.Timers.Timer m_querySTATimer;

		/// <summary>
		/// The client that owns the connection; each TryInitWs2 method replaces it with a new
		/// instance, and a failed attempt disposes it and sets it to null.
		/// </summary>
		public DatagramClient m_senderWS2;
		/// <summary>
		/// The live connection returned by ConnectAsync; WS2SendData sends only while this and a
		/// non-disposed m_senderWS2 both exist.
		/// </summary>
		public DatagramConnection m_ws2Connect;

		private const int Ws2SendGateWaitMs = 1000;  // send-gate wait (bounded)
		/// <summary>
		/// Together with the 1000 ms send gate, one WebSocket exchange can block its caller for
		/// about 31 seconds before it returns.
		/// </summary>
		private const int Ws2ReceiveWaitMs = 30000;  // response wait (bounded)
		private const int Ws2ConnectTimeoutMs = 20000;  // DatagramClient.ConnectTimeout

		/// <summary>
		/// Only its path and query go into each request; its scheme, host and port are fixed into
		/// BaseAddress and the cookie once, in the HTTP constructor.
		/// </summary>
		public Uri ServerUrl
		{
			get;
			set;
		}

		/// <summary>
		/// Kept so SendDataByWS can reconnect to the same endpoint after a send failure.
		/// </summary>
		public Uri WSServerUrl
		{
			get;
			set;
		}

		// Second authentication information
		public string AuthHeaderValue
		{
			get;
			set;
		}

		/// <summary>
		/// Read-only view of the mode that InitWs2 settled on: Internal or External after a
		/// successful auto-detection, and Unknown if both attempts failed.
		/// </summary>
		public C2S_StoreReachabilityMode DetectedNetworkMode
		{
			get
			{
				return m_storeReachabilityMode;
			}
		}

		/// <summary>
		/// NgsHost, NgsPort, SockType and the STA values are stored so that a reconnect from
		/// SendDataByWS can call InitWs2 again with the same arguments.
		/// </summary>
		public string NgsHost
		{
			get;
			set;
		}

		public int NgsPort
		{
			get;
			set;
		}

		public ProxyType SockType
		{
			get;
			set;
		}

		/// <summary>
		/// NgsSta, SrSta, SrStaTimeStamp and StaTicketstLifetime are overwritten by parseSTATicket
		/// after each STA reply, so a reconnect uses the most recently received tickets.
		/// </summary>
		public string NgsSta
		{
			get;
			set;
		}

		public string SrSta
		{
			get;
			set;
		}

		public string SrStaTimeStamp
		{
			get;
			set;
		}

		public int StaTicketstLifetime
		{
			get;
			set;
		}

		/// <summary>
		/// A value of 1 selects the WebSocket path in SendData, and any other value selects HTTP;
		/// the HTTP constructor sets 0 and the WebSocket constructor sets 1.
		/// </summary>
		public int TransferMethod { get; set; }

		/// <summary>
		/// Set from the first InitWs2 result in the WebSocket constructor and cleared by Dispose;
		/// reconnects inside SendDataByWS do not update it.
		/// </summary>
		public bool WSInitStatus
		{
			get;
			set;
		}

		/// <summary>
		/// Result codes: -3 stays when the status is a non-401 failure or a success response has no
		/// readable content, -5 means 401, -6 means the body was not valid JSON, and -1 with 0
		/// messages means the body deserialized to null. Exceptions thrown by SendAsync itself are
		/// not caught here and reach the caller.
		/// </summary>
		private DataTransferResult SendDataByHttp(byte[] datas)
		{
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"SendDataByHttp.SendData data size:{datas.Length}");
			DataTransferResult dataTransferResult = new DataTransferResult();
			dataTransferResult.ResultCode = -3;
			ByteArrayContent byteArrayContent = new ByteArrayContent(datas);
			// Only the path and query are used here; scheme, host and port come from the
			// BaseAddress set in the HTTP constructor.
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, ServerUrl.PathAndQuery);
			// The same AuthHeaderValue is sent with every request; the NSC_AAAC cookie from the
			// handler's container goes with it.
			httpRequestMessage.Headers.Add("Authorization", AuthHeaderValue);
			// Only External mode adds this marker header; Internal and Unknown requests go without
			// it.
			if (m_storeReachabilityMode == C2S_StoreReachabilityMode.External)
			{
				httpRequestMessage.Headers.Add("X-Obrotro-SR", "1");
			}
			httpRequestMessage.Content = byteArrayContent;
			// Blocks the calling thread until the whole response has arrived.
			HttpResponseMessage httpResponseMessage = this.m_sender.SendAsync(httpRequestMessage).GetAwaiter().GetResult();
			HttpStatusCode statusCode = httpResponseMessage.StatusCode;
			if (httpResponseMessage.IsSuccessStatusCode)
			{
				string text;
				if (httpResponseMessage.Content != null && (text = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult()) != null)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SendData response:{0}", new object[]
					{
						text
					});
					try
					{
						// A JSON body of null gives a null object here, and the branch below turns
						// it into an explicit -1 result instead of returning null to the caller.
						DataTransferResult serverResult = JsonConvert.DeserializeObject<DataTransferResult>(text);
						if (serverResult == null)
						{
							serverResult = new DataTransferResult();
							serverResult.ResultCode = -1;
							serverResult.TransferredMsgNum = 0;
						}
						return serverResult;
					}
					catch (Exception ex)
					{
						TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SendData DeserializeObject got a exception! responseContent:" + text);
						AOTSupport.TraceError("SendDataByHttp deserialization exception: " + ex.Message);
						AOTSupport.WriteEventLog("DataSender.SendData deserialization exception: " + ex.Message, EventLogEntryType.Error, null);
						dataTransferResult.ResultCode = -6;
					}
				}
			}
			else if (statusCode == HttpStatusCode.Unauthorized)
			{
				dataTransferResult.ResultCode = -5;
			}
			return dataTransferResult;
		}

		/// <summary>
		/// The reply bytes come from a copy of the 4096-byte buffer, so zero bytes follow the JSON
		/// text. The timestamp is kept when the reply omits it or leaves it blank, and the other
		/// three values are overwritten with whatever the reply holds.
		/// </summary>
		private void parseSTATicket(byte[] bytes)
		{
			staTickets st_info = JsonConvert.DeserializeObject<staTickets>(Encoding.UTF8.GetString(bytes));
			NgsSta = st_info.gatewaySTATickets;
			SrSta = st_info.srserverSTATickets;
			SrStaTimeStamp = (string.IsNullOrWhiteSpace(st_info.srserverSTATicketsTimeStamp)) ? SrStaTimeStamp : st_info.srserverSTATicketsTimeStamp;
			StaTicketstLifetime = st_info.staTicketstLifetime;
		}

		/// <summary>
		/// Clearing the flag here means the periodic timer skips its next query unless SendDataByWS
		/// sends data in the meantime. Internal mode asks only for the SR ticket, and any other
		/// mode asks for both the SR and NGS tickets.
		/// </summary>
		private byte[] BuildQuerySTABuf(string srStaTimeStamp)
		{
			m_IsSndDataBeforeTimerTrigger = false;
			WsMSGWrapper pt = new WsMSGWrapper();
			pt.CtlCmdDatas = new CtlCmdTypes();
			pt.CtlCmdDatas.QuerySta = new QuerySTACmd();
			pt.CtlCmdDatas.CtlType = CtlCmdType.QuerySta;
			pt.CtlCmdDatas.QuerySta.Type = QuerySTAType.BothSrandNgs;
			pt.CtlCmdDatas.QuerySta.SrserverSTATimeStamp = srStaTimeStamp;
			if (m_storeReachabilityMode == C2S_StoreReachabilityMode.Internal)
			{
				pt.CtlCmdDatas.QuerySta.Type = QuerySTAType.OnlySr;
			}
			// WsMsgLen carries the serialized size of the command part alone, not the size of the
			// whole wrapper.
			pt.WsMsgLen = pt.CtlCmdDatas.CalculateSize();
			pt.MsType = WsMsgType.CmdType;
			return pt.ToByteArray();
		}

		/// <summary>
		/// Sends one message and waits for the single reply that DatagramClient_DatagramReceived
		/// copies into m_ws2Buf. The returned array is a copy taken under the lock, so the next
		/// exchange does not change it.
		/// </summary>
		private byte[] WS2SendData(byte[] data)
		{
			// The lock below makes exchanges run one at a time, so the shared buffer, the two
			// events and the timeout flag always belong to a single request.
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WS2SendData  data:{0}", new object[] { data.Length });

			lock (this)
			{
				m_ws2LastRecvTimedOut = false;
				// Zeroing first means a short reply is followed by zero bytes, not by the tail of
				// an earlier reply; SendDataByWS trims those zeros off.
				Array.Clear(this.m_ws2Buf, 0, m_ws2Buf.Length);
				// A reply that came after an earlier wait timed out has set the event; it must not
				// pass as the answer to this request.
				this.m_ws2RcvEvt.Reset();

				// Bounded wait so a stalled send gate can't freeze callers.
				if (!this.m_ws2SndEvt.WaitOne(Ws2SendGateWaitMs))
				{
					// m_ws2SndEvt is an auto-reset gate that starts signaled and is set again by
					// each received datagram. After an exchange whose reply never came, the next
					// caller waits here the full second and then sends anyway.
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WS2SendData send-gate wait timed out after {0}ms; continuing.", new object[] { Ws2SendGateWaitMs });
				}

				if (null != m_ws2Connect && null != m_senderWS2 && !m_senderWS2.IsDisposed)
				{
					// When this send is skipped, the method still waits out the full reply timeout
					// and returns an all-zero buffer with the timeout flag set.
					m_ws2Connect.Send(data);
				}
				else
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WS2SendData skipped send (connect:{0}, senderNull:{1})", new object[] { m_ws2Connect != null, m_senderWS2 == null });
				}

				// Bounded wait for the response.
				if (!this.m_ws2RcvEvt.WaitOne(Ws2ReceiveWaitMs))
				{
					// SendDataByWS reads this flag after the call returns to treat the exchange as
					// having no reply.
					m_ws2LastRecvTimedOut = true;
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WS2SendData timed out waiting for response after {0}ms", new object[] { Ws2ReceiveWaitMs });
				}
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WS2SendData  buffer:{0}", new object[] { Encoding.UTF8.GetString(m_ws2Buf) });
				// On timeout this is still a copy of whatever the buffer holds, normally all zeros
				// because of the clear above.
				return (byte[])m_ws2Buf.Clone();
			}
		}

		/// <summary>
		/// Called from ConnectAndSetupWebSocket and from the timer thread; because WS2SendData
		/// takes the lock, a timer query and a data send never overlap. Nothing is sent while the
		/// connection reports itself as not connected.
		/// </summary>
		private void WsQuerySTA2(string srStaTimeStamp)
		{
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WsQuerySTA2 ");
			byte[] cmdData = BuildQuerySTABuf(srStaTimeStamp);
			if (m_ws2Connect.IsConnected)
			{
				byte[] recvdata = WS2SendData(cmdData);

				// Updates the ticket properties that a later reconnect will pass to InitWs2.
				parseSTATicket(recvdata);

				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "WsQuerySTA2 received SrStaTimeStamp:{0}, StaTicketstLifetime:{1} ", new object[] { SrStaTimeStamp, StaTicketstLifetime });
			}
		}

		/// <summary>
		/// Written by WS2SendData inside its lock and read by SendDataByWS straight after the call
		/// returns.
		/// </summary>
		private bool m_ws2LastRecvTimedOut = false;
		/// <summary>
		/// Compared case-insensitively in both certificate callbacks; when it is empty, only
		/// certificates whose chain validates with no SslPolicyErrors are accepted.
		/// </summary>
		private string m_tlsThumbprint = string.Empty;

		/// <summary>
		/// Starts signaled, so the first exchange passes the send gate without waiting.
		/// </summary>
		EventWaitHandle m_ws2SndEvt = new EventWaitHandle(true, EventResetMode.AutoReset);
		/// <summary>
		/// Starts unsignaled; only DatagramClient_DatagramReceived sets it, and WS2SendData resets
		/// it before each exchange.
		/// </summary>
		EventWaitHandle m_ws2RcvEvt = new EventWaitHandle(false, EventResetMode.AutoReset);

		/// <summary>
		/// Replies longer than 4096 bytes are cut to this size when copied in, so the caller may
		/// get a truncated reply.
		/// </summary>
		private byte[] m_ws2Buf = new byte[4096];
		/// <summary>
		/// Set by SendDataByWS and cleared by BuildQuerySTABuf, so the timer queries STA again only
		/// after data has been sent since the previous query.
		/// </summary>
		private bool m_IsSndDataBeforeTimerTrigger = false;
		/// <summary>
		/// Result codes: -1 by default, and kept when the reply deserializes to null; -3 when no
		/// reply arrived; after a WebSocketException, -1, or -4 if reconnecting fails; after any
		/// other exception, -4, or -1 if a Cep or Hybrid reconnect fails. Other store types do not
		/// reconnect, so later sends skip the send and end with -3.
		/// </summary>
		private DataTransferResult SendDataByWS(byte[] datas)
		{
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"SendDataByWS========================= data size:{datas.Length}");
			DataTransferResult dataTransferResult = new DataTransferResult();
			dataTransferResult.ResultCode = -1;
			byte[] data = null;
			// Marks that data went out, so the next timer tick refreshes the STA tickets.
			m_IsSndDataBeforeTimerTrigger = true;
			var protoData = new WsMSGWrapper
			{
				WsMsgLen = datas.Length,
				MsType = WsMsgType.DataType,
				WsMSGDataBufs = MetaDatasType.Parser.ParseFrom(datas)
			};
			byte[] wrappedData = protoData.ToByteArray();
			// This round trip only feeds the trace line below; the bytes that are sent are
			// wrappedData.
			WsMSGWrapper deserializedOutput = WsMSGWrapper.Parser.ParseFrom(wrappedData);
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"SendDataByWS deserialize data WsMsgLen:{deserializedOutput.WsMsgLen} MsType:{deserializedOutput.MsType} WsMSGDataBufs size:{deserializedOutput.WsMSGDataBufs.MetaDatas.Count()}");
			try
			{
				data = this.WS2SendData(wrappedData);
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SendDataByWS================receivedRaw:{0}", new object[] { Encoding.UTF8.GetString(data) });
			    
				// Try to decode in UTF-8
				string receivedText = Encoding.UTF8.GetString(data);
				// Strip trailing NUL/whitespace bytes that come from a bounded-buffer response.
				// Without this, JsonConvert.DeserializeObject below will throw on trailing
				// non-whitespace characters.
				receivedText = receivedText.Trim('\0', ' ', '\r', '\n', '\t');
				// Log the received text and its length for debugging
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SendDataByWS================receivedText(len={0}):{1}", new object[] { receivedText.Length, receivedText });

				// If no real response arrived (e.g., the response wait timed out and the buffer
				// is empty), do NOT attempt JsonConvert; return a network-style failure instead.
				if (m_ws2LastRecvTimedOut || string.IsNullOrEmpty(receivedText))
				{
					// Covers the timeout, a skipped send and a reply made only of zero bytes or
					// whitespace.
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext),
						"SendDataByWS no response (timedOut:{0}); returning network error", new object[] { m_ws2LastRecvTimedOut });
					AOTSupport.WriteEventLog($"SendDataByWS no response (timedOut:{m_ws2LastRecvTimedOut}); returning network error", EventLogEntryType.Error, null);
					dataTransferResult.ResultCode = -3;
					dataTransferResult.TransferredMsgNum = 0;
					return dataTransferResult;
				}

				// The server's JSON replaces the default result entirely, including its
				// ResultCode.
				DataTransferResult dtr = JsonConvert.DeserializeObject<DataTransferResult>(receivedText);
				if (dtr != null)
				{
					dataTransferResult = dtr;
				}
			}
			catch (WebSocketException we)
			{
				// The client is disposed and the timer stopped before InitWs2, which builds a new
				// client and a new timer, so no query from the old timer runs on the dead
				// connection.
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SendDataByWS e:{0}", new object[] { we.ToString() });
				AOTSupport.TraceError("SendDataByWS WebSocketException: " + we.Message);
				AOTSupport.WriteEventLog("DataSender.SendData WebSocketException: " + we.Message, EventLogEntryType.Error, null);
				if (m_senderWS2 != null)
				{
					m_senderWS2.Dispose();
				}
				if (m_querySTATimer != null)
				{
					m_querySTATimer.Stop();
				}
				dataTransferResult.ResultCode = -1;
				// Reconnects with the stored properties, which hold the tickets from the most
				// recent STA reply, not necessarily the values given to the constructor.
				if (InitWs2(WSServerUrl, NgsHost, NgsPort, SockType, NgsSta, SrSta, SrStaTimeStamp, StaTicketstLifetime) < 0)
				{
					dataTransferResult.ResultCode = -4;
				}
			}
			catch (Exception ex)
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "SendDataByWS Exception e:{0}", new object[] { ex.ToString() });
				AOTSupport.TraceError("SendDataByWS exception: " + ex.Message);
				AOTSupport.WriteEventLog("DataSender.SendData exception: " + ex.Message, EventLogEntryType.Error, null);
				if (m_senderWS2 != null)
				{
					m_senderWS2.Dispose();
				}
				if (m_querySTATimer != null)
				{
					m_querySTATimer.Stop();
				}
				dataTransferResult.ResultCode = -4;
				// Only Cep and Hybrid stores reconnect here; for other store types the client
				// stays disposed after this failure.
				if (m_storeType == C2S_StoreType.Cep || m_storeType == C2S_StoreType.Hybrid)
				{
					if (InitWs2(WSServerUrl, NgsHost, NgsPort, SockType, NgsSta, SrSta, SrStaTimeStamp, StaTicketstLifetime) < 0)
					{
						dataTransferResult.ResultCode = -1;
					}
				}
			}
			return dataTransferResult;
		}

		/// <summary>
		/// Public entry point; the choice of transport depends only on TransferMethod, never on the
		/// state of the connection.
		/// </summary>
		public DataTransferResult SendData(byte[] datas)
		{
			if (TransferMethod == 1)
			{
				return SendDataByWS(datas);
			}
			else
			{
				return SendDataByHttp(datas);
			}
		}

		/// <summary>
		/// Runs action, then waits interval milliseconds, in an endless loop; an exception thrown
		/// by action ends the loop and faults the returned task.
		/// </summary>
		private static async Task WSQueryServerInfoPeriodic(int interval, Action action)
		{
			while (true)
			{
				action();
				await Task.Delay(interval);
			}
		}

		/// <summary>
		/// Sets the send gate first, then copies the reply, and signals m_ws2RcvEvt last, so a
		/// waiting WS2SendData never reads a half-copied buffer. A reply that arrives when nobody
		/// is waiting still overwrites the buffer.
		/// </summary>
		private void DatagramClient_DatagramReceived(object sender, DatagramConnectionEventArgs e)
		{
			m_ws2SndEvt.Set();

			if (e.IsText)
			{
				string text = e.GetText();

				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Received: '{0}'", new object[] { text });
				byte[] textBytes = Encoding.UTF8.GetBytes(text);
				// Text replies are stored as UTF-8 bytes from offset 0; only the part that fits
				// into 4096 bytes is kept.
				Buffer.BlockCopy(textBytes, 0, this.m_ws2Buf, 0, Math.Min(textBytes.Length, m_ws2Buf.Length));
			}
			else
			{
				byte[] blob = e.GetBlob();
				Buffer.BlockCopy(blob, 0, m_ws2Buf, 0, Math.Min(blob.Length, m_ws2Buf.Length));

				// GetBlob is called a second time here just to build the trace line.
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "Received: {{ {0} }}", new object[] { string.Join(", ", e.GetBlob()) });
			}
			m_ws2RcvEvt.Set();
		}

		/// <summary>
		/// Only writes a trace, using a new TC instead of the shared log context; it changes no
		/// connection state.
		/// </summary>
		private static Task DatagramClient_DisconnectedAsync(DatagramDisconnectedEventArgs e)
		{
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "DatagramClient_DisconnectedAsync");
			return Task.CompletedTask;
		}

		/// <summary>
		/// Initialize WebSocket connection with intelligent mode detection.
		/// If NetworkType is Unknown, automatically attempts Internal mode first, then External mode.
		/// </summary>
		public int InitWs2(Uri wsServerUrl, string ngsHost, int ngsPort, ProxyType sockType, string ngsSta, string srSta, string srStaTimeStamp, int staTicketstLifetime)
		{
			// Returns 0 on success and -1 on failure. For example, with the mode Unknown, a failed
			// Internal attempt and a blank ngsHost, it returns -1 without trying External and sets
			// the mode back to Unknown. Each attempt creates its own DatagramClient and replaces
			// m_senderWS2.
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"InitWs2 srStaTimeStamp:{srStaTimeStamp} m_storeReachabilityMode:{m_storeReachabilityMode}");

			// If NetworkType is Unknown, try auto-detection
			if (m_storeReachabilityMode == C2S_StoreReachabilityMode.Unknown)
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "InitWs2: NetworkType is Unknown. Starting auto-detection...");

				// Try Internal mode first (direct connection to SR Server)
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "InitWs2: Trying Internal mode (direct SR Server connection)...");
				// The mode must be set before the attempt, because the first STA query made during
				// the connection reads it to choose between OnlySr and BothSrandNgs.
				m_storeReachabilityMode = C2S_StoreReachabilityMode.Internal;

				if (TryInitWs2Internal(wsServerUrl, srSta, srStaTimeStamp, staTicketstLifetime) == 0)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "InitWs2: Internal mode succeeded. NetworkType set to Internal.");
					return 0; // SUCCESS - Internal mode works
				}

				// If Internal fails, try External mode (via NGS)
				// Skip External mode if no NGS host is configured (cannot construct a valid SOCKS proxy URI)
				if (string.IsNullOrWhiteSpace(ngsHost))
				{
					// Going on without a host would fail anyway, because TryInitWs2External
					// rejects a blank host.
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext),
						"InitWs2: Internal mode failed and no NGS host configured. Skipping External mode.");
					m_storeReachabilityMode = C2S_StoreReachabilityMode.Unknown;
					return -1;
				}
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "InitWs2: Internal mode failed. Trying External mode (via NGS)...");
				// Set before the attempt for the same reason as Internal above, so the first query
				// asks for both tickets.
				m_storeReachabilityMode = C2S_StoreReachabilityMode.External;

				if (TryInitWs2External(wsServerUrl, ngsHost, ngsPort, ngsSta, srSta, srStaTimeStamp, staTicketstLifetime) == 0)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "InitWs2: External mode succeeded. NetworkType set to External.");
					return 0; // SUCCESS - External mode works
				}

				// Both failed - reset to Unknown for retry
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "InitWs2: Both Internal and External modes failed. NetworkType remains Unknown.");
				// Going back to Unknown makes the next InitWs2 call, for example a reconnect from
				// SendDataByWS, run the full detection again.
				m_storeReachabilityMode = C2S_StoreReachabilityMode.Unknown;
				return -1;
			}
			else
			{
				// NetworkType is already determined - use existing logic
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"InitWs2: NetworkType already determined as {m_storeReachabilityMode}. Using existing logic.");

				// A mode that is already known is never re-probed; a failure here returns -1 and
				// leaves the mode unchanged.
				if (m_storeReachabilityMode == C2S_StoreReachabilityMode.Internal)
				{
					return TryInitWs2Internal(wsServerUrl, srSta, srStaTimeStamp, staTicketstLifetime);
				}
				else // External
				{
					return TryInitWs2External(wsServerUrl, ngsHost, ngsPort, ngsSta, srSta, srStaTimeStamp, staTicketstLifetime);
				}
			}
		}

		/// <summary>
		/// Common method to setup WebSocket connection including event handlers, authentication, connection, query STA, and timer.
		/// </summary>
		/// <param name="wsServerUrl">WebSocket URL to connect to</param>
		/// <param name="conOpt">Connection options (authentication, certificate validation, etc.)</param>
		/// <param name="srSta">SR STA ticket</param>
		/// <param name="srStaTimeStamp">SR STA timestamp</param>
		/// <param name="staTicketstLifetime">STA Ticket lifetime in seconds</param>
		/// <returns>0 on success, -1 on failure</returns>
		private int ConnectAndSetupWebSocket(Uri wsServerUrl, ConnectOptions conOpt, string srSta, string srStaTimeStamp, int staTicketstLifetime)
		{
			// Requires m_senderWS2 to have been created by the calling TryInitWs2 method. Returns
			// 0 on success and -1 on failure, and every failure path disposes the client and sets
			// it to null.
			try
			{
				m_senderWS2.DisconnectedAsync += DatagramClient_DisconnectedAsync;

				// Setup authentication headers
				conOpt.SetRequestHeader("Authorization", srSta);
				// Both headers have to be on the options before ConnectAsync, because they travel
				// with the connection request itself.
				conOpt.SetRequestHeader("SRSTATimeStamp", srStaTimeStamp);

				// Attempt WebSocket connection
				m_ws2Connect = m_senderWS2.ConnectAsync(wsServerUrl, conOpt).ConfigureAwait(false).GetAwaiter().GetResult();

				// A null connection or one that reports itself as not connected counts as failure,
				// the same as an exception.
				if (m_ws2Connect == null || !m_ws2Connect.IsConnected)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "ConnectAndSetupWebSocket: Connection failed or not connected.");
					m_senderWS2?.Dispose();
					m_senderWS2 = null;
					return -1;
				}

				// Connection successful - setup event handlers and initial STA query
				m_senderWS2.DatagramReceived += DatagramClient_DatagramReceived;
				// The receive handler has to be attached before this first query; otherwise
				// nothing would set m_ws2RcvEvt and the query would always wait out its 30-second
				// timeout. If the query throws, the catch below disposes the client even though
				// the connection was made.
				WsQuerySTA2(srStaTimeStamp);

				// Setup the periodic STA query timer.
				SetupStaQueryTimer(staTicketstLifetime, srStaTimeStamp);

				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "ConnectAndSetupWebSocket: Success");
				return 0;
			}
			catch (Exception e)
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "ConnectAndSetupWebSocket: Exception: " + e.Message);
				AOTSupport.TraceError("ConnectAndSetupWebSocket exception: " + e.Message);
				AOTSupport.WriteEventLog("DataSender WebSocket init exception: " + e.Message, EventLogEntryType.Error, null);
				m_senderWS2?.Dispose();
				m_senderWS2 = null;
				return -1;
			}
		}

		/// <summary>
		/// Setup STA query timer with specified intervals.
		/// </summary>
		private void SetupStaQueryTimer(int staTicketstLifetime, string srStaTimeStamp)
		{
			// A reconnect replaces the old timer, so at most one timer from this instance is
			// running.
			if (m_querySTATimer != null)
			{
				m_querySTATimer.Stop();
				m_querySTATimer.Dispose();
				m_querySTATimer = null;
			}

			// Halving rounds up for odd values: a lifetime of 3600 gives 1800, so 1,800,000 ms,
			// and 5 gives 3, so 3000 ms. A lifetime of 0 gives an interval of 0, which the Timer
			// constructor rejects, and ConnectAndSetupWebSocket then returns -1.
			int half_staTicketstLifetime = (staTicketstLifetime + 1) / 2;
			//staTicketstLifetime is in seconds.  half_staTicketstLifetime is in units of 1000ms, convert seconds to 1000ms.
			m_querySTATimer = new System.Timers.Timer(half_staTicketstLifetime * 1000);
			m_querySTATimer.AutoReset = true;
			// Elapsed runs on a thread-pool thread; WsQuerySTA2 waits for the WS2SendData lock, so
			// a tick that comes during a data send waits its turn.
			m_querySTATimer.Elapsed += (sender, e) =>
			{
				//Query the STA again once data has been sent since the last query.
				if (m_IsSndDataBeforeTimerTrigger == true)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"Websocket2 QuerySTA (mode: {m_storeReachabilityMode})");
					WsQuerySTA2(srStaTimeStamp);
				}
			};
			m_querySTATimer.Start();
		}

		/// <summary>
		/// Try to initialize WebSocket in Internal mode (direct connection to SR Server)
		/// </summary>
		private int TryInitWs2Internal(Uri wsServerUrl, string srSta, string srStaTimeStamp, int staTicketstLifetime)
		{
			try
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"TryInitWs2Internal: Attempting direct SR Server connection, wsServerUrl:{wsServerUrl}...");

				// Create standard datagram client and connection options
				m_senderWS2 = new DatagramClient();
				// Bounds how long ConnectAsync may take, at 20 seconds for each attempt.
				m_senderWS2.ConnectTimeout = TimeSpan.FromMilliseconds(Ws2ConnectTimeoutMs);
				ConnectOptions conOpt = new ConnectOptions
				{
					// TLS acceptance policy:
					//
					// The server certificate is accepted if its chain is strictly
					// valid, or if its thumbprint matches the thumbprint delivered
					// via policy (which allows self-signed servers).
					RemoteCertificateValidationCallback =
						delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
						{
							// A certificate is accepted if its chain validates with no
							// SslPolicyErrors, or if its thumbprint equals m_tlsThumbprint. A name
							// mismatch or an untrusted root is therefore accepted only when a
							// thumbprint is pinned and matches.
							X509Certificate2 cert = new X509Certificate2(certificate);
							bool thumbprintMatched = !string.IsNullOrEmpty(m_tlsThumbprint)
								&& string.Equals(cert.Thumbprint, m_tlsThumbprint, StringComparison.OrdinalIgnoreCase);
							bool strictlyValid = sslPolicyErrors == SslPolicyErrors.None;
							bool accept = strictlyValid || thumbprintMatched;
							TC logContext = Log.CreateTC(m_logContext);
							TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(logContext,
								$"TryInitWs2Internal cert validation: serverThumbprint={cert.Thumbprint}, " +
								$"pinnedThumbprint={(string.IsNullOrEmpty(m_tlsThumbprint) ? "<empty>" : m_tlsThumbprint)}, " +
								$"thumbprintMatch={thumbprintMatched}, sslPolicyErrors={sslPolicyErrors}, accept={accept}");
							if (!accept)
							{
								TC tc = Log.CreateTC(m_logContext);
								TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(tc,
									$"TryInitWs2Internal: TLS handshake will be rejected. " +
									$"Either pin the SR server thumbprint via policy ServerCertThumbprint, " +
									$"or trust the issuing CA on this endpoint to clear sslPolicyErrors ({sslPolicyErrors}).");
							}
							return accept;
						}
				};

				// Setup connection with common method
				int result = ConnectAndSetupWebSocket(wsServerUrl, conOpt, srSta, srStaTimeStamp, staTicketstLifetime);

				// Success and failure only differ in the trace; the result code from
				// ConnectAndSetupWebSocket is passed on unchanged.
				if (result == 0)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2Internal: Success");
				}
				else
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2Internal: Failed");
				}

				return result;
			}
			catch (Exception e)
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2Internal: Exception: " + e.Message);
				m_senderWS2?.Dispose();
				m_senderWS2 = null;
				return -1;
			}
		}

		/// <summary>
		/// Try to initialize WebSocket in External mode (via NGS/SOCKS proxy)
		/// </summary>
		private int TryInitWs2External(Uri wsServerUrl, string ngsHost, int ngsPort, string ngsSta, string srSta, string srStaTimeStamp, int staTicketstLifetime)
		{
			// Validate proxy parameters before attempting NGS connection
			if (string.IsNullOrWhiteSpace(ngsHost))
			{
				// Repeats the check from InitWs2 because a mode already set to External reaches
				// this method without going through it.
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2External: ngsHost is empty, cannot construct SOCKS proxy URI. Skipping.");
				return -1;
			}

			try
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"TryInitWs2External: Attempting NGS connection (host:{ngsHost}, port:{ngsPort})...");

				// Create datagram client with custom SOCKS proxy connection
				m_senderWS2 = new DatagramClient(new DatagramOptions
				{
					// Custom connection method for NGS/proxy mode
					CustomConnectWebSocketAsync = async (webSocketClient, remoteUri, connectOptions, timeoutToken) =>
					{
						// A ws URL connects through the proxy without TLS; any other scheme takes
						// the branch below, which adds TLS on the proxied stream.
						if (wsServerUrl.Scheme == Uri.UriSchemeWs)
						{
							var connector = new WebSocketConnector(webSocketClient)
							{
								Uri = remoteUri,
								ConnectOptions = connectOptions,
								ProxyUri = new Uri("socks5s://" + ngsHost + ":" + ngsPort),
								ProxyArgsUnsecureString = "StaTicket=" + ngsSta
							};

							return await connector.ConnectAsync(timeoutToken);
						}
						else
						{
							var connector = new WebSocketConnector(webSocketClient)
							{
								Uri = remoteUri,
								ConnectOptions = connectOptions,
								ProxyUri = new Uri("socks5s://" + ngsHost + ":" + ngsPort),
								ProxyArgsUnsecureString = "StaTicket=" + ngsSta,
								StreamHookAsync = async (connector, stream) =>
								{
									// The TLS layer is added inside the stream hook, on the stream
									// returned through the proxy, so the certificate checked here
									// is the one presented at the end of that proxied stream.
									SslStream sslStream = new SslStream(stream, false, new RemoteCertificateValidationCallback(
										 delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
										 {
											 // Same acceptance rule as in TryInitWs2Internal.
											 X509Certificate2 cert = new X509Certificate2(certificate);
											 bool thumbprintMatched = !string.IsNullOrEmpty(m_tlsThumbprint)
												 && string.Equals(cert.Thumbprint, m_tlsThumbprint, StringComparison.OrdinalIgnoreCase);
											 bool strictlyValid = sslPolicyErrors == SslPolicyErrors.None;
											 bool accept = strictlyValid || thumbprintMatched;
											 TC logContext = Log.CreateTC(m_logContext);
											 TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(logContext,
												 $"TryInitWs2External cert validation: serverThumbprint={cert.Thumbprint}, " +
												 $"pinnedThumbprint={(string.IsNullOrEmpty(m_tlsThumbprint) ? "<empty>" : m_tlsThumbprint)}, " +
												 $"thumbprintMatch={thumbprintMatched}, sslPolicyErrors={sslPolicyErrors}, accept={accept}");
											 if (!accept)
											 {
												 TC tc = Log.CreateTC(m_logContext);
												 TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning(tc,
													 $"TryInitWs2External: TLS handshake will be rejected. " +
													 $"Either pin the NGS thumbprint via policy ServerCertThumbprint, " +
													 $"or trust the issuing CA on this endpoint to clear sslPolicyErrors ({sslPolicyErrors}).");
											 }
											 return accept;
										 }));
									// Authenticates against the host of the remote URI; a name
									// that differs from the certificate shows up as an
									// SslPolicyErrors value, so only a matching pinned thumbprint
									// then accepts it.
									await sslStream.AuthenticateAsClientAsync(connector.Uri.Host).ConfigureAwait(false);
									return sslStream;
								}
							};

							return await connector.ConnectAsync(timeoutToken);
						}
					}
				});

				m_senderWS2.ConnectTimeout = TimeSpan.FromMilliseconds(Ws2ConnectTimeoutMs);
				// These options carry no certificate callback, since TLS on this path is handled
				// in the stream hook; ConnectAndSetupWebSocket adds the two auth headers.
				ConnectOptions conOpt = new ConnectOptions();

				// Setup connection with common method
				int result = ConnectAndSetupWebSocket(wsServerUrl, conOpt, srSta, srStaTimeStamp, staTicketstLifetime);

				if (result == 0)
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2External: Success");
				}
				else
				{
					TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2External: Failed");
				}

				return result;
			}
			catch (Exception e)
			{
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "TryInitWs2External: Exception: " + e.Message);
				AOTSupport.TraceError($"InitWs2 exception: {e.Message}, wsServerUrl: {wsServerUrl}");
				AOTSupport.WriteEventLog("DataSender WebSocket init exception: " + e.Message, EventLogEntryType.Error, null);
				m_senderWS2?.Dispose();
				m_senderWS2 = null;
				return -1;
			}
		}

		public DataTransfer(Uri serverUrl, string secondAuthInfo, C2S_StoreReachabilityMode NetworkType, string CWA_NSC_AAAC, ConcurrentDictionary<string, string> logContext = null)
		{
			// Reuses the caller's dictionary when one is given, so entries the caller adds later
			// appear in this instance's traces.
			m_logContext = logContext ?? new ConcurrentDictionary<string, string>();
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), "DataTransfer serverUrl");
			TransferMethod = 0;
			ServerUrl = serverUrl;
			AuthHeaderValue = secondAuthInfo;
			// For this HTTP instance the mode only controls whether SendDataByHttp adds the marker
			// header.
			m_storeReachabilityMode = NetworkType;

			CookieContainer cookies = new CookieContainer();
			string serverUri = ServerUrl.GetLeftPart(UriPartial.Authority);
			// The NSC_AAAC cookie is scoped to the server's scheme, host and port, so it goes with
			// every request that BaseAddress resolves there.
			cookies.Add(new Uri(serverUri), new Cookie("NSC_AAAC", CWA_NSC_AAAC));
			HttpClientHandler handler = new HttpClientHandler { CookieContainer = cookies };

			m_sender = new HttpClient(handler);
			// Fixing BaseAddress to the authority is what lets SendDataByHttp post the path and
			// query alone.
			m_sender.BaseAddress = new Uri(serverUri);
		}

		public DataTransfer(Uri wsServerUri, C2S_StoreReachabilityMode NetworkType, string ngsHost, int ngsPort, ProxyType sockType,
						string ngsSta, string srSta, string srStaTimeStamp, string TlsThumbprint,
						int staTicketstLifetime, C2S_StoreType storeType, C2S_StoreReachabilityMode storeReachableMode = C2S_StoreReachabilityMode.Unknown,
						ConcurrentDictionary<string, string> logContext = null)
		{
			// Share the caller's log context dictionary.
			m_logContext = logContext ?? new ConcurrentDictionary<string, string>();

			// Used by both certificate callbacks to accept a pinned server certificate.
			m_tlsThumbprint = TlsThumbprint;
			TransferMethod = 1;
			// The mode comes from storeReachableMode; with its default of Unknown, the InitWs2
			// call below auto-detects the network path.
			m_storeReachabilityMode = storeReachableMode;
			m_storeType = storeType;

			// Setup websocket parameter
			WSServerUrl = wsServerUri;
			NgsHost = ngsHost;
			NgsPort = ngsPort;
			SockType = sockType;
			NgsSta = ngsSta;
			SrSta = srSta;
			SrStaTimeStamp = srStaTimeStamp;
			StaTicketstLifetime = staTicketstLifetime;

			//Transfers the packet data to the WebSocket server.
			TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"DataTransfer: Initializing WebSocket with mode: {m_storeReachabilityMode}, IsInternal = {UriHelper.IsInternalAddress(wsServerUri)}");
			// Connects at once in the constructor; a failure does not throw and shows only in
			// WSInitStatus and in a later SendData result.
			if (InitWs2(WSServerUrl, NgsHost, NgsPort, SockType, NgsSta, SrSta, SrStaTimeStamp, StaTicketstLifetime) == 0)
			{
				WSInitStatus = true;
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"DataTransfer: WebSocket initialized successfully. Final detected mode: {m_storeReachabilityMode}");
			}
			else
			{
				WSInitStatus = false;
				TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Log.CreateTC(m_logContext), $"DataTransfer: WebSocket initialization failed. Mode remains: {m_storeReachabilityMode}");
			}
		}

		/// <summary>
		/// Each resource is checked for null, so this works for instances built by either
		/// constructor. The disconnect is started before the client is disposed, and stopping the
		/// timer ends the periodic STA queries.
		/// </summary>
		public void Dispose()
		{
			if (m_sender != null)
			{
				m_sender.Dispose();
			}
			if (null != m_ws2Connect)
			{
				m_ws2Connect.DisconnectAsync();
			}
			if (null != m_senderWS2)
			{
				m_senderWS2.Dispose();
			}
			if (m_querySTATimer != null)
			{
				m_querySTATimer.Stop();
				m_querySTATimer.Dispose();
			}
			WSInitStatus = false;
		}
	}
}
