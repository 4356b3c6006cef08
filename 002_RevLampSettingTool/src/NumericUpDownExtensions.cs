using System.Windows.Forms;

namespace VehicleEmbeddedDeviceBoxConnector.RevLampSettings
{
    public static class NumericUpDownExtensions
    {
        /// <summary>
        ///     Puts the up-down on the fine rpm step.
        /// </summary>
        public static void SelectFineResolution(this NumericUpDown numericUpDown)
        {
            numericUpDown.Increment = 1;
        }
    }
}
