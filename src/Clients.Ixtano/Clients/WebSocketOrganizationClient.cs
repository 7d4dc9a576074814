/*
 * Keeps a WebSocket connection to the organization service and pushes a fresh OrganizationDto to
 * subscribers when the server reports an update. Start runs the setup on a background task: it
 * resolves the socket address, wires the reconnection, disconnection and message handlers, then
 * opens the socket. Incoming text messages are parsed as WsMessage and dispatched by event type. A
 * connection event sends a subscribe request for the terminal's private channel, an update evicts
 * the cached organization and reloads it, and errors are logged. A startup failure reaches
 * subscribers as an error, and an exit or user disconnect completes the stream.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Clients.Ixtano.Models;
using Clients.Ixtano.Models.WebSocket;
using Newtonsoft.Json;
using Serilog;
using Websocket.Client;
using Websocket.Client.Models;
using Clients.Ixtano.Interfaces;
using LazyCache;

namespace Clients.Ixtano.Clients
{
    public class WebSocketOrganizationClient: IWebSocketClient
    {
        /// <summary>
        /// This subject is shared by all subscribers: OnNext fires on update, OnError on failed
        /// startup, and OnCompleted on exit or user disconnect.
        /// </summary>
        private readonly ISubject<OrganizationDto> _organizationObserver;
        private readonly IOrganizationClient _client;
        private readonly IIxtanoConfig _config;
        private readonly IAppCache _cache;
        private readonly ILogger _logger;
        
        /// <summary>
        /// This is the key of the cached organization data, evicted on every update event.
        /// </summary>
        private const string CacheKey = "IxtanoOrganization";
        
        /// <summary>
        /// Subscribe and IsSubscribe map to no-ops so they don't hit the unknown-event exception in
        /// ReadResponseMessage.
        /// </summary>
        private readonly Dictionary<EventType, EventHandler> _eventHandlers;
        
        /// <summary>
        /// This stays null until StartClient builds it, and ConnectionEvent sends through it, so it
        /// works only after start.
        /// </summary>
        private WebsocketClient _webSocket;

        public WebSocketOrganizationClient(IOrganizationClient client, IAppCache cache, ILogger logger, IIxtanoConfig config)
        {
            _client = client;
            _cache = cache;
            _logger = logger;
            _config = config;
            _organizationObserver = new Subject<OrganizationDto>();

            _eventHandlers = new Dictionary<EventType, EventHandler>
            {
                {EventType.Connection, ConnectionEvent},
                {EventType.Subscribe, _ => { }},
                {EventType.Update, UpdateEvent},
                {EventType.Error, ErrorEvent},
                {EventType.IsSubscribe, _ => { }},
            };

            // Logs the running state every five minutes; before the socket exists the status
            // prints empty because _webSocket is null.
            Observable.Interval(TimeSpan.FromMinutes(5))
                .Subscribe(_ =>
                {
                    _logger.Information($"Status connect websocket: {_webSocket?.IsRunning}");
                });
        }
        
        private void ErrorEvent(object message)
        {
            // The message is the event's Data payload, and its ToString text is what gets logged.
            _logger?.Error(message.ToString());
        }
        
        private void UpdateEvent(object message)
        {
            // Eviction comes first, then the organization for the configured terminal is fetched
            // and pushed to subscribers.
            _cache.Remove(CacheKey);
            _organizationObserver.OnNext(_client.GetOrganization(_config.TerminalId));
        }
        
        private void ConnectionEvent(object message)
        {
            // The connection event's data carries the socket id, which channel authorization
            // requires.
            var wsConnectData = JsonConvert.DeserializeObject<WsConnectData>(message.ToString());
            // The same channel string goes both to the auth request and to the subscribe message,
            // so the two match.
            var channel = $"private-organization-fiscal-{_config.TerminalId}";
            
            var wsMessage = new WsMessage
            {
                Event = EventType.Subscribe,
                Data = new WsSubscribeData
                {
                    Channel = channel,
                    Auth = _client.GetWebSocketAuth(wsConnectData.SocketId, channel)
                }
            };
            
            _webSocket.Send(JsonConvert.SerializeObject(wsMessage));
        }

        private async Task StartClient()
        {
            try
            {
                // A null address aborts startup through the catch, which reports it as OnError.
                var url = _client.GetWebSocketAddress() ?? 
                          throw new ArgumentException("Не удалось получить адрес для подключения к WebSocket");

                _client.GetOrganizations();
                
                // With ReconnectTimeout, Websocket.Client reconnects if no message arrives for 60
                // minutes.
                _webSocket = new WebsocketClient(new Uri(url))
                {
                    Name = "OrganizationClient",
                    ReconnectTimeout = TimeSpan.FromMinutes(60)
                };
                
                _webSocket.ReconnectionHappened.Subscribe(type =>
                    _logger.Information($"WebSocket client reconnect, type: {type}"));
                
                _webSocket.DisconnectionHappened.Subscribe(Disconnect);
                _webSocket.MessageReceived.Subscribe(ReadResponseMessage);
                
                await _webSocket.Start();
            }
            catch (Exception e)
            {
                // After OnError the subject delivers nothing more, so later updates never reach
                // subscribers.
                _organizationObserver.OnError(e);
            }
        }

        private void Disconnect(DisconnectionInfo info)
        {
            if (info.Exception != null)
            {
                _logger?.Error(info.Exception, "Произошёл разрыв WebSocket соединения c сервером: " + info.Exception?.Message);
            }
            else
            {
                _logger?.Information("Соединение с сервером было успешно остановлено");
            }
            
            // Only Exit and ByUser complete the stream; lost connections and other types leave it
            // open while the client reconnects.
            if (info.Type == DisconnectionType.Exit || info.Type == DisconnectionType.ByUser)
            {
                _organizationObserver.OnCompleted();
            }
        }

        private void ReadResponseMessage(ResponseMessage msg)
        {
            _logger?.Information($"WebSocket receive message: {msg}");
            
            // Binary frames are skipped; only text is parsed as JSON.
            if (msg.MessageType != System.Net.WebSockets.WebSocketMessageType.Text)
                return;

            // Handlers receive Data untyped and rely on its ToString, which the connection handler
            // deserializes again.
            var message = JsonConvert.DeserializeObject<WsMessage>(msg.Text);
            if (_eventHandlers.ContainsKey(message.Event))
            {
                _eventHandlers[message.Event](message.Data);
            }
            else
            {
                // Any event type missing from _eventHandlers raises ArgumentException inside the
                // MessageReceived subscription.
                throw new ArgumentException($"Not fount event: {message.Event}");
            }
        }

        /// <summary>
        /// All callers get the same subject, so each sees every update pushed after it subscribes.
        /// </summary>
        public ISubject<OrganizationDto> GetChangeOrganizationSetting()
        {
            return _organizationObserver;
        }
        
        public void Start()
        {
            // Returns at once; startup errors reach only the subject, never the caller.
            Task.Run(StartClient);
        }
        
        private delegate void EventHandler(object message);
    }
}
