/*
 * Tests the setup dialog by filling in its controls from an Application.Idle handler that runs
 * inside the modal dialog's message loop. SetupDialog blocks until the form closes, so each
 * handler is installed before the call. The results are then read from the Profile and from a
 * freshly built Telescope.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ASCOM.Utilities;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// The setup dialog shows the stored settings and saves what the user confirms.
    /// </summary>
    public class SetupDialogTests
    {
        /// <summary>
        /// runs the user's part on the dialog once SetupDialog has opened it
        /// </summary>
        private static void OnDialog(Action<SetupDialogForm> user)
        {
            // The handler is declared first so the lambda can unhook itself.
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                SetupDialogForm form = Application.OpenForms.OfType<SetupDialogForm>().FirstOrDefault();
                if (form != null && form.Visible)
                {
                    // Unhooking before acting makes the user part run only once, even though Idle
                    // keeps firing.
                    Application.Idle -= idle;
                    user(form);
                }
            };
            Application.Idle += idle;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // The search is recursive, and Single throws unless exactly one control has that name.
            return ((T)form.Controls.Find(name, true).Single());
        }

        [Fact]
        public void OkSavesTheEditedSettingsAndCancelKeepsThem()
        {
            Profile profile = Rig.WriteProfile("127.0.0.1:3490", "enable_sync=False", "user_guide_rate=3");
            Telescope scope = new Telescope();
            string shown_port = null;
            int shown_guide_rate = -1;
            OnDialog(form =>
            {
                shown_port = Find<TextBox>(form, "port_name").Text;
                shown_guide_rate = Find<ComboBox>(form, "user_guide_rate").SelectedIndex;
                Find<TextBox>(form, "port_name").Text = "COM7";
                Find<CheckBox>(form, "enable_sync").Checked = true;
                Find<CheckBox>(form, "enable_unattended_flip").Checked = true;
                form.AcceptButton.PerformClick();
            });
            scope.SetupDialog();

            Assert.Equal("127.0.0.1:3490", shown_port);
            // The stored guide rate of 3 appears as the combo box's selected index.
            Assert.Equal(3, shown_guide_rate);
            Assert.Equal("COM7", profile.GetValue(Rig.driver_id, "port_name", "com_settings", ""));
            // A new Telescope reads the saved settings, so CanSync shows that enable_sync was
            // stored.
            Assert.True(new Telescope().CanSync);
            long ticked = long.Parse(profile.GetValue(Rig.driver_id, "enable_unattended_flip_time", "mount_settings", "0"));
            // The flip time is stored as a UTC file time in 100 ns ticks, so 600 seconds is 600 ×
            // 10^7 ticks.
            Assert.InRange(DateTime.UtcNow.ToFileTimeUtc() - ticked, 0, 600L * 10000000);

            OnDialog(form =>
            {
                Find<CheckBox>(form, "enable_sync").Checked = false;
                form.CancelButton.PerformClick();
            });
            scope.SetupDialog();
            // Cancel discards the cleared checkbox, so sync stays enabled.
            Assert.True(new Telescope().CanSync);
        }
    }
}
