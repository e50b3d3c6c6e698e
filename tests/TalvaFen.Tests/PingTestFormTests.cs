using System.Windows.Forms;
using TalvaFen.Forms;
using Xunit;

namespace TalvaFen.Tests
{
    public class PingTestFormTests
    {
        [Fact]
        public void PingsUntilStoppedAndLogsEachReply()
        {
            using (PingTestForm form = new PingTestForm())
            {
                form.Show();
                RichTextBox log = Ui.Find<RichTextBox>(form);
                Button toggle = Ui.Button(form, "시작");
                Ui.Find<TextBox>(form).Text = "127.0.0.1";
                toggle.PerformClick();
                Assert.Equal("■  중지", toggle.Text);
                Assert.Contains("=== Ping 시작: 127.0.0.1 ===", log.Text);
                // Pings arrive while messages are pumped; more than three lines means the header
                // plus at least two replies have been logged.
                Ui.PumpUntil(() => log.Text.Split('\n').Length > 3);
                Assert.Contains("응답 있음", log.Text);

                toggle.PerformClick();
                Assert.EndsWith("=== Ping 중지 ===\n", log.Text);
                Assert.Equal("▶  시작", toggle.Text);
                Assert.True(Ui.Find<TextBox>(form).Enabled);
            }
        }

        [Fact]
        public void EmptyAddressWarnsAndDoesNotStart()
        {
            using (PingTestForm form = new PingTestForm())
            {
                form.Show();
                // An address of only spaces counts as empty.
                Ui.Find<TextBox>(form).Text = "  ";
                using (Ui.Dialogs dialogs = new Ui.Dialogs(Ui.Press("OK")))
                {
                    Ui.Button(form, "시작").PerformClick();
                    Assert.Equal(new[] { "IP 주소를 입력하세요." }, dialogs.Texts);
                }
                // A refused start must leave the log untouched, with not even a header line.
                Assert.Equal("", Ui.Find<RichTextBox>(form).Text);
            }
        }
    }
}
