using System.Windows.Forms;
using TalvaFen.Forms;
using Xunit;

namespace TalvaFen.Tests
{
    public class StartTests
    {
        [Fact]
        public void TechnicianToolsUnlockAfterTheRightPin()
        {
            using (MainForm main = new MainForm())
            {
                main.Show();
                Assert.False(Ui.Button(main, "프린터 IP 변경").Enabled);
                Assert.False(Ui.Button(main, "IP Ping 테스트").Enabled);

                // The handler runs inside the modal PIN dialog, typing the accepted PIN and
                // confirming, so ShowDialog returns OK and the tools unlock.
                using (new Ui.Dialogs(pin => { Ui.Find<TextBox>(pin).Text = "1004"; Ui.Button(pin, "확인").PerformClick(); }))
                    Ui.Button(main, "기사 모드").PerformClick();

                Assert.True(Ui.Button(main, "프린터 IP 변경").Enabled);
                Assert.True(Ui.Button(main, "IP Ping 테스트").Enabled);
            }
        }

        [Fact]
        public void PinDialogKeepsAWrongPinOutAndLetsTheRightOneIn()
        {
            using (TechPinForm pin = new TechPinForm())
            {
                pin.Show();
                TextBox txtPin = Ui.Find<TextBox>(pin);
                txtPin.Text = "1234";
                Ui.Button(pin, "확인").PerformClick();
                // A wrong PIN clears the box, keeps the dialog open and leaves DialogResult at
                // None, so ShowDialog would not return yet.
                Assert.True(Ui.HasText(pin, "비밀번호가 올바르지 않습니다."));
                Assert.Equal("", txtPin.Text);
                Assert.True(pin.Visible);
                Assert.Equal(DialogResult.None, pin.DialogResult);

                txtPin.Text = "1004";
                Ui.Button(pin, "확인").PerformClick();
                Assert.Equal(DialogResult.OK, pin.DialogResult);
            }
        }
    }
}
