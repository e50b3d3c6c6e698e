using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TalvaFen.Forms;
using Xunit;

namespace TalvaFen.Tests
{
    public class PrinterStatusFormTests
    {
        public PrinterStatusFormTests() { Seed.Reset(); }

        // Each card as "name | info | badge".
        private static string[] Cards(Form form) =>
            Ui.Find<FlowLayoutPanel>(form).Controls.Cast<Control>()
                .Select(card => card.Controls[1].Text + " | " + card.Controls[2].Text + " | " + card.Controls[3].Text)
                .OrderBy(text => text).ToArray();

        [Fact]
        public void ShowsEverySamplePrinterAndRefreshes()
        {
            using (PrinterStatusForm form = new PrinterStatusForm())
            {
                form.Show();
                Assert.Equal(new[]
                {
                    "Label Printer | USB 연결 | 정상",
                    "Microsoft Print to PDF | 가상 프린터 | 가상",
                    "Office Laser | 127.0.0.5 · TCP/IP · ⭐ 기본 프린터 | 정상",
                    "Receipt Printer | LPT1: | 정상",
                    "Reception Color | 127.0.0.6 · TCP/IP | 오프라인",
                    "Warehouse Printer | warehouse.invalid · TCP/IP | 정상",
                }, Cards(form));
                // The four 정상, one 오프라인 and one 가상 printers add up to the six cards above.
                Assert.True(Ui.HasText(form, "● 정상 4대   ● 오프라인 1대   ● 가상 1대"));

                // The registry is changed behind the form's back, so only 새로고침 can make the new
                // port appear. The card count stays 6 because the printer is moved, not added.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\Label Printer", true))
                    key.SetValue("Port", "IP_127.0.0.5");
                Ui.Button(form, "새로고침").PerformClick();
                Assert.Contains("Label Printer | 127.0.0.5 · TCP/IP | 정상", Cards(form));
                Assert.Equal(6, Cards(form).Length);
            }
        }
    }
}
