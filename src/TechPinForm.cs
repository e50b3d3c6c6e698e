/*
 * Shows a fixed-size modal dialog asking for a four-digit numeric PIN, which returns OK only when
 * the entry equals the stored constant; Cancel or Escape returns Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalvaFen.Helpers;

namespace TalvaFen.Forms {
  public class TechPinForm : Form {
    private const string TECH_PIN = "1004";
    private TextBox txtPin;
    private Label lblError;
    private Button btnOk, btnCancel;

    public TechPinForm() { InitializeComponent(); }

    private void InitializeComponent() {
      Text = "기사 모드"; ClientSize = new Size(340, 200);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = MinimizeBox = ShowInTaskbar = false;
      Font = new Font(AppColors.FontFamily, 9f);
      BackColor = AppColors.Surface;
      Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

      var lblTitle = new Label { Text="🔧  기사 모드 진입", Font=new Font(AppColors.FontFamily,12f,FontStyle.Bold), ForeColor=AppColors.Primary, AutoSize=true, Location=new Point(20,20) };
      var lblSub = new Label { Text="비밀번호 4자리를 입력하세요", Font=new Font(AppColors.FontFamily,9f), ForeColor=AppColors.Muted, AutoSize=true, Location=new Point(20,50) };

      txtPin = new TextBox { Location=new Point(20,82), Size=new Size(300,32), Font=new Font("Courier New",14f,FontStyle.Bold), PasswordChar='●', MaxLength=4, TextAlign=HorizontalAlignment.Center, BorderStyle=BorderStyle.FixedSingle };
      txtPin.KeyPress += (s,e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled=true; };
      txtPin.TextChanged += (s,e) => { lblError.Text=""; };

      lblError = new Label { Text="", Font=new Font(AppColors.FontFamily,8.5f), ForeColor=AppColors.Danger, AutoSize=true, Location=new Point(20,120) };

      btnOk = CreateButton("확인", AppColors.Primary, Color.White);
      btnOk.SetBounds(175,150,70,34); btnOk.Click += BtnOk_Click;

      btnCancel = CreateButton("취소", AppColors.Surface, AppColors.Primary);
      btnCancel.FlatAppearance.BorderColor = AppColors.Border;
      btnCancel.FlatAppearance.BorderSize = 1;
      btnCancel.SetBounds(250,150,70,34);
      btnCancel.DialogResult = DialogResult.Cancel;

      AcceptButton = btnOk; CancelButton = btnCancel;
      Controls.AddRange(new Control[] { lblTitle, lblSub, txtPin, lblError, btnOk, btnCancel });
      Shown += (s,e) => txtPin.Focus();
    }

    private void BtnOk_Click(object sender, EventArgs e) {
      // Enter also reaches here through AcceptButton. The error text is set after Clear because
      // Clear fires TextChanged, which blanks the label.
      if (txtPin.Text == TECH_PIN) { DialogResult = DialogResult.OK; Close(); }
      else { txtPin.Clear(); lblError.Text = "비밀번호가 올바르지 않습니다."; txtPin.Focus(); }
    }

    /// <summary>
    /// Buttons start flat and borderless, so the cancel button's border is set separately
    /// afterwards.
    /// </summary>
    private Button CreateButton(string text, Color bg, Color fg) => new Button {
      Text=text, BackColor=bg, ForeColor=fg, Font=new Font(AppColors.FontFamily,9.5f,FontStyle.Bold),
      FlatStyle=FlatStyle.Flat, Cursor=Cursors.Hand, FlatAppearance={BorderSize=0}
    };
  }
}
