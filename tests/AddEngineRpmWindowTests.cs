using System.Windows.Forms;
using RevLampSettingTool;
using Xunit;

namespace Tests
{
    public class AddEngineRpmWindowTests
    {
        [Fact]
        public void AddButtonAcceptsEnteredRpm()
        {
            using (AddEngineRpmWindow window = new AddEngineRpmWindow())
            {
                window.Show();
                ((NumericUpDown)window.Controls["RpmNumericUpDown"]).Value = 6500;
                ((Button)window.AcceptButton).PerformClick();

                Assert.Equal(DialogResult.OK, window.DialogResult);
                Assert.Equal(6500, window.EngineRpm);
            }
        }

        [Fact]
        public void CancelButtonCancels()
        {
            using (AddEngineRpmWindow window = new AddEngineRpmWindow())
            {
                window.Show();
                ((Button)window.Controls["CancelButton"]).PerformClick();

                Assert.Equal(DialogResult.Cancel, window.DialogResult);
            }
        }
    }
}
