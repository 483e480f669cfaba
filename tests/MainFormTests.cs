/*
 * Drives the real program end to end. Each test starts its entry point on its own STA thread and
 * waits for the main window to finish loading. It then reads and clicks the window's controls
 * through blocking calls onto that UI thread, and closes the window with 退出. Results can also be
 * injected through reflection into the private results field and FinishTest, so that ranking and
 * the apply flow are checked with chosen figures. Static state on Program and DnsTester is reset
 * after each run so that the next test starts clean.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DnsOptimizer;
using Xunit;

namespace DnsOptimizer.Tests
{
    // Runs the program's own Main on a UI thread and drives its window. Needs an X display
    // (xvfb-run) and dnsmasq with stubs/dnsmasq.conf on 127.0.0.1:53.
    public class MainFormTests
    {
        /// <summary>
        /// Invoking the assembly's EntryPoint runs Main with the given switches. The thread is STA
        /// because Windows Forms needs that for its message loop and dialogs. If the window never
        /// opens, form stays null and no 退出 click is attempted.
        /// </summary>
        private static void RunProgram(string[] args, Action<MainForm> body)
        {
            Thread ui = new Thread(delegate () { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            MainForm form = null;
            try
            {
                Until(delegate { return Application.OpenForms.Count > 0; });
                form = (MainForm)Application.OpenForms[0];
                // Load has run once the status bar no longer reads its first text.
                Until(delegate { string st = null; On(form, delegate { st = Status(form); }); return st != "初始化..."; });
                body(form);
            }
            finally
            {
                // Clicking 退出 should end Main, and the Join below then checks that the UI thread
                // really finished within 10 seconds.
                if (form != null) On(form, delegate { Find<Button>(form, "退出").PerformClick(); });
                Assert.True(ui.Join(10000), "退出 did not close the program");
                // These statics outlive the window, so leaving them set would carry one test's
                // switches into the next.
                Program.AutoTest = false;
                Program.Offscreen = false;
                DnsTester.Server = null;
            }
        }

        /// <summary>
        /// Polls every 50 ms, at most 600 times, so a condition gets about 30 seconds before a
        /// TimeoutException fails the test.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (int i = 0; i < 600; i++) { if (done()) return; Thread.Sleep(50); }
            throw new TimeoutException();
        }

        /// <summary>
        /// Invoke blocks until the action has run on the thread that owns the form, so values
        /// captured inside it are ready when it returns.
        /// </summary>
        private static void On(Control form, MethodInvoker action) { form.Invoke(action); }

        /// <summary>
        /// Looks only at the form's direct children, not at controls nested in containers, and
        /// matches on exact text.
        /// </summary>
        private static T Find<T>(Control form, string text) where T : Control
        {
            foreach (Control c in form.Controls) if (c is T && c.Text == text) return (T)c;
            throw new Exception("no control " + text);
        }

        /// <summary>
        /// Returns the first item of the first StatusStrip, or null when the form has none.
        /// </summary>
        private static string Status(Control form)
        {
            foreach (Control c in form.Controls) if (c is StatusStrip) return ((StatusStrip)c).Items[0].Text;
            return null;
        }

        [Fact]
        public void StartShowsAdapterThenLinkAndExit()
        {
            // The switches are in upper case here and in lower case in the other tests, so both
            // spellings are exercised.
            RunProgram(new[] { "/OFFSCREEN", "/Server:127.0.0.1" }, delegate (MainForm form)
            {
                On(form, delegate
                {
                    // -32000, -32000 is where /OFFSCREEN is expected to place the window, out of
                    // view on the display.
                    Assert.Equal(new Point(-32000, -32000), form.Location);
                    Assert.Equal("网卡：Loopback Ethernet Adapter    当前DNS：127.0.0.1, ::1", Status(form));
                    Assert.Equal("127.0.0.1", DnsTester.Server);
                    // A browser that cannot be launched leaves the window as it was.
                    LinkLabel link = Find<LinkLabel>(form, "www.dnstools.example");
                    // OnLinkClicked is protected, so reflection raises the click as a user would,
                    // through the link's first Link.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    Assert.True(form.Visible);
                });
            });
        }

        [Fact]
        public void TestRanksAllCandidates()
        {
            RunProgram(new[] { "/offscreen", "/server:127.0.0.1" }, delegate (MainForm form)
            {
                Button test = null;
                On(form, delegate { test = Find<Button>(form, "开始优选"); test.PerformClick(); });
                // The test runs off the UI thread, and the start button is enabled again when it
                // ends; that is the signal to read the list.
                Until(delegate { bool enabled = false; On(form, delegate { enabled = test.Enabled; }); return enabled; });
                On(form, delegate
                {
                    ListView lv = null;
                    foreach (Control c in form.Controls) if (c is ListView) lv = (ListView)c;
                    Assert.Equal(10, lv.Items.Count);
                    double last = 0;
                    int green = 0;
                    // Walks the rows in display order. Column 4 must never decrease and column 5
                    // is the rate. In column 6 the current DNS row reads 正常, and the first two
                    // other rows must be 推荐主 then 推荐备, shown in green.
                    foreach (ListViewItem item in lv.Items)
                    {
                        Assert.Equal("100%", item.SubItems[5].Text);
                        double combined = double.Parse(item.SubItems[4].Text);
                        Assert.True(combined >= last, "rows are not ranked");
                        last = combined;
                        string st = item.SubItems[6].Text;
                        if (item.Text.EndsWith("（当前）")) Assert.Equal("正常", st);
                        else if (green < 2)
                        {
                            Assert.Equal(green == 0 ? "推荐主" : "推荐备", st);
                            Assert.Equal(Color.FromArgb(0, 128, 0), item.ForeColor);
                            green++;
                        }
                    }
                    // Exactly two recommendations are expected, and the apply button is then
                    // enabled.
                    Assert.Equal(2, green);
                    Assert.True(Find<Button>(form, "一键应用最优DNS").Enabled);
                    Assert.StartsWith("测试完成", Status(form));
                });
            });
        }

        // Ends a run with the given results, as RunTests does, and returns the 状态 column.
        private static List<string> Finish(MainForm form, params DnsResult[] results)
        {
            List<string> states = new List<string>();
            On(form, delegate
            {
                // results and FinishTest are private, so reflection sets the list and ends the run
                // without any network query.
                typeof(MainForm).GetField("results", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new List<DnsResult>(results));
                typeof(MainForm).GetMethod("FinishTest", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                foreach (Control c in form.Controls) if (c is ListView) foreach (ListViewItem item in ((ListView)c).Items) states.Add(item.SubItems[6].Text);
            });
            return states;
        }

        // Answers the message box with this caption once it opens.
        private static void Answer(MainForm form, string caption)
        {
            // Each poll searches all open forms by caption on the UI thread. Setting DialogResult
            // closes the modal box and returns OK to the code that showed it.
            Form box = null;
            Until(delegate { On(form, delegate { foreach (Form f in Application.OpenForms) if (f.Text == caption) box = f; }); return box != null; });
            On(form, delegate { box.DialogResult = DialogResult.OK; });
        }

        [Fact]
        public void UnreachableServersAreNeitherRecommendedNorApplied()
        {
            RunProgram(new[] { "/offscreen", "/server:127.0.0.1" }, delegate (MainForm form)
            {
                // What DnsTester returns for a resolver that never answers.
                DnsResult silent = new DnsResult { Name = "silent", Ip = "127.0.0.4", HotAvg = 9999, ColdAvg = 9999, FailCount = 24 };
                // Here only current and silent are given. silent fails all 24 queries and shows 24
                // 失败, so with only the current DNS left, nothing is recommended.
                DnsResult current = new DnsResult { Name = "当前DNS", Ip = "127.0.0.1", IsCurrent = true, HotAvg = 1, ColdAvg = 1, OkCount = 24 };
                Assert.Equal(new[] { "正常", "24 失败" }, Finish(form, current, silent).ToArray());
                Button apply = null;
                On(form, delegate
                {
                    apply = Find<Button>(form, "一键应用最优DNS");
                    // With nothing recommended, the apply button stays disabled and the status
                    // line says so.
                    Assert.False(apply.Enabled);
                    Assert.Equal("测试完成，但没有可推荐的公共 DNS。", Status(form));
                });

                // reached is passed after silent but is ranked first and recommended alone, while
                // silent stays marked as failed.
                DnsResult reached = new DnsResult { Name = "reached", Ip = "127.0.0.3", HotAvg = 1, ColdAvg = 1, OkCount = 24 };
                Assert.Equal(new[] { "推荐主", "24 失败" }, Finish(form, silent, reached).ToArray());
                // Restores adapters.txt afterwards, because applying writes the new DNS into it.
                using (new AdapterTable())
                {
                    // BeginInvoke queues the click without waiting. The click opens modal boxes,
                    // and a blocking Invoke would not return until they closed, so Answer could
                    // never reach them.
                    form.BeginInvoke((MethodInvoker)delegate { apply.PerformClick(); });
                    // Confirms the change, then dismisses the box that reports it done.
                    Answer(form, "确认设置");
                    Answer(form, "完成");
                    // The adapter is read again once the last box closes.
                    string st = null;
                    Until(delegate { On(form, delegate { st = Status(form); }); return st.StartsWith("网卡："); });
                    Assert.Equal("网卡：Loopback Ethernet Adapter    当前DNS：127.0.0.3", st);
                }
            });
        }
    }
}
