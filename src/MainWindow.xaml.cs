using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Models;

namespace ZalleTix
{
    public partial class MainWindow : Window
    {
        private const string AdapterName = "talrimex-client";
        private const int ProxyPort = 8888;
        private ProxyServer? _proxyServer;
        private ExplicitProxyEndPoint? _explicitEndPoint;
        /// <summary>
        /// Starts true because Loaded starts the proxy; ProxyBtn_Click flips it and then starts or
        /// stops the proxy to match.
        /// </summary>
        private bool _proxyEnabled = true;
        /// <summary>
        /// IsBlockedHost matches these entries as whole labels, so a single word such as "ads"
        /// catches any host that has that label; the set ignores case, so entries differing only in
        /// case count as one.
        /// </summary>
        private readonly HashSet<string> _blocklist = new(StringComparer.OrdinalIgnoreCase)
        {
            "doubleclick.net",
            "googlesyndication.com",
            "adservice.google.com",
            "google-analytics.com",
            "googletagmanager.com",
            "facebook.net",
            "connect.facebook.net",
            "adsystem.com",
            "analytics",
            "track",
            "tracking",
            "ads",
            "adservice"
        };
        private DispatcherTimer? _trafficTimer;
        private DispatcherTimer? _tokenTimer;
        private DispatcherTimer? _connTimer;
        /// <summary>
        /// Counter readings from the previous traffic tick, subtracted from the next reading to get
        /// per-second rates.
        /// </summary>
        private long _lastRx;
        private long _lastTx;
        private DateTime _lastTrafficCheck = DateTime.UtcNow;
        /// <summary>
        /// Start of the current one-hour session in UTC; null means no session is known, and the
        /// countdown then shows 00:00.
        /// </summary>
        private DateTime? _tokenStartUtc;
        private readonly string _logDir = @"C:\ProgramData\Talrimex";
        /// <summary>
        /// Most recent receive rates, oldest first, kept to GraphPoints entries by UpdateGraph.
        /// </summary>
        private readonly Queue<double> _rxHistory = new();
        private const int GraphPoints = 60;

        private string TokenInfoPath => Path.Combine(_logDir, "token.json");
        private string BlockedLogPath => Path.Combine(_logDir, "blocked-trackers.log");
        private string ConnLogPath => Path.Combine(_logDir, "connection.log");

        public MainWindow()
        {
            InitializeComponent();
            // The steps run once the window has loaded, so the named controls exist. The directory
            // is made first because the token file and logs live in it, and the token file is read
            // before the timer starts, so the countdown picks up a saved session.
            Loaded += (_, __) =>
            {
                try
                {
                    Directory.CreateDirectory(_logDir);
                    AdapterText.Text = AdapterName;
                    StartProxy();
                    StartTrafficMonitor();
                    LoadTokenInfo();
                    StartTokenTimer();
                    StartConnectionMonitor();
                }
                catch (Exception ex)
                {
                    File.AppendAllText(Path.Combine(_logDir, "app-crash.log"), ex + "\n");
                    MessageBox.Show("IxdeVan failed to start.", "IxdeVan");
                }
            };

            // Restoring a direct connection here keeps other programs from being left pointed at a
            // proxy port that no longer listens.
            Closing += (_, __) =>
            {
                StopProxy();
                SetSystemProxy(false);
                _trafficTimer?.Stop();
                _tokenTimer?.Stop();
            };
        }

        private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses of other buttons are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void MaxBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The script is launched without waiting, so "Connecting..." stays until the connection
        /// monitor's next check replaces it; the session countdown restarts at the click whatever
        /// the script does.
        /// </summary>
        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("Connecting...", "#f59e0b");
            LogConnection("Connecting...");
            RunScriptAsAdmin("talrimex-connect.ps1");
            StartTokenTimerFromNow();
            LogConnection("Connect initiated");
        }

