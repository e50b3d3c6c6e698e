/*
 * Provides a dialog that lists installed printers through WMI, finds the IP address behind the
 * selected printer's port, and moves that printer to a TCP/IP port named after a new IP. On load,
 * LoadPrinters fills two parallel arrays of printer and port names whose indexes match the combo
 * box items. Each selection change reads the printer's port and resolves its IP by trying the port
 * name first, then the registry, then WMI. Applying a change creates or reuses a port, stops the
 * spooler, writes the new port name into the printer's registry key and starts the spooler again.
 * Each step is logged to a text box that appears on first use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;
using TalvaFen.Helpers;

namespace TalvaFen.Forms
{
    // ========================================
    // 프린터 IP 변경 폼
    // ========================================
    public class IpChangeForm : Form
    {
        /// <summary>
        /// Items are added in the same order as _printerNames and _portNames, so SelectedIndex is
        /// used directly as an index into both arrays.
        /// </summary>
        private ComboBox cmbPrinter;
        private TextBox txtCurrentIp;
        private TextBox txtNewIp;
        private Button btnApply;
        private Label lblPortInfo;
        private TextBox txtLog;
        private Button _btnClose;

        // 프린터 목록 저장
        private string[] _printerNames;
        /// <summary>
        /// _portNames[i] is the port of _printerNames[i], or an empty string when WMI gave no
        /// value. After a successful apply, the selected entry is overwritten with the new port
        /// name.
        /// </summary>
        private string[] _portNames;

        public IpChangeForm()
        {
            InitializeComponent();
            // Printers are loaded on Load rather than in the constructor, so the WMI query runs
            // once all controls exist and errors can be written to the log box.
            this.Load += IpChangeForm_Load;
        }

        /// <summary>
        /// Lays out controls top to bottom with a running y offset. The log box and close button
        /// start at the same y; the log box is hidden until ShowLog pushes the close button below
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "프린터 IP 변경";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font(AppColors.FontFamily, 9f);
            this.BackColor = AppColors.Surface;

            Panel pnlHeader = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = AppColors.Primary };
            pnlHeader.Paint += (s, e) => {
                using (var b = new SolidBrush(AppColors.Accent))
                    e.Graphics.FillRectangle(b, 0, pnlHeader.Height - 3, pnlHeader.Width, 3);
            };
            pnlHeader.Controls.AddRange(new Control[] {
                new Label { Text = "⚠", ForeColor = AppColors.AccentLight, Font = new Font(AppColors.FontFamily, 14f), AutoSize = true, Location = new Point(16, 12), BackColor = Color.Transparent },
                new Label { Text = "프린터 IP 변경", ForeColor = Color.White, Font = new Font(AppColors.FontFamily, 12f, FontStyle.Bold), AutoSize = true, Location = new Point(42, 14), BackColor = Color.Transparent },
                new Label { Text = "TCP/IP 포트", ForeColor = AppColors.HeaderSub, Font = new Font(AppColors.FontFamily, 9f), AutoSize = true, Location = new Point(310, 17), BackColor = Color.Transparent }
            });

            int y = 66;

            // 프린터 선택
            Label lblPrinter = MkLabel("프린터 선택", 16, y + 3);
            cmbPrinter = new ComboBox {
                Location = new Point(110, y), Size = new Size(272, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font(AppColors.FontFamily, 10f, FontStyle.Bold)
            };
            cmbPrinter.SelectedIndexChanged += CmbPrinter_Changed;

            y += 34;
            lblPortInfo = new Label { Text = "", ForeColor = AppColors.Muted, Font = new Font(AppColors.FontFamily, 8f), Location = new Point(110, y), AutoSize = true };

            y += 22;
            Panel sep1 = MkSep(16, y);

            y += 8;
            Label lblCur = MkLabel("현재 IP", 16, y + 5);
            txtCurrentIp = new TextBox {
                Location = new Point(110, y), Size = new Size(272, 28),
                ReadOnly = true, BackColor = ColorTranslator.FromHtml("#EFF4FB"),
                Font = new Font("Courier New", 11f), ForeColor = AppColors.Accent,
                BorderStyle = BorderStyle.FixedSingle
            };

            y += 38;
            Panel sep2 = MkSep(16, y);

            y += 8;
            Label lblNew = MkLabel("변경할 IP", 16, y + 5);
            txtNewIp = new TextBox {
                Location = new Point(110, y), Size = new Size(272, 28),
                Font = new Font("Courier New", 12f, FontStyle.Bold),
                ForeColor = AppColors.TextColor, BorderStyle = BorderStyle.FixedSingle,
                MaxLength = 15
            };

            y += 42;
            btnApply = new Button {
                Text = "IP 변경 적용", BackColor = AppColors.Primary, ForeColor = Color.White,
                Font = new Font(AppColors.FontFamily, 11f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat, Size = new Size(366, 40), Location = new Point(16, y),
                Cursor = Cursors.Hand
            };
            btnApply.FlatAppearance.BorderSize = 0;
            btnApply.Click += BtnApply_Click;

            y += 48;
            txtLog = new TextBox {
                Location = new Point(16, y), Size = new Size(366, 100),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = AppColors.DarkLog,
                ForeColor = AppColors.LogTextGreen,
                Font = new Font("Courier New", 9f), BorderStyle = BorderStyle.None,
                Visible = false
            };

            _btnClose = new Button {
                Text = "닫기", BackColor = AppColors.Muted,
                ForeColor = Color.White, Font = new Font(AppColors.FontFamily, 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat, Size = new Size(366, 34), Location = new Point(16, y),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (s2, e2) => Close();

            this.ClientSize = new Size(400, y + 42);
            this.Controls.AddRange(new Control[] {
                pnlHeader, lblPrinter, cmbPrinter, lblPortInfo,
                sep1, lblCur, txtCurrentIp,
                sep2, lblNew, txtNewIp, btnApply,
                txtLog, _btnClose
            });
        }

        // ★ 폼 로드 시 프린터 목록 자동 로드
        private void IpChangeForm_Load(object sender, EventArgs e)
        {
            LoadPrinters();
        }

        // ★ 설치된 프린터 목록 로드 (WMI 사용)
        private void LoadPrinters()
        {
            // Clearing first keeps repeated calls from duplicating entries. Setting SelectedIndex
            // at the end raises SelectedIndexChanged, which fills the IP fields for the first
            // printer.
            cmbPrinter.Items.Clear();
            List<string> names = new List<string>();
            List<string> ports = new List<string>();

            // A WMI failure is logged and keeps whatever entries were collected before it, so the
            // combo box and arrays may be partial or empty but stay the same length.
            try
            {
                // WMI로 프린터 정보 조회
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, PortName FROM Win32_Printer"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        // Missing values become empty strings so both lists always grow together
                        // and their indexes stay aligned.
                        string name = obj["Name"]?.ToString() ?? "";
                        string port = obj["PortName"]?.ToString() ?? "";

                        names.Add(name);
                        ports.Add(port);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("오류: " + ex.Message);
            }

            _printerNames = names.ToArray();
            _portNames = ports.ToArray();

            foreach (string n in names)
                cmbPrinter.Items.Add(n);

            if (cmbPrinter.Items.Count > 0)
                cmbPrinter.SelectedIndex = 0;
        }

        // ★ 프린터 선택 시 IP 자동 조회
        private void CmbPrinter_Changed(object sender, EventArgs e)
        {
            int idx = cmbPrinter.SelectedIndex;
            // Returns on no selection and on an index outside the port array, for example if the
            // event fires before LoadPrinters has assigned it.
            if (idx < 0 || _portNames == null || idx >= _portNames.Length) return;

            string portName = _portNames[idx];
            lblPortInfo.Text = "포트: " + portName;

            // ★ 방법 1: Port 이름에서 IP 추출 (IP_192_168_0_100 → 192.168.0.100)
            string ip = ExtractIpFromPortName(portName);

            // ★ 방법 2: 레지스트리에서 포트 정보 조회
            if (string.IsNullOrEmpty(ip))
            {
                // Each fallback runs only when the previous one gave an empty string. All three
                // return empty rather than throwing, so ip is never null below.
                ip = GetPortIpFromRegistry(portName);
            }

            // ★ 방법 3: WMI Win32_TCPIPPrinterPort에서 조회
            if (string.IsNullOrEmpty(ip))
            {
                ip = GetPortIpFromWmi(portName);
            }

            // When no method finds an address, both boxes are cleared and focus is not moved.
            txtCurrentIp.Text = ip;
            txtNewIp.Text = ip;

            if (!string.IsNullOrEmpty(ip))
            {
                int lastDot = ip.LastIndexOf('.');
                if (lastDot >= 0)
                {
                    txtNewIp.SelectionStart = lastDot + 1;
                    txtNewIp.SelectionLength = ip.Length - lastDot - 1;
                }
                txtNewIp.Focus();
            }
        }

        // ★ WMI에서 포트 IP 조회
        private string GetPortIpFromWmi(string portName)
        {
            try
            {
                // Single quotes in the port name are doubled so the name stays inside the WQL
                // string literal. The first non-empty HostAddress among the matches is returned.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT HostAddress FROM Win32_TCPIPPrinterPort WHERE Name='" +
                    portName.Replace("'", "''") + "'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        string addr = obj["HostAddress"]?.ToString();
                        if (!string.IsNullOrEmpty(addr)) return addr;
                    }
                }
            }
            catch { }
            // Any WMI error is swallowed and reported as an empty string, the same result as no
            // match.
            return "";
        }

        // ★ 레지스트리에서 포트 IP 조회
        private string GetPortIpFromRegistry(string portName)
        {
            try
            {
                // The port name is used as a subkey under the Standard TCP/IP Port monitor's Ports
                // key. A port with no such key yields an empty string.
                string regPath = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + portName;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    if (key != null)
                    {
                        // IPAddress is read only when HostName is absent, since ?? falls through
                        // on null only. A HostName that is present but empty therefore returns
                        // empty without checking IPAddress.
                        string host = key.GetValue("HostName")?.ToString()
                                   ?? key.GetValue("IPAddress")?.ToString();
                        if (!string.IsNullOrEmpty(host)) return host;
                    }
                }
            }
            catch { }
            return "";
        }

        // 포트 이름에서 IP 추출
        private string ExtractIpFromPortName(string portName)
        {
            string cleaned = portName;
            if (cleaned.StartsWith("IP_", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(3);

            string converted = cleaned.Replace('_', '.');
            if (IsValidIp(converted)) return converted;

            if (IsValidIp(cleaned)) return cleaned;

            return "";
        }

        // ★ IP 변경 적용 (새 TCP/IP 포트 생성 방식)
        private void BtnApply_Click(object sender, EventArgs e)
        {
            int idx = cmbPrinter.SelectedIndex;
            // _printerNames is null only before LoadPrinters has run. A non-negative index is
            // taken as valid for both arrays because the combo box items mirror them.
            if (idx < 0 || _printerNames == null)
            {
                MessageBox.Show("프린터를 선택해주세요.", "알림",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string newIp = txtNewIp.Text.Trim();

            // Rejects anything that isn't four dot-separated numbers from 0 to 255, such as
            // 192.168.0 or 192.168.0.256.
            if (!IsValidIp(newIp))
            {
                MessageBox.Show("올바른 IP 주소를 입력해주세요.\n예: 192.168.0.100",
                    "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string printerName = _printerNames[idx];
            string oldPortName = _portNames[idx];
            string oldIp = txtCurrentIp.Text;

            // 새 포트 이름 생성: IP_192.168.0.100
            string newPortName = "IP_" + newIp;

            if (newIp == oldIp)
            {
                MessageBox.Show("현재 IP와 동일합니다.", "알림",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult res = MessageBox.Show(
                "프린터 포트 IP를 변경하시겠습니까?\n\n" +
                "프린터: " + printerName + "\n" +
                "현재 포트: " + oldPortName + "\n" +
                "변경: " + oldIp + "  →  " + newIp + "\n" +
                "새 포트: " + newPortName + "\n\n" +
                "※ 새 TCP/IP 포트를 생성하고 프린터에 할당합니다.\n" +
                "※ Spooler 서비스가 재시작됩니다.",
                "IP 변경 확인",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // Any answer other than Yes leaves everything unchanged.
            if (res != DialogResult.Yes) return;

            // The button stays disabled for the whole operation and is re-enabled in finally.
            btnApply.Enabled = false;
            btnApply.Text = "변경 중...";
            ShowLog();
            txtLog.Clear();

            try
            {
                // ★ 포트가 이미 존재하는지 확인
                bool portExists = CheckPortExists(newPortName);

                // CheckPortExists also returns false on a WMI error, so a failed lookup falls
                // through to CreateTcpIpPort, which queries again itself.
                if (portExists)
                {
                    // 이미 포트가 존재하면 기존 포트 사용
                    var r = MessageBox.Show(
                        "이미 등록된 포트가 있습니다.\n\n" +
                        "포트 이름: " + newPortName + "\n" +
                        "IP 주소: " + newIp + "\n\n" +
                        "기존 포트를 그대로 사용하시겠습니까?\n\n" +
                        "[예] 기존 포트를 그대로 사용\n" +
                        "[아니오] 다른 IP를 입력",
                        "기존 포트 발견",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    // Choosing No returns before the spooler is touched, so nothing has changed
                    // yet; finally still resets the button.
                    if (r == DialogResult.No)
                    {
                        btnApply.Enabled = true;
                        btnApply.Text = "IP 변경 적용";
                        txtNewIp.Focus();
                        txtNewIp.SelectAll();
                        return;
                    }
                    // 예를 선택하면 기존 포트를 그대로 사용 (아래 로직에서 포트 할당만 수행)

                    Log("[1/4] 기존 포트 사용: " + newPortName);
                    Log("  ✓ 기존 포트 그대로 사용");
                }
                else
                {
                    // 포트 없으면 새로 생성
                    Log("[1/4] 새 TCP/IP 포트 생성: " + newPortName);
                    CreateTcpIpPort(newPortName, newIp);
                    Log("  ✓ 포트 생성 완료");
                }

                // 2. Spooler 서비스 중지
                Log("[2/4] Spooler 서비스 중지...");
                // The spooler is stopped before the registry write so the printer's Port value
                // changes while the service is down. The 500 ms pauses separate the stop, the
                // write and the start.
                CommandHelper.RunCmd("net stop spooler", 10000);
                System.Threading.Thread.Sleep(500);
                Log("  ✓ Spooler 중지");

                // 3. 프린터에 새 포트 할당
                Log("[3/4] 프린터에 포트 할당: " + newPortName);
                // Throws when the printer has no registry key. That jumps to the catch block,
                // which still attempts to start the spooler so it isn't left stopped.
                AssignPortToPrinter(printerName, newPortName);
                Log("  ✓ 포트 할당 완료");

                // 4. Spooler 서비스 재시작
                Log("[4/4] Spooler 서비스 시작...");
                System.Threading.Thread.Sleep(500);
                CommandHelper.RunCmd("net start spooler", 10000);
                Log("  ✓ Spooler 시작");

                // ★ 결과 표시
                Log("");
                Log("✓ 완료: " + oldIp + " → " + newIp);

                // 목록 갱신
                _portNames[idx] = newPortName;
                // Together with the array entry updated above, this refreshes the display in place
                // instead of reloading the list, so the current selection and its index are kept.
                txtCurrentIp.Text = newIp;
                lblPortInfo.Text = "포트: " + newPortName;

                MessageBox.Show(
                    "✓ 프린터 포트 IP가 변경되었습니다.\n\n" +
                    "새 포트: " + newPortName + "\n" +
                    "변경: " + oldIp + "  →  " + newIp + "\n\n" +
                    "프린터 속성 → 포트에서 확인 가능합니다.",
                    "완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("✗ 오류: " + ex.Message);

                // ★ 실패 시 Spooler 서비스 재시작 시도
                try
                {
                    // Errors from this restart attempt are ignored so the original exception is
                    // the one reported.
                    CommandHelper.RunCmd("net start spooler", 10000);
                }
                catch { }

                MessageBox.Show("IP 변경에 실패했습니다.\n\n" +
                    ex.GetType().Name + ": " + ex.Message +
                    "\n\n로그를 확인해주세요.",
                    "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success, after failure, and after the early return in the
                // existing-port branch.
                btnApply.Enabled = true;
                btnApply.Text = "IP 변경 적용";
            }
        }

        // ★ TCP/IP 포트 존재 여부 확인 (WMI 방식)
        private bool CheckPortExists(string portName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name FROM Win32_TCPIPPrinterPort WHERE Name='" + portName.Replace("'", "''") + "'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        // Returns on the first item, so any match counts without reading its
                        // properties.
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // ★ TCP/IP 포트 생성 (WMI 방식)
        private void CreateTcpIpPort(string portName, string ipAddress)
        {
            // 기존 포트 확인
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT Name FROM Win32_TCPIPPrinterPort WHERE Name='" + portName.Replace("'", "''") + "'"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                // If a port with this name exists, its HostAddress is overwritten and saved with
                // Put instead of creating a duplicate.
                foreach (ManagementObject obj in results)
                {
                    // 이미 존재하면 업데이트
                    Log("  (기존 포트 발견, 업데이트)");
                    obj["HostAddress"] = ipAddress;
                    obj.Put();
                    return;
                }
            }

            // 없으면 새로 생성
            ManagementClass portClass = new ManagementClass("Win32_TCPIPPrinterPort");
            // No try block here, so WMI errors propagate to the catch in BtnApply_Click.
            ManagementObject newPort = portClass.CreateInstance();
            newPort["Name"] = portName;
            newPort["HostAddress"] = ipAddress;
            newPort["PortNumber"] = 9100;
            newPort["Protocol"] = 1;  // Raw
            newPort["SNMPEnabled"] = false;
            newPort.Put();
        }

        // ★ 프린터에 새 포트 할당 (레지스트리 방식)
        private void AssignPortToPrinter(string printerName, string newPortName)
        {
            // 프린터 레지스트리 경로
            string regPath = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName;

            // The key is opened writable. A printer name with no key under Print\Printers throws,
            // which stops the apply before the normal spooler start.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, true))
            {
                if (key != null)
                {
                    // Port 값을 새 포트 이름으로 변경
                    key.SetValue("Port", newPortName);
                    Log("  (레지스트리 Port 값 변경 완료)");
                }
                else
                {
                    throw new Exception("프린터 레지스트리를 찾을 수 없습니다: " + printerName);
                }
            }
        }

        // ★ UI 스레드 안전: 다른 스레드에서 호출되면 UI 스레드로 넘겨서 기록
        private void Log(string msg)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() => Log(msg)));
                return;
            }
            // Each message is written as its own line; an empty message adds a blank line.
            txtLog.AppendText(msg + "\r\n");
        }

        private void ShowLog()
        {
            // The Visible check makes this run once, so later applies don't keep growing the form.
            if (!txtLog.Visible)
            {
                txtLog.Visible = true;
                // With the layout from InitializeComponent, the log box spans y 266 to 366. The
                // close button therefore moves to 372, and the client height grows from 308 to 372
                // + 34 + 8 = 414.
                int logBottom = txtLog.Bottom + 6;
                _btnClose.Top = logBottom;
                int newH = logBottom + _btnClose.Height + 8;
                this.ClientSize = new Size(this.ClientSize.Width, newH);
            }
        }

        // ★ IP 형식 검증
        private bool IsValidIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;

            // Split keeps empty segments, so 1..2.3 fails at TryParse. A part with leading zeros
            // such as 010 parses to 10 and is accepted.
            string[] parts = ip.Split('.');
            if (parts.Length != 4) return false;

            foreach (string part in parts)
            {
                int num;
                if (!int.TryParse(part, out num) || num < 0 || num > 255)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the bold, muted caption shown to the left of each field.
        /// </summary>
        private Label MkLabel(string text, int x, int y)
        {
            return new Label {
                Text = text, ForeColor = AppColors.Muted,
                Font = new Font(AppColors.FontFamily, 10f, FontStyle.Bold),
                AutoSize = true, Location = new Point(x, y)
            };
        }

        /// <summary>
        /// Builds a 1-pixel divider, 366 wide, matching the width of the apply button and log box.
        /// </summary>
        private Panel MkSep(int x, int y)
        {
            return new Panel {
                Location = new Point(x, y), Size = new Size(366, 1),
                BackColor = AppColors.Border
            };
        }
    }
}
