/*
 * Shows every installed printer reported by WMI as a colored card, with counts by status in a
 * summary line. LoadPrinterStatus runs at construction and on each refresh. It first maps TCP/IP
 * port names to host addresses, then classifies each Win32_Printer as virtual, offline or normal
 * and builds its card through CreatePrinterCard. The cards are display only and cannot be
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using TalvaFen.Helpers;

namespace TalvaFen.Forms
{
    public class PrinterStatusForm : Form
    {
        private FlowLayoutPanel flowPanel;
        private Label lblSummary;
        private Button btnRefresh;
        private Button btnClose;

        public PrinterStatusForm()
        {
            InitializeComponent();
            LoadPrinterStatus();
        }

        private void InitializeComponent()
        {
            Text = "프린터 상태 확인";
            ClientSize = new Size(460, 440);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font(AppColors.FontFamily, 9f);
            BackColor = AppColors.Background;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            Label lblTitle = new Label
            {
                Text = "🔍 프린터 상태 확인",
                Font = new Font(AppColors.FontFamily, 12f, FontStyle.Bold),
                ForeColor = AppColors.TextColor,
                AutoSize = true,
                Location = new Point(16, 16)
            };

            flowPanel = new FlowLayoutPanel
            {
                Location = new Point(16, 48),
                Size = new Size(428, 310),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent
            };

            lblSummary = new Label
            {
                Location = new Point(16, 365),
                Size = new Size(420, 20),
                Font = new Font(AppColors.FontFamily, 9f),
                ForeColor = AppColors.Muted
            };

            btnRefresh = new Button
            {
                Text = "새로고침",
                Size = new Size(100, 35),
                Location = new Point(254, 390),
                BackColor = AppColors.Surface,
                ForeColor = AppColors.TextColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 9f),
                Cursor = Cursors.Hand
            };
            btnRefresh.FlatAppearance.BorderColor = AppColors.Border;
            btnRefresh.FlatAppearance.BorderSize = 1;
            btnRefresh.Click += (s, e) => LoadPrinterStatus();

            btnClose = new Button
            {
                Text = "확인",
                Size = new Size(90, 35),
                Location = new Point(360, 390),
                BackColor = AppColors.Accent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(AppColors.FontFamily, 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { lblTitle, flowPanel, lblSummary, btnRefresh, btnClose });
            btnRefresh.BringToFront();
            btnClose.BringToFront();
        }

        private void LoadPrinterStatus()
        {
            // Removed cards keep their window handles until they are disposed.
            for (int i = flowPanel.Controls.Count - 1; i >= 0; i--)
                flowPanel.Controls[i].Dispose();
            flowPanel.Controls.Clear();

            // Counters restart on every load; the summary is written even after an exception,
            // showing the counts reached before the failure.
            int normal = 0, offline = 0, virtualCount = 0;

            try
            {
                // Win32_TCPIPPrinterPort에서 IP 매핑 수집 (Name → HostAddress)
                Dictionary<string, string> portIpMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keys are compared case-insensitively so they match Win32_Printer.PortName
                // regardless of case; empty port names are not stored.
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

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, PortName, Default, WorkOffline FROM Win32_Printer"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        string name = mo["Name"]?.ToString() ?? "";
                        string portName = mo["PortName"]?.ToString() ?? "";
                        // A missing Default or WorkOffline value is treated as false.
                        bool isDefault = (bool)(mo["Default"] ?? false);
                        bool workOffline = (bool)(mo["WorkOffline"] ?? false);

                        bool hasIp = portIpMap.ContainsKey(portName);
                        // A port with no TCP/IP entry that does not start with USB, LPT or COM
                        // counts as virtual; e.g. "FILE:" is virtual, "USB001" is not.
                        bool isVirtual = !hasIp
                            && !portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                            && !portName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)
                            && !portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase);

                        // 가상 프린터 이름으로도 판정
                        if (name.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("OneNote", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("Fax", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The name test overrides the port test, so a TCP/IP printer whose
                            // name contains "Fax" is still counted as virtual.
                            isVirtual = true;
                        }

                        string label;
                        Color labelColor;
                        Color cardColor;
                        Color borderColor;

                        // Virtual is checked before WorkOffline, so each printer increments
                        // exactly one counter, and a virtual printer marked offline counts only as
                        // virtual.
                        if (isVirtual)
                        {
                            label = "가상";
                            labelColor = AppColors.Muted;
                            cardColor = AppColors.SectionBg;
                            borderColor = AppColors.Border;
                            virtualCount++;
                        }
                        else if (workOffline)
                        {
                            label = "오프라인";
                            labelColor = AppColors.Danger;
                            cardColor = AppColors.DangerSoftBg;
                            borderColor = AppColors.DangerSoftBorder;
                            offline++;
                        }
                        else
                        {
                            label = "정상";
                            labelColor = AppColors.Success;
                            cardColor = AppColors.CompleteBg;
                            borderColor = AppColors.CompleteBorder;
                            normal++;
                        }

                        string info;
                        // Precedence: host address, then USB, then virtual, otherwise the raw port
                        // name, so LPT and COM printers show their port. A TCP/IP printer classed
                        // virtual by name still shows its address.
                        if (hasIp)
                            info = portIpMap[portName] + " · TCP/IP";
                        else if (portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                            info = "USB 연결";
                        else if (isVirtual)
                            info = "가상 프린터";
                        else
                            info = portName;

                        // The default marker is appended to whichever info text was chosen above.
                        if (isDefault)
                            info += " · ⭐ 기본 프린터";

                        Panel card = CreatePrinterCard(name, info, label, labelColor, cardColor, borderColor, isVirtual);
                        flowPanel.Controls.Add(card);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cards added before the failure remain in the list.
                MessageBox.Show("프린터 상태를 불러올 수 없습니다.\n" + ex.Message, "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            lblSummary.Text = string.Format("● 정상 {0}대   ● 오프라인 {1}대   ● 가상 {2}대",
                normal, offline, virtualCount);
        }

        private Panel CreatePrinterCard(string name, string info, string status, Color statusBg,
            Color cardBg, Color cardBorder, bool isVirtual)
        {
            Panel card = new Panel
            {
                Size = new Size(406, 52),
                BackColor = cardBg,
                Margin = new Padding(0, 0, 0, 4)
            };
            // The border color is captured per card, so each card repaints with its own status
            // color.
            card.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(cardBorder))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            // Virtual printers get a document icon and a muted name so they stand apart from
            // physical ones.
            Label icon = new Label
            {
                Text = isVirtual ? "📄" : "🖨",
                Font = new Font(AppColors.FontFamily, 14f),
                Location = new Point(8, 10),
                Size = new Size(36, 30),
                BackColor = Color.Transparent
            };

            Label lblName = new Label
            {
                Text = name,
                Font = new Font(AppColors.FontFamily, 10f, FontStyle.Bold),
                ForeColor = isVirtual ? AppColors.Muted : AppColors.TextColor,
                Location = new Point(46, 6),
                Size = new Size(280, 20),
                BackColor = Color.Transparent
            };

            Label lblInfo = new Label
            {
                Text = info,
                Font = new Font(AppColors.FontFamily, 8f),
                ForeColor = AppColors.Muted,
                Location = new Point(46, 26),
                Size = new Size(280, 18),
                BackColor = Color.Transparent
            };

            Label lblStatus = new Label
            {
                Text = status,
                Font = new Font(AppColors.FontFamily, 8f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = statusBg,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(56, 20),
                Location = new Point(340, 16)
            };

            card.Controls.AddRange(new Control[] { icon, lblName, lblInfo, lblStatus });
            return card;
        }
    }
}