        /// <summary>
        /// As with connecting, the label shown here lasts only until the next connection check sets
        /// the real state.
        /// </summary>
        private void DisconnectBtn_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("Disconnecting...", "#f59e0b");
            LogConnection("Disconnecting...");
            RunScriptAsAdmin("talrimex-disconnect.ps1");
            LogConnection("Disconnect initiated");
        }

        private void ProxyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Turning the proxy on goes through StartProxy, which sets the system proxy and the
            // labels itself; turning it off has to do both here.
            _proxyEnabled = !_proxyEnabled;
            if (_proxyEnabled)
            {
                StartProxy();
            }
            else
            {
                StopProxy();
                SetSystemProxy(false);
                ProxyStatusText.Text = "Disabled";
                ProxyBtn.Content = "Proxy: OFF";
            }
        }

        private void SetStatus(string text, string colorHex)
        {
            StatusText.Text = text;
            // BrushConverter parses strings such as "#f59e0b" into a brush, and the white fallback
            // applies only when it returns null. The text and the dot share one brush.
            var color = (SolidColorBrush)(new BrushConverter().ConvertFrom(colorHex) ?? Brushes.White);
            StatusText.Foreground = color;
            StatusDot.Fill = color;
        }

        /// <summary>
        /// The labels are chosen only from the scheme and the ".talrimex" host suffix. No
        /// certificate is examined here.
        /// </summary>
        private void UpdateSafety(string host, bool isHttps)
        {
            if (host.EndsWith(".talrimex", StringComparison.OrdinalIgnoreCase) && isHttps)
            {
                SafetyText.Text = ".talrimex Safe (100%)";
                SafetyText.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#22c55e") ?? Brushes.White);
                TrustText.Text = "Trusted (Talrimex CA)";
                TrustText.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#22c55e") ?? Brushes.White);
            }
            else if (isHttps)
            {
                SafetyText.Text = "HTTPS Safe (caution)";
                SafetyText.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#fbbf24") ?? Brushes.White);
                TrustText.Text = "HTTPS";
                TrustText.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#93c5fd") ?? Brushes.White);
            }
            else
            {
                SafetyText.Text = "HTTP Not Safe (blocked)";
                SafetyText.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#ef4444") ?? Brushes.White);
                TrustText.Text = "HTTP blocked";
                TrustText.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#ef4444") ?? Brushes.White);
            }
        }

        private void StartProxy()
        {
            // Returns early so a second start cannot open a second listener on the same port.
            if (_proxyServer != null) return;

            _proxyServer = new ProxyServer(true, false, false);
            _proxyServer.BeforeRequest += OnRequest;

            // The third argument asks the endpoint to decrypt HTTPS, so BeforeRequest sees the
            // full https URI and host rather than only a tunnel.
            _explicitEndPoint = new ExplicitProxyEndPoint(IPAddress.Loopback, ProxyPort, true);
            _proxyServer.AddEndPoint(_explicitEndPoint);
            _proxyServer.Start();

            // The system proxy is pointed here only after Start, so programs are not sent to a
            // port that isn't listening yet.
            SetSystemProxy(true);
            ProxyStatusText.Text = $"Enabled (127.0.0.1:{ProxyPort})";
            ProxyBtn.Content = "Proxy: ON";
        }

        private void StopProxy()
        {
            try
            {
                if (_proxyServer != null)
                {
                    // The handler is detached before stopping, and both fields are cleared so a
                    // later StartProxy builds a fresh server.
                    _proxyServer.BeforeRequest -= OnRequest;
                    _proxyServer.Stop();
                    _proxyServer = null;
                    _explicitEndPoint = null;
                }
            }
            catch { }
        }

        private async Task OnRequest(object sender, SessionEventArgs e)
        {
            // Scheme and host come from the request URI. A request that passes both checks below
            // leaves this method untouched and goes on to its server.
            var uri = e.HttpClient.Request.RequestUri;
            var host = uri.Host;
            var isHttps = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);

            // Controls may only be touched on their dispatcher thread, so the labels are updated
            // there; Invoke waits for that update before the request is judged.
            Dispatcher.Invoke(() =>
            {
                LastSiteText.Text = host;
                UpdateSafety(host, isHttps);
            });

            // Block HTTP entirely
            if (!isHttps)
            {
                // e.Ok answers the client with the given text itself, so the request never reaches
                // the remote server. Every non-https request ends here, before the blocklist is
                // checked.
                e.Ok("Blocked: HTTP is not allowed");
                return;
            }

            // Block known trackers/ads
            if (IsBlockedHost(host))
            {
                // Logging goes through the dispatcher because it writes to BlockedLogList; the
                // host is logged and then answered with a local page.
                Dispatcher.Invoke(() => LogBlocked(host));
                e.Ok("Blocked by IxdeVan");
                return;
            }
        }

        /// <summary>
        /// Matching is by whole dot-separated labels. An entry matches a host that holds it as a
        /// run of labels, so "ads" matches ads.example.com but not downloads.example.com, and
        /// "doubleclick.net" matches its subdomains.
        /// </summary>
        private bool IsBlockedHost(string host)
        {
            // An empty host matches nothing, so it is never treated as blocked.
            if (string.IsNullOrEmpty(host)) return false;
            // Wrapping both host and entry in dots makes the substring test line up on label
            // edges; each entry is tried in turn until one matches.
            return _blocklist.Any(b => $".{host}.".Contains($".{b}.", StringComparison.OrdinalIgnoreCase));
        }

        private void StartTrafficMonitor()
        {
            // DispatcherTimer ticks on the UI thread, so UpdateTraffic can write to controls
            // directly.
            _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _trafficTimer.Tick += (_, __) => UpdateTraffic();
            _trafficTimer.Start();
        }

        private void StartConnectionMonitor()
        {
            _connTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The async handler lets the probes wait without freezing the window, and the status
            // is set only after they finish.
            _connTimer.Tick += async (_, __) => await UpdateConnectionStatus();
            _connTimer.Start();
        }

        private async Task UpdateConnectionStatus()
        {
            // Any exception skips SetStatus, so the label from the previous check stays.
            try
            {
                bool tunnelUp = IsTunnelUp();
                bool dnsOk = false;
                // The probes run only while the adapter is up, since a down adapter gives
                // "Disconnected" whatever they would return.
                if (tunnelUp)
                {
                    dnsOk = await ProbeDns("torch.talrimex", 1500);
                }
                bool innerWebOk = false;
                if (tunnelUp)
                {
                    innerWebOk = await ProbeTcp("10.77.0.1", 443, 1200);
                }

                // Example: adapter up, DNS answered but port 443 timed out gives the amber label;
                // adapter down gives red whatever else happened.
                if (!tunnelUp)
                {
                    SetStatus("Disconnected", "#ef4444");
                }
                else if (dnsOk && innerWebOk)
                {
                    SetStatus("Connected", "#22c55e");
                }
                else
                {
                    SetStatus("Connected (no tunnel)", "#f59e0b");
                }
            }
            catch { }
        }

        private async Task<bool> ProbeTcp(string host, int port, int timeoutMs)
        {
            try
            {
                using var client = new TcpClient();
                // The connect races a delay. If the delay finishes first the method returns false,
                // and disposing the client at the end of the scope closes the pending socket.
                var task = client.ConnectAsync(host, port);
                var done = await Task.WhenAny(task, Task.Delay(timeoutMs));
                return done == task && client.Connected;
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> ProbeDns(string name, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "nslookup",
                    Arguments = $"{name} 10.77.0.1",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                var exitTask = proc.WaitForExitAsync();
                var done = await Task.WhenAny(exitTask, Task.Delay(timeoutMs));
                if (done != exitTask)
                {
                    // Kill can throw if the process exited just after the timeout; either way the
                    // probe counts as failed.
                    try { proc.Kill(); } catch { }
                    return false;
                }
                var output = await proc.StandardOutput.ReadToEndAsync();
                // The server's own lines hold "Address:" and 10.77.0.1 even when the name fails, so
                // the answer's "Name:" line is needed too.
                return output.Contains("Name:") && output.Contains("Address:") && output.Contains("10.77.0.1");
            }
            catch
            {
                return false;
            }
        }

        private void UpdateTraffic()
        {
            try
            {
                // The adapter is looked up by name on every tick. If it is absent nothing updates
                // and the stored counters keep their old values.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name.Equals(AdapterName, StringComparison.OrdinalIgnoreCase));
                if (nic == null) return;
                var stats = nic.GetIPv4Statistics();
                var now = DateTime.UtcNow;
                double elapsed = (now - _lastTrafficCheck).TotalSeconds;
                // Guards against a zero or backward clock step turning the division into infinity
                // or a negative rate.
                if (elapsed <= 0) elapsed = 1;
                var rx = stats.BytesReceived;
                var tx = stats.BytesSent;
                // Example: rx at 5 000 000 now and 4 000 000 at the last tick, with 2 s elapsed,
                // gives 500 000 B/s. _lastRx begins at zero, so the first reading divides every
                // byte counted so far by the time since the window was created.
                double rxRate = (rx - _lastRx) / elapsed;
                double txRate = (tx - _lastTx) / elapsed;
                _lastRx = rx;
                _lastTx = tx;
                _lastTrafficCheck = now;
                TrafficText.Text = $"Traffic: {FormatRate(rxRate)} ↓ {FormatRate(txRate)} ↑ | Total {FormatBytes(rx)} ↓ {FormatBytes(tx)} ↑";
                UpdateGraph(rxRate);
            }
            catch { }
        }

        private string FormatRate(double bytesPerSec)
        {
            // Thresholds are binary: 1536 B/s prints "1.5 KB/s" and 3 145 728 B/s prints "3.0
            // MB/s".
            if (bytesPerSec < 1024) return $"{bytesPerSec:F0} B/s";
            if (bytesPerSec < 1024 * 1024) return $"{bytesPerSec / 1024:F1} KB/s";
            return $"{bytesPerSec / (1024.0 * 1024.0):F1} MB/s";
        }

        private string FormatBytes(double bytes)
        {
            if (bytes < 1024) return $"{bytes:F0} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024:F1} KB";
            // 1024*1024*1024 still fits in int; anything at or over it is printed in GB.
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):F1} MB";
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
        }

        private bool IsTunnelUp()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name.Equals(AdapterName, StringComparison.OrdinalIgnoreCase));
                // Only OperationalStatus.Up counts, so an adapter that exists but is down reads as
                // disconnected.
                return nic != null && nic.OperationalStatus == OperationalStatus.Up;
            }
            catch
            {
                return false;
            }
        }

        private void StartTokenTimer()
        {
            _tokenTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _tokenTimer.Tick += (_, __) => UpdateTokenTimer();
            _tokenTimer.Start();
        }

        private void StartTokenTimerFromNow()
        {
            // Saving right away lets a restart resume the same countdown through LoadTokenInfo.
            _tokenStartUtc = DateTime.UtcNow;
            SaveTokenInfo(_tokenStartUtc.Value);
            UpdateTokenTimer();
        }

        private void LoadTokenInfo()
        {
            try
            {
                if (!File.Exists(TokenInfoPath)) return;
                var json = File.ReadAllText(TokenInfoPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Only startedAt is read, and the expiry is recomputed from it. A missing property
                // or an unparsable value leaves _tokenStartUtc as it was.
                if (root.TryGetProperty("startedAt", out var startEl) && DateTime.TryParse(startEl.GetString(), out var start))
                {
                    // The "o" string carries its offset, so parsing it and converting with
                    // ToUniversalTime gives back the saved UTC instant.
                    _tokenStartUtc = start.ToUniversalTime();
                }
            }
            catch { }
        }

        private void SaveTokenInfo(DateTime startedUtc)
        {
            try
            {
                // The round-trip "o" format keeps full precision and the UTC marker; the expiry is
                // always one hour after the start.
                var data = new
                {
                    startedAt = startedUtc.ToString("o"),
                    expiresAt = startedUtc.AddHours(1).ToString("o")
                };
                File.WriteAllText(TokenInfoPath, JsonSerializer.Serialize(data));
            }
            catch { }
        }

        private void UpdateTokenTimer()
        {
            if (_tokenStartUtc == null)
            {
                TokenTimerText.Text = "00:00";
                return;
            }

            // Example: a session started 10 min 5 s ago leaves 49:55. Once past the hour,
            // remaining is clamped to zero, so the display stops at 00:00 instead of going
            // negative.
            var expires = _tokenStartUtc.Value.AddHours(1);
            var remaining = expires - DateTime.UtcNow;
            if (remaining.TotalSeconds < 0) remaining = TimeSpan.Zero;
            TokenTimerText.Text = $"{remaining.Minutes:D2}:{remaining.Seconds:D2}";
        }

        private void LogConnection(string message)
        {
            // Local clock time is used for the stamp, and the list and the file get the same line;
            // file failures are ignored so logging never interrupts the window.
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            AppendToList(ConnectionLogList, line, 100);
            try
            {
                File.AppendAllText(ConnLogPath, line + "\n");
            }
            catch { }
        }

        private void LogBlocked(string host)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {host}";
            // Same pattern as LogConnection, with the blocked host as the message and its own list
            // and file.
            AppendToList(BlockedLogList, line, 100);
            try
            {
                File.AppendAllText(BlockedLogPath, line + "\n");
            }
            catch { }
        }

        private void AppendToList(ListBox list, string item, int max)
        {
            // Newest items go on top; with max 100, adding the 101st item removes the oldest one
            // at the bottom.
            list.Items.Insert(0, item);
            while (list.Items.Count > max)
            {
                list.Items.RemoveAt(list.Items.Count - 1);
            }
        }

        private void UpdateGraph(double rxRate)
        {
            _rxHistory.Enqueue(rxRate);
            while (_rxHistory.Count > GraphPoints)
                _rxHistory.Dequeue();

            // Scaling to the largest rate in the window makes the peak touch the top. The floor of
            // 1 avoids dividing by zero when every rate is zero.
            double max = Math.Max(1, _rxHistory.Max());
            var points = new PointCollection();
            int idx = 0;
            // ActualWidth and ActualHeight are 0 before layout, so 600 by 120 is used until the
            // canvas has a size.
            double width = TrafficGraphCanvas.ActualWidth <= 0 ? 600 : TrafficGraphCanvas.ActualWidth;
            double height = TrafficGraphCanvas.ActualHeight <= 0 ? 120 : TrafficGraphCanvas.ActualHeight;

            foreach (var v in _rxHistory)
            {
                // Width is split into GraphPoints - 1 gaps, so 60 points span 0 to width; until
                // the queue fills, the line covers only the left part.
                double x = (width / (GraphPoints - 1)) * idx;
                // Example with height 120: a rate equal to max gives y = 2 and a zero rate gives y
                // = 118, leaving a 2-pixel margin at the top and bottom, since y grows downward.
                double y = height - (v / max) * (height - 4) - 2;
                points.Add(new Point(x, y));
                idx++;
            }

            TrafficGraphLine.Points = points;
        }

        private void RunScriptAsAdmin(string scriptName)
        {
            try
            {
                // The script is taken from the application's base directory. With UseShellExecute,
                // the "runas" verb asks for elevation; if starting fails, for example when the
                // prompt is declined, the exception message becomes a red status.
                string scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, scriptName);
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-ExecutionPolicy Bypass -File \"{scriptPath}\"",
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, "#ef4444");
            }
        }

        /// <summary>
        /// Points the default connection (pszConnection zero) at the local proxy, or back to a
        /// direct connection. InternetSetOption names no CharSet, so it binds InternetSetOptionA and
        /// the option strings go in as ANSI. SETTINGS_CHANGED and REFRESH make running programs pick
        /// the change up.
        /// </summary>
        private void SetSystemProxy(bool enable)
        {
            // Enabling sends three options (flags, server, bypass list); disabling sends only the
            // flags.
            var options = new INTERNET_PER_CONN_OPTION[enable ? 3 : 1];
            options[0].dwOption = INTERNET_PER_CONN_OptionEnum.INTERNET_PER_CONN_FLAGS;
            // Enabling sets DIRECT | PROXY = 3, which uses the proxy while still allowing direct
            // access for bypassed hosts; disabling sets 1, direct only.
            options[0].Value.dwValue = (int)(enable
                ? INTERNET_PER_CONN_FLAGS.PROXY_TYPE_DIRECT | INTERNET_PER_CONN_FLAGS.PROXY_TYPE_PROXY
                : INTERNET_PER_CONN_FLAGS.PROXY_TYPE_DIRECT);
            if (enable)
            {
                options[1].dwOption = INTERNET_PER_CONN_OptionEnum.INTERNET_PER_CONN_PROXY_SERVER;
                options[1].Value.pszValue = Marshal.StringToHGlobalAnsi($"127.0.0.1:{ProxyPort}");
                options[2].dwOption = INTERNET_PER_CONN_OptionEnum.INTERNET_PER_CONN_PROXY_BYPASS;
                // "<local>" makes WinINet skip the proxy for host names without a dot.
                options[2].Value.pszValue = Marshal.StringToHGlobalAnsi("<local>");
            }

            int optionSize = Marshal.SizeOf<INTERNET_PER_CONN_OPTION>();
            var list = new INTERNET_PER_CONN_OPTION_LIST
            {
                dwSize = Marshal.SizeOf<INTERNET_PER_CONN_OPTION_LIST>(),
                pszConnection = IntPtr.Zero,
                dwOptionCount = options.Length,
                dwOptionError = 0,
                pOptions = Marshal.AllocHGlobal(optionSize * options.Length)
            };
            IntPtr listPtr = Marshal.AllocHGlobal(list.dwSize);
            try
            {
                for (int i = 0; i < options.Length; i++)
                {
                    // fDeleteOld is false because the blocks are freshly allocated and hold
                    // nothing to release.
                    Marshal.StructureToPtr(options[i], list.pOptions + i * optionSize, false);
                }
                Marshal.StructureToPtr(list, listPtr, false);
                // A null handle applies the settings globally rather than to one session, and the
                // list is passed by pointer with its byte size.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, listPtr, list.dwSize);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(listPtr);
                Marshal.FreeHGlobal(list.pOptions);
                // Only the proxy server and bypass options hold allocated strings.
                for (int i = 1; i < options.Length; i++)
                {
                    Marshal.FreeHGlobal(options[i].Value.pszValue);
                }
            }
        }

        /// <summary>
        /// Sequential layout keeps the field order the native option list expects; the pointer
        /// fields use IntPtr, so their size follows the process's bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PER_CONN_OPTION_LIST
        {
            public int dwSize;
            public IntPtr pszConnection;
            public int dwOptionCount;
            public int dwOptionError;
            public IntPtr pOptions;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PER_CONN_OPTION
        {
            public INTERNET_PER_CONN_OptionEnum dwOption;
            public INTERNET_PER_CONN_OPTION_VALUE Value;
        }

        /// <summary>
        /// All three fields sit at offset 0, mirroring the native union; this code sets only
        /// dwValue or pszValue.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct INTERNET_PER_CONN_OPTION_VALUE
        {
            [FieldOffset(0)]
            public int dwValue;
            [FieldOffset(0)]
            public IntPtr pszValue;
            [FieldOffset(0)]
            public System.Runtime.InteropServices.ComTypes.FILETIME ftValue;
        }

        [Flags]
        private enum INTERNET_PER_CONN_FLAGS
        {
            PROXY_TYPE_DIRECT = 0x00000001,
            PROXY_TYPE_PROXY = 0x00000002
        }

        private enum INTERNET_PER_CONN_OptionEnum
        {
            INTERNET_PER_CONN_FLAGS = 1,
            INTERNET_PER_CONN_PROXY_SERVER = 2,
            INTERNET_PER_CONN_PROXY_BYPASS = 3
        }

        /// <summary>
        /// WinINet option codes passed as dwOption to InternetSetOption.
        /// </summary>
        private const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
    }
}
