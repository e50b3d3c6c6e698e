using System.Linq;
using System.Management;
using System.Windows.Forms;
using TalvaFen.Forms;
using Xunit;

namespace TalvaFen.Tests
{
    public class IpChangeFormTests
    {
        /// <summary>
        /// xUnit creates this class anew for every test, so this runs before each one. That matters
        /// because the tests below move printers to other ports.
        /// </summary>
        public IpChangeFormTests() { Seed.Reset(); }

        private static string Query(string wql, string property)
        {
            // Gives null when nothing matches, and SingleOrDefault throws if more than one object
            // matches.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
                return searcher.Get().Select(o => o[property]?.ToString()).SingleOrDefault();
        }

        private static IpChangeForm Open(string printer, string newIp)
        {
            IpChangeForm form = new IpChangeForm();
            form.Show();
            Ui.Find<ComboBox>(form).SelectedItem = printer;
            // The only editable TextBox is the new-address field. The read-only single-line one
            // shows the current IP, and the multiline one is the log.
            Ui.Find<TextBox>(form, t => !t.ReadOnly).Text = newIp;
            return form;
        }

        [Fact]
        public void MovesThePrinterToANewPort()
        {
            using (IpChangeForm form = Open("Reception Color", "127.0.0.9"))
            {
                // The port name is no address, so the current IP comes from the registry.
                Assert.Equal("127.0.0.6", Ui.Find<TextBox>(form, t => t.ReadOnly && !t.Multiline).Text);
                // Dialogs are answered in the order they appear: Yes confirms the change, and OK
                // closes the result. Texts[1] is therefore the result message.
                using (Ui.Dialogs dialogs = new Ui.Dialogs(Ui.Press("Yes"), Ui.Press("OK")))
                {
                    Ui.Button(form, "IP 변경 적용").PerformClick();
                    Assert.StartsWith("✓ 프린터 포트 IP가 변경되었습니다.", dialogs.Texts[1]);
                }
                Assert.Equal("127.0.0.9", Query("SELECT HostAddress FROM Win32_TCPIPPrinterPort WHERE Name='IP_127.0.0.9'", "HostAddress"));
                Assert.Equal("IP_127.0.0.9", Query("SELECT PortName FROM Win32_Printer WHERE Name='Reception Color'", "PortName"));
                string log = Ui.Find<TextBox>(form, t => t.Multiline).Text;
                Assert.Contains("[1/4] 새 TCP/IP 포트 생성: IP_127.0.0.9", log);
                Assert.Contains("[2/4] Spooler 서비스 중지...", log);
                Assert.Contains("[3/4] 프린터에 포트 할당: IP_127.0.0.9", log);
                Assert.Contains("[4/4] Spooler 서비스 시작...", log);
                Assert.Contains("✓ 완료: 127.0.0.6 → 127.0.0.9", log);
            }
        }

        [Fact]
        public void RefusesAnInvalidOrUnchangedAddress()
        {
            // The first attempt is rejected because 256 is outside 0 to 255. The second, once
            // trimmed, equals the current address 127.0.0.5. Both answers are OK, and the port
            // must stay unchanged.
            using (IpChangeForm form = Open("Office Laser", "127.0.0.256"))
            using (Ui.Dialogs dialogs = new Ui.Dialogs(Ui.Press("OK"), Ui.Press("OK")))
            {
                Ui.Button(form, "IP 변경 적용").PerformClick();
                Ui.Find<TextBox>(form, t => !t.ReadOnly).Text = " 127.0.0.5 ";
                Ui.Button(form, "IP 변경 적용").PerformClick();
                Assert.Equal(new[] { "올바른 IP 주소를 입력해주세요.\n예: 192.168.0.100", "현재 IP와 동일합니다." }, dialogs.Texts);
            }
            Assert.Equal("IP_127.0.0.5", Query("SELECT PortName FROM Win32_Printer WHERE Name='Office Laser'", "PortName"));
        }

        [Fact]
        public void ReusesAnExistingPortWhenAnsweredYes()
        {
            using (IpChangeForm form = Open("Reception Color", "127.0.0.5"))
            {
                using (Ui.Dialogs dialogs = new Ui.Dialogs(Ui.Press("Yes"), Ui.Press("Yes"), Ui.Press("OK")))
                {
                    Ui.Button(form, "IP 변경 적용").PerformClick();
                    Assert.StartsWith("이미 등록된 포트가 있습니다.", dialogs.Texts[1]);
                }
                Assert.Contains("[1/4] 기존 포트 사용: IP_127.0.0.5", Ui.Find<TextBox>(form, t => t.Multiline).Text);
                Assert.Equal("IP_127.0.0.5", Query("SELECT PortName FROM Win32_Printer WHERE Name='Reception Color'", "PortName"));
            }
        }
    }
}
