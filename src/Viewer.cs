/*
 * Hosts a web map viewer inside a WPF control and drives it from the host through WebView2 by
 * posting 'plexmap' messages into the page and reading replies the page posts back. OnLoaded
 * builds the browser environment, adds API-key header injection and a document-created script that
 * hides most buttons, and then calls NavigateViewer. OnNavigationCompleted installs the page-side
 * helpers and a message bridge, marks the control ready and replays any location requested during
 * loading. Public methods post jumps, heading changes, zooms and layer requests.
 * OnWebMessageReceived sorts every reply into awaited requests, footprints or camera updates and
 * raises the matching event. The shared _msgId counter ties each request to its reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace elnetia
{
    public partial class Viewer : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Fill for the compass arrow that matches the current heading; SetActiveArrow gives every
        /// other arrow ArrowInactive.
        /// </summary>
        private static readonly SolidColorBrush ArrowActive = new SolidColorBrush(Color.FromRgb(22, 163, 74));
        private static readonly SolidColorBrush ArrowInactive = new SolidColorBrush(Color.FromRgb(148, 163, 184));

        /// <summary>
        /// Kept after OnLoaded so NavigateViewer can build a navigation request with a custom
        /// header. While it is null, navigation falls back to a plain Navigate call without the
        /// key.
        /// </summary>
        private CoreWebView2Environment? _env;
        /// <summary>
        /// Last location asked for through ShowImageAt or ShowImageAtElevation.
        /// OnNavigationCompleted replays it after each full reload, so a point picked while the
        /// page is still loading is not lost.
        /// </summary>
        private double _pendingLat;
        private double _pendingLon;
        /// <summary>
        /// Caller's opaque context for the pending location. It is handed back with the footprint
        /// that answers the jump.
        /// </summary>
        private object? _pendingContext;

        /// <summary>
        /// Both values are read from the stores once, when the control is built, and change later
        /// only through ApplyNdpUrl or ApplyApiKey.
        /// </summary>
        private string NdpUrl = SettingsStore.LoadNdpUrl();
        private string NdpApiKey = ApiKeyStore.Load();
        /// <summary>
        /// These two flags are pushed into the page as window.__ndpHideTimeline and
        /// window.__ndpShowModes after every load. If a setter is called before the WebView exists,
        /// the new value still takes effect on the next load.
        /// </summary>
        private bool _showTimeSlider = SettingsStore.LoadShowTimeSlider();
        private bool _showModeButtons = SettingsStore.LoadShowModeButtons();
        /// <summary>
        /// False from the start of a reload until OnNavigationCompleted has installed the page
        /// helpers. Zoom, recenter and heading calls are dropped while it is false, and ShowImageAt
        /// only stores the location.
        /// </summary>
        private bool _isReady = false;
        /// <summary>
        /// One counter supplies the ids for every host-originated request, including jump, info,
        /// heading and layer calls. Because each id is used only once per session, the two pending
        /// dictionaries can safely be keyed by id.
        /// </summary>
        private int _msgId = 0;
        /// <summary>
        /// Requests awaited by SendPlexmapRequestAsync, keyed by message id. OnWebMessageReceived
        /// completes an entry when a respond with that id arrives.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pendingRequests = new Dictionary<int, TaskCompletionSource<JsonElement>>();
        /// <summary>
        /// Maps the id of a getObliqueImageInfo request sent by __ndpJump to the caller's context.
        /// An entry is removed only when a footprint carrying that id comes back.
        /// </summary>
        private readonly Dictionary<int, object?> _pendingFootprintContext = new Dictionary<int, object?>();
        private double _currentHeading = 0d;
        /// <summary>
        /// Camera height sent with every jump. TryHandleVista keeps it in step with the viewer, so
        /// recentering and replayed jumps keep the user's current zoom.
        /// </summary>
        private double _currentElevation = 500d;
        /// <summary>
        /// Set before a jump so that the next footprint is reported with zoom=true and the host
        /// reframes to it. Any footprint reply clears it, whatever caused that reply.
        /// </summary>
        private bool _zoomOnNextFootprint = false;

        public double CurrentElevation => _currentElevation;

        /// <summary>
        /// A key made only of whitespace counts as no key. The viewer then relies on its own login
        /// session.
        /// </summary>
        private bool UseApiKey => !string.IsNullOrWhiteSpace(NdpApiKey);

        /// <summary>
        /// Arguments are the raw footprint JSON, whether to zoom to it, and the context registered
        /// for that request. The context is null for footprints caused by drags, searches or
        /// heading changes.
        /// </summary>
        public event Action<string, bool, object?>? FootprintReceived;
        /// <summary>
        /// Raised for each camera reply with latitude, longitude and elevation. If the reply has no
        /// elevation, the last known one is used.
        /// </summary>
        public event Action<double, double, double>? VistaReceived;
        public event Action? Ready;

        public Viewer()
        {
            InitializeComponent();
            // WebView2 set-up waits for Loaded because the MapView element and its window must
            // exist first.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs on the UI thread as async void, so the outer catch is the only place a set-up
        /// failure shows up. It reports the failure in the status text.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Initializing…");
                // Browser profile data lives under the user's local application data. Cookies and
                // the login session therefore survive restarts, which is why ApplyApiKey clears
                // them explicitly.
                string cacheDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elnetia", "WebView2");
                // The first argument null lets WebView2 pick the installed runtime. The switches
                // ask Chromium to allow WebGL even when the GPU is on its block list.
                var env = await CoreWebView2Environment.CreateAsync(null, cacheDir,
                    new CoreWebView2EnvironmentOptions("--enable-webgl --ignore-gpu-blocklist --use-angle=d3d11"));
                await MapView.EnsureCoreWebView2Async(env);
                MapView.CoreWebView2.Settings.IsScriptEnabled = true;
                MapView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                MapView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                // All three handlers are attached before the first navigation so the first
                // NavigationCompleted and every page message are caught.
                MapView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                MapView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                MapView.CoreWebView2.ProcessFailed += OnProcessFailed;
                // Stored only after the core is ready, so NavigateViewer's header path is never
                // used with a half-built environment.
                _env = env;

                try
                {
                    // The filter decides which requests reach OnWebResourceRequested, and only
                    // those get the API key. It is limited to https on the viewer's host. If
                    // NdpUrl cannot be parsed, a fixed default host is used instead.
                    string host = new Uri(NdpUrl).Host;
                    MapView.CoreWebView2.AddWebResourceRequestedFilter("https://" + host + "/*", CoreWebView2WebResourceContext.All);
                }
                catch
                {
                    MapView.CoreWebView2.AddWebResourceRequestedFilter("https://ndp.fenvitix.nl/*", CoreWebView2WebResourceContext.All);
                }
                // Attached after the filter is in place. Filters added later by ApplyNdpUrl add
                // hosts; none are removed.
                MapView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;

                // This script runs in every new document before the page's own scripts. It hides
                // every button except an allow list by keeping one style element, id __ndpBtn,
                // whose rule is rebuilt from the flags; for allow list a,b the rule is
                // button:not(a):not(b),[role="button"]:not(a):not(b){display:none!important}. A
                // MutationObserver reapplies it and the time-slider hiding as the page grows.
                // window.__ndpResweep lets the host reapply it after changing a flag. On the login
                // path the style is removed so the login form keeps its buttons.
                await MapView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    (function() {
                        // The 2D/3D mode buttons. When __ndpShowModes is not false they
                        // stay visible (hidden via :not so they keep their layout);
                        // when false they're hidden along with every other button.
                        // Add the id/selector of any button you want to keep here.
                        // 2D/3D/45 mode buttons are <button>s, gated by the toggle.
                        // The zoom + arrow navigation widget is SVG (not a button), so it
                        // is never matched by this rule and stays visible all the time.
                        var MODE_BTNS = ['#mode-button-cesium','#mode-button-map','#mode-button-oblique'];   // 3D, 2D, 45°
                        // Buttons to ALWAYS keep visible (e.g. Street Smart / CycloMedia),
                        // matched loosely by id/class/title/aria-label so we don't need
                        // the exact element id. Add more selectors here if needed.
                        var KEEP_BTNS = ['.__ndpkeep','[id*=""street"" i]','[class*=""street"" i]','[title*=""street"" i]','[aria-label*=""street"" i]',
                                         '[id*=""cyclo"" i]','[class*=""cyclo"" i]','[title*=""cyclo"" i]','[aria-label*=""cyclo"" i]'];
                        // The Street View button has no id/class of its own — only the
                        // visible text 'Street View'. CSS can't match text, so we find
                        // buttons whose text contains any KEEP_TEXT entry and tag them
                        // with the .__ndpkeep class (which the rule above keeps visible).
                        var KEEP_TEXT = ['street'];
                        function forceShow(el){
                            // Force visible even if the NDP app itself hid it, and un-hide
                            // any hidden ancestor container so the button can actually render.
                            el.classList.add('__ndpkeep');
                            el.style.setProperty('display','inline-flex','important');
                            el.style.setProperty('visibility','visible','important');
                            el.style.setProperty('opacity','1','important');
                            var p = el.parentElement, hops = 0;
                            while (p && hops < 6){
                                var cs = getComputedStyle(p);
                                if (cs.display === 'none') p.style.setProperty('display','block','important');
                                if (cs.visibility === 'hidden') p.style.setProperty('visibility','visible','important');
                                p = p.parentElement; hops++;
                            }
                        }
                        function markKeep(){
                            if (!onViewer()) return;
                            // Street View follows the same toggle as the 2D/3D mode buttons
                            // (__ndpShowModes): shown when on, hidden when off.
                            var show = (window.__ndpShowModes !== false);
                            var els = document.querySelectorAll('button,[role=""button""]');
                            for (var i=0;i<els.length;i++){
                                var t = (els[i].textContent||'').trim().toLowerCase();
                                if (!t) continue;
                                for (var k=0;k<KEEP_TEXT.length;k++){
                                    if (t.indexOf(KEEP_TEXT[k]) !== -1){
                                        if (show){
                                            forceShow(els[i]);
                                        } else {
                                            els[i].classList.remove('__ndpkeep');
                                            els[i].style.setProperty('display','none','important');
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        var TL_SEL  = '[class*=""timeslider""]';
                        function onViewer(){ return !/\/accounts\/login/i.test(location.pathname); }
                        function buttonRule(){
                            var allow = KEEP_BTNS.concat((window.__ndpShowModes === false) ? [] : MODE_BTNS);
                            var not = allow.map(function(sel){ return ':not(' + sel + ')'; }).join('');
                            return 'button' + not + ',[role=""button""]' + not + '{display:none!important}';
                        }
                        // Hide all buttons EXCEPT the allowed ones. Rebuilds the rule when
                        // the toggle changes so it can show/hide the mode buttons live.
                        function ensureBtnStyle(){
                            var ex = document.getElementById('__ndpBtn');
                            if (!onViewer()){ if (ex && ex.parentNode) ex.parentNode.removeChild(ex); return; }
                            var rule = buttonRule();
                            if (ex){ if (ex.textContent !== rule) ex.textContent = rule; return; }
                            var s = document.createElement('style'); s.id='__ndpBtn';
                            s.textContent = rule;
                            (document.head || document.documentElement).appendChild(s);
                        }
                        // Timeslider: hidden unless __ndpHideTimeline === false. Reversible.
                        function applyTL(root){
                            if (!onViewer() || !root || !root.querySelectorAll) return;
                            var hide = (window.__ndpHideTimeline !== false);
                            function set(el){ try { hide ? el.style.setProperty('display','none','important') : el.style.removeProperty('display'); } catch(e){} }
                            if (root.nodeType===1 && root.matches && root.matches(TL_SEL)) set(root);
                            var t = root.querySelectorAll(TL_SEL);
                            for (var i=0;i<t.length;i++) set(t[i]);
                        }
                        window.__ndpResweep = function(){ markKeep(); ensureBtnStyle(); applyTL(document); };
                        var mo = new MutationObserver(function(muts){
                            markKeep();
                            ensureBtnStyle();
                            for (var m=0;m<muts.length;m++){
                                var a = muts[m].addedNodes;
                                for (var n=0;n<a.length;n++){ if (a[n].nodeType===1) applyTL(a[n]); }
                            }
                            applyTL(document);
                        });
                        function start(){
                            try { mo.observe(document.documentElement,{childList:true,subtree:true}); } catch(e){}
                            window.__ndpResweep();
                        }
                        if (document.documentElement) start();
                        else document.addEventListener('DOMContentLoaded', start);
                    })();
                    ");

                // Only this first navigation is started here. Every later reload also goes through
                // NavigateViewer.
                NavigateViewer();
            }
            catch (Exception ex)
            {
                SetStatus("Init failed: " + ex.Message);
            }
        }

        public void SetTimeSliderVisible(bool visible)
        {
            // The field is stored before the null check, so a call made before the WebView exists
            // still applies on the next load.
            _showTimeSlider = visible;
            if (MapView?.CoreWebView2 == null) return;
            // An undefined flag means hidden in the page script, so the host always writes an
            // explicit true or false. Resweep then applies it immediately instead of waiting for
            // the next DOM change.
            MapView.CoreWebView2.ExecuteScriptAsync(
                "window.__ndpHideTimeline = " + (visible ? "false" : "true") + "; if (window.__ndpResweep) window.__ndpResweep();");
        }

        public void SetModeButtonsVisible(bool visible)
        {
            // Same pattern as the time slider, except that an undefined __ndpShowModes means
            // shown. The Street View button follows this flag too.
            _showModeButtons = visible;
            if (MapView?.CoreWebView2 == null) return;
            MapView.CoreWebView2.ExecuteScriptAsync(
                "window.__ndpShowModes = " + (visible ? "true" : "false") + "; if (window.__ndpResweep) window.__ndpResweep();");
        }

        /// <summary>
        /// Async void because it is called from UI code that does not await it. Navigation still
        /// happens after a failed clear, because the catch only reports the error.
        /// </summary>
        public async void ApplyApiKey(string key)
        {
            NdpApiKey = key ?? "";
            // Cleared at once so heading, zoom and recenter calls are ignored until the reloaded
            // page has its helpers again.
            _isReady = false;

            // Without a key the viewer relies on its own login session, so drop
            // any cached session before reloading.
            if (!UseApiKey && MapView?.CoreWebView2 != null)
            {
                try
                {
                    await MapView.CoreWebView2.Profile.ClearBrowsingDataAsync();
                }
                catch (Exception ex)
                {
                    SetStatus("Clear session failed: " + ex.Message);
                }
            }

            // A full reload is needed because the first request carries the key as a header.
            // Resource requests also read NdpApiKey live in OnWebResourceRequested.
            NavigateViewer();
        }

        public void ApplyNdpUrl(string url)
        {
            // An empty or blank url falls back to the stored setting instead of leaving the viewer
            // without an address.
            NdpUrl = string.IsNullOrWhiteSpace(url) ? SettingsStore.LoadNdpUrl() : url.Trim();
            _isReady = false;
            try
            {
                var uri = new Uri(NdpUrl);
                // Adds a filter for the new host so its requests get the API key. Unlike OnLoaded,
                // it keeps the url's own scheme. A parse failure is ignored, and the reload below
                // still runs.
                MapView?.CoreWebView2?.AddWebResourceRequestedFilter(uri.Scheme + "://" + uri.Host + "/*", CoreWebView2WebResourceContext.All);
            }
            catch
            {
            }
            NavigateViewer();
        }

        private void NavigateViewer()
        {
            // The stack trace in the diagnostic log records which caller started a full reload.
            DiagLog.Write("NavigateViewer: full reload starting. Caller:\n" + Environment.StackTrace);
            try
            {
                // The map stays hidden behind the loading panel until OnNavigationCompleted has
                // set up the page and, where needed, replayed the last location.
                MapView.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Visible;
                // Every url is forced into the slim layout before loading; see EnsureSlimLayout.
                string url = EnsureSlimLayout(NdpUrl);
                if (!string.IsNullOrWhiteSpace(NdpApiKey) && _env != null)
                {
                    // The key is set as a header on the top-level request itself.
                    // OnWebResourceRequested only adds it to sub-requests that match the filters.
                    var request = _env.CreateWebResourceRequest(url, "GET", null, "X-Api-Key: " + NdpApiKey);
                    MapView.CoreWebView2.NavigateWithWebResourceRequest(request);
                }
                else
                {
                    MapView.CoreWebView2.Navigate(url);
                }
                SetStatus("Loading NDP viewer…");
            }
            catch (Exception ex)
            {
                SetStatus("Navigation failed: " + ex.Message);
            }
        }

        /// <summary>Replaces any layout query parameter with layout=slim, keeping the fragment.</summary>
        private static string EnsureSlimLayout(string url)
        {
            // Null or blank input is returned unchanged rather than turned into a bare
            // ?layout=slim.
            if (string.IsNullOrWhiteSpace(url)) return url;
            try
            {
                string fragment = "";
                // The fragment is split off first so a '?' inside it is not taken for the query
                // start and it ends up after the new query.
                int hashIndex = url.IndexOf('#');
                if (hashIndex >= 0)
                {
                    fragment = url.Substring(hashIndex);
                    url = url.Substring(0, hashIndex);
                }
                int queryIndex = url.IndexOf('?');
                string basePart = queryIndex >= 0 ? url.Substring(0, queryIndex) : url;
                string query = queryIndex >= 0 ? url.Substring(queryIndex + 1) : "";
                // Empty pieces from '&&' or a trailing '&' are dropped, so no empty parameters are
                // written back.
                List<string> parts = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => !p.StartsWith("layout=", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                parts.Add("layout=slim");
                return basePart + "?" + string.Join("&", parts) + fragment;
            }
            catch
            {
                // On any exception the url as it stands at that point is returned, which may
                // already have lost its fragment.
                return url;
            }
        }

        /// <summary>
        /// Async void event handler. The page-side helpers must be installed after every load
        /// because each navigation creates a fresh JavaScript context. The outer catch always makes
        /// the map visible and hides the loading panel, so a failure never leaves the control
        /// blank.
        /// </summary>
        private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            DiagLog.Write($"OnNavigationCompleted: success={e.IsSuccess} status={e.WebErrorStatus}");
            try
            {
                // A failed load returns here with _isReady still false, so the map stays hidden
                // and all viewer commands stay ignored.
                if (!e.IsSuccess)
                {
                    SetStatus($"Load failed: {e.WebErrorStatus}");
                    return;
                }

                SetStatus("Page loaded — waiting for viewer…");
                // Fixed waits give the viewer's own scripts time to start before the host adds
                // listeners and sends messages. The synthetic resize event makes the page lay
                // itself out for the control's size.
                await Task.Delay(4000);
                await MapView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('resize'));");
                await MapView.CoreWebView2.ExecuteScriptAsync("try { console.debug = function(){}; } catch(_) {}");
                // This script forwards every object posted in the page as JSON to the host,
                // including the host's own requests and not only the viewer's replies.
                // OnWebMessageReceived therefore filters on "method":"respond". JSON.stringify
                // writes no spaces, so those exact substrings match.
                await Task.Delay(1500);

                // Forward every object posted inside the page to the host.
                await MapView.CoreWebView2.ExecuteScriptAsync(@"
                    window.addEventListener('message', function(e) {
                        if (e.data && typeof e.data === 'object') {
                            try { window.chrome.webview.postMessage(JSON.stringify(e.data)); } catch(_) {}
                        }
                    });
                    ");

                // Installs the helpers the host calls by name. __ndpJump and __ndpSetHeading chain
                // a command to a getObliqueImageInfo request, and a status-bar watcher requests a
                // footprint whenever the shown image id changes. A getVista poll runs every 350
                // ms, and its replies feed TryHandleVista. If a jump never gets its respond, no
                // footprint is requested for it.
                await MapView.CoreWebView2.ExecuteScriptAsync(@"
                    (function() {
                        // Sequences jumpTo → wait for its respond → getObliqueImageInfo.
                        // JS-side sequencing ensures we always request the footprint for the
                        // image that actually loaded, not the previous one.
                        window.__ndpJump = function(lat, lon, elevation, jumpId, infoId) {
                            function handler(e) {
                                if (e.data && e.data.name === 'plexmap' &&
                                    e.data.method === 'respond' && e.data.id === jumpId) {
                                    window.removeEventListener('message', handler);
                                    // Give the viewer a moment to finish rendering after navigation confirms
                                    setTimeout(function() {
                                        window.postMessage(
                                            {name:'plexmap', id:infoId, method:'getObliqueImageInfo', params:[]}, '*');
                                    }, 800);
                                }
                            }
                            window.addEventListener('message', handler);
                            window.postMessage(
                                {name:'plexmap', id:jumpId, method:'jumpTo',
                                    params:[{lat:lat, lon:lon, elevation:elevation}]}, '*');
                        };

                        // Sequences setHeading → wait for respond → getObliqueImageInfo.
                        // fired flag prevents double-call; fallback fires if respond never arrives.
                        window.__ndpSetHeading = function(degrees, headingId, infoId) {
                            var fired = false;
                            function requestInfo() {
                                if (fired) return;
                                fired = true;
                                window.postMessage(
                                    {name:'plexmap', id:infoId, method:'getObliqueImageInfo', params:[]}, '*');
                            }
                            function handler(e) {
                                if (e.data && e.data.name === 'plexmap' &&
                                    e.data.method === 'respond' && e.data.id === headingId) {
                                    window.removeEventListener('message', handler);
                                    // Reduced from 600ms — viewer is ready soon after respond
                                    setTimeout(requestInfo, 150);
                                }
                            }
                            window.addEventListener('message', handler);
                            window.postMessage(
                                {name:'plexmap', id:headingId, method:'setHeading', params:[degrees]}, '*');
                            // Fallback: if respond never arrives, still request footprint
                            setTimeout(function() {
                                window.removeEventListener('message', handler);
                                requestInfo();
                            }, 1200);
                        };

                        // ── Search / drag / any external navigation detector ────
                        // Watches the viewer status bar for the image-id to change.
                        // Fires for search, drag, and any other internal navigation.
                        (function() {
                            var _lastId = '';
                            var _timer  = null;
                            new MutationObserver(function() {
                                var m = (document.body.innerText || '').match(/Afbeelding:\s*(\S+)/);
                                if (!m || m[1] === _lastId) return;
                                _lastId = m[1];
                                clearTimeout(_timer);
                                _timer = setTimeout(function() {
                                    // Viewer-driven navigation (drag / search): only
                                    // redraw the footprint polygon. Do NOT request a
                                    // zoom — getVista keeps the map panned at the
                                    // user's current zoom instead of re-framing.
                                    window.postMessage(
                                        {name:'plexmap', id: Date.now(),
                                         method:'getObliqueImageInfo', params:[]}, '*');
                                }, 400);
                            }).observe(document.body, {subtree:true, childList:true, characterData:true});
                        })();

                        // ── Continuous camera polling ───────────────────────────
                        // Mirrors the ArcGIS widget's useObliqueWatcher: ask the
                        // viewer where its camera is every second. The respond is
                        // forwarded to C# by the message bridge above, which pans /
                        // zooms the AutoCAD view to follow and remembers the elevation.
                        // Tried shortening this to 200ms to reduce follow lag; reverted —
                        // see FollowSettleSeconds in Entry.cs for why a faster poll here
                        // without a proportionally longer settle debounce made Civil3D
                        // flash nonstop during a viewer drag instead of reducing lag.
                        setInterval(function() {
                            window.postMessage(
                                {name:'plexmap', id: Date.now(), method:'getVista', params:[]}, '*');
                        }, 350);
                    })();
                    ");

                // Pushes the stored visibility flags into the new page and resweeps. A toggle
                // changed while the page was loading is applied here.
                await MapView.CoreWebView2.ExecuteScriptAsync(
                    $"window.__ndpHideTimeline = {(_showTimeSlider ? "false" : "true")};" +
                    $"window.__ndpShowModes = {(_showModeButtons ? "true" : "false")};" +
                    "if (window.__ndpResweep) window.__ndpResweep();");

                // Switch the viewer to oblique mode as soon as its button exists.
                await MapView.CoreWebView2.ExecuteScriptAsync(@"
                    (function() {
                        var tries = 0;
                        function clickOblique() {
                            var btn = document.getElementById('mode-button-oblique');
                            if (btn) { btn.click(); return; }
                            if (++tries < 40) setTimeout(clickOblique, 250);
                        }
                        clickOblique();
                    })();
                    ");

                // From here on, zoom, heading and recenter calls are accepted, and ShowImageAt
                // navigates directly.
                _isReady = true;
                SetStatus("Ready — select a point on the map.");
                Ready?.Invoke();

                // Zero in either coordinate counts as no stored location, so nothing is replayed
                // after the first load until a point has been chosen.
                if (_pendingLat != 0d && _pendingLon != 0d)
                {
                    string latStr = _pendingLat.ToString(CultureInfo.InvariantCulture);
                    string lonStr = _pendingLon.ToString(CultureInfo.InvariantCulture);
                    SetStatus($"Returning to last location: {latStr}, {lonStr}…");
                    // Short pause before the replayed jump, after the helpers and the oblique
                    // switch have been requested.
                    await Task.Delay(400);
                    try
                    {
                        // The finally block reveals the map and hides the loading panel even if
                        // the replayed jump throws.
                        await NavigateToAsync(_pendingLat, _pendingLon, _pendingContext);
                    }
                    finally
                    {
                        MapView.Visibility = Visibility.Visible;
                        LoadingPanel.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    MapView.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                SetStatus("Navigation error: " + ex.Message);
                MapView.Visibility = Visibility.Visible;
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs a scripted probe in the page, and the C# side polls for the result. The script
        /// publishes its text after every step into window.__ndpDiagResult, and sets __ndpDiagDone
        /// at the end. Returns immediately with a message when the viewer is not ready.
        /// </summary>
        public async Task<string> DiagnoseCoverageAsync((string label, double lat, double lon)[] points)
        {
            if (MapView?.CoreWebView2 == null || !_isReady)
                return "(viewer not ready — open the viewer and click a point to load an image first)";

            // Each point becomes a JavaScript object literal. The label goes through
            // JsonSerializer so quotes are escaped. Coordinates use the invariant culture so a
            // decimal is written as 52.1; a culture with a comma separator would produce 52,1,
            // which JavaScript reads as two values.
            string pointsJs = string.Join(",", points.Select(p =>
                $"{{label:{JsonSerializer.Serialize(p.label)},lat:{p.lat.ToString(CultureInfo.InvariantCulture)},lon:{p.lon.ToString(CultureInfo.InvariantCulture)}}}"));

            // Each call inside the script uses a random id of 900000 or above and resolves with
            // {__timeout:true} after 1.2 seconds. A missing reply therefore never stalls the loop,
            // and the whole run usually fits within the polling budget below.
            await MapView.CoreWebView2.ExecuteScriptAsync(@"
                window.__ndpDiagResult = 'running';
                window.__ndpDiagDone = false;
                (async function(){
                    function call(method, params){
                        return new Promise(function(res){
                            var id = 900000 + Math.floor(Math.random()*90000);
                            function h(e){
                                if(e.data && e.data.name==='plexmap' && e.data.method==='respond' && e.data.id===id){
                                    window.removeEventListener('message',h);
                                    res(e.data);
                                }
                            }
                            window.addEventListener('message',h);
                            window.postMessage({name:'plexmap', id:id, method:method, params:params||[]}, '*');
                            // Short per-call timeout: with up to 5 points x ~5 calls each, a
                            // 3s timeout per call could push the WHOLE script past the C#
                            // side's wait budget, making it look like nothing ran at all even
                            // though it was still quietly working in the background.
                            setTimeout(function(){ window.removeEventListener('message',h); res({__timeout:true}); }, 1200);
                        });
                    }
                    function sleep(ms){ return new Promise(function(r){ setTimeout(r, ms); }); }
                    var out = [];
                    // Publish progress after EVERY step, not just at the end, so a slow or
                    // partially-failing run still leaves real data behind instead of nothing.
                    function publish(){ window.__ndpDiagResult = out.join('\n'); }

                    try {
                        var t0 = await call('getTime', []);
                        out.push('getTime (before any jump): ' + JSON.stringify(t0)); publish();
                        var st = await call('getViewerState', []);
                        out.push('getViewerState: ' + JSON.stringify(st)); publish();

                        var points = " + pointsJs + @";
                        for (var i=0;i<points.length;i++){
                            var p = points[i];
                            out.push('');
                            out.push('=== ' + p.label + '  (lat=' + p.lat + ' lon=' + p.lon + ') ===');
                            publish();
                            var j = await call('jumpTo', [{lat:p.lat, lon:p.lon, elevation:500}]);
                            out.push('jumpTo respond: ' + JSON.stringify(j)); publish();
                            await sleep(900);
                            var info = await call('getObliqueImageInfo', []);
                            out.push('getObliqueImageInfo: ' + JSON.stringify(info)); publish();
                            var v = await call('getVista', []);
                            out.push('getVista after: ' + JSON.stringify(v)); publish();
                            var t = await call('getTime', []);
                            out.push('getTime after: ' + JSON.stringify(t)); publish();
                            await sleep(400);
                        }
                    } catch(err) { out.push('DIAG ERROR: ' + err); publish(); }
                    window.__ndpDiagDone = true;
                })();
                ");

            // Polls every 500 ms for up to 150 tries, a budget of about 75 seconds.
            for (int attempt = 0; attempt < 150; attempt++)
            {
                await Task.Delay(500);
                // ExecuteScriptAsync returns its result JSON-encoded, so a string comes back with
                // quotes around it. They are trimmed before the compare.
                string done = await MapView.CoreWebView2.ExecuteScriptAsync("window.__ndpDiagDone === true ? 'yes' : 'no'");
                if (done.Trim('"') == "yes")
                {
                    string raw = await MapView.CoreWebView2.ExecuteScriptAsync("window.__ndpDiagResult || ''");
                    try
                    {
                        // Parsing the JSON string literal removes the escaping, turning \n back
                        // into real line breaks. If parsing fails, the raw text is returned.
                        return JsonDocument.Parse(raw).RootElement.GetString() ?? "(empty result)";
                    }
                    catch
                    {
                        return raw;
                    }
                }
            }

            // On timeout, whatever the script has published so far is returned, because publish()
            // runs after every step.
            string partialRaw = await MapView.CoreWebView2.ExecuteScriptAsync("window.__ndpDiagResult || 'running'");
            string? partial;
            try
            {
                partial = JsonDocument.Parse(partialRaw).RootElement.GetString();
            }
            catch
            {
                partial = partialRaw;
            }
            return "(diagnostic did not finish in time — partial results below)\n\n" +
                   (string.IsNullOrEmpty(partial) ? "(no data captured yet)" : partial);
        }

        /// <summary>
        /// Each step posts one zoom message. A steps value of zero or below posts nothing, and
        /// calls are ignored while the viewer is reloading.
        /// </summary>
        public void ZoomFromCivil(bool zoomIn, int steps = 1)
        {
            if (!_isReady) return;
            for (int i = 0; i < steps; i++)
                PostMessageAsync(zoomIn ? "zoomIn" : "zoomOut", "[1]");
        }

        /// <summary>
        /// Diagnostic listing of every button in the page: whether it renders, its computed
        /// display, the nearest element within 12 ancestors that hides it by display or visibility,
        /// and its id, class and first 40 characters of text.
        /// </summary>
        public async Task<string> DumpButtonsAsync()
        {
            if (MapView?.CoreWebView2 == null) return "(viewer not ready)";

            string raw = await MapView.CoreWebView2.ExecuteScriptAsync(@"
                (function(){
                    function whyHidden(e){
                        var p = e, hops = 0;
                        while (p && hops < 12){
                            var cs = getComputedStyle(p);
                            if (cs.display === 'none' || cs.visibility === 'hidden')
                                return (p===e?'self':(p.tagName.toLowerCase()+(p.id?'#'+p.id:'')+(p.className?'.'+String(p.className).replace(/\s+/g,'.'):'')))
                                       + '(' + (cs.display==='none'?'display:none':'visibility:hidden') + ')';
                            p = p.parentElement; hops++;
                        }
                        return 'none';
                    }
                    var els = document.querySelectorAll('button,[role=""button""]');
                    var out = [];
                    for (var i=0;i<els.length;i++){
                        var e = els[i];
                        var vis = (e.offsetParent !== null) ? 'shown' : 'hidden';
                        out.push('#'+i+' ['+vis+'] disp=' + getComputedStyle(e).display +
                                 ' hiddenBy=' + whyHidden(e) +
                                 ' id=' + (e.id||'-') +
                                 ' class=' + (e.className||'-') +
                                 ' text=' + ((e.textContent||'').trim().slice(0,40)));
                    }
                    return out.length ? out.join('\n') : '(no buttons found)';
                })();");

            try
            {
                // The script's return value comes back as a JSON string and is unescaped here. If
                // parsing fails, the raw text is returned.
                return JsonDocument.Parse(raw).RootElement.GetString() ?? raw;
            }
            catch
            {
                return raw;
            }
        }

        /// <summary>
        /// Moves the viewer without changing its height by reusing _currentElevation. No footprint
        /// request is chained. A new footprint comes only if the page's image-id watcher sees the
        /// shown image change.
        /// </summary>
        public void RecenterFromCivil(double lat, double lon)
        {
            if (!_isReady) return;
            string latStr = lat.ToString(CultureInfo.InvariantCulture);
            string lonStr = lon.ToString(CultureInfo.InvariantCulture);
            string elevStr = _currentElevation.ToString(CultureInfo.InvariantCulture);
            PostMessageAsync("jumpTo", $"[{{lat:{latStr},lon:{lonStr},elevation:{elevStr}}}]");
        }

        public void ShowImageAt(double lat, double lon, object? context = null)
        {
            DiagLog.Write($"ShowImageAt: lat={lat:F6} lon={lon:F6} context={context} isReady={_isReady}");
            // The body runs on the UI thread through the dispatcher, so callers on other threads
            // can use this method. The returned task is not awaited, so errors are handled inside
            // the lambda.
            Dispatcher.InvokeAsync<Task>(async () =>
            {
                // The location is stored before the readiness check, so a request made during a
                // reload is replayed by OnNavigationCompleted.
                _pendingLat = lat;
                _pendingLon = lon;
                _pendingContext = context;
                PromptPanel.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Visible;

                // While a reload is running, only the panels are updated. The navigation finishes
                // later in OnNavigationCompleted, which also hides the loading panel.
                if (!_isReady)
                {
                    MapView.Visibility = Visibility.Collapsed;
                    SetStatus("Loading viewer…");
                    return;
                }

                try
                {
                    await NavigateToAsync(lat, lon, context);
                }
                catch (Exception ex)
                {
                    SetStatus("Error: " + ex.Message);
                }
                finally
                {
                    LoadingPanel.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Same flow as ShowImageAt, but first sets the camera height used by the jump and by later
        /// recenters.
        /// </summary>
        public void ShowImageAtElevation(double lat, double lon, double elevation, object? context = null)
        {
            Dispatcher.InvokeAsync<Task>(async () =>
            {
                _pendingLat = lat;
                _pendingLon = lon;
                _pendingContext = context;
                // This height is only a starting value; the next camera reply with a positive
                // elevation overwrites it.
                _currentElevation = elevation;
                PromptPanel.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Visible;

                if (!_isReady)
                {
                    MapView.Visibility = Visibility.Collapsed;
                    SetStatus("Loading viewer…");
                    return;
                }

                try
                {
                    await NavigateToAsync(lat, lon, context);
                }
                catch (Exception ex)
                {
                    SetStatus("Error: " + ex.Message);
                }
                finally
                {
                    LoadingPanel.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Sends the jump through the page helper __ndpJump. The footprint request is chained in
        /// the page so that it asks about the image that actually loaded. Only the local compass is
        /// reset to north; no setHeading is sent.
        /// </summary>
        private async Task NavigateToAsync(double lat, double lon, object? context)
        {
            string latStr = lat.ToString(CultureInfo.InvariantCulture);
            string lonStr = lon.ToString(CultureInfo.InvariantCulture);
            SetStatus($"Navigating to {latStr}, {lonStr}…");
            ResetHeadingToNorth();
            // Makes the footprint that answers this jump arrive with zoom=true so the host
            // reframes to it.
            _zoomOnNextFootprint = true;

            // Two fresh ids: one for the jump and one for the chained info request. The footprint
            // reply carries infoId, which is why the context is registered under infoId and not
            // jumpId.
            int jumpId = ++_msgId;
            int infoId = ++_msgId;
            _pendingFootprintContext[infoId] = context;

            string elevStr = _currentElevation.ToString(CultureInfo.InvariantCulture);
            // The call returns once the script has started. The footprint arrives later through
            // OnWebMessageReceived.
            await MapView.CoreWebView2.ExecuteScriptAsync($"window.__ndpJump({latStr}, {lonStr}, {elevStr}, {jumpId}, {infoId});");
            SetStatus("Loaded: " + latStr + ", " + lonStr);
        }

        /// <summary>
        /// Fire-and-forget post. The id is drawn from the shared counter but never registered, so
        /// any reply is not awaited. paramsJson must already be a JavaScript array literal such as
        /// [1].
        /// </summary>
        private Task PostMessageAsync(string method, string paramsJson)
        {
            int id = ++_msgId;
            string script = $"window.postMessage({{name:'plexmap',id:{id},method:'{method}',params:{paramsJson}}},'*');";
            return MapView.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Turns a posted message into an awaitable call. The task completes when
        /// OnWebMessageReceived sees a respond with the same id, or fails after the timeout, which
        /// defaults to 10 seconds.
        /// </summary>
        private async Task<JsonElement> SendPlexmapRequestAsync(string method, string paramsJson, TimeSpan? timeout = null)
        {
            int id = ++_msgId;
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline inside the WebView message handler when TrySetResult is called.
            var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before posting so that even an immediate reply finds its entry.
            _pendingRequests[id] = tcs;

            string script = $"window.postMessage({{name:'plexmap',id:{id},method:'{method}',params:{paramsJson}}},'*');";
            await MapView.CoreWebView2.ExecuteScriptAsync(script);

            Task timeoutTask = Task.Delay(timeout ?? TimeSpan.FromSeconds(10));
            Task completed = await Task.WhenAny(tcs.Task, timeoutTask);
            // The entry is removed on both paths, so a late reply after a timeout no longer
            // matches an entry and falls through to the footprint and camera checks.
            _pendingRequests.Remove(id);
            if (completed == timeoutTask)
                throw new TimeoutException($"plexmap '{method}' (id {id}) got no response within timeout.");
            // Already complete at this point. It returns the cloned response element, which is
            // default (Undefined kind) if the reply had no response property.
            return await tcs.Task;
        }

        public async Task<string?> AddVectorLayerAsync(string layerName, List<GeoJsonFeature> features)
        {
            // The options object is sent as the first array element, with the anonymous type's
            // property names serialized as they stand: layerName and features.
            var options = new { layerName, features };
            string paramsJson = JsonSerializer.Serialize(new object[] { options });
            JsonElement result = await SendPlexmapRequestAsync("layers.addVectorLayer", paramsJson);
            // Returns the response only when it is a JSON string, and null for any other kind,
            // including a missing response.
            return result.ValueKind == JsonValueKind.String ? result.GetString() : null;
        }

        public async Task<bool> SetVectorLayerFeaturesAsync(string layerPath, List<GeoJsonFeature> features)
        {
            string paramsJson = JsonSerializer.Serialize(new object[] { layerPath, features });
            JsonElement result = await SendPlexmapRequestAsync("layers.setFeatures", paramsJson);
            // Only a literal JSON true counts as success; any other value, including a missing
            // response, gives false.
            return result.ValueKind == JsonValueKind.True;
        }

        public Task<JsonElement> GetLayersAsync() => SendPlexmapRequestAsync("layers.getLayers", "[]");

        /// <summary>
        /// The layer path is serialized into a one-element array, so quotes inside it are escaped.
        /// </summary>
        public Task<JsonElement> GetFeaturesAsync(string layerPath) =>
            SendPlexmapRequestAsync("layers.getFeatures", JsonSerializer.Serialize(new object[] { layerPath }));

        /// <summary>
        /// Sorts each message from the page by substring checks, in order: zoom request flag,
        /// awaited request, footprint, camera. The first match returns, so a respond that completes
        /// a pending request or carries groundCoordinates never reaches TryHandleVista. Every
        /// exception is swallowed so a bad message cannot break the event.
        /// </summary>
        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The bridge posts strings produced by JSON.stringify. A message posted as a
                // non-string throws here, and the outer catch drops it.
                string json = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(json)) return;

                // A message carrying "__ndpZoomNext":true only arms the zoom flag for the next
                // footprint and is otherwise ignored.
                if (json.Contains("\"__ndpZoomNext\":true"))
                {
                    _zoomOnNextFootprint = true;
                    return;
                }

                // Answers to requests awaited by SendPlexmapRequestAsync.
                if (_pendingRequests.Count > 0 && json.Contains("\"method\":\"respond\""))
                {
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        if (doc.RootElement.TryGetProperty("id", out JsonElement idElement) &&
                            idElement.TryGetInt32(out int id) &&
                            _pendingRequests.TryGetValue(id, out var tcs))
                        {
                            // Cloned because the JsonDocument is disposed when the using block
                            // ends, and the element would be unusable after that.
                            JsonElement response = doc.RootElement.TryGetProperty("response", out JsonElement r)
                                ? r.Clone()
                                : default;
                            tcs.TrySetResult(response);
                            return;
                        }
                    }
                }

                // A respond containing groundCoordinates is treated as a footprint from
                // getObliqueImageInfo, whether it was requested by a jump, a heading change, the
                // image-id watcher or a diagnostic run.
                if (json.Contains("\"method\":\"respond\"") && json.Contains("\"groundCoordinates\""))
                {
                    // The zoom flag is read and cleared together, so only one footprint per armed
                    // jump is reported with zoom=true.
                    bool zoom = _zoomOnNextFootprint;
                    _zoomOnNextFootprint = false;
                    object? context = null;
                    try
                    {
                        using (JsonDocument doc = JsonDocument.Parse(json))
                        {
                            // Only ids registered by NavigateToAsync carry a context. Watcher ids
                            // come from Date.now() and heading info ids are never registered, so
                            // those footprints get null.
                            if (doc.RootElement.TryGetProperty("id", out JsonElement idElement) &&
                                idElement.TryGetInt32(out int id) &&
                                _pendingFootprintContext.TryGetValue(id, out object? pending))
                            {
                                _pendingFootprintContext.Remove(id);
                                context = pending;
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Raised with the raw JSON. Parsing the footprint is left to the subscriber.
                    FootprintReceived?.Invoke(json, zoom, context);
                    return;
                }

                // Any other respond mentioning elevation or lat is treated as a camera reply. This
                // is mainly the 350 ms getVista poll.
                if (json.Contains("\"method\":\"respond\"") && (json.Contains("\"elevation\"") || json.Contains("\"lat\"")))
                {
                    TryHandleVista(json);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for coordinates under response, then result, then payload, and otherwise in the
        /// message root. Only an object payload is used. Failures are ignored because this runs
        /// several times a second.
        /// </summary>
        private void TryHandleVista(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement payload = root;
                    if (root.TryGetProperty("response", out JsonElement response)) payload = response;
                    else if (root.TryGetProperty("result", out JsonElement result)) payload = result;
                    else if (root.TryGetProperty("payload", out JsonElement inner)) payload = inner;

                    if (payload.ValueKind != JsonValueKind.Object) return;

                    // The short name is preferred, and the long name is used only when the short
                    // one is missing or not a number.
                    double? lat = GetNum(payload, "lat") ?? GetNum(payload, "latitude");
                    double? lon = GetNum(payload, "lon") ?? GetNum(payload, "longitude");
                    double? elevation = GetNum(payload, "elevation");

                    // Zero or negative heights are never stored, so _currentElevation keeps its
                    // last positive value.
                    if (elevation.HasValue && elevation.Value > 0d)
                        _currentElevation = elevation.Value;

                    // Raised only when both coordinates are numbers. A reply without elevation
                    // reports the stored height instead.
                    if (lat.HasValue && lon.HasValue)
                        VistaReceived?.Invoke(lat.Value, lon.Value, elevation ?? _currentElevation);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a value only for JSON numbers. A numeric string such as "52.1", or a missing
        /// property, gives null.
        /// </summary>
        private static double? GetNum(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetDouble(out double number))
                return number;
            return null;
        }

        /// <summary>
        /// Adds the key to each request that passed the filters from OnLoaded and ApplyNdpUrl. It
        /// reads NdpApiKey live, so a new key applies to requests at once. Requests with a Range
        /// header are left without the key.
        /// </summary>
        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NdpApiKey)) return;
            if (e.Request.Headers.Contains("Range")) return;
            e.Request.Headers.SetHeader("X-Api-Key", NdpApiKey);
        }

        /// <summary>
        /// The status update goes through the dispatcher because StatusText is a WPF element and
        /// may only be changed on its UI thread.
        /// </summary>
        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            DiagLog.Write($"OnProcessFailed: kind={e.ProcessFailedKind} exitCode={e.ExitCode} reason={e.Reason}");
            Dispatcher.InvokeAsync(() => SetStatus($"WebView process failed: {e.ProcessFailedKind}"));
        }

        private void SelectPointBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends the command string to the active drawing. The trailing newline submits it like
            // pressing Enter. The null-conditional makes the click do nothing when no drawing is
            // open.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .SendStringToExecute("SELECTNDPPOINT\n", true, false, false);
        }

        /// <summary>
        /// Same one-step zoom as ZoomFromCivil, without a step count. It is ignored while the
        /// viewer is reloading.
        /// </summary>
        private void ZoomInBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!_isReady) return;
            PostMessageAsync("zoomIn", "[1]");
        }

        private void ZoomOutBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!_isReady) return;
            PostMessageAsync("zoomOut", "[1]");
        }

        /// <summary>
        /// Normalizes the angle into 0 to under 360: -90 gives (-90 + 360) % 360 = 270, and 450
        /// gives (90 + 360) % 360 = 90. __ndpSetHeading then requests a footprint 150 ms after the
        /// viewer confirms, or after 1.2 s if no confirmation comes. The infoId is not registered,
        /// so that footprint arrives with null context.
        /// </summary>
        private void SetHeadingWithFootprint(double degrees, string label)
        {
            if (!_isReady) return;
            _currentHeading = (degrees % 360d + 360d) % 360d;
            int headingId = ++_msgId;
            int infoId = ++_msgId;
            MapView.CoreWebView2.ExecuteScriptAsync(
                $"window.__ndpSetHeading({_currentHeading.ToString(CultureInfo.InvariantCulture)}, {headingId}, {infoId});");
            // The compass highlight is updated straight away and does not wait for the viewer to
            // confirm.
            SetActiveArrow(HeadingToArrow(_currentHeading));
            SetStatus($"Heading → {label} ({_currentHeading}°)");
        }

        /// <summary>
        /// Local only: resets the stored heading and the compass highlight, so the next rotate step
        /// counts from 0.
        /// </summary>
        private void ResetHeadingToNorth()
        {
            _currentHeading = 0d;
            SetActiveArrow(NArrow);
        }

        /// <summary>
        /// Rounds before matching, so 359.7 becomes 360 % 360 = 0 and selects north, and 89.6
        /// selects east. Any angle that does not round to a quarter turn, such as 45, returns null,
        /// and SetActiveArrow then leaves all four arrows inactive.
        /// </summary>
        private System.Windows.Shapes.Path? HeadingToArrow(double degrees)
        {
            int rounded = (int)Math.Round(degrees) % 360;
            return rounded switch
            {
                0 => NArrow,
                90 => EArrow,
                180 => SArrow,
                270 => WArrow,
                _ => null
            };
        }

        /// <summary>
        /// Exactly one arrow is highlighted when a match is given, and none when active is null.
        /// </summary>
        private void SetActiveArrow(System.Windows.Shapes.Path? active)
        {
            NArrow.Fill = NArrow == active ? ArrowActive : ArrowInactive;
            EArrow.Fill = EArrow == active ? ArrowActive : ArrowInactive;
            SArrow.Fill = SArrow == active ? ArrowActive : ArrowInactive;
            WArrow.Fill = WArrow == active ? ArrowActive : ArrowInactive;
        }

        private void HeadingNBtn_Click(object sender, RoutedEventArgs e) => SetHeadingWithFootprint(0d, "North");
        private void HeadingEBtn_Click(object sender, RoutedEventArgs e) => SetHeadingWithFootprint(90d, "East");
        private void HeadingSBtn_Click(object sender, RoutedEventArgs e) => SetHeadingWithFootprint(180d, "South");
        private void HeadingWBtn_Click(object sender, RoutedEventArgs e) => SetHeadingWithFootprint(270d, "West");
        /// <summary>
        /// Rotates relative to the stored heading. From north, left gives 0 - 90 = -90, which
        /// normalizes to 270 (west). Right from 270 gives 360, which normalizes to 0.
        /// </summary>
        private void RotateLeftBtn_Click(object sender, RoutedEventArgs e) => SetHeadingWithFootprint(_currentHeading - 90d, "−90°");
        private void RotateRightBtn_Click(object sender, RoutedEventArgs e) => SetHeadingWithFootprint(_currentHeading + 90d, "+90°");

        /// <summary>
        /// Direct assignment, so callers must already be on the UI thread; OnProcessFailed goes
        /// through the dispatcher for this reason.
        /// </summary>
        private void SetStatus(string text) => StatusText.Text = text;
    }
}
