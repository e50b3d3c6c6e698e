/*
 * A dialog that pings one address about once per second and logs each result in colour, showing
 * whether a printer address answers. The address box is prefilled by GetDefaultPrinterIp. The
 * toggle button calls StartPing or StopPing depending on the shared _running flag. StartPing runs
 * the ping loop on a background task, and StopPing cancels that task through _cts and restores the
 * controls. The loop updates controls only through AppendLog and SetStatus, which marshal to the
 * UI thread, and closing the form also calls StopPing.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvaFen.Helpers;

namespace TalvaFen.Forms {
    public class PingTestForm : Form {
        private TextBox txtIp;
        private Button btnToggle, btnClose;
        private RichTextBox rtbLog;
        private Label lblStatus;
        /// <summary>
        /// A new source is created on each start, and its token is what ends that start's loop.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set by StartPing and cleared by StopPing, both on the UI thread, so StopPing does its
        /// work once per start.
        /// </summary>
        private bool _running;

        public PingTestForm() { InitializeComponent(); }

        private void InitializeComponent() {
            Text = "프린터 IP Ping 테스트";
            ClientSize = new Size(440, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font(AppColors.FontFamily, 9f);
            BackColor = AppColors.Background;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var lblTitle = new Label {
                Text = "📡 프린터 IP Ping 테스트",
                Font = new Font(AppColors.FontFamily, 12f, FontStyle.Bold),
                ForeColor = AppColors.TextColor, AutoSize = true,
                Location = new Point(16, 16), BackColor = Color.Transparent
            };
            var lblIpLabel = new Label {
                Text = "대상 IP 주소",
                Font = new Font(AppColors.FontFamily, 9f, FontStyle.Bold),
                ForeColor = AppColors.Muted, AutoSize = true,
                Location = new Point(16, 52), BackColor = Color.Transparent
            };

            string defaultIp = GetDefaultPrinterIp();
            txtIp = new TextBox {
                Location = new Point(16, 72), Size = new Size(220, 28),
                Font = new Font("Courier New", 11f),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, ForeColor = AppColors.TextColor,
                Text = defaultIp
            };

            btnToggle = new Button {
                Text = "▶  시작", Size = new Size(90, 30),
                Location = new Point(244, 71),
                BackColor = AppColors.Success, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnToggle.FlatAppearance.BorderSize = 0;
            btnToggle.Click += BtnToggle_Click;

            lblStatus = new Label {
                Text = "대기 중",
                Font = new Font(AppColors.FontFamily, 9f),
                ForeColor = AppColors.Muted, AutoSize = true,
                Location = new Point(16, 108), BackColor = Color.Transparent
            };

            rtbLog = new RichTextBox {
                Location = new Point(16, 130),
                Size = new Size(408, 240),
                BackColor = AppColors.DarkLog,
                ForeColor = AppColors.LogTextGreen,
                Font = new Font("Courier New", 9.5f),
                ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };

            btnClose = new Button {
                Text = "닫기", Size = new Size(90, 32),
                Location = new Point(334, 378),
                BackColor = AppColors.Surface, ForeColor = AppColors.TextColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 9f),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = AppColors.Border;
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.Click += (s, e) => Close();

            Controls.AddRange(new Control[] {
                lblTitle, lblIpLabel, txtIp, btnToggle, lblStatus, rtbLog, btnClose
            });

            FormClosing += (s, e) => StopPing();
        }

        private static string GetDefaultPrinterIp() {
            try {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (ni.OperationalStatus != OperationalStatus.Up ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    bool hasGw = false;
                    foreach (var gw in props.GatewayAddresses) {
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork) { hasGw = true; break; }
                    }
                    if (!hasGw) continue;
                    foreach (var addr in props.UnicastAddresses) {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address)) {
                            string[] parts = addr.Address.ToString().Split('.');
                            // Keeps the first three octets and replaces the last with 200.
                            if (parts.Length == 4) return $"{parts[0]}.{parts[1]}.{parts[2]}.200";
                        }
                    }
                }
            } catch { }
            return "192.168.0.200";
        }

        private void BtnToggle_Click(object sender, EventArgs e) {
            if (_running) StopPing(); else StartPing();
        }

        private void StartPing() {
            // Only emptiness is checked here; an invalid host makes SendPingAsync throw, and the
            // loop logs that as a send failure.
            string ip = txtIp.Text.Trim();
            if (string.IsNullOrEmpty(ip)) { MessageBox.Show("IP 주소를 입력하세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            _running = true;
            _cts = new CancellationTokenSource();
            txtIp.Enabled = false;
            btnToggle.Text = "■  중지";
            btnToggle.BackColor = AppColors.Danger;
            AppendLog("=== Ping 시작: " + ip + " ===", AppColors.LogRunning);
            lblStatus.Text = "Ping 전송 중 → " + ip;
            lblStatus.ForeColor = AppColors.Accent;

            // Held in a local so the loop keeps watching its own token even after a later start
            // replaces _cts.
            CancellationToken token = _cts.Token;
            Task.Run(async () => {
                while (!token.IsCancellationRequested) {
                    string time = DateTime.Now.ToString("HH:mm:ss");
                    try {
                        using (Ping ping = new Ping()) {
                            // A fresh Ping per round with a 2000 ms timeout, so one round lasts up
                            // to about three seconds with the delay.
                            PingReply reply = await ping.SendPingAsync(ip, 2000);
                            // Drops a reply that arrives after a stop so it is not logged.
                            if (token.IsCancellationRequested) break;
                            if (reply.Status == IPStatus.Success) {
                                AppendLog($"[{time}]  ✔  응답 있음  ({reply.RoundtripTime}ms)", AppColors.LogSuccess);
                                SetStatus("✔ 응답 있음 — " + ip + " 사용 중", AppColors.Success);
                            } else {
                                AppendLog($"[{time}]  ✘  응답 없음  ({reply.Status})", AppColors.LogError);
                                SetStatus("✘ 응답 없음 — IP 사용 가능", AppColors.Muted);
                            }
                        }
                    } catch (Exception ex) {
                        // An exception means no ping was sent, for example to an address that does
                        // not resolve, so it is shown as a failure and not as a free address,
                        // unless it came from a stop.
                        if (!token.IsCancellationRequested) {
                            // The inner exception's message is preferred because it carries the
                            // underlying cause.
                            AppendLog($"[{time}]  ✘  전송 실패  ({(ex.InnerException ?? ex).Message})", AppColors.LogError);
                            SetStatus("✘ 전송 실패 — 주소를 확인하세요", AppColors.Danger);
                        }
                    }
                    // The delay watches the token, so a stop ends the wait at once; the
                    // cancellation exception breaks the loop.
                    try { await Task.Delay(1000, token); } catch { break; }
                }
            }, token);
        }

        private void StopPing() {
            // A stop button click followed by FormClosing reaches here twice; the second call
            // returns.
            if (!_running) return;
            _running = false;
            _cts?.Cancel();
            if (IsDisposed) return;
            Invoke(new Action(() => {
                btnToggle.Text = "▶  시작";
                btnToggle.BackColor = AppColors.Success;
                txtIp.Enabled = true;
                AppendLog("=== Ping 중지 ===", AppColors.LogRunning);
                lblStatus.Text = "대기 중";
                lblStatus.ForeColor = AppColors.Muted;
            }));
        }

        private void AppendLog(string text, Color color) {
            // The loop calls this from a pool thread; Invoke reruns it on the UI thread and blocks
            // the loop until the line is written.
            if (rtbLog.InvokeRequired) { rtbLog.Invoke(new Action(() => AppendLog(text, color))); return; }
            // A zero-length selection at the end makes SelectionColor apply only to the appended
            // text; the colour is then reset.
            rtbLog.SelectionStart = rtbLog.TextLength;
            rtbLog.SelectionLength = 0;
            rtbLog.SelectionColor = color;
            rtbLog.AppendText(text + "\n");
            rtbLog.SelectionColor = rtbLog.ForeColor;
            rtbLog.ScrollToCaret();
        }

        private void SetStatus(string text, Color color) {
            // Same UI-thread marshalling as AppendLog.
            if (lblStatus.InvokeRequired) { lblStatus.Invoke(new Action(() => SetStatus(text, color))); return; }
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }
    }
}
