using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using TalvaFen.Forms;
using Xunit;

namespace TalvaFen.Tests
{
    public class NetworkDiagFormTests
    {
        public NetworkDiagFormTests() { Seed.Reset(); }

        private static string Diagnose(Form form, string printer)
        {
            Ui.Click(Ui.Find<Panel>(form, card => (string)card.Tag == printer));
            Ui.Button(form, "진단 시작").PerformClick();
            // The diagnosis runs without blocking the form, so messages are pumped until the
            // button returns to "진단 시작" and a conclusion label exists.
            Ui.PumpUntil(() => Ui.Button(form, "진단").Text == "진단 시작" && Ui.All(form).Any(c => c.Text.StartsWith("결론")));
            return Ui.All(form).First(c => c.Text.StartsWith("결론")).Text;
        }

        [Fact]
        public void ListsTcpIpPrintersAndJudgesEach()
        {
            TcpListener printer = new TcpListener(IPAddress.Parse("127.0.0.5"), 9100);
            printer.Start();
            try
            {
                using (NetworkDiagForm form = new NetworkDiagForm())
                {
                    form.Show();
                    Assert.Equal(new[] { "Office Laser", "Reception Color", "Warehouse Printer" },
                        Ui.Find<FlowLayoutPanel>(form).Controls.Cast<Control>().Select(c => (string)c.Tag).OrderBy(n => n));

                    Assert.Equal("결론: 프린터 통신 가능 (인쇄 포트 정상)", Diagnose(form, "Office Laser"));
                    Assert.True(Ui.HasText(form, "✔  포트 9100 (RAW 인쇄): 열림"));
                    using (Ui.Dialogs dialogs = new Ui.Dialogs(Ui.Press("OK")))
                        Ui.Button(form, "클립보드 복사").PerformClick();
                    Assert.StartsWith("네트워크 진단 결과 — 127.0.0.5", Clipboard.GetText());
                    Assert.Contains("결론: 프린터 통신 가능", Clipboard.GetText());

                    Assert.Equal("결론: Ping 응답 있으나 인쇄 포트(9100) 닫힘", Diagnose(form, "Reception Color"));
                    Assert.Equal("결론: 프린터 통신 불가 (네트워크 확인 필요)", Diagnose(form, "Warehouse Printer"));
                }
            }
            finally
            {
                // Stopping in finally frees the address and port even when an assertion fails.
                printer.Stop();
            }
        }
    }
}
