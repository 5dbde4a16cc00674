/*
 * Debounces search requests and runs them one at a time through a caller-supplied async search
 * function. Search records only the newest request and restarts a 200 ms one-shot timer. When the
 * timer fires, a single loop takes pending requests and passes each to the function with a limit
 * of 100. It raises SearchResultsRetrieved with the list, or with null when there is no session or
 * the call throws.
 */
using log4net;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class ObjectListApiSearcher<T> : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const int globalListLimit = 100;
        /// <summary>
        /// Invoked again for every request, so the function used can change between searches.
        /// </summary>
        private readonly Func<SearchFunction<T>> _getSearchFunction;

        /// <summary>
        /// Restarted by every Search call, so it fires only after 200 ms pass with no new request.
        /// </summary>
        private readonly Timer searchTimeout = new Timer
        {
            Interval = 200,
            AutoReset = false
        };

        /// <summary>
        /// Set while a search loop runs, so a second timer firing never starts a parallel loop.
        /// </summary>
        private bool _isSearchInProgress;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Holds only the newest pending request; one not yet taken is overwritten and never
        /// searched.
        /// </summary>
        private SearchItem _searchItem;

        public ObjectListApiSearcher(Func<SearchFunction<T>> getSearchFunction)
        {
            searchTimeout.Elapsed += SearchTimeout_Elapsed;
            _getSearchFunction = getSearchFunction;
        }

        private async void SearchTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_syncRoot)
            {
                // The running loop picks up the new request after its current await.
                if (_isSearchInProgress)
                {
                    return;
                }

                _isSearchInProgress = true;
            }

            while (true)
            {
                SearchItem searchItem;

                lock (_syncRoot)
                {
                    // The item check and the flag reset share one lock, so a request stored after
                    // this point starts a new loop when its timer fires.
                    if (_searchItem == null)
                    {
                        _isSearchInProgress = false;
                        break;
                    }

                    searchItem = _searchItem;
                    _searchItem = null;
                }

                try
                {
                    if (SessionManager.CurrentSession == null)
                    {
                        log.Warn("Current session is null, returning null search result.");
                        // Listeners receive null both here and on failure, never an empty list.
                        SearchResultsRetrieved?.Invoke(this, null);
                        continue;
                    }

                    var results = await _getSearchFunction.Invoke()(globalListLimit, searchItem.SearchString, searchItem.SearchMode, searchItem.SearchProperty);

                    SearchResultsRetrieved?.Invoke(this, results);
                }
                catch (Exception exception)
                {
                    log.Error("Search error.", exception);
                    SearchResultsRetrieved?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// For example, "a" at 0 ms and "ab" at 100 ms give one search, for "ab", at about 300 ms.
        /// </summary>
        public void Search(string query, SearchMode searchMode = SearchMode.Contains,
            SearchProperty searchProperty = SearchProperty.CodeOrName)
        {
            lock (_syncRoot)
            {
                _searchItem = new SearchItem(query, searchMode, searchProperty);

                searchTimeout.Stop();
                searchTimeout.Start();
            }
        }

        /// <summary>
        /// Raised from the timer's thread, not the thread that called Search.
        /// </summary>
        public event EventHandler<List<T>> SearchResultsRetrieved;

        public void Dispose()
        {
            searchTimeout?.Dispose();
        }

        public delegate Task<List<TResult>> SearchFunction<TResult>(int limit, string searchString, SearchMode searchMode, SearchProperty searchProperty);
    }

    /// <summary>
    /// Immutable snapshot of one request, handed from Search to the loop.
    /// </summary>
    public class SearchItem
    {
        public SearchItem(string searchString, SearchMode searchMode, SearchProperty searchProperty)
        {
            SearchString = searchString;
            SearchMode = searchMode;
            SearchProperty = searchProperty;
        }

        public string SearchString { get; }
        public SearchMode SearchMode { get; }
        public SearchProperty SearchProperty { get; }
    }
}
