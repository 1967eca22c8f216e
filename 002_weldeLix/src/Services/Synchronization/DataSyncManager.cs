/*
 * Downloads typed records from a server through RequestManager into a SQLite database through
 * DatabaseManager, using three processes: a master download, a normal sync and a priority sync.
 * ConfigureSync must run first. It loads the saved last-update points, registers per-type request
 * templates and query-body builders, gives every configured type a generated uid, and records
 * dependencies in _dependencies as lists of blocking uids. Starting a process builds one
 * WebRequest per type with those blocking uids copied in, submits them, and counts how many are
 * still outstanding. Success callbacks insert the data and publish it; when the count reaches zero
 * they set the process to Idle, save its last-update point and raise OnDownloadProcessEnded.
 * Single-shot timers re-run the normal and priority syncs while AutomaticUpdate is on, and
 * connection events pause or resume them.
 */
using weldeLix.Controls;
using weldeLix.Models;
using weldeLix.Models.Requests;
using weldeLix.Services.DatabaseConnection;
using weldeLix.Services.InternetConnection;
using weldeLix.Services.WebRequests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace weldeLix.Services.Synchronization
{
    /// <summary>
    /// The single shared instance is reached through Instance, because the constructor is private.
    /// OnPropertyChanged comes from PropertyNotifier and is raised only by the three LastUpdate
    /// setters.
    /// </summary>
    public class DataSyncManager : PropertyNotifier, IDisposable
    {
        public const string SYNCMETHOD = "/sync";
        /// <summary>
        /// Appended after the lowercased type name with any "DO_" removed. For example, type
        /// DO_Client with /list gives the module url followed by "client/list", and /count is used
        /// the same way by _CreateCountWebrequest.
        /// </summary>
        public const string LISTMETHOD = "/list";
        public const string COUNTMETHOD = "/count";

        /// <summary>
        /// Assigned once by the static constructor.
        /// </summary>
        public static DataSyncManager Instance { get; }

        /// <summary>
        /// These statuses are plain auto-properties, so changing them raises no PropertyChanged.
        /// Observers learn about starts and ends through the subjects instead.
        /// </summary>
        public SyncStatus MasterSyncStatus { get; private set; } = SyncStatus.Idle;
        public SyncStatus NormalSyncStatus { get; private set; } = SyncStatus.Idle;
        public SyncStatus PrioritySyncStatus { get; private set; } = SyncStatus.Idle;

        /// <summary>
        /// Emits after every insert in _InsertData. It carries the element type and an IList, so a
        /// single downloaded object arrives wrapped in a one-element list.
        /// </summary>
        public IObservable<(Type type, IList elements)> OnTypeDownloaded
        {
            get
            {
                return _downloaded;
            }
        }

        public IObservable<SyncProcess> OnDownloadProcessEnded
        {
            get
            {
                return _processEnded;
            }
        }

        public IObservable<SyncProcess> OnDownloadProcessStarted
        {
            get
            {
                return _processStarted;
            }
        }

        /// <summary>
        /// Emitted before a failed request is resubmitted, so subscribers may see the same request
        /// fail several times.
        /// </summary>
        public IObservable<(SyncProcess process, RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult, string errorGiven)> OnRequestError
        {
            get
            {
                return _requestError;
            }
        }

        /// <summary>
        /// Milliseconds. Both values are read again each time a timer is re-armed, so a change
        /// takes effect at the next Start or the next completed sync.
        /// </summary>
        public int SyncInterval { get; set; } = 10000;
        public int PrioritySyncInterval { get; set; } = 5000;

        /// <summary>
        /// Maps each type to a function that builds the request body for a given SyncProcess.
        /// Building any request for a type that has no entry here throws TypeLoadException.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Func<SyncProcess, Task<string>>> _typeQuerySyncDate;

        /// <summary>
        /// Templates that are cloned for each list request; a type without one gets a new
        /// SyncWebRequestSimple.
        /// </summary>
        private ConcurrentDictionary<Type, SyncWebRequest> _requestTypeMapping;
        /// <summary>
        /// Keyed by the uid of a dependent type, holding the uids of the requests that block it. It
        /// is shared by masters, normal sync, priority sync and extra requests, and it is copied
        /// into each request's BlockingRequests when that request is built.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> _dependencies;

        #region Private syncconfig vars
        /// <summary>
        /// True only while ConfigureSync runs. _CheckConfigured polls it.
        /// </summary>
        private bool _configuring;
        /// <summary>
        /// Set only after both configuration tasks finish without an exception.
        /// </summary>
        private bool _configured;
        private readonly Subject<(Type type, IList elements)> _downloaded;
        private readonly Subject<SyncProcess> _processEnded;
        private readonly Subject<SyncProcess> _processStarted;
        private readonly Subject<(SyncProcess process, RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult, string errorGiven)> _requestError;
        /// <summary>
        /// When true, a count result expands into one list request per page. When false, a count
        /// request and a single list request blocked on it are sent together.
        /// </summary>
        private bool _masterParallelExecution;
        /// <summary>
        /// Local copy of the connection state. It gates _ExecuteSync, StartMasterDownload and
        /// ExecuteManualSync.
        /// </summary>
        private bool _connected;
        private string _databaseName;
        /// <summary>
        /// Used as the page size in every request and to turn a count into a number of pages.
        /// </summary>
        private int _pagesize;
        /// <summary>
        /// Extra requests keyed by the uid that AddExtraSyncRequest generates. They stay stored and
        /// a clone is sent on every normal sync.
        /// </summary>
        private readonly ConcurrentDictionary<string, ExtraWebRequest> _extraRequests;
        #endregion //Private syncconfig vars

        #region Private master vars
        /// <summary>
        /// Master type to uid. The uid is the name other requests use for this type in their
        /// blocking lists.
        /// </summary>
        private readonly ConcurrentDictionary<Type, string> _masterTypes;
        /// <summary>
        /// Uids of master types that run a count request before their list requests. This set is
        /// filled only during configuration.
        /// </summary>
        private HashSet<string> _mastersWithCountPhase;

        /// <summary>
        /// Templates cloned for count requests, kept apart from the list templates in
        /// _requestTypeMapping.
        /// </summary>
        private readonly ConcurrentDictionary<Type, SyncWebRequest> _mastersWithCountPhaseTypeMapping;

        /// <summary>
        /// Reads and writes the row loaded by ConfigureSync, so it can be used only after that row
        /// has been loaded.
        /// </summary>
        public DateTime? MastersLastUpdate
        {
            get
            {
                return _masterLastUpdate.LastUpdate;
            }
            set
            {
                _masterLastUpdate.LastUpdate = value;
                OnPropertyChanged("MastersLastUpdate");
            }
        }

        /// <summary>
        /// Master requests not yet completed. It includes requests held back in _blockedWebRequests
        /// and the page requests added by _OnCountOKParallel.
        /// </summary>
        private int _mastersRequestsLeft;
        private SyncUpdateSavePoints _masterLastUpdate;
        /// <summary>
        /// Master requests held back in parallel mode, each mapped to the count-phase blocker uids
        /// whose page requests are not known yet. It is replaced at the start of every master
        /// download.
        /// </summary>
        private ConcurrentDictionary<WebRequest, HashSet<string>> _blockedWebRequests;

        private readonly Subject<(Type type, int count)> _countExecuted;

        public IObservable<(Type type, int count)> OnCountExecuted
        {
            get
            {
                return _countExecuted;
            }
        }
        #endregion //Private master vars

        #region Private sync vars
        /// <summary>
        /// Normal sync type to uid, filled by _ConfigureSync.
        /// </summary>
        private readonly ConcurrentDictionary<Type, string> _syncTypes;

        /// <summary>
        /// Priority sync type to uid, filled by _ConfigurePrioritySync.
        /// </summary>
        private readonly ConcurrentDictionary<Type, string> _prioritySyncTypes;

        /// <summary>
        /// Both timers fire once (AutoReset is false) and are started again only when a sync
        /// completes with AutomaticUpdate on, so runs of the same process do not overlap.
        /// </summary>
        private Timer _syncTimer;
        private Timer _priorityTimer;

        /// <summary>
        /// Outstanding requests of the current normal and priority runs. Each is set to the number
        /// of submitted requests and lowered once per request that ends.
        /// </summary>
        private int _normalSyncRequestsLeft;
        private int _prioritySyncRequestsLeft;

        public DateTime? SyncLastUpdate
        {
            get
            {
                return _normalSyncLastUpdate.LastUpdate;
            }
            set
            {
                _normalSyncLastUpdate.LastUpdate = value;
                OnPropertyChanged("SyncLastUpdate");
            }
        }
        public DateTime? PrioritySyncLastUpdate
        {
            get
            {
                return _prioritySyncLastUpdate.LastUpdate;
            }
            set
            {
                _prioritySyncLastUpdate.LastUpdate = value;
                OnPropertyChanged("PrioritySyncLastUpdate");
            }
        }

        private SyncUpdateSavePoints _normalSyncLastUpdate;
        private SyncUpdateSavePoints _prioritySyncLastUpdate;

        /// <summary>
        /// Checked by the completion handlers before they re-arm a timer. Setting it to false does
        /// not stop a timer that is already running; it only prevents the next re-arm.
        /// </summary>
        private bool _automaticUpdate;

        public bool AutomaticUpdate
        {
            get => _automaticUpdate;
            // Setting it to true calls StartSync without awaiting it, so timers start only if both
            // syncs are Idle and configuration has finished.
            set
            {
                _automaticUpdate = value;
                if (value) StartSync();
            }
        }

        /// <summary>
        /// One slot, held from the start of a normal sync until its last request ends.
        /// AddExtraSyncRequest and RemoveExtraSyncRequest take it too, so the extra-request set
        /// never changes while a normal sync is in flight.
        /// </summary>
        private readonly SemaphoreSlim _syncLock;
        #endregion //Private sync vars

        static DataSyncManager()
        {
            Instance = new DataSyncManager();
        }

        /// <summary>
        /// Creates the collections, timers and subjects, then subscribes to connection changes and
        /// copies the current connection state. Nothing is configured or started here.
        /// </summary>
        private DataSyncManager()
        {
            _masterTypes = new ConcurrentDictionary<Type, string>();
            _syncTypes = new ConcurrentDictionary<Type, string>();
            _prioritySyncTypes = new ConcurrentDictionary<Type, string>();
            _extraRequests = new ConcurrentDictionary<string, ExtraWebRequest>();

            _syncLock = new SemaphoreSlim(1, 1);

            _dependencies = new ConcurrentDictionary<string, List<string>>();
            _requestTypeMapping = new ConcurrentDictionary<Type, SyncWebRequest>();
            _mastersWithCountPhase = new HashSet<string>();
            _mastersWithCountPhaseTypeMapping = new ConcurrentDictionary<Type, SyncWebRequest>();
            _typeQuerySyncDate = new ConcurrentDictionary<Type, Func<SyncProcess, Task<string>>>();

            // Built with the default interval and left disabled until StartSync or a completed
            // sync starts it.
            _syncTimer = new Timer(SyncInterval)
            {
                AutoReset = false,
                Enabled = false
            };

            // A normal sync run. Exceptions from the async handler are not observed by the timer.
            _syncTimer.Elapsed += async (object sender, ElapsedEventArgs e) => await _ExecuteSync(false);
            _syncTimer.Stop();

            _priorityTimer = new Timer(PrioritySyncInterval)
            {
                AutoReset = false,
                Enabled = false
            };

            // A priority sync run.
            _priorityTimer.Elapsed += async (object sender, ElapsedEventArgs e) => await _ExecuteSync(true);
            _syncTimer.Stop();

            _configured = false;
            _configuring = false;

            _downloaded = new Subject<(Type type, IList elements)>();
            _countExecuted = new Subject<(Type type, int count)>();
            _processEnded = new Subject<SyncProcess>();
            _processStarted = new Subject<SyncProcess>();
            _requestError = new Subject<(SyncProcess process, RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult, string errorGiven)>();

            _normalSyncRequestsLeft = 0;
            _prioritySyncRequestsLeft = 0;

            _mastersRequestsLeft = 0;

            // The subscription is made before the current state is read, so a change that arrives
            // in between is still handled.
            InternetConnectionManager.Instance.OnConnectionChangedEvent += _OnConnectionChangedEvent;
            _connected = InternetConnectionManager.Instance.Connected;
        }

        /// <summary>
        /// Reacts only to changes. When the connection comes back it resumes syncs marked Waiting.
        /// When it drops, processes that are Updating become Updating_Inet_Issues, while Idle and
        /// Waiting processes keep their status.
        /// </summary>
        private void _OnConnectionChangedEvent(bool connected, string connectionType)
        {
            if ((_connected != connected) && connected)
            {
                // The waiting syncs check _connected, so it is set before they resume.
                _connected = connected;
                // The returned task is not awaited, so the handler returns as soon as the first
                // sync yields.
                _ThrowWaitingProcesses();
            }
            else if (!connected)
            {
                if (PrioritySyncStatus == SyncStatus.Updating)
                {
                    PrioritySyncStatus = SyncStatus.Updating_Inet_Issues;
                }
                if (NormalSyncStatus == SyncStatus.Updating)
                {
                    NormalSyncStatus = SyncStatus.Updating_Inet_Issues;
                }
                if (MasterSyncStatus == SyncStatus.Updating)
                {
                    MasterSyncStatus = SyncStatus.Updating_Inet_Issues;
                }
            }
            // Set in every branch, so a repeated "connected" event does not resume the syncs
            // again.
            _connected = connected;
        }

        /// <summary>
        /// Restarts, in order, the priority sync and then the normal sync when _ExecuteSync left
        /// them Waiting because there was no connection.
        /// </summary>
        private async Task _ThrowWaitingProcesses()
        {
            if (PrioritySyncStatus == SyncStatus.Waiting)
            {
                // With no argument _ExecuteSync runs the priority sync.
                await _ExecuteSync();
            }
            if (NormalSyncStatus == SyncStatus.Waiting)
            {
                await _ExecuteSync(false);
            }
        }

        /// <summary>
        /// Configuration runs in this order: the save-point table and its three rows, the page
        /// size, the request templates and query builders, and then masters and syncs together. A
        /// configuration error thrown inside the try is written to the console instead of being
        /// rethrown, which leaves _configured false; the finally block clears _configuring either
        /// way.
        /// </summary>
        public async Task ConfigureSync(SyncConfig syncConfig)
        {
            _configuring = true;

            _masterParallelExecution = syncConfig.MasterDownloadParallelExecution;

            _databaseName = syncConfig.DatabaseName;

            // The save-point table must exist before FindAsync looks up rows in it.
            await DatabaseManager.CreateTableIfNotExists(_databaseName, typeof(SyncUpdateSavePoints));

            // Looks up the row by its primary key. On the first run there is none, so a row with a
            // null LastUpdate is inserted.
            _masterLastUpdate = await DatabaseManager.GetDBConnection(_databaseName, false).FindAsync<SyncUpdateSavePoints>(MASTERKEY);
            if (_masterLastUpdate == null)
            {
                _masterLastUpdate = new SyncUpdateSavePoints { SyncType = MASTERKEY, LastUpdate = null };
                await DatabaseManager.InsertAsync(_databaseName, _masterLastUpdate);
            }

            _normalSyncLastUpdate = await DatabaseManager.GetDBConnection(_databaseName, false).FindAsync<SyncUpdateSavePoints>(NORMALSYNCKEY);
            if (_normalSyncLastUpdate == null)
            {
                _normalSyncLastUpdate = new SyncUpdateSavePoints { SyncType = NORMALSYNCKEY, LastUpdate = null };
                await DatabaseManager.InsertAsync(_databaseName, _normalSyncLastUpdate);
            }

            _prioritySyncLastUpdate = await DatabaseManager.GetDBConnection(_databaseName, false).FindAsync<SyncUpdateSavePoints>(PRIORITYSYNCKEY);
            if (_prioritySyncLastUpdate == null)
            {
                _prioritySyncLastUpdate = new SyncUpdateSavePoints { SyncType = PRIORITYSYNCKEY, LastUpdate = null };
                await DatabaseManager.InsertAsync(_databaseName, _prioritySyncLastUpdate);
            }

            // Stored before any request is built, because request building reads it.
            _pagesize = syncConfig.PageSize;

            // TryAdd keeps the first entry for each type. A duplicate in the config, or a later
            // ConfigureSync call, does not replace an existing template.
            await Task.Run(() =>
            {
                List<(Type type, SyncWebRequest request)> requestMapping = syncConfig.GetWebRequestMapping();
                int requestMappingCount = requestMapping.Count;
                for (int i = 0; i < requestMappingCount; i++)
                {
                    (Type type, SyncWebRequest request) mapping = requestMapping[i];
                    _requestTypeMapping.TryAdd(mapping.type, mapping.request);
                }
                List<(Type type, SyncWebRequest request)> requestCountMapping = syncConfig.GetWebRequestCountMapping();
                for (int i = 0; i < requestCountMapping.Count; i++)
                {
                    (Type type, SyncWebRequest request) requestCountMap = requestCountMapping[i];
                    _mastersWithCountPhaseTypeMapping.TryAdd(requestCountMap.type, requestCountMap.request);
                }
            });
            await Task.Run(() =>
            {
                List<(Type type, Func<SyncProcess, Task<string>> func)> querySyncData = syncConfig.GetQuerySyncDate();
                int querySyncDataCount = querySyncData.Count;
                for (int i = 0; i < querySyncDataCount; i++)
                {
                    (Type type, Func<SyncProcess, Task<string>> func) typeQuerySyncDatePair = querySyncData[i];
                    _typeQuerySyncDate.TryAdd(typeQuerySyncDatePair.type, typeQuerySyncDatePair.func);
                }
            });

            // Masters and syncs are configured at the same time. They write separate type maps but
            // share _dependencies, which is why that map is concurrent.
            Task masterProcessConfig = Task.Run(() =>
            {
                List<(Type type, List<Type> masterTypes)> masterFullData = syncConfig.GetMasterTypes();
                List<Type> masterCountData = syncConfig.GetMasterWithCountPhase();
                _ConfigureMasters(masterFullData, masterCountData);
            });

            Task syncProcessConfig = Task.Run(() =>
            {
                List<(Type type, List<Type> syncTypes)> syncData = syncConfig.GetSyncTypes();
                // The normal sync is configured before the priority sync, because
                // _ConfigurePrioritySync checks _syncTypes to reject cross dependencies.
                _ConfigureSync(syncData);

                List<(Type type, List<Type> syncTypes)> prioritySyncData = syncConfig.GetPrioritySyncTypes();
                _ConfigurePrioritySync(prioritySyncData);
            });

            // A TypeLoadException from any _Configure method ends up in the catches below and
            // leaves _configured false.
            Task allTasks = Task.WhenAll(masterProcessConfig, syncProcessConfig);
            try
            {
                await allTasks;

                _configured = true;
                Console.WriteLine("SyncConfig OK");
            }
            catch (AggregateException agge)
            {
                Console.WriteLine("Multiple exceptions caught on ConfigureSync");
                int aggeInnerExceptionsCount = agge.InnerExceptions.Count;
                for (int i = 0; i < aggeInnerExceptionsCount; i++)
                {
                    Exception ex = agge.InnerExceptions[i];
                    Console.WriteLine(string.Format("Exception {0}: {1}", i, ex.Message));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught on ConfigureSync");
                Console.WriteLine(string.Format("Exception {0}", e.Message));
            }
            finally
            {
                // Clears the flag so callers waiting in _CheckConfigured continue, whether
                // configuration succeeded or not.
                _configuring = false;
            }
        }

        #region Private master vars
        /// <summary>
        /// Each entry names a type and the types it depends on. A type seen for the first time gets
        /// its table and a uid. A type that appears only as a dependency is recorded in
        /// noTypeSpecified until it shows up as an entry's own type. For example, (A,[B]) then
        /// (B,null) registers B while handling A and then clears it; if B is never listed as its
        /// own entry, the throw at the end names B.
        /// </summary>
        private void _ConfigureMasters(List<(Type type, List<Type> masterTypes)> data, List<Type> countTypes)
        {
            string uid = null;
            string blockingUid = null;

            HashSet<string> noTypeSpecified = new HashSet<string>();
            List<string> dependedList = null;

            int dataCount = data.Count;
            for (int i = 0; i < dataCount; i++)
            {
                (Type type, List<Type> masterTypes) mapping = data[i];
                if (!_masterTypes.TryGetValue(mapping.type, out uid))
                {
                    // A List<T> entry stores rows of T, so the table is created for T while the
                    // map key stays List<T>.
                    if (mapping.type.IsGenericType && mapping.type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        Type innerType = mapping.type.GetGenericArguments().First();
                        // Waited for, so every table exists when this method returns.
                        DatabaseManager.CreateTableIfNotExists(_databaseName, innerType).GetAwaiter().GetResult();
                    }
                    else
                    {
                        DatabaseManager.CreateTableIfNotExists(_databaseName, mapping.type).GetAwaiter().GetResult();
                    }
                    uid = Guid.NewGuid().ToString();
                    _masterTypes.TryAdd(mapping.type, uid);
                    // A type joins the count phase only if it was registered in this method and is
                    // in countTypes.
                    if (countTypes.Contains(mapping.type))
                    {
                        _mastersWithCountPhase.Add(uid);
                    }
                }
                else if (noTypeSpecified.Contains(mapping.type.Name))
                {
                    noTypeSpecified.Remove(mapping.type.Name);
                }
                // A null dependency list creates no _dependencies entry, so the requests for this
                // type are built with no blockers.
                if (mapping.masterTypes != null)
                {
                    // A type listed again with more dependencies adds them to the same list.
                    if (!_dependencies.TryGetValue(uid, out dependedList))
                    {
                        dependedList = new List<string>();
                        _dependencies.TryAdd(uid, dependedList);
                    }

                    int masterTypesCount = mapping.masterTypes.Count;
                    for (int j = 0; j < masterTypesCount; j++)
                    {
                        Type depends = mapping.masterTypes[j];
                        if (!_masterTypes.TryGetValue(depends, out blockingUid))
                        {
                            if (depends.IsGenericType && depends.GetGenericTypeDefinition() == typeof(List<>))
                            {
                                Type innerType = depends.GetGenericArguments().First();
                                DatabaseManager.CreateTableIfNotExists(_databaseName, innerType).GetAwaiter().GetResult();
                            }
                            else
                            {
                                DatabaseManager.CreateTableIfNotExists(_databaseName, depends).GetAwaiter().GetResult();
                            }
                            blockingUid = Guid.NewGuid().ToString();
                            _masterTypes.TryAdd(depends, blockingUid);
                            if (countTypes.Contains(depends))
                            {
                                _mastersWithCountPhase.Add(blockingUid);
                            }
                            noTypeSpecified.Add(depends.Name);
                        }

                        // Stores the blocker's uid rather than its type. Listing the same
                        // dependency twice adds it twice.
                        dependedList.Add(blockingUid);
                    }
                }
            }

            if (noTypeSpecified.Count > 0)
            {
                throw new TypeLoadException($"Not defined types that are blocking others {string.Join(",", noTypeSpecified)}");
            }
        }

        /// <summary>
        /// Builds the whole master request set, then submits it. In parallel mode, a count-phase
        /// type gets a count request whose result later adds page requests, and a request that
        /// depends on a count-phase type is held in _blockedWebRequests until that expansion. In
        /// simple mode, a count-phase type gets a count request plus one list request blocked on
        /// the count request's ID. The method returns after submission, not after the download
        /// finishes.
        /// </summary>
        private async Task _ExecuteMasterDownload()
        {
            _processStarted?.OnNext(SyncProcess.Masters);

            MasterSyncStatus = SyncStatus.Updating;
            // A fresh map per run, so held-back requests from an earlier run are dropped.
            _blockedWebRequests = new ConcurrentDictionary<WebRequest, HashSet<string>>();
            // Reset first, raised by 1 for each held-back request, and then raised by the number
            // of submitted requests at the end.
            _mastersRequestsLeft = 0;

            List<WebRequest> requests = await Task.Run(async () =>
            {
                List<WebRequest> reqList = new List<WebRequest>();
                ConcurrentDictionary<Type, string> types = _masterTypes;
                HashSet<string> countTypes = _mastersWithCountPhase;
                foreach (KeyValuePair<Type, string> item in types)
                {
                    if (countTypes.Contains(item.Value))
                    {
                        // The count request's ID is a new Guid, not the type uid. Its blocking
                        // list holds the type's dependency uids.
                        WebRequest countRequest = await _CreateCountWebrequest(item.Key, item.Value);
                        HashSet<string> blockers = new HashSet<string>();
                        if (_masterParallelExecution)
                        {
                            // Count requests return a string, so the body is passed on as the raw
                            // JSON text.
                            countRequest.OnOK = async (WebRequest requestExecuted, object requestResult, bool hasRequestEnded) =>
                            {
                                await _OnCountOKParallel(item.Key, requestResult as string, item.Value);
                            };
                            // Every blocker that has a count phase is collected. This request is
                            // held until each of those counts is expanded.
                            int countRequestBlockingRequestsCount = countRequest.BlockingRequests.Count;
                            for (int i = 0; i < countRequestBlockingRequestsCount; i++)
                            {
                                string blocker = countRequest.BlockingRequests[i];
                                if (_mastersWithCountPhase.Contains(blocker))
                                {
                                    blockers.Add(blocker);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            countRequest.OnOK = async (WebRequest requestExecuted, object requestResult, bool hasRequestEnded) => 
                            {
                                await _OnCountOKSimple(item.Key, requestResult as string);
                            };
                            // In simple mode both the count request and this list request are
                            // submitted. For one count-phase type and one plain type, three
                            // requests go out and the counter starts at 3.
                            WebRequest typeRequest = await _CreateWebrequest(SyncProcess.Masters, item.Key, item.Value);
                            typeRequest.OnOK = async (WebRequest request, object response_objects, bool ended) =>
                            {
                                await _OnMasterOK(request, response_objects, ended);
                            };
                            typeRequest.OnFailed = _OnMasterError;
                            // Adds the count request's ID to the list request's blocking list.
                            typeRequest.BlockingRequests.Add(countRequest.ID);
                            reqList.Add(typeRequest);
                        }
                        // Applies to the count requests of both modes.
                        countRequest.OnFailed = _OnMasterError;
                        // In simple mode blockers stays empty, so the count request is always
                        // submitted at once.
                        if (blockers.Count > 0)
                        {
                            // Held back rather than submitted, but counted, so the master process
                            // cannot reach zero before this request has run.
                            _blockedWebRequests.TryAdd(countRequest, blockers);
                            _mastersRequestsLeft++;
                        }
                        else
                        {
                            reqList.Add(countRequest);
                        }
                    }
                    else
                    {
                        // Types without a count phase are fetched as a single list request for
                        // page 1.
                        WebRequest typeRequest = await _CreateWebrequest(SyncProcess.Masters, item.Key, item.Value);
                        typeRequest.OnOK = async (WebRequest request, object response_objects, bool ended) =>
                        {
                            await _OnMasterOK(request, response_objects, ended);
                        };
                        typeRequest.OnFailed = _OnMasterError;
                        // Blockers without a count phase are copied. Each count-phase blocker is
                        // recorded in the held-back set, and _OnCountOKParallel adds its page uids
                        // later.
                        if (_masterParallelExecution)
                        {
                            // The blocking list copied by _CreateWebrequest is replaced, and only
                            // the blockers without a count phase are added back.
                            typeRequest.BlockingRequests = new List<string>();
                            // A type with no dependencies has no entry, and an empty list stands
                            // in for it.
                            if (!_dependencies.TryGetValue(item.Value, out List<string> blocking))
                            {
                                blocking = new List<string>();
                            }
                            HashSet<string> blockers = new HashSet<string>();
                            int blockingCount = blocking.Count;
                            for (int i = 0; i < blockingCount; i++)
                            {
                                string blocker = blocking[i];
                                if (_mastersWithCountPhase.Contains(blocker))
                                {
                                    blockers.Add(blocker);
                                    continue;
                                }
                                typeRequest.BlockingRequests.Add(blocker);
                            }
                            if (blockers.Count > 0)
                            {                                
                                _blockedWebRequests.TryAdd(typeRequest, blockers);
                                _mastersRequestsLeft++;
                            }
                            else
                            {
                                reqList.Add(typeRequest);
                            }
                        }
                        else
                        {
                            reqList.Add(typeRequest);
                        }
                    }
                }
                // The requests with the most blockers are submitted first. For example, requests
                // with 2, 0 and 1 blockers are submitted in the order 2, 1, 0.
                return reqList.OrderByDescending(arg => arg.BlockingRequests.Count).ToList();
            });
            // Uses += because held-back requests were already counted above.
            _mastersRequestsLeft += requests.Count;
            foreach (WebRequest req in requests)
            {
                RequestManager.Instance.CreateRequest(req);
            }
        }

        /// <summary>
        /// Builds a count request the same way _CreateWebrequest builds a list request, but with
        /// the /count path, a new Guid as its ID, page 1, a string return type and a template from
        /// the count map. It throws TypeLoadException when the type has no query builder.
        /// </summary>
        private async Task<WebRequest> _CreateCountWebrequest(Type t, string uid)
        {
            List<string> blocking = new List<string>();
            if (_dependencies.TryGetValue(uid, out List<string> blockingReal))
            {
                int blockingRealCount = blockingReal.Count;
                for (int i = 0; i < blockingRealCount; i++)
                {
                    string blocker = blockingReal[i];
                    // Copied into a new list, so changes to the request's blockers in
                    // _OnCountOKParallel leave _dependencies unchanged.
                    blocking.Add(blocker.Clone() as string);
                }
            }
            Type urlType = t;
            // For List<T> the URL is built from the name of T.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                urlType = t.GetGenericArguments().First();
            }
            string url = $"{RequestManager.Instance.GetModuleUrl()}{urlType.Name.Replace("DO_", "").ToLower()}{COUNTMETHOD}";
            if (!_typeQuerySyncDate.TryGetValue(t, out Func<SyncProcess, Task<string>> query))
            {
                throw new TypeLoadException($"Not defined query sync date for type {t.Name}");
            }

            SyncWebRequest request = null;
            if (_mastersWithCountPhaseTypeMapping.TryGetValue(t, out SyncWebRequest defaultRequest))
            {
                request = (SyncWebRequest)defaultRequest.Clone();
            }
            else
            {
                request = new SyncWebRequestSimple();
            }
            // Passes, in order: ID, URL, request body, page size, page 1, return type string,
            // blockers and process.
            request.SetRequestData(Guid.NewGuid().ToString(), url, await query(SyncProcess.Masters), _pagesize, 1, typeof(string), blocking, SyncProcess.Masters);
            return request;
        }

        /// <summary>
        /// A List&lt;T&gt; result is bulk inserted and published with T as its type. A single
        /// object is inserted and wrapped in a new List of its own type, so OnTypeDownloaded always
        /// carries an IList.
        /// </summary>
        private async Task _InsertData(object dataToInsert, Type dataType, bool ended)
        {
            IList dataList;
            if (dataType.IsGenericType && dataType.GetGenericTypeDefinition() == typeof(List<>))
            {
                dataList = (IList)dataToInsert;
                await DatabaseManager.InsertBulkAsync(_databaseName, dataList);
                // The first generic argument of List<T> is T.
                _downloaded.OnNext((dataType.GetGenericArguments().FirstOrDefault(), dataList));
            }
            else
            {
                await DatabaseManager.InsertAsync(_databaseName, dataToInsert);
                Type list_type = typeof(List<>).MakeGenericType(new[] { dataType });
                dataList = (IList)Activator.CreateInstance(list_type);
                dataList.Add(dataToInsert);
                _downloaded.OnNext((dataType, dataList));
            }
        }

        /// <summary>
        /// Inserts every chunk, but lowers the counter only for the chunk that ends its request.
        /// For example, with 3 outstanding requests, a request that delivers chunks with ended
        /// false and then true lowers the counter from 3 to 2 only on the second chunk.
        /// </summary>
        private async Task _OnMasterOK(WebRequest requestExecuted, object requestResult, bool requestHasEnded)
        {
            await _InsertData(requestResult, requestExecuted.ReturnType, requestHasEnded);
            // && short-circuits, so the counter is lowered only when requestHasEnded is true.
            if (requestHasEnded && --_mastersRequestsLeft == 0)
            {
                MasterSyncStatus = SyncStatus.Idle;
                _processEnded?.OnNext(SyncProcess.Masters);

                await DatabaseManager.InsertAsync(_databaseName, _masterLastUpdate);
                MastersLastUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// Publishes the error and submits the same request again. The counter is not touched, so
        /// the process ends only after the retried request succeeds.
        /// </summary>
        private void _OnMasterError(RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult = "", string errorGiven = "")
        {
            _requestError?.OnNext((SyncProcess.Masters, requestErrorType, requestExecuted, requestResult, errorGiven));
            RequestManager.Instance.CreateRequest(requestExecuted);
        }

        /// <summary>
        /// Expects JSON with a "total" key and reports its value. If the key is missing,
        /// json["total"] is null and the ToString call throws. The counter is lowered without an
        /// ended check, because a count request returns a single response.
        /// </summary>
        private async Task _OnCountOKSimple(Type t, string count)
        {
            JObject json = JObject.Parse(count);
            int total = -1;
            // TryParse sets total to 0 when parsing fails, so the initial value of -1 is never
            // reported. For example, {"total":"12"} reports 12.
            int.TryParse(json["total"].ToString(), out total);
            _countExecuted?.OnNext((t, total));
            if (--_mastersRequestsLeft == 0)
            {
                MasterSyncStatus = SyncStatus.Idle;
                _processEnded?.OnNext(SyncProcess.Masters);

                await DatabaseManager.InsertAsync(_databaseName, _masterLastUpdate);
                MastersLastUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// Turns a count into page requests and frees the requests waiting on this type. The key is
        /// matched without regard to case; a missing or non-numeric total becomes 0. The counter is
        /// raised by the number of pages before any page is submitted, and it is lowered by one at
        /// the end for this count request itself.
        /// </summary>
        private async Task _OnCountOKParallel(Type t, string count, string uid)
        {
            JObject json = JObject.Parse(count);
            int total = -1;
            string totalString = json.GetValue("total", StringComparison.OrdinalIgnoreCase)?.Value<string>();
            int.TryParse(totalString, out total);
            _countExecuted?.OnNext((t, total));
            // For example, a total of 12001 with a page size of 5000 gives ceiling(2.4002) = 3
            // pages, and a total of 0 gives 0, which the next line raises to 1.
            int pages = (int)Math.Ceiling((float)total / (float)_pagesize);
            pages = pages == 0 ? 1 : pages;
            List<string> newUids = new List<string>();
            ConcurrentQueue<WebRequest> bulkRequests = new ConcurrentQueue<WebRequest>();
            _mastersRequestsLeft += pages;
            for (int i = 1; i <= pages; i++)
            {
                string newUid = Guid.NewGuid().ToString();
                newUids.Add(newUid);
                // The page uids are new, so _dependencies has no entry for them and the page
                // requests carry no blockers.
                WebRequest newReq = await _CreateWebrequest(SyncProcess.Masters, t, newUid, i);
                newReq.OnOK = async (WebRequest request, object response_objects, bool ended) =>
                {
                    await _OnMasterOK(request, response_objects, ended);
                };
                newReq.OnFailed = _OnMasterError;
                bulkRequests.Enqueue(newReq);
            }
            // Every held-back request that waits on this type's uid gets the page uids in its
            // place and drops this uid from its pending set. A request is submitted once its
            // pending set is empty; it was already counted when it was held back.
            foreach (KeyValuePair<WebRequest, HashSet<string>> item in _blockedWebRequests)
            {
                if (item.Value?.Contains(uid) ?? false)
                {
                    item.Key.BlockingRequests.Remove(uid);
                    item.Key.BlockingRequests.AddRange(newUids);
                    item.Value.Remove(uid);
                    item.Key.BlockingRequests.Remove(uid);
                    if (item.Value.Count == 0)
                    {
                        RequestManager.Instance.CreateRequest(item.Key);
                    }
                }
            }
            // The pages are submitted after the dependent requests have been updated to block on
            // their uids.
            foreach (WebRequest pageRequest in bulkRequests)
            {
                RequestManager.Instance.CreateRequest(pageRequest);
            }
            // Lowers the counter for this count request.
            if (--_mastersRequestsLeft == 0)
            {
                MasterSyncStatus = SyncStatus.Idle;
                _processEnded?.OnNext(SyncProcess.Masters);

                await DatabaseManager.InsertAsync(_databaseName, _masterLastUpdate);
                MastersLastUpdate = DateTime.Now;
            }
        }

        #endregion //Private master vars


        #region Private sync vars
        /// <summary>
        /// Works like _ConfigureMasters for the normal sync, but without a count phase. It creates
        /// the tables, gives each type a uid in _syncTypes, records blocker uids in _dependencies,
        /// and throws if a dependency never appears as an entry's own type.
        /// </summary>
        private void _ConfigureSync(List<(Type type, List<Type> syncTypes)> data)
        {
            string uid = null;

            HashSet<string> noTypeSpecified = new HashSet<string>();
            List<string> dependedList = null;

            int dataCount = data.Count;
            for (int i = 0; i < dataCount; i++)
            {
                (Type type, List<Type> syncTypes) mapping = data[i];
                if (!_syncTypes.TryGetValue(mapping.type, out uid))
                {
                    if (mapping.type.IsGenericType && mapping.type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        Type innerType = mapping.type.GetGenericArguments().First();
                        DatabaseManager.CreateTableIfNotExists(_databaseName, innerType).GetAwaiter().GetResult();
                    }
                    else
                    {
                        DatabaseManager.CreateTableIfNotExists(_databaseName, mapping.type).GetAwaiter().GetResult();
                    }
                    uid = Guid.NewGuid().ToString();
                    _syncTypes.TryAdd(mapping.type, uid);
                }
                else if (noTypeSpecified.Contains(mapping.type.Name))
                {
                    noTypeSpecified.Remove(mapping.type.Name);
                }
                if (mapping.syncTypes != null)
                {
                    if (!_dependencies.TryGetValue(uid, out dependedList))
                    {
                        dependedList = new List<string>();
                        _dependencies.TryAdd(uid, dependedList);
                    }

                    int syncTypesCount = mapping.syncTypes.Count;
                    for (int j = 0; j < syncTypesCount; j++)
                    {
                        Type depends = mapping.syncTypes[j];
                        // A dependency is looked up only among normal sync types, so a master type
                        // used here gets a new uid and must be listed as a normal entry itself.
                        if (!_syncTypes.TryGetValue(depends, out string bincoUid))
                        {
                            if (depends.IsGenericType && depends.GetGenericTypeDefinition() == typeof(List<>))
                            {
                                Type innerType = depends.GetGenericArguments().First();
                                DatabaseManager.CreateTableIfNotExists(_databaseName, innerType).GetAwaiter().GetResult();
                            }
                            else
                            {
                                DatabaseManager.CreateTableIfNotExists(_databaseName, depends).GetAwaiter().GetResult();
                            }
                            bincoUid = Guid.NewGuid().ToString();
                            _syncTypes.TryAdd(depends, bincoUid);
                            noTypeSpecified.Add(depends.Name);
                        }

                        dependedList.Add(bincoUid);
                    }
                }
            }

            if (noTypeSpecified.Count > 0)
            {
                throw new TypeLoadException($"Not defined types that are blocking others {string.Join(",", noTypeSpecified)}");
            }
        }

        /// <summary>
        /// Works like _ConfigureSync for priority types, and also throws when a priority type
        /// depends on a normal sync type. _syncTypes is already filled at this point because
        /// _ConfigureSync runs first in the same task.
        /// </summary>
        private void _ConfigurePrioritySync(List<(Type type, List<Type> dependencies)> prioritySyncData)
        {
            string uid = null;

            HashSet<string> noTypeSpecified = new HashSet<string>();
            List<string> dependedList = null;

            int prioritySyncDataCount = prioritySyncData.Count;
            for (int i = 0; i < prioritySyncDataCount; i++)
            {
                (Type type, List<Type> dependencies) mapping = prioritySyncData[i];
                if (!_prioritySyncTypes.TryGetValue(mapping.type, out uid))
                {
                    if (mapping.type.IsGenericType && mapping.type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        Type innerType = mapping.type.GetGenericArguments().First();
                        DatabaseManager.CreateTableIfNotExists(_databaseName, innerType).GetAwaiter().GetResult();
                    }
                    else
                    {
                        DatabaseManager.CreateTableIfNotExists(_databaseName, mapping.type).GetAwaiter().GetResult();
                    }
                    uid = Guid.NewGuid().ToString();
                    _prioritySyncTypes.TryAdd(mapping.type, uid);
                }
                else if (noTypeSpecified.Contains(mapping.type.Name))
                {
                    noTypeSpecified.Remove(mapping.type.Name);
                }
                if (mapping.dependencies != null)
                {
                    if (!_dependencies.TryGetValue(uid, out dependedList))
                    {
                        dependedList = new List<string>();
                        _dependencies.TryAdd(uid, dependedList);
                    }

                    int dependenciesCount = mapping.dependencies.Count;
                    for (int j = 0; j < dependenciesCount; j++)
                    {
                        Type depends = mapping.dependencies[j];
                        if (_syncTypes.TryGetValue(depends, out string _))
                        {
                            throw new TypeLoadException($"CrossDependency found Priority: {mapping.type.Name} <-> Normal: {depends.Name}");
                        }

                        // Any dependency that is not already a priority type is registered as one
                        // and must later appear as a priority entry.
                        if (!_prioritySyncTypes.TryGetValue(depends, out string uidDependency))
                        {
                            if (depends.IsGenericType && depends.GetGenericTypeDefinition() == typeof(List<>))
                            {
                                Type innerType = depends.GetGenericArguments().First();
                                DatabaseManager.CreateTableIfNotExists(_databaseName, innerType).GetAwaiter().GetResult();
                            }
                            else
                            {
                                DatabaseManager.CreateTableIfNotExists(_databaseName, depends).GetAwaiter().GetResult();
                            }
                            uidDependency = Guid.NewGuid().ToString();
                            _prioritySyncTypes.TryAdd(depends, uidDependency);
                            noTypeSpecified.Add(depends.Name);
                        }

                        dependedList.Add(uidDependency);
                    }
                }
            }

            if (noTypeSpecified.Count > 0)
            {
                throw new TypeLoadException($"Not defined types that are blocking others {string.Join(",", noTypeSpecified)}");
            }
        }

        /// <summary>
        /// Runs the priority sync by default, or the normal sync when priority is false. Without a
        /// connection it only sets the status to Waiting, which _ThrowWaitingProcesses resumes
        /// later. Otherwise it builds one list request per type of that process, adds clones of the
        /// extra requests to a normal sync, sets the status and counter, and submits the requests.
        /// It returns once they are submitted.
        /// </summary>
        private async Task _ExecuteSync(bool priority = true)
        {
            if (_connected)
            {
                if (!priority)
                {
                    // Taken for a normal sync. Released when the last normal request completes,
                    // or at once when no requests are built.
                    await _syncLock.WaitAsync();
                }
                _processStarted?.OnNext(priority ? SyncProcess.PrioritySync : SyncProcess.NormalSync);
                List<WebRequest> requests;
                try
                {
                    requests = await Task.Run(async () =>
                    {
                        List<WebRequest> reqList = new List<WebRequest>();
                        // Each process reads only its own type map.
                        ConcurrentDictionary<Type, string> types = priority ? _prioritySyncTypes : _syncTypes;
                        foreach (KeyValuePair<Type, string> item in types)
                        {
                            // Uses the type's uid as the request's ID, which is the value other
                            // requests list as a blocker.
                            WebRequest typeRequest = await _CreateWebrequest(priority ? SyncProcess.PrioritySync : SyncProcess.NormalSync, item.Key, item.Value);
                            typeRequest.OnOK = async (WebRequest request, object response_objects, bool ended) =>
                            {
                                await _SyncRequestOK(request, response_objects, ended, priority);
                            };
                            // Failures are reported under the process that built the request and
                            // then retried.
                            typeRequest.OnFailed = (RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult, string errorGiven) =>
                            {
                                _OnSyncError(requestErrorType, requestExecuted, requestResult, errorGiven, priority);
                            };
                            reqList.Add(typeRequest);
                        }
                        // Extra requests run only with the normal sync.
                        if (!priority)
                        {
                            foreach (KeyValuePair<string, ExtraWebRequest> item in _extraRequests)
                            {
                                reqList.Add(item.Value.Clone());
                            }
                        }
                        // The requests with the most blockers are submitted first.
                        return reqList.OrderByDescending(arg => arg.BlockingRequests.Count).ToList();
                    });
                }
                catch
                {
                    // Releases the lock if request building throws, so later normal syncs are not
                    // blocked.
                    if (!priority)
                    {
                        _syncLock.Release();
                    }
                    throw;
                }
                // With zero requests the status stays as it was and no end event is raised, so
                // nothing re-arms the timer for this process; a normal sync frees its lock.
                if (requests.Count > 0)
                {
                    if (priority)
                    {
                        PrioritySyncStatus = SyncStatus.Updating;
                        // For a normal sync the counter includes the extra requests, which lower
                        // it through their own OnOK set in AddExtraSyncRequest.
                        _prioritySyncRequestsLeft = requests.Count;
                    }
                    else
                    {
                        NormalSyncStatus = SyncStatus.Updating;
                        _normalSyncRequestsLeft = requests.Count;
                    }
                    foreach (WebRequest req in requests)
                    {
                        RequestManager.Instance.CreateRequest(req);
                    }
                }
                else if (!priority)
                {
                    _syncLock.Release();
                }
            }
            else
            {
                if (priority)
                {
                    // Waiting makes _ThrowWaitingProcesses rerun this process when the connection
                    // returns.
                    PrioritySyncStatus = SyncStatus.Waiting;
                }
                else
                {
                    NormalSyncStatus = SyncStatus.Waiting;
                }
            }
        }

        /// <summary>
        /// Builds one list request for the given page. A null uid is replaced by a new Guid. The
        /// blocking list is copied from _dependencies under that uid. The URL is derived from the
        /// type name, and the body comes from the type's query builder with the process passed in.
        /// The return type is t itself, so _InsertData receives either a List&lt;T&gt; or a single
        /// T.
        /// </summary>
        private async Task<WebRequest> _CreateWebrequest(SyncProcess process, Type t, string uid, int page = 1)
        {
            // A null uid means the request has no configured identity and, as a result, no
            // blockers.
            if (uid == null)
            {
                uid = Guid.NewGuid().ToString();
            }
            List<string> blocking = new List<string>();
            if (_dependencies.TryGetValue(uid, out List<string> blockingReal))
            {
                int blockingRealCount = blockingReal.Count;
                for (int i = 0; i < blockingRealCount; i++)
                {
                    string blocker = blockingReal[i];
                    blocking.Add(blocker.Clone() as string);
                }
            }
            Type urlType = t;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                urlType = t.GetGenericArguments().First();
            }
            string url = $"{RequestManager.Instance.GetModuleUrl()}{urlType.Name.Replace("DO_", "").ToLower()}{LISTMETHOD}";
            if(!_typeQuerySyncDate.TryGetValue(t, out Func<SyncProcess, Task<string>> query))
            {
                throw new TypeLoadException($"Not defined query sync date for type {t.Name}");
            }

            SyncWebRequest request = null;
            // Cloned so that per-request data is not written into the shared template.
            if (_requestTypeMapping.TryGetValue(t, out SyncWebRequest defaultRequest))
            {
                request = (SyncWebRequest)defaultRequest.Clone();
            }
            else
            {
                request = new SyncWebRequestSimple();
            }
            request.SetRequestData(uid, url, await query(process), _pagesize, page, t, blocking, process);
            return request;
        }

        /// <summary>
        /// Waits in 500 ms steps and checks the token before each one. It returns true if four
        /// delays run (about 2 seconds). For example, a cancellation seen before the third delay
        /// stops the loop with attempts at 2 and returns false; a cancellation during the fourth
        /// delay is not seen, so the result is still true.
        /// </summary>
        private async Task<bool> _CheckInetStability(CancellationToken token)
        {
            int attempts = 0;
            while (!token.IsCancellationRequested && attempts < 4)
            {
                attempts++;
                await Task.Delay(500);
            }
            return attempts == 4;
        }

        /// <summary>
        /// Inserts every chunk and counts a request only when its final chunk arrives. When the
        /// last request of the run ends, it saves the process's row, updates its LastUpdate, sets
        /// the status to Idle, raises the end event and, if AutomaticUpdate is on, re-arms that
        /// process's timer.
        /// </summary>
        private async Task _SyncRequestOK(WebRequest requestExecuted, object requestResult, bool requestHasEnded, bool priority)
        {
            await _InsertData(requestResult, requestExecuted.ReturnType, requestHasEnded);

            if (!priority)
            {
                if (requestHasEnded && --_normalSyncRequestsLeft == 0)
                {
                    await DatabaseManager.InsertAsync(_databaseName, _normalSyncLastUpdate);
                    SyncLastUpdate = DateTime.Now;
                    NormalSyncStatus = SyncStatus.Idle;
                    _processEnded?.OnNext(SyncProcess.NormalSync);

                    if (AutomaticUpdate)
                    {
                        // The interval is read again so that a changed SyncInterval takes effect.
                        _syncTimer.Interval = SyncInterval;
                        _syncTimer.Start();
                    }

                    // Released last, after the end event and the timer restart, which ends the
                    // hold taken in _ExecuteSync.
                    _syncLock.Release();
                }
            }
            else
            {
                if (requestHasEnded && --_prioritySyncRequestsLeft == 0)
                {
                    await DatabaseManager.InsertAsync(_databaseName, _prioritySyncLastUpdate);
                    PrioritySyncLastUpdate = DateTime.Now;
                    PrioritySyncStatus = SyncStatus.Idle;
                    _processEnded?.OnNext(SyncProcess.PrioritySync);

                    if (AutomaticUpdate)
                    {
                        _priorityTimer.Interval = PrioritySyncInterval;
                        _priorityTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Reports the failure and resubmits the same request. The counter is unchanged, and for a
        /// normal sync the lock stays held until the request succeeds.
        /// </summary>
        private void _OnSyncError(RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult, string errorGiven, bool priority)
        {
            _requestError?.OnNext((priority ? SyncProcess.PrioritySync : SyncProcess.NormalSync, requestErrorType, requestExecuted, requestResult, errorGiven));
            RequestManager.Instance.CreateRequest(requestExecuted);
        }

        /// <summary>
        /// Waits for configuration, then returns a snapshot of the normal sync types. List&lt;T&gt;
        /// types are returned as they were configured.
        /// </summary>
        public async Task<List<Type>> GetSyncTypes()
        {
            await _CheckConfigured();
            List<Type> masterTypes = new List<Type>();
            await Task.Run(() =>
            {
                foreach (KeyValuePair<Type, string> item in _syncTypes)
                {
                    masterTypes.Add(item.Key);
                }
            });
            return masterTypes;
        }

        /// <summary>
        /// Waits for configuration, then returns a snapshot of the priority sync types.
        /// </summary>
        public async Task<List<Type>> GetPriorityTypes()
        {
            await _CheckConfigured();
            List<Type> masterTypes = new List<Type>();
            await Task.Run(() =>
            {
                foreach (KeyValuePair<Type, string> item in _prioritySyncTypes)
                {
                    masterTypes.Add(item.Key);
                }
            });
            return masterTypes;
        }
        #endregion //Private sync vars

        /// <summary>
        /// Throws if configuration never started. While it is running, this polls every 100 ms.
        /// Once _configuring is false it returns without checking _configured again, so callers go
        /// on even after a failed configuration.
        /// </summary>
        private async Task _CheckConfigured()
        {
            if (!_configured && !_configuring)
            {
                throw new Exception("ConfigureSync must be called before StartSync");
            }
            while (_configuring)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Starts a master download only when the master status is Idle and there is a connection.
        /// A download that is running while offline returns NotConnected, because the connection
        /// check comes before AlreadyRunning. Returning None means the requests were submitted;
        /// completion is reported through OnDownloadProcessEnded.
        /// </summary>
        public async Task<SyncError> StartMasterDownload()
        {
            await _CheckConfigured();
            if(MasterSyncStatus == SyncStatus.Idle && _connected)
            {
                await _ExecuteMasterDownload();
                return SyncError.None;
            }
            if (!_connected)
            {
                return SyncError.NotConnected;
            }
            return SyncError.AlreadyRunning;
        }
        
        /// <summary>
        /// Waits for configuration, then returns every master type, including the types registered
        /// only as dependencies.
        /// </summary>
        public async Task<List<Type>> GetMasterTypes()
        {
            await _CheckConfigured();
            List<Type> masterTypes = new List<Type>();
            await Task.Run(() =>
            {
                foreach (KeyValuePair<Type, string> item in _masterTypes)
                {
                    masterTypes.Add(item.Key);
                }
            });
            return masterTypes;
        }

        /// <summary>
        /// Deletes every row from each master type's table, using the element type for
        /// List&lt;T&gt; entries. It does not wait for configuration and does not change
        /// MastersLastUpdate.
        /// </summary>
        public async Task CleanMasterTables()
        {
            SQLiteAsyncConnection dbconn = DatabaseManager.GetDBConnection(_databaseName);
            foreach (KeyValuePair<Type, string> item in _masterTypes)
            {
                Type type = item.Key;
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    Type innerListType = type.GetGenericArguments().First();
                    await dbconn.DeleteAllAsync(await dbconn.GetMappingAsync(innerListType));
                }
                else
                {
                    await dbconn.DeleteAllAsync(await dbconn.GetMappingAsync(type));
                }
            }
        }

        /// <summary>
        /// Stores the new intervals before waiting for configuration, so they apply even if
        /// configuration is still running. Setting AutomaticUpdate also calls the parameterless
        /// StartSync, and then both timers are started here as well.
        /// </summary>
        public async Task StartSync(int normalSyncInterval, int prioritySyncInterval)
        {
            SyncInterval = normalSyncInterval;
            PrioritySyncInterval = prioritySyncInterval;
            await _CheckConfigured();
            _syncTimer.Interval = SyncInterval;
            _priorityTimer.Interval = PrioritySyncInterval;
            AutomaticUpdate = true;
            _syncTimer.Start();
            _priorityTimer.Start();
        }

        /// <summary>
        /// Starts both timers only when both syncs are Idle; otherwise it does nothing. The first
        /// runs fire after the intervals have passed, not at once.
        /// </summary>
        public async Task StartSync()
        {
            if (PrioritySyncStatus.Equals(SyncStatus.Idle) && NormalSyncStatus.Equals(SyncStatus.Idle))
            {
                await _CheckConfigured();
                _syncTimer.Interval = SyncInterval;
                _priorityTimer.Interval = PrioritySyncInterval;
                _syncTimer.Enabled = true;
                _priorityTimer.Enabled = true;
                _syncTimer.Start();
                _priorityTimer.Start();
            }
        }

        /// <summary>
        /// Runs the priority sync and then the normal sync at once, but only when both are Idle.
        /// Waiting also counts as busy and returns AlreadyRunning. Running timers are stopped first
        /// so they do not start a second run. The completed syncs re-arm them when AutomaticUpdate
        /// is on.
        /// </summary>
        public async Task<SyncError> ExecuteManualSync()
        {
            if (PrioritySyncStatus.Equals(SyncStatus.Idle) && NormalSyncStatus.Equals(SyncStatus.Idle))
            {
                if (!_connected)
                {
                    return SyncError.NotConnected;
                }
                else
                {
                    if (AutomaticUpdate)
                    {
                        _syncTimer.Stop();
                        _priorityTimer.Stop();
                    }

                    await _ExecuteSync();
                    // The normal sync may wait here on the lock; it returns once its requests are
                    // submitted.
                    await _ExecuteSync(false);

                    return SyncError.None;
                }
            }
            else
            {
                return SyncError.AlreadyRunning;
            }
        }

        /// <summary>
        /// Registers a request that is sent with every normal sync and returns its uid. It takes
        /// the sync lock, so it waits for a running normal sync to finish. With mode Last, the
        /// request is blocked by every normal type's uid. With any other mode, including
        /// Independent, the new uid is added to every normal type's dependency list, so those types
        /// wait for it.
        /// </summary>
        public async Task<string> AddExtraSyncRequest(ExtraWebRequest request, ExtraRequestMode mode = ExtraRequestMode.Independent)
        {
            // Unlike _CheckConfigured, this does not wait for a configuration in progress; it
            // proceeds while one is still running.
            if (!_configured && !_configuring)
            {
                throw new Exception("ConfigureSync must be called before AddExtraRequest");
            }
            await _syncLock.WaitAsync();
            string uid = Guid.NewGuid().ToString();
            await Task.Run(() =>
            {
                if (request.BlockingRequests == null)
                {
                    request.BlockingRequests = new List<string>();
                }
                if (mode == ExtraRequestMode.Last)
                {
                    // Adds the uids of the normal types that are registered at this moment.
                    request.BlockingRequests.AddRange(_syncTypes.Values);
                }
                else
                {
                    foreach (KeyValuePair<Type, string> type in _syncTypes)
                    {
                        if (_dependencies.TryGetValue(type.Value, out List<string> dependencies))
                        {
                            dependencies.Add(uid);
                        }
                        else
                        {
                            // AddOrUpdate also covers an entry that was added between the
                            // TryGetValue call and this line.
                            _dependencies.AddOrUpdate(type.Value, new List<string>() { uid }, (arg1, arg2) =>
                            {
                                arg2.Add(uid);
                                return arg2;
                            });
                        }
                    }
                }
                // Does not insert the response. It only lowers the normal sync counter (ending the
                // run exactly as _SyncRequestOK does) and then forwards each chunk to the caller's
                // OnDone.
                request.OnOK = async (WebRequest requestExecuted, object requestResult, bool hasRequestEnded) => 
                {
                    if (hasRequestEnded && --_normalSyncRequestsLeft == 0)
                    {
                        await DatabaseManager.InsertAsync(_databaseName, _normalSyncLastUpdate);
                        SyncLastUpdate = DateTime.Now;
                        NormalSyncStatus = SyncStatus.Idle;
                        _processEnded?.OnNext(SyncProcess.NormalSync);

                        if (AutomaticUpdate)
                        {
                            _syncTimer.Interval = SyncInterval;
                            _syncTimer.Start();
                        }

                        _syncLock.Release();
                    }

                    request.OnDone?.Invoke(requestExecuted, requestResult, hasRequestEnded);
                };
                // The normal sync's retry path reports and resubmits the request, and the caller's
                // OnError is then invoked.
                request.OnFailed = (RequestManager.RequestErrorType requestErrorType, WebRequest requestExecuted, string requestResult, string errorGiven) =>
                {
                    // Extra requests run in the normal sync, so the error is reported under it.
                    _OnSyncError(requestErrorType, requestExecuted, requestResult, errorGiven, false);
                    request.OnError?.Invoke(requestErrorType, requestExecuted, requestResult, errorGiven);
                };
                // Set to the uid so that the blocker lists that name this uid match the request.
                request.ID = uid;
                _extraRequests.TryAdd(uid, request);
            });
            _syncLock.Release();
            return uid;
        }

        /// <summary>
        /// Under the sync lock, removes the request and deletes its uid from every normal type's
        /// dependency list. It returns false for an unknown uid, and changes nothing in that case.
        /// </summary>
        public async Task<bool> RemoveExtraSyncRequest(string uid)
        {
            await _syncLock.WaitAsync();
            if (_extraRequests.TryRemove(uid, out ExtraWebRequest request))
            {
                await Task.Run(() =>
                {
                    foreach (KeyValuePair<Type, string> type in _syncTypes)
                    {
                        if (_dependencies.TryGetValue(type.Value, out List<string> dependencies))
                        {
                            dependencies.Remove(uid);
                        }
                    }
                });
                _syncLock.Release();
                return true;
            }
            _syncLock.Release();
            return false;
        }

        #region SyncJsonFormat
        /// <summary>
        /// Serialized with the JSON names last_date, page and page_size. Page defaults to 1 and
        /// PageSize to 5000.
        /// </summary>
        public class SyncJsonFormat
        {
            [JsonProperty("last_date")]
            public string Date { get; set; }
            [JsonProperty("page")]
            public int Page { get; set; } = 1;
            [JsonProperty("page_size")]
            public int PageSize { get; set; } = 5000;
        }
        #endregion //SyncJsonFormat

        #region SyncUpdateSavePoints
        /// <summary>
        /// One row per process, keyed by MASTERKEY, NORMALSYNCKEY or PRIORITYSYNCKEY. The primary
        /// key lets ConfigureSync load each row with FindAsync.
        /// </summary>
        public class SyncUpdateSavePoints
        {
            [PrimaryKey]
            public string SyncType { get; set; }
            public DateTime? LastUpdate { get; set; }
        }
        #endregion //SyncUpdateSavePoints

        #region SyncProcess
        /// <summary>
        /// Passed to the query builders and carried by the start, end and error events, so
        /// subscribers can tell the processes apart.
        /// </summary>
        public enum SyncProcess
        {
            Masters,
            NormalSync,
            PrioritySync
        }
        #endregion //SyncProcess

        #region SyncStatus
        /// <summary>
        /// Waiting is set when a sync starts without a connection. Updating_Inet_Issues is set when
        /// the connection drops during Updating. Any value other than Idle blocks a manual sync or
        /// master download.
        /// </summary>
        public enum SyncStatus
        {
            Idle,
            Waiting,
            Inet_Off,
            Updating,
            Updating_Inet_Issues,
        }
        #endregion //SyncStatus

        #region SyncError
        /// <summary>
        /// Returned by StartMasterDownload and ExecuteManualSync. None means the requests were
        /// submitted, not that the download finished.
        /// </summary>
        public enum SyncError
        {
            None,
            NotConnected,
            AlreadyRunning,
            AutomaticEnabled
        }
        #endregion //SyncError

        #region ExtraRequestMode
        /// <summary>
        /// Last makes the extra request wait for all normal types. Any other value makes the normal
        /// types wait for the extra request.
        /// </summary>
        public enum ExtraRequestMode
        {
            First,
            Last,
            Independent
        }
        #endregion //ExtraRequestMode

        /// <summary>
        /// Primary-key values of the three save-point rows.
        /// </summary>
        public const string MASTERKEY = "masters";
        public const string NORMALSYNCKEY = "normal";
        public const string PRIORITYSYNCKEY = "priority";

        /// <summary>
        /// Stops and releases the two timers.
        /// </summary>
        public void Dispose()
        {
            _syncTimer.Stop();
            _syncTimer.Dispose();
            _priorityTimer.Stop();
            _priorityTimer.Dispose();
        }
    }
}
