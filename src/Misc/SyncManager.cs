/*
 * Keeps local data in step with the sync service: it holds login state and credentials and runs
 * one sync at a time on the UI thread. In automatic mode it also runs a full sync every five
 * minutes, reacts to local entity changes and importer events from the messenger, and keeps a web
 * socket open so that a server "update" push starts a sync. Initialize must be called once after
 * construction to restore saved credentials and subscribe to the SyncUpdate setting. The timer and
 * socket are stopped during each sync and restarted afterwards, and changes that arrive mid-sync
 * set a flag that triggers one more sync. Socket errors are retried with a growing delay.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Paprika.Data;
using Paprika.Properties;
using Paprika.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using WebSocketSharp;

namespace Paprika.Misc
{
    public class SyncManager
    {
        private const int ReconnectTimerIntervalStart = 5; // Seconds.
        /// <summary>
        /// This is the cap for the delay computed in OnError. With the 5-second start, the delay is
        /// 5 × (attempt+1)² seconds, so the cap first applies on the 11th consecutive error (5 ×
        /// 121 = 605).
        /// </summary>
        private const int ReconnectTimerIntervalMax = 600; // Seconds.
        
        /// <summary>
        /// Set when a local change arrives while a sync runs; RunSyncAsync clears it and runs one
        /// more sync, and EntityUpdated ignores further changes while it is set.
        /// </summary>
        private bool _syncIsQueued = false;
        /// <summary>
        /// True when the SyncUpdate setting equals "Automatically"; it gates the timer, the socket,
        /// the change handlers and the restart after each sync.
        /// </summary>
        private bool _syncAutomatically = false;
        
        /// <summary>
        /// True only between OnOpen and OnClose; OnClose reconnects after an abnormal close only
        /// when this is set.
        /// </summary>
        private bool _socketIsOpen = false;
        /// <summary>
        /// Counts consecutive socket errors for the backoff delay; OnOpen and
        /// StartTimersAndConnectSocket reset it to zero.
        /// </summary>
        private int _connectionAttempts = 0;

        private DispatcherTimer _syncTimer;
        private DispatcherTimer _reconnectTimer;

        private PaprikaSyncService _syncService;

        private WebSocket _socket;

        private string _syncEmail;
        public bool IsLoggedIn { get; private set; }
        /// <summary>
        /// True only while the sync service's RunSyncAsync is being awaited; it keeps syncs from
        /// overlapping and tells LogOut and the importer handler whether there is a sync to cancel.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Only builds the service, the timers and the socket; nothing starts here, and the same
        /// socket object is reused for every connect.
        /// </summary>
        public SyncManager()
        {
            _syncService = new PaprikaSyncService();

            _syncTimer = new DispatcherTimer();
            // A full sync runs on each tick while the timer is started; the reconnect timer's
            // interval is set for each attempt in ConnectAfterWaiting.
            _syncTimer.Interval = TimeSpan.FromMinutes(5);
            _syncTimer.Tick += SyncTimerTick;

            _reconnectTimer = new DispatcherTimer();
            _reconnectTimer.Tick += ReconnectTimerTick;

            var url = Settings.Default.SyncSocketUrl;
            _socket = new WebSocket(url);
            _socket.OnMessage += OnMessage;
            _socket.OnError += OnError;
            _socket.OnClose += OnClose;
            _socket.OnOpen += OnOpen;
        }

        /// <summary>
        /// Restores login from the saved email, checking the password first and the sync token
        /// second, so when both decrypt, the token-based v2 credentials win because they are set
        /// last.
        /// </summary>
        public async void Initialize()
        {
            var email = Settings.Default.AccountEmail;
            if (!string.IsNullOrEmpty(email))
            {
                // Legacy user with account password
                var password = StringUtil.Decrypt(Settings.Default.AccountPassword);
                if (!string.IsNullOrEmpty(password))
                {
                    this.IsLoggedIn = true;
                    _syncEmail = email;
                    PaprikaApiClient.SharedClient.SetCredentials(email, password, ApiVersion.v1);
                }

                // v2 user with sync token
                var token = Crypto.Decrypt(Settings.Default.SyncToken, "SYNC_TOKEN_ENCRYPTION_KEY");
                if (token != null && !string.IsNullOrEmpty(token))
                {
                    this.IsLoggedIn = true;
                    _syncEmail = email;
                    PaprikaApiClient.SharedClient.SetCredentials(email, token, ApiVersion.v2);
                }
            }

            // Set whether to sync automatically
            _syncAutomatically = Settings.Default.SyncUpdate == "Automatically";

            // Register / subscribe to events.
            Messenger.Default.Register<SettingChangedMessage>(this, Setting.SyncUpdate, SyncUpdateChanged);

            // Automatically run the sync, if enabled
            if (this.IsLoggedIn)
            {
                _syncEmail = email;
                if (_syncAutomatically)
                {
                    // Handlers are added before the first sync, so local changes made while it
                    // runs set the queued flag.
                    AddEntityChangedHandlers();
                    await this.RunSyncAsync();
                }
            }
        }

        // Handle public interface

        public async Task RunSyncAsync(bool runFullSync = false, bool userInitiated = false)
        {
            // The method must run on the UI dispatcher thread, because the running and queued
            // flags are plain fields and the timers belong to that dispatcher. This is why the
            // socket handlers marshal through Dispatcher.Invoke before calling here.
            if (System.Threading.Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                throw new Exception("Sync invoked from a background thread.");
            }
            
            // A call that arrives while a sync runs returns at once instead of queueing; only
            // EntityUpdated sets the queued flag.
            if (!this.IsLoggedIn || this.IsRunning)
            {
                return;
            }

            Console.WriteLine(string.Format("Starting {0} sync...", runFullSync ? "full" : "partial"));

            if (_syncAutomatically)
            {
                // Pause all synchronizing operations during the sync
                StopTimersAndDisconnectSocket();
            }

            // Do the work
            this.IsRunning = true;
            // While this await is pending the UI thread handles other work, so LogOut, importer
            // events or a settings change can alter the flags that are checked below.
            await _syncService.RunSyncAsync(runFullSync, userInitiated);
            this.IsRunning = false;

            // Check if there's part of it that needs to be redone
            if (_syncIsQueued)
            {
                // The flag is cleared before the rerun so that changes made during the rerun can
                // queue again; the rerun is always partial and restarts the timer and socket
                // itself when nothing more is queued.
                _syncIsQueued = false;
                await this.RunSyncAsync();
            }
            else if (_syncAutomatically && this.IsLoggedIn)
            {
                // Restore all synchronizing operations after the sync, unless a log out came
                // during it
                StartTimersAndConnectSocket();
            }
        }

        private void StartTimersAndConnectSocket()
        {
            _syncTimer.Start();
            // Resetting the count makes the next error's delay start again at 5 seconds.
            _connectionAttempts = 0;
            PerformConnect();
        }

        /// <summary>
        /// Stops only the periodic sync timer and closes an open socket with code 1000, which
        /// OnClose treats as a deliberate disconnect and does not reconnect.
        /// </summary>
        private void StopTimersAndDisconnectSocket()
        {
            _syncTimer.Stop();
            if (_socket.ReadyState == WebSocketState.Open)
            {
                _socket.CloseAsync(CloseStatusCode.Normal);
            }
        }

        /// <summary>
        /// Saves either a token (v2) or a password (v1) credential and blanks the other, so
        /// Initialize later restores only the kind that was saved.
        /// </summary>
        public async void LogIn(string email, string password, string token)
        {
            // Save details
            Settings.Default.AccountEmail = email;
            if (token != null)
            {
                Settings.Default.SyncToken = Crypto.Encrypt(token, "SYNC_TOKEN_ENCRYPTION_KEY");
                Settings.Default.AccountPassword = "";
                PaprikaApiClient.SharedClient.SetCredentials(email, token, ApiVersion.v2);
            }
            else
            {
                Settings.Default.SyncToken = "";
                Settings.Default.AccountPassword = StringUtil.Encrypt(password);
                PaprikaApiClient.SharedClient.SetCredentials(email, password, ApiVersion.v1);
            }
            Settings.Default.Save();

            // Update status variable
            this.IsLoggedIn = true;
            _syncEmail = email;
            // Every login deletes all stored sync-status rows before any sync runs for the new
            // credentials.
            this.ClearSyncStatuses();
            
            // Run initial sync
            if (_syncAutomatically)
            {
                // In manual mode no handlers are added and no sync starts here.
                AddEntityChangedHandlers();
                await this.RunSyncAsync();
            }
        }

        public void LogOut()
        {
            // Clear account settings
            Settings.Default.AccountEmail = "";
            Settings.Default.SyncToken = "";
            Settings.Default.AccountPassword = "";
            Settings.Default.Save();
            PaprikaApiClient.SharedClient.ClearCredentials();
            if (this.IsRunning)
            {
                // Cancel only signals the running sync, and IsRunning stays true until its await
                // ends; because IsLoggedIn is false by then, RunSyncAsync does not restart the
                // timer or socket.
                _syncService.Cancel();
            }
            // Dropping the queued flag keeps the cancelled sync from starting another one when it
            // returns.
            _syncIsQueued = false;
            
            // Update status variable
            this.IsLoggedIn = false;
            _syncEmail = null;
            StopTimersAndDisconnectSocket();

            RemoveEntityChangedHandlers();
        }

        // Handle events

        private async void ImportMessageReceived(ImportMessage m)
        {
            // Registered only in automatic mode: the start of an import cancels a running sync,
            // and the end of an import runs a full sync unless one is already running.
            if (m.Status == ImportStatus.ImportStarted)
            {
                if (this.IsRunning)
                {
                    Console.WriteLine("Importer started, canceling sync.");
                    _syncService.Cancel();
                    if (_syncAutomatically)
                    {
                        // The timer and socket are paused so that no sync starts during the
                        // import; the full sync that runs after the import restarts them.
                        StopTimersAndDisconnectSocket();
                    }
                }
            }
            else if (m.Status == ImportStatus.ImportFinished)
            {
                if (!this.IsRunning)
                {
                    Console.WriteLine("Importer finished, running sync if automatic.");
                    if (_syncAutomatically)
                    {
                        await this.RunSyncAsync(true);
                    }
                }
            }
        }

        public void SyncUpdateChanged(SettingChangedMessage m)
        {
            _syncAutomatically = Settings.Default.SyncUpdate == "Automatically";
            // While logged out nothing is started; LogIn adds the handlers and its sync starts
            // the timer and socket.
            if (_syncAutomatically && this.IsLoggedIn)
            {
                AddEntityChangedHandlers();
                StartTimersAndConnectSocket();
            }
            else
            {
                // Switching to manual, or any change while logged out, removes the handlers and
                // stops the timer and socket; a sync already running still finishes but is not
                // followed by a restart, because _syncAutomatically is now false.
                RemoveEntityChangedHandlers();
                StopTimersAndDisconnectSocket();
            }
        }

        private async void EntityUpdated(EntityUpdatedMessage message)
        {
            // A pending rerun already covers this change, and changes written by the sync itself
            // are ignored so that a sync does not trigger another one.
            if (_syncIsQueued)
            {
                return;
            }
            if (message.Source == ChangeSource.Sync)
            {
                return;
            }
            if (this.IsRunning)
            {
                // Can only run one sync at a time, so queue the next one
                _syncIsQueued = true;
            }
            else
            {
                await this.RunSyncAsync();
            }
        }

        private async void SyncTimerTick(object sender, EventArgs e)
        {
            // RunSyncAsync stops this timer while it works and starts it again afterwards, so
            // ticks do not pile up during a long sync.
            await this.RunSyncAsync(true);
        }

        private void ReconnectTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped first so that each scheduled wait yields a single connect
            // attempt.
            _reconnectTimer.Stop();
            PerformConnect();
        }

        /// <summary>
        /// Socket events are handled here and marshalled to the UI dispatcher before the socket
        /// send, the timers or RunSyncAsync are touched.
        /// </summary>
        private void OnOpen(object sender, EventArgs e)
        {
            Console.WriteLine("SyncManager: Web socket connected and subscribed.");
            _socketIsOpen = true;
            _connectionAttempts = 0;
            
            // Subscribe to push notifications for this email
            var item = new Dictionary<string, string>
            {
                { "event", "subscribe" },
                { "email", _syncEmail },
            };
            var json = JsonConvert.SerializeObject(item);
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _socket.SendAsync(json, null);
            }));
        }

        private void OnClose(object sender, CloseEventArgs e)
        {
            // 1000 is the normal-closure code that StopTimersAndDisconnectSocket sends, so such a
            // close is only logged.
            if (e.Code == 1000)
            {
                Console.WriteLine("SyncManager: Web Socket disconnected");
            }
            else
            {
                Console.WriteLine("SyncManager: Web socket disconnected with code: {0} reason: {1} clean: {2}", e.Code, e.Reason, e.WasClean);
                // An immediate reconnect is started only when the dropped connection had been
                // open.
                if (_socketIsOpen)
                {
                    Console.WriteLine("SyncManager: Reconnecting....");
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        PerformConnect();
                    }));
                }
            }
                
            // The flag is cleared after the check above, so the reconnect decision sees the state
            // from before this close.
            _socketIsOpen = false; 
        }

        private async void OnMessage(object sender, MessageEventArgs e)
        {
            Console.WriteLine("SyncManager: Web socket event received");
            // The payload is parsed dynamically, and only an "update" event leads to a sync; other
            // events are ignored.
            dynamic item = JsonConvert.DeserializeObject(e.Data);
            if (item["event"] == "update")
            {
                // Invoke<Task> runs the async lambda on the UI thread and returns its task to be
                // awaited; if a sync is already running, the call returns at once.
                await System.Windows.Application.Current.Dispatcher.Invoke<Task>(async () =>
                {
                    await this.RunSyncAsync();
                });
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            Console.WriteLine("SyncManager: Web socket error. " + e.Message);
            
            // Calculate time until next reconnect attempt
            double interval = ReconnectTimerIntervalStart * Math.Pow(_connectionAttempts + 1, 2.0);
            if (interval >= ReconnectTimerIntervalMax)
            {
                interval = ReconnectTimerIntervalMax;
            }
            _connectionAttempts++;
            Console.WriteLine("SyncManager: Retrying in {0}...", interval);

            // Wait before reconnecting
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The wait runs on the DispatcherTimer, so its tick, and the connect that follows,
                // happen on the UI thread.
                ConnectAfterWaiting(interval);
            }));
        }

        private void PerformConnect()
        {
            // An already open socket is left alone, so a restart after a sync does not reconnect a
            // live connection.
            if (_socket.ReadyState != WebSocketState.Open)
            {
                Console.WriteLine("SyncManager: Connecting...");
                _socket.ConnectAsync();
            }
        }

        private void ConnectAfterWaiting(double seconds)
        {
            _reconnectTimer.Interval = TimeSpan.FromSeconds(seconds);
            _reconnectTimer.Start();
        }

        private void ClearSyncStatuses()
        {
            var context = PaprikaContext.MainContext;
            // Loads every row and deletes them all in one SaveChanges on the main context.
            context.SyncStatuses.RemoveRange(context.SyncStatuses.ToList());
            context.SaveChanges();
        }

        private void AddEntityChangedHandlers()
        {
            // Registers the import handler and one EntityUpdated handler per entity token;
            // RemoveEntityChangedHandlers must unregister the same tokens, so any token added here
            // must be added there too.
            Messenger.Default.Register<ImportMessage>(this, ImportMessageReceived);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "recipes", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "categories", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "meals", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "groceries", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "bookmarks", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "pantry", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "menuitems", EntityUpdated);
            Messenger.Default.Register<EntityUpdatedMessage>(this, "menus", EntityUpdated);
        }

        private void RemoveEntityChangedHandlers()
        {
            Messenger.Default.Unregister<ImportMessage>(this, ImportMessageReceived);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "recipes", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "categories", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "meals", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "groceries", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "bookmarks", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "pantry", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "menuitems", EntityUpdated);
            Messenger.Default.Unregister<EntityUpdatedMessage>(this, "menus", EntityUpdated);
        }
    }
}
