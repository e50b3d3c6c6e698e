/*
 * Lists the printers whose port appears among the WMI TCP/IP printer ports, lets the user pick
 * one, and runs reachability checks against that printer's host address. The constructor builds
 * the controls, then queries WMI and selects the first card. SelectCard keeps selectedCard and
 * selectedPrinterIp in step, and the start handler reads both. The start handler enlarges the form
 * and runs a ping and four TCP connection attempts one after another, awaiting each on the UI
 * thread. It updates one status label per check and copies the same text into diagLog for the
 * clipboard button. The final conclusion depends only on the ping and port 9100 results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvaFen.Helpers;

namespace TalvaFen.Forms
{
    public class NetworkDiagForm : Form
    {
        private FlowLayoutPanel flowPanel;
        private Button btnStart;
        private Button btnClose;
        private Panel pnlResults;
        private Button btnCopy;
        private Label lblSummary;
        /// <summary>
        /// Set together with selectedPrinterIp by SelectCard and cleared on every reload; the start
        /// handler returns early while either is null.
        /// </summary>
        private Panel selectedCard;
        private string selectedPrinterIp;
        /// <summary>
        /// Maps printer name to host address, only for printers on TCP/IP ports; a second printer
        /// with the same name overwrites the first entry.
        /// </summary>
        private Dictionary<string, string> printerIpMap = new Dictionary<string, string>();
        /// <summary>
        /// Rebuilt on each diagnostic run; the copy button does nothing while it is empty.
        /// </summary>
        private StringBuilder diagLog = new StringBuilder();
        /// <summary>
        /// The compact height hides the results area. The expanded height makes room for pnlResults
        /// (y 260–415) and the summary row (y 418–448) above the buttons moved to y 470.
        /// </summary>
        private readonly int formHeightCompact = 330;
        private readonly int formHeightExpanded = 520;

        public NetworkDiagForm()
        {
            InitializeComponent();
            // Must run after InitializeComponent because it fills flowPanel and may disable
            // btnStart.
            LoadNetworkPrinters();
        }

        private void InitializeComponent()
        {
            Text = "네트워크 진단";
            ClientSize = new Size(460, formHeightCompact);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(AppColors.FontFamily, 9f);
            BackColor = AppColors.Background;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            Label lblTitle = new Label
            {
                Text = "📡 네트워크 진단",
                Font = new Font(AppColors.FontFamily, 12f, FontStyle.Bold),
                ForeColor = AppColors.TextColor,
                AutoSize = true,
                Location = new Point(16, 16)
            };

            flowPanel = new FlowLayoutPanel
            {
                Location = new Point(16, 48),
                Size = new Size(428, 180),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent
            };

            Label lblInfo = new Label
            {
                Text = "* 네트워크 프린터만 표시됩니다 (TCP/IP 포트 사용)",
                Font = new Font(AppColors.FontFamily, 8.5f),
                ForeColor = AppColors.Muted,
                AutoSize = true,
                Location = new Point(16, 232)
            };

            // 결과 패널 (초기 숨김)
            pnlResults = new Panel
            {
                Location = new Point(16, 260),
                Size = new Size(428, 155),
                BackColor = AppColors.SectionBg,
                Visible = false
            };
            pnlResults.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(pen, 0, 0, pnlResults.Width - 1, pnlResults.Height - 1);
            };

            lblSummary = new Label
            {
                Location = new Point(16, 422),
                Size = new Size(310, 20),
                Font = new Font(AppColors.FontFamily, 9f, FontStyle.Bold),
                ForeColor = AppColors.TextColor,
                Visible = false
            };

            btnCopy = new Button
            {
                Text = "클립보드 복사",
                Size = new Size(100, 30),
                Location = new Point(344, 418),
                BackColor = AppColors.Surface,
                ForeColor = AppColors.TextColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 8.5f),
                Cursor = Cursors.Hand,
                Visible = false
            };
            btnCopy.FlatAppearance.BorderColor = AppColors.Border;
            btnCopy.FlatAppearance.BorderSize = 1;
            btnCopy.Click += (s, e) =>
            {
                if (diagLog.Length > 0)
                {
                    Clipboard.SetText(diagLog.ToString());
                    MessageBox.Show("클립보드에 복사되었습니다.", "복사 완료",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            btnStart = new Button
            {
                Text = "진단 시작",
                Size = new Size(100, 35),
                Location = new Point(254, 280),
                BackColor = AppColors.Accent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnStart.FlatAppearance.BorderSize = 0;
            btnStart.Click += BtnStart_Click;

            btnClose = new Button
            {
                Text = "닫기",
                Size = new Size(90, 35),
                Location = new Point(360, 280),
                BackColor = AppColors.Surface,
                ForeColor = AppColors.TextColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 9f),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = AppColors.Border;
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { lblTitle, flowPanel, lblInfo, pnlResults, lblSummary, btnCopy, btnStart, btnClose });
        }

        private void LoadNetworkPrinters()
        {
            // Resets every piece of selection state so a reload cannot leave a card or address
            // from the previous list selected.
            flowPanel.Controls.Clear();
            printerIpMap.Clear();
            selectedCard = null;
            selectedPrinterIp = null;

            try
            {
                // Step 1: Win32_TCPIPPrinterPort에서 IP 매핑 수집
                Dictionary<string, string> portIpMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Port names are keyed case-insensitively so Win32_Printer.PortName matches
                // regardless of case. Ports with an empty name are skipped, so an empty PortName
                // on a printer never matches.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        string portName = mo["Name"]?.ToString() ?? "";
                        string hostAddress = mo["HostAddress"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(portName))
                            portIpMap[portName] = hostAddress;
                    }
                }

                // Step 2: Win32_Printer에서 TCP/IP 포트 사용 프린터만 표시
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, PortName FROM Win32_Printer"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // Printers whose port is missing from portIpMap, such as local or virtual
                    // ports, are skipped by the continue below and get no card.
                    foreach (ManagementObject mo in results)
                    {
                        string name = mo["Name"]?.ToString() ?? "";
                        string portName = mo["PortName"]?.ToString() ?? "";

                        // TCP/IP 포트(Win32_TCPIPPrinterPort에 있는)만 표시
                        if (!portIpMap.ContainsKey(portName)) continue;

                        string ip = portIpMap[portName];
                        printerIpMap[name] = ip;
                        Panel card = CreatePrinterCard(name, ip);
                        flowPanel.Controls.Add(card);
                    }
                }

                // Auto-selecting the first card lets Start work at once; with no cards the button
                // is disabled, since the click handler would return anyway.
                if (flowPanel.Controls.Count > 0)
                    SelectCard((Panel)flowPanel.Controls[0]);
                else
                    btnStart.Enabled = false;
            }
            catch (Exception ex)
            {
                // Cards added before a failure stay visible, but none is selected, so Start
                // returns until the user clicks a card.
                MessageBox.Show("프린터 목록을 불러올 수 없습니다.\n" + ex.Message, "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private Panel CreatePrinterCard(string name, string ip)
        {
            // Tag carries the printer name so SelectCard can look the address up in printerIpMap.
            Panel card = new Panel
            {
                Size = new Size(406, 52),
                BackColor = AppColors.SectionBg,
                Margin = new Padding(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                Tag = name
            };
            card.Paint += (s, e) =>
            {
                // The highlight is derived from selectedCard at paint time, which is why
                // SelectCard invalidates both the old and the new card.
                Color border = (card == selectedCard) ? AppColors.Accent : AppColors.Border;
                int borderWidth = (card == selectedCard) ? 2 : 1;
                using (Pen pen = new Pen(border, borderWidth))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            Label icon = new Label
            {
                Text = "🖨",
                Font = new Font(AppColors.FontFamily, 14f),
                Location = new Point(8, 10),
                Size = new Size(36, 30),
                BackColor = Color.Transparent
            };

            Label lblName = new Label
            {
                Text = name,
                Font = new Font(AppColors.FontFamily, 10f, FontStyle.Bold),
                ForeColor = AppColors.TextColor,
                Location = new Point(46, 6),
                Size = new Size(280, 20),
                BackColor = Color.Transparent
            };

            Label lblInfo = new Label
            {
                Text = ip + " · TCP/IP",
                Font = new Font(AppColors.FontFamily, 8f),
                ForeColor = AppColors.Muted,
                Location = new Point(46, 26),
                Size = new Size(280, 18),
                BackColor = Color.Transparent
            };

            Label lblType = new Label
            {
                Text = "TCP/IP",
                Font = new Font(AppColors.FontFamily, 8f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = AppColors.Accent,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(56, 20),
                Location = new Point(340, 16)
            };

            // The labels cover most of the card surface, so each one gets the same handler;
            // otherwise clicks on the text would not select.
            EventHandler onClick = (s, e) => SelectCard(card);
            card.Click += onClick;
            icon.Click += onClick;
            lblName.Click += onClick;
            lblInfo.Click += onClick;
            lblType.Click += onClick;

            card.Controls.AddRange(new Control[] { icon, lblName, lblInfo, lblType });
            return card;
        }

        private void SelectCard(Panel card)
        {
            Panel prev = selectedCard;
            selectedCard = card;
            string printerName = card.Tag as string;
            // If the name is not in the map, selectedPrinterIp keeps its previous value.
            if (printerName != null && printerIpMap.ContainsKey(printerName))
                selectedPrinterIp = printerIpMap[printerName];
            // Repainting the previous card drops its 2-pixel accent border back to the normal
            // 1-pixel border.
            if (prev != null) prev.Invalidate();
            card.Invalidate();
        }

        private void ExpandForm()
        {
            // Grows only once; later runs find the expanded height already set and leave the size
            // and button positions alone.
            if (ClientSize.Height < formHeightExpanded)
            {
                ClientSize = new Size(460, formHeightExpanded);
                btnStart.Location = new Point(254, 470);
                btnClose.Location = new Point(360, 470);
            }
        }

        private async void BtnStart_Click(object sender, EventArgs e)
        {
            if (selectedCard == null || selectedPrinterIp == null) return;
            string ip = selectedPrinterIp;

            // 결과 표시를 위해 폼 확장
            ExpandForm();

            // The handler is async void and yields at each await, so disabling the button keeps a
            // second click from starting an overlapping run.
            btnStart.Enabled = false;
            btnStart.Text = "진단 중...";
            pnlResults.Visible = true;
            // Removed labels keep their window handles until they are disposed.
            for (int i = pnlResults.Controls.Count - 1; i >= 0; i--)
                pnlResults.Controls[i].Dispose();
            pnlResults.Controls.Clear();
            diagLog.Clear();
            diagLog.AppendLine("네트워크 진단 결과 — " + ip);
            diagLog.AppendLine(new string('-', 40));

            // Port 0 marks the ICMP ping entry; every other entry is a TCP connect to that port
            // number.
            var checks = new (int Port, string Name)[]
            {
                (0, "Ping"),
                (9100, "RAW 인쇄"),
                (80, "웹 관리 (HTTP)"),
                (443, "HTTPS"),
                (161, "SNMP")
            };

            int successCount = 0;
            bool pingOk = false;
            bool rawPortOk = false;
            Label[] labels = new Label[checks.Length];

            // Labels are created up front in a pending state at y = 8, 36, 64, 92, 120, so the
            // fifth ends at 144 inside the 155-pixel panel.
            int yPos = 8;
            for (int i = 0; i < checks.Length; i++)
            {
                labels[i] = new Label
                {
                    Text = "⏳  " + checks[i].Name + ": 확인 중...",
                    Font = new Font(AppColors.FontFamily, 9.5f),
                    ForeColor = AppColors.Muted,
                    Location = new Point(10, yPos),
                    Size = new Size(400, 24),
                    BackColor = Color.Transparent
                };
                pnlResults.Controls.Add(labels[i]);
                yPos += 28;
            }

            for (int i = 0; i < checks.Length; i++)
            {
                var check = checks[i];

                bool success = false;
                string detail = "";

                if (check.Port == 0)
                {
                    // Ping 검사
                    try
                    {
                        using (Ping ping = new Ping())
                        {
                            // Waits up to 3000 ms. A non-success reply shows its status name as
                            // the detail; success shows the round-trip time, e.g. "12ms".
                            PingReply reply = await ping.SendPingAsync(ip, 3000);
                            success = (reply.Status == IPStatus.Success);
                            detail = success ? string.Format("{0}ms", reply.RoundtripTime) : reply.Status.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner exception's message is preferred because it usually holds the
                        // underlying socket or name-resolution cause.
                        detail = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    }
                    pingOk = success;
                }
                else
                {
                    // 포트 검사
                    try
                    {
                        using (TcpClient client = new TcpClient())
                        {
                            Task connectTask = client.ConnectAsync(ip, check.Port);
                            // Success requires the connect to finish before the 3-second delay
                            // without faulting. On timeout the pending connect is abandoned and
                            // the client is disposed when the using block ends.
                            if (await Task.WhenAny(connectTask, Task.Delay(3000)) == connectTask
                                && !connectTask.IsFaulted)
                                success = true;
                        }
                    }
                    catch { }
                    detail = success ? "열림" : "닫힘";
                    // Only port 9100 feeds the conclusion; the HTTP, HTTPS and SNMP results appear
                    // in the labels and the log only.
                    if (check.Port == 9100) rawPortOk = success;
                }

                if (success) successCount++;

                string icon = success ? "✔" : "✘";
                labels[i].ForeColor = success ? AppColors.Success : AppColors.Danger;
                if (check.Port == 0)
                    labels[i].Text = icon + "  Ping: " + (success ? "응답 성공" : "응답 없음") + " (" + detail + ")";
                else
                    labels[i].Text = string.Format("{0}  포트 {1} ({2}): {3}", icon, check.Port, check.Name, detail);
                // The log receives exactly the label text, so the clipboard copy matches what is
                // on screen.
                diagLog.AppendLine(labels[i].Text);
            }

            diagLog.AppendLine();
            // Example: ping OK and 9100 open gives the green conclusion, ping OK and 9100 closed
            // gives amber, and no ping reply gives red even if 9100 is open.
            if (pingOk && rawPortOk)
            {
                lblSummary.Text = "결론: 프린터 통신 가능 (인쇄 포트 정상)";
                lblSummary.ForeColor = AppColors.Success;
                diagLog.AppendLine("결론: 프린터 통신 가능 (인쇄 포트 정상)");
            }
            else if (pingOk)
            {
                lblSummary.Text = "결론: Ping 응답 있으나 인쇄 포트(9100) 닫힘";
                lblSummary.ForeColor = AppColors.Amber;
                diagLog.AppendLine("결론: Ping 응답 있으나 인쇄 포트(9100) 닫힘");
            }
            else
            {
                lblSummary.Text = "결론: 프린터 통신 불가 (네트워크 확인 필요)";
                lblSummary.ForeColor = AppColors.Danger;
                diagLog.AppendLine("결론: 프린터 통신 불가 (네트워크 확인 필요)");
            }
            lblSummary.Visible = true;
            btnCopy.Visible = true;

            // Re-enabled only after all five checks; with every check timing out a run takes about
            // 15 seconds.
            btnStart.Enabled = true;
            btnStart.Text = "진단 시작";
        }
    }
}
