using System;
using System.Drawing;
using System.Windows.Forms;
using TalvaFen.Helpers;

namespace TalvaFen.Forms
{
    /// <summary>
    /// Main window with a button per tool. The technician tools stay disabled until the technician
    /// PIN dialog returns OK.
    /// </summary>
    public class MainForm : Form
    {
        private Button btnIpChange;
        private Button btnPingTest;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The buttons are 42 high, with tops 50 apart. The larger step after 156 (216, not 206)
        /// separates the technician tools, and the last button ends at 308, inside the 326-high
        /// client area.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "TalvaFen 프린터 도우미";
            ClientSize = new Size(300, 326);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            Font = new Font(AppColors.FontFamily, 9f);
            BackColor = AppColors.Background;

            Label lblTitle = new Label
            {
                Text = "🖨 프린터 도우미",
                Font = new Font(AppColors.FontFamily, 12f, FontStyle.Bold),
                ForeColor = AppColors.TextColor,
                AutoSize = true,
                Location = new Point(20, 16)
            };
            Controls.Add(lblTitle);

            CreateButton("프린터 상태 확인", AppColors.Accent, 56, () => new PrinterStatusForm());
            CreateButton("네트워크 진단", AppColors.Accent, 106, () => new NetworkDiagForm());
            CreateButton("기사 모드", AppColors.Primary, 156, () => new TechPinForm());
            btnIpChange = CreateButton("프린터 IP 변경", AppColors.Primary, 216, () => new IpChangeForm());
            btnPingTest = CreateButton("IP Ping 테스트", AppColors.Primary, 266, () => new PingTestForm());
            btnIpChange.Enabled = false;
            btnPingTest.Enabled = false;
        }

        /// <summary>
        /// The factory runs on every click, so each click builds a new dialog, and the using block
        /// disposes it once ShowDialog returns.
        /// </summary>
        private Button CreateButton(string text, Color bg, int y, Func<Form> createDialog)
        {
            Button btn = new Button
            {
                Text = text,
                BackColor = bg,
                ForeColor = Color.White,
                Font = new Font(AppColors.FontFamily, 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Bounds = new Rectangle(20, y, 260, 42)
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (s, e) =>
            {
                using (Form dialog = createDialog())
                {
                    // Only the technician PIN dialog returns OK, and that unlocks the technician tools.
                    if (dialog.ShowDialog(this) == DialogResult.OK && dialog is TechPinForm)
                        btnIpChange.Enabled = btnPingTest.Enabled = true;
                }
            };
            Controls.Add(btn);
            return btn;
        }
    }
}
