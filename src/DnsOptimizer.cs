/*
 * Benchmarks a set of IPv4 DNS servers with hand-built UDP queries and, after the user confirms,
 * writes the two best into the active network adapter's settings through WMI. Loading the form or
 * pressing the test button refreshes the adapter and builds a candidate list: the adapter's
 * current servers first, then a fixed public list. It then starts a background thread that runs
 * DnsTester.Test on each candidate in turn and pushes progress to the UI through Invoke. When the
 * thread ends, FinishTest sorts the results by SortKey and marks the first two usable non-current
 * rows. OnApply repeats that selection and hands it to NetHelper.ApplyDns, while OnReset clears
 * the adapter's list. Program.Main parses switches into static fields, which the form and tester
 * read, before it creates the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DnsOptimizer
{
    // ------------------------------------------------------------
    //  数据模型
    // ------------------------------------------------------------
    public class DnsCandidate
    {
        public string Name;
        public string Ip;
        /// <summary>
        /// True only for servers taken from the adapter's own list in BuildCandidates; such
        /// candidates are shown but never recommended or applied.
        /// </summary>
        public bool IsCurrent;
        public DnsCandidate(string name, string ip) { Name = name; Ip = ip; }
    }

    /// <summary>
    /// Outcome of one DnsTester.Test run for one server; the derived properties below drive both
    /// the displayed columns and the ranking.
    /// </summary>
    public class DnsResult
    {
        public string Name;
        public string Ip;
        public bool IsCurrent;
        public double HotAvg;      // 热门域名平均延迟，9999=不可用
        public double ColdAvg;     // 随机域名平均延迟
        /// <summary>
        /// OkCount plus FailCount covers every query sent, which is 24 per test with the current
        /// domain lists and round counts.
        /// </summary>
        public int OkCount;
        public int FailCount;
        /// <summary>
        /// Averages hot and cold latency, but if either side had no successful query the sentinel
        /// 9999 wins: 10 and 30 give 20, while 10 and 9999 give 9999. Callers test &gt;= 9998 to
        /// catch the sentinel.
        /// </summary>
        public double Combined { get { return (HotAvg >= 9998 || ColdAvg >= 9998) ? 9999 : (HotAvg + ColdAvg) / 2.0; } }
        /// <summary>
        /// Each failed query adds a 30 ms penalty to the ranking key, so a Combined of 20 with 2
        /// failures sorts as 80 and falls behind a server at 50 with no failures.
        /// </summary>
        public double SortKey { get { return Combined + FailCount * 30.0; } }
        /// <summary>
        /// Integer percentage truncated toward zero: 23 ok and 1 failed gives 2300 / 24 = 95%, and
        /// a result with no queries shows a dash.
        /// </summary>
        public string Rate { get { int t = OkCount + FailCount; return t == 0 ? "-" : (OkCount * 100 / t) + "%"; } }
    }

    // ------------------------------------------------------------
    //  网卡与 DNS 管理（WMI）
    // ------------------------------------------------------------
    public static class NetHelper
    {
        // 列出已启用 IP 的网卡
        public static List<AdapterInfo> GetAdapters()
        {
            List<AdapterInfo> list = new List<AdapterInfo>();
            // Only adapters with IP enabled are returned; each property read tolerates a missing
            // value, so an adapter with partial data still appears.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
            using (ManagementObjectCollection objs = s.Get())
            {
                // Each object is disposed in the finally block even when reading a property
                // throws, but such a throw still propagates out of GetAdapters.
                foreach (ManagementObject o in objs)
                {
                    try
                    {
                        AdapterInfo a = new AdapterInfo();
                        a.SettingId = o["SettingID"] as string;
                        a.Description = o["Description"] as string;
                        // An empty description instead of null, because it is concatenated into
                        // status and dialog text.
                        if (a.Description == null) a.Description = "";
                        string[] dns = o["DNSServerSearchOrder"] as string[];
                        // Keeps the adapter's server order and drops empty entries.
                        if (dns != null) foreach (string d in dns) if (!string.IsNullOrEmpty(d)) a.DnsServers.Add(d);
                        string[] gw = o["DefaultIPGateway"] as string[];
                        a.HasGateway = (gw != null && gw.Length > 0);
                        list.Add(a);
                    }
                    finally { o.Dispose(); }
                }
            }
            return list;
        }

        // 优先选带默认网关的网卡，否则取第一张
        public static AdapterInfo GetActiveAdapter()
        {
            // Picks the first adapter that has a default gateway, falls back to the first adapter
            // listed, and returns null when there are none.
            List<AdapterInfo> all = GetAdapters();
            foreach (AdapterInfo a in all) if (a.HasGateway) return a;
            return all.Count > 0 ? all[0] : null;
        }

        private static ManagementObject GetConfigObject(AdapterInfo adapter)
        {
            ManagementObject found = null;
            // Backslashes are doubled first and single quotes escaped afterwards, so the SettingID
            // can sit inside a quoted WQL literal; reversing the order would double the backslash
            // added before each quote.
            string settingId = (adapter.SettingId ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + settingId + "'"))
            using (ManagementObjectCollection objs = s.Get())
            {
                // Only the first match is kept.
                foreach (ManagementObject o in objs) { found = o; break; }
            }
            // Thrown when no configuration matches the stored SettingID any more; ApplyDns and
            // ResetDns let it reach the callers' error dialogs.
            if (found == null) throw new Exception("未找到对应的网卡配置对象");
            return found;
        }

        public static void ApplyDns(AdapterInfo adapter, string[] servers)
        {
            ManagementObject o = GetConfigObject(adapter);
            try
            {
                // SetDNSServerSearchOrder sets this adapter's server list, in the given order.
                object result = o.InvokeMethod("SetDNSServerSearchOrder", new object[] { servers });
                // The WMI method returns a numeric status: 0 counts as success, and any other
                // value is raised with the code in the message, which the form shows.
                uint code = Convert.ToUInt32(result);
                if (code != 0) throw new Exception("SetDNSServerSearchOrder 返回错误码 " + code);
            }
            finally { o.Dispose(); }
        }

        public static void ResetDns(AdapterInfo adapter)
        {
            ManagementObject o = GetConfigObject(adapter);
            try
            {
                // Passes a null list in place of addresses; the call and the status check
                // otherwise match ApplyDns.
                object result = o.InvokeMethod("SetDNSServerSearchOrder", new object[] { null });
                uint code = Convert.ToUInt32(result);
                if (code != 0) throw new Exception("SetDNSServerSearchOrder 返回错误码 " + code);
            }
            finally { o.Dispose(); }
        }

        /// <summary>
        /// Runs ipconfig /flushdns without a console window and waits at most 5 seconds. Every
        /// failure is swallowed, so a failed flush never turns a completed DNS change into an
        /// error.
        /// </summary>
        public static void FlushDns()
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                }))
                    if (p != null) p.WaitForExit(5000);
            }
            catch { }
        }

        /// <summary>
        /// Snapshot of one adapter's configuration taken by GetAdapters; it is not updated
        /// afterwards, so the form calls RefreshAdapter to see changes.
        /// </summary>
        public class AdapterInfo
        {
            public string SettingId;
            public string Description;
            public bool HasGateway;
            /// <summary>
            /// Initialised here so it is never null, even when the adapter reports no servers.
            /// </summary>
            public List<string> DnsServers = new List<string>();
        }
    }

    // ------------------------------------------------------------
    //  DNS 测速（原生 UDP 直查，不受缓存影响）
    // ------------------------------------------------------------
    public static class DnsTester
    {
        // 热门域名 - 有缓存时命中返回极快
        static readonly string[] HotDomains = { "www.baidu.com", "www.qq.com", "www.taobao.com", "www.bilibili.com", "www.jd.com", "www.zhihu.com" };
        // 主域名 - 随机子域名消除缓存
        static readonly string[] ColdZones = { "baidu.com", "qq.com", "taobao.com", "bilibili.com", "jd.com", "163.com" };

        /// <summary>
        /// Per-query receive timeout. A timed-out query counts as a failure, and its elapsed time
        /// is not averaged.
        /// </summary>
        public const int TimeoutMs = 1000;
        // Set by /server:ADDR; when set, every query goes there instead of the candidate's address.
        public static string Server;
        /// <summary>
        /// Shared counter for query IDs, incremented with Interlocked.
        /// </summary>
        private static int _seq;

        /// <summary>
        /// Runs 12 hot queries (6 domains, 2 rounds) and then 12 cold ones, one after another
        /// against one server. Only successful latencies are averaged. progress receives the
        /// percent of the 24 queries done, e.g. 6 * 100 / 24 = 25 after the sixth.
        /// </summary>
        public static DnsResult Test(DnsCandidate c, Action<int, string> progress)
        {
            DnsResult r = new DnsResult { Name = c.Name, Ip = c.Ip, IsCurrent = c.IsCurrent };
            int hotRounds = 2, coldRounds = 2;
            int total = HotDomains.Length * hotRounds + ColdZones.Length * coldRounds;
            int done = 0;
            List<double> hotLat = new List<double>(), coldLat = new List<double>();

            for (int round = 0; round < hotRounds; round++)
            {
                foreach (string domain in HotDomains)
                {
                    bool ok;
                    double ms = Query(c.Ip, domain, true, out ok);
                    if (ok) { hotLat.Add(ms); r.OkCount++; } else r.FailCount++;
                    done++;
                    if (progress != null) progress(done * 100 / total, domain);
                }
            }
            for (int round = 0; round < coldRounds; round++)
            {
                foreach (string zone in ColdZones)
                {
                    // "x" plus the first 8 hex characters of a new GUID gives a fresh subdomain on
                    // each query, so the server is unlikely to answer from its cache.
                    string sub = "x" + Guid.NewGuid().ToString("N").Substring(0, 8) + "." + zone;
                    bool ok;
                    // requireAnswer is false because such random names usually do not exist, so
                    // any well-formed reply counts as success, including one reporting that the
                    // name was not found.
                    double ms = Query(c.Ip, sub, false, out ok);
                    if (ok) { coldLat.Add(ms); r.OkCount++; } else r.FailCount++;
                    done++;
                    if (progress != null) progress(done * 100 / total, "随机子域名");
                }
            }
            // A side with no successful query gets the 9999 sentinel, which makes Combined 9999 as
            // well.
            r.HotAvg = hotLat.Count > 0 ? hotLat.Average() : 9999;
            r.ColdAvg = coldLat.Count > 0 ? coldLat.Average() : 9999;
            return r;
        }

        /// <summary>
        /// Sends one A query over a new IPv4 UDP socket to port 53 and times it from before the
        /// socket is created until a reply arrives or the attempt fails. The elapsed time is
        /// returned in every case, and ok says whether the reply passed the checks below.
        /// </summary>
        private static double Query(string server, string name, bool requireAnswer, out bool ok)
        {
            ok = false;
            // Masked to the 16-bit DNS ID field, so a counter value of 65537 yields 1.
            int id = Interlocked.Increment(ref _seq) & 0xFFFF;
            byte[] pkt = BuildQuery(id, name);
            byte[] resp = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (UdpClient c = new UdpClient(AddressFamily.InterNetwork))
                {
                    c.Client.ReceiveTimeout = TimeoutMs;
                    // A non-empty Server (from /server:) replaces the candidate's address for
                    // every query.
                    c.Send(pkt, pkt.Length, string.IsNullOrEmpty(Server) ? server : Server, 53);
                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    // Blocks for up to TimeoutMs; a timeout or socket error throws, and the catch
                    // below leaves resp null.
                    resp = c.Receive(ref ep);
                }
            }
            catch { resp = null; }
            sw.Stop();

            // A reply shorter than the 12-byte header is a failure.
            if (resp == null || resp.Length < 12) return sw.Elapsed.TotalMilliseconds;
            // The reply must carry the same ID bytes as the query.
            if (resp[0] != pkt[0] || resp[1] != pkt[1]) return sw.Elapsed.TotalMilliseconds;
            int flags = (resp[2] << 8) | resp[3];
            // 0x8000 is the QR bit, so the packet must be marked as a response.
            if ((flags & 0x8000) == 0) return sw.Elapsed.TotalMilliseconds;
            if (!requireAnswer) { ok = true; return sw.Elapsed.TotalMilliseconds; }
            // The hot check needs rcode 0 (the low 4 flag bits) and an answer count from bytes 6
            // and 7 above zero.
            int rcode = flags & 0x000F;
            int ancount = (resp[6] << 8) | resp[7];
            if (rcode == 0 && ancount > 0) ok = true;
            return sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Builds a standard query: a 12-byte header (ID, RD set, one question) followed by the
        /// name as length-prefixed labels and a zero terminator, then type A and class IN.
        /// "a.bc.def" becomes 1 a, 2 bc, 3 def, 0.
        /// </summary>
        private static byte[] BuildQuery(int id, string domain)
        {
            List<byte> bytes = new List<byte>(40);
            bytes.Add((byte)(id >> 8)); bytes.Add((byte)(id & 0xFF));
            bytes.Add(0x01); bytes.Add(0x00); // RD
            bytes.Add(0x00); bytes.Add(0x01); // QDCOUNT
            // ANCOUNT, NSCOUNT and ARCOUNT are all zero in a query.
            bytes.Add(0); bytes.Add(0);
            bytes.Add(0); bytes.Add(0);
            bytes.Add(0); bytes.Add(0);
            foreach (string label in domain.Split('.'))
            {
                byte[] lb = Encoding.ASCII.GetBytes(label);
                // One length byte per label.
                bytes.Add((byte)lb.Length);
                bytes.AddRange(lb);
            }
            bytes.Add(0);
            bytes.Add(0); bytes.Add(0x01); // TYPE A
            bytes.Add(0); bytes.Add(0x01); // CLASS IN
            return bytes.ToArray();
        }
    }

    // ------------------------------------------------------------
    //  主窗体
    // ------------------------------------------------------------
    public class MainForm : Form
    {
        private ListView lv;
        private Button btnTest, btnApply, btnReset, btnExit;
        private LinkLabel linkBlog;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;

        /// <summary>
        /// Background test thread; OnTest refuses to start another while this one is alive.
        /// </summary>
        private Thread worker;
        /// <summary>
        /// Kept in the order of the rows OnTest creates, because RunTests writes cells by this
        /// index.
        /// </summary>
        private List<DnsCandidate> candidates;
        /// <summary>
        /// Filled by the worker thread, then read by FinishTest and OnApply.
        /// </summary>
        private List<DnsResult> results;
        /// <summary>
        /// Result of the latest RefreshAdapter; it is both the target of apply and reset and the
        /// source of the "current" candidates.
        /// </summary>
        private NetHelper.AdapterInfo adapter;

        public MainForm()
        {
            Text = "DNS 优选工具 v1.0.0 · dnstools.example";
            ClientSize = new Size(1050, 620);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // With /offscreen the window is placed far outside the visible desktop instead of
            // centred.
            if (Program.Offscreen)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-32000, -32000);
            }
            Font = new Font("Microsoft YaHei", 9F);

            Label info = new Label();
            info.Text = "实测对比主流公共 DNS（热门域名 + 随机域名双维度），一键把最优 DNS 设为本机网卡 DNS。支持 Win7 ~ Win11";
            info.Location = new Point(12, 12);
            info.AutoSize = true;
            Controls.Add(info);

            lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.Location = new Point(12, 44);
            lv.Size = new Size(1026, 470);
            lv.Columns.Add("服务器", 220);
            lv.Columns.Add("IP", 180);
            lv.Columns.Add("热门域名", 160);
            lv.Columns.Add("随机域名", 160);
            lv.Columns.Add("综合得分", 100);
            lv.Columns.Add("成功率", 90);
            lv.Columns.Add("状态", 116);
            Controls.Add(lv);

            btnTest = MakeButton("开始优选", new Point(12, 530), 120);
            btnTest.Click += OnTest;
            Controls.Add(btnTest);

            btnApply = MakeButton("一键应用最优DNS", new Point(145, 530), 180);
            btnApply.Enabled = false;
            btnApply.Click += OnApply;
            Controls.Add(btnApply);

            btnReset = MakeButton("恢复自动获取", new Point(340, 530), 140);
            btnReset.Click += OnReset;
            Controls.Add(btnReset);

            btnExit = MakeButton("退出", new Point(954, 530), 84);
            btnExit.Click += OnExit;
            Controls.Add(btnExit);

            if (Program.Offscreen)
            {
                // Under /offscreen the buttons also use the flat style.
                btnTest.FlatStyle = FlatStyle.Flat;
                btnApply.FlatStyle = FlatStyle.Flat;
                btnReset.FlatStyle = FlatStyle.Flat;
                btnExit.FlatStyle = FlatStyle.Flat;
            }

            linkBlog = new LinkLabel();
            linkBlog.Text = "www.dnstools.example";
            linkBlog.AutoSize = true;
            linkBlog.Location = new Point(520, 538);
            linkBlog.LinkArea = new LinkArea(0, linkBlog.Text.Length);
            linkBlog.LinkClicked += OnLink;
            Controls.Add(linkBlog);

            statusStrip = new StatusStrip();
            lblStatus = new ToolStripStatusLabel("初始化...");
            statusStrip.Items.Add(lblStatus);
            statusStrip.SizingGrip = false;
            Controls.Add(statusStrip);

            // Adapter detection and the optional auto test wait for Load, not the constructor.
            Load += OnLoad;
        }

        /// <summary>
        /// Buttons get the given position and width and a fixed height of 38.
        /// </summary>
        private Button MakeButton(string text, Point pos, int width)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = pos;
            b.Size = new Size(width, 38);
            return b;
        }

        private void OnLoad(object sender, EventArgs e)
        {
            RefreshAdapter();
            // /autotest calls the test handler directly with a null sender.
            if (Program.AutoTest) OnTest(null, EventArgs.Empty);
        }

        private void RefreshAdapter()
        {
            // A null adapter is stored as well, which leaves apply and reset with no target until
            // a later refresh finds one.
            adapter = NetHelper.GetActiveAdapter();
            if (adapter == null)
            {
                lblStatus.Text = "未检测到活动网卡！";
                return;
            }
            // An empty server list is shown as automatic assignment.
            string cur = adapter.DnsServers.Count > 0 ? string.Join(", ", adapter.DnsServers.ToArray()) : "自动获取";
            lblStatus.Text = "网卡：" + adapter.Description + "    当前DNS：" + cur;
        }

        /// <summary>
        /// The adapter's IPv4 servers come first and are marked as current, followed by the fixed
        /// public list. Duplicates are dropped through seen, so if the adapter already uses one of
        /// the public addresses, that address appears once, as current, and is never recommended.
        /// </summary>
        private List<DnsCandidate> BuildCandidates()
        {
            List<DnsCandidate> list = new List<DnsCandidate>();
            List<string> seen = new List<string>();
            if (adapter != null)
            {
                foreach (string d in adapter.DnsServers)
                {
                    // IPv6 addresses are skipped because Query opens only an IPv4 socket.
                    if (string.IsNullOrEmpty(d) || d.IndexOf(':') >= 0) continue; // 跳过 IPv6
                    if (seen.Contains(d)) continue;
                    DnsCandidate cand = new DnsCandidate("当前DNS", d);
                    cand.IsCurrent = true;
                    list.Add(cand);
                    seen.Add(d);
                }
            }
            AddCandidate(list, seen, "阿里DNS", "223.5.5.5");
            AddCandidate(list, seen, "腾讯DNSPod", "119.29.29.29");
            AddCandidate(list, seen, "114DNS", "114.114.114.114");
            AddCandidate(list, seen, "字节火山DNS", "180.184.1.1");
            AddCandidate(list, seen, "OneDNS", "117.50.10.10");
            AddCandidate(list, seen, "百度DNS", "180.76.76.76");
            AddCandidate(list, seen, "CNNIC", "1.2.4.8");
            AddCandidate(list, seen, "Google", "8.8.8.8");
            AddCandidate(list, seen, "Cloudflare", "1.1.1.1");
            return list;
        }

        private static void AddCandidate(List<DnsCandidate> list, List<string> seen, string name, string ip)
        {
            // Any address already listed, whether current or public, is not added again.
            if (seen.Contains(ip)) return;
            list.Add(new DnsCandidate(name, ip));
            seen.Add(ip);
        }

        // ---------------- 开始测试 ----------------
        private void OnTest(object sender, EventArgs e)
        {
            // Ignores the request while a test is still running.
            if (worker != null && worker.IsAlive) return;
            // Re-reads the adapter so the current servers reflect any change since the last test.
            RefreshAdapter();
            if (adapter == null)
            {
                MessageBox.Show(this, "未检测到活动网卡，无法测试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            candidates = BuildCandidates();
            results = new List<DnsResult>();

            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (DnsCandidate c in candidates)
            {
                ListViewItem item = new ListViewItem(c.Name + (c.IsCurrent ? "（当前）" : ""));
                // Six empty subitems create columns 1 to 6; the IP column stays blank until
                // FinishTest rebuilds the list.
                for (int i = 0; i < 6; i++) item.SubItems.Add("");
                item.SubItems[6].Text = "等待";
                lv.Items.Add(item);
            }
            lv.EndUpdate();

            btnTest.Enabled = false;
            btnApply.Enabled = false;
            SetStatus("开始测试，共 " + candidates.Count + " 个 DNS，约需半分钟，请稍候...");

            // A background thread keeps the UI responsive and does not stop the process from
            // exiting mid-test.
            worker = new Thread(RunTests);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Runs on the worker thread; idx follows candidate order, which matches the rows created
        /// by OnTest.
        /// </summary>
        private void RunTests()
        {
            try
            {
                int idx = 0;
                foreach (DnsCandidate c in candidates)
                {
                    SetStatus("正在测试 " + c.Name + "（" + c.Ip + "）...");
                    SetRowText(idx, 6, "测试中");

                    // The callback runs on the worker thread; SetStatus marshals the text to the
                    // UI thread.
                    DnsResult r = DnsTester.Test(c, delegate (int pct, string info)
                    {
                        SetStatus("正在测试 " + c.Name + "（" + c.Ip + "）：" + info + "  " + pct + "%");
                    });
                    results.Add(r);

                    SetRowText(idx, 2, r.HotAvg >= 9998 ? "-" : r.HotAvg.ToString("0.0"));
                    SetRowText(idx, 3, r.ColdAvg >= 9998 ? "-" : r.ColdAvg.ToString("0.0"));
                    SetRowText(idx, 4, r.Combined >= 9998 ? "-" : r.Combined.ToString("0.0"));
                    SetRowText(idx, 5, r.Rate);
                    SetRowText(idx, 6, r.FailCount == 0 ? "正常" : (r.FailCount + " 失败"));
                    idx++;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining candidates, but FinishTest below still shows
                // whatever results were collected.
                SetStatus("测试出错：" + ex.Message);
            }
            FinishTest();
        }

        private void FinishTest()
        {
            try
            {
                if (IsDisposed) return;
                // When called from the worker, re-enters itself on the UI thread; Invoke blocks
                // the worker until that call finishes.
                if (InvokeRequired)
                {
                    MethodInvoker mi = delegate { FinishTest(); };
                    Invoke(mi);
                    return;
                }
                lv.BeginUpdate();
                // Rebuilds the list in sorted order, so row positions no longer match candidate
                // order.
                lv.Items.Clear();
                if (results != null && results.Count > 0)
                {
                    int fastPublic = 0;
                    // Counts public servers whose hot average is under 3 ms; three or more trigger
                    // the hint appended at the end.
                    foreach (DnsResult r in results) if (!r.IsCurrent && r.HotAvg < 3) fastPublic++;

                    // OrderBy is stable, so candidates with equal SortKey keep their original
                    // order.
                    List<DnsResult> sorted = results.OrderBy(delegate (DnsResult x) { return x.SortKey; }).ToList();
                    int recommended = 0;
                    foreach (DnsResult r in sorted)
                    {
                        ListViewItem item = new ListViewItem(r.Name + (r.IsCurrent ? "（当前）" : ""));
                        item.SubItems.Add(r.Ip);
                        item.SubItems.Add(r.HotAvg >= 9998 ? "-" : r.HotAvg.ToString("0.0"));
                        item.SubItems.Add(r.ColdAvg >= 9998 ? "-" : r.ColdAvg.ToString("0.0"));
                        item.SubItems.Add(r.Combined >= 9998 ? "-" : r.Combined.ToString("0.0"));
                        item.SubItems.Add(r.Rate);
                        string st = r.FailCount == 0 ? "正常" : (r.FailCount + " 失败");
                        // The first two non-current rows with replies become primary and backup.
                        // The current DNS and unavailable servers are never recommended.
                        if (!r.IsCurrent && r.Combined < 9998 && recommended < 2)
                        {
                            item.ForeColor = Color.FromArgb(0, 128, 0);
                            st = (recommended == 0) ? "推荐主" : "推荐备";
                            recommended++;
                        }
                        item.SubItems.Add(st);
                        lv.Items.Add(item);
                    }
                    string msg;
                    if (recommended > 0)
                        msg = "测试完成。绿色两行为推荐设置。";
                    else
                        msg = "测试完成，但没有可推荐的公共 DNS。";
                    if (fastPublic >= 3) msg += "提示：疑似存在DNS透明代理，测速结果趋同仅供参考。";
                    else if (recommended > 0) msg += "点击「一键应用最优DNS」即可生效。";
                    SetStatus(msg);

                    // Apply is enabled only when at least one row was recommended; the test button
                    // is re-enabled in every case.
                    if (recommended > 0) btnApply.Enabled = true;
                }
                lv.EndUpdate();
                btnTest.Enabled = true;
            }
            catch { }
        }

        // ---------------- 应用最优DNS ----------------
        private void OnApply(object sender, EventArgs e)
        {
            // Needs results from a finished test.
            if (results == null || results.Count == 0) return;
            if (adapter == null)
            {
                MessageBox.Show(this, "未检测到活动网卡。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Repeats FinishTest's ordering and filters on the same results, so the servers
            // applied are the same ones shown in green.
            List<DnsResult> sorted = results.OrderBy(delegate (DnsResult x) { return x.SortKey; }).ToList();
            List<DnsResult> pick = new List<DnsResult>();
            foreach (DnsResult r in sorted)
            {
                if (r.IsCurrent || r.Combined >= 9998) continue;
                pick.Add(r);
                if (pick.Count >= 2) break;
            }
            if (pick.Count == 0)
            {
                MessageBox.Show(this, "没有可用的推荐结果。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string tip = "即将把本机网卡 DNS 设置为：\n\n";
            tip += "  主DNS：" + pick[0].Name + "（" + pick[0].Ip + "）\n";
            if (pick.Count > 1) tip += "  备DNS：" + pick[1].Name + "（" + pick[1].Ip + "）\n";
            tip += "\n目标网卡：" + adapter.Description;
            tip += "\n\n仅设置 IPv4 DNS，随时可点「恢复自动获取」还原。确定继续吗？";

            DialogResult dr = MessageBox.Show(this, tip, "确认设置", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Nothing changes unless the user confirms the dialog.
            if (dr != DialogResult.OK) return;

            try
            {
                List<string> servers = new List<string>();
                servers.Add(pick[0].Ip);
                if (pick.Count > 1) servers.Add(pick[1].Ip);

                // Writes one or two IPv4 servers in rank order, then flushes the cache;
                // RefreshAdapter afterwards shows the new list in the status bar.
                NetHelper.ApplyDns(adapter, servers.ToArray());
                NetHelper.FlushDns();

                string result = "已设置 DNS：主 " + pick[0].Ip;
                if (pick.Count > 1) result += "，备 " + pick[1].Ip;
                lblStatus.Text = result;
                MessageBox.Show(this, result + "\n\n设置完成，立即生效。\n如需还原，请点「恢复自动获取」。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshAdapter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "设置失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- 恢复自动获取 ----------------
        private void OnReset(object sender, EventArgs e)
        {
            // Does nothing when no adapter was detected at the last refresh.
            if (adapter == null) return;
            DialogResult dr = MessageBox.Show(this, "即将把网卡 DNS 恢复为自动获取（DHCP/路由器下发）。\n\n目标网卡：" + adapter.Description + "\n\n确定继续吗？", "确认恢复", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (dr != DialogResult.OK) return;
            try
            {
                NetHelper.ResetDns(adapter);
                NetHelper.FlushDns();
                lblStatus.Text = "DNS 已恢复为自动获取。";
                MessageBox.Show(this, "DNS 已恢复为自动获取。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshAdapter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "恢复失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnExit(object sender, EventArgs e) { Close(); }

        private void OnLink(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the address through the shell, and any failure is ignored.
            try { Process.Start("https://www.dnstools.example/"); } catch { }
        }

        /// <summary>
        /// Can be called from any thread; it marshals to the UI thread, does nothing once the form
        /// is disposed, and swallows exceptions.
        /// </summary>
        private void SetStatus(string text)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired)
                {
                    MethodInvoker mi = delegate { SetStatus(text); };
                    Invoke(mi);
                    return;
                }
                lblStatus.Text = text;
            }
            catch { }
        }

        private void SetRowText(int row, int col, string text)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired)
                {
                    MethodInvoker mi = delegate { SetRowText(row, col, text); };
                    Invoke(mi);
                    return;
                }
                // Out-of-range rows and columns are ignored; the list has 7 columns.
                if (row < 0 || row >= lv.Items.Count) return;
                if (col < 0 || col >= 7) return;
                lv.Items[row].SubItems[col].Text = text;
            }
            catch { }
        }
    }

    /// <summary>
    /// /autotest starts a test as soon as the form loads. /offscreen hides the window position.
    /// /server:ADDR sends every DNS query to ADDR instead of each candidate's address.
    /// All switches are matched case-insensitively.
    /// </summary>
    static class Program
    {
        public static bool AutoTest;
        public static bool Offscreen;

        /// <summary>
        /// Windows Forms needs the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args != null)
                foreach (string a in args)
                {
                    // The third argument true makes the comparison ignore case.
                    if (string.Compare(a, "/autotest", true) == 0) AutoTest = true;
                    if (string.Compare(a, "/offscreen", true) == 0) Offscreen = true;
                    // Substring(8) drops the 8-character "/server:" prefix. An empty value leaves
                    // Server empty, so each candidate's own address is used, and a repeated switch
                    // overwrites the earlier value.
                    if (a.StartsWith("/server:", StringComparison.OrdinalIgnoreCase)) DnsTester.Server = a.Substring(8);
                }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes.
            Application.Run(new MainForm());
        }
    }
}
