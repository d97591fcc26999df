/*
 * Builds the driver's settings dialog in code: a two-column table whose rows pair a label with one
 * or more editing controls, filled from the DriverSettings object passed in. Loaded values are
 * clamped or replaced by defaults so that every control accepts them. OK copies the controls back
 * into that same object and closes with DialogResult.OK. Cancel closes without writing anything,
 * so the object keeps its earlier values.
 */
using System;
using System.Windows.Forms;

namespace ASCOM.sollavan
{
    /// <summary>
    /// The driver's settings dialog: shows the settings, and copies them back on OK.
    /// </summary>
    public class SetupDialogForm : Form
    {
        /// <summary>
        /// user guide rates in arcsec/s, by their index user_guide_rate
        /// </summary>
        private static readonly string[] guide_rates = { "15.0", "7.5", "5.0", "3.75", "3.0", "2.25", "1.5" };

        /// <summary>
        /// Edited in place: OkClick writes straight into this object.
        /// </summary>
        private readonly DriverSettings settings;
        /// <summary>
        /// AddRow adds a label, then a cell; with two columns, each such pair fills one row.
        /// </summary>
        private readonly TableLayoutPanel layout = new TableLayoutPanel();
        private readonly TextBox port_name = new TextBox();
        private readonly CheckBox user_set_slew_rate = new CheckBox();
        /// <summary>
        /// Holds whole degrees per second from 0 to 100, using the default minimum and decimals;
        /// OkClick stores the value as an int.
        /// </summary>
        private readonly NumericUpDown user_slew_rate = new NumericUpDown();
        private readonly CheckBox user_set_guide_rate = new CheckBox();
        /// <summary>
        /// Its SelectedIndex, not the shown text, is the stored setting: index 1 means "7.5".
        /// </summary>
        private readonly ComboBox user_guide_rate = new ComboBox();
        private readonly CheckBox enable_fine_movement_slew = new CheckBox();
        private readonly CheckBox enable_sync = new CheckBox();
        private readonly CheckBox use_sync_as_alignment = new CheckBox();
        private readonly CheckBox enable_driver_caching = new CheckBox();
        private readonly CheckBox use_J2000_coords = new CheckBox();
        private readonly CheckBox enable_unchecked_raw_commands = new CheckBox();
        private readonly CheckBox use_keypad_defined_park_position = new CheckBox();
        private readonly CheckBox enable_refraction_update = new CheckBox();
        /// <summary>
        /// Stored as an index from 0 to 2, matching the number at the start of each item.
        /// </summary>
        private readonly ComboBox refraction_update_time = new ComboBox();
        private readonly TextBox refraction_update_file = new TextBox();
        private readonly ComboBox slew_in_wrong_tracking_state_behaviour = new ComboBox();
        private readonly NumericUpDown optics_focal = new NumericUpDown();
        private readonly NumericUpDown optics_diameter = new NumericUpDown();
        private readonly NumericUpDown optics_obstruction = new NumericUpDown();
        private readonly CheckBox enable_unattended_flip = new CheckBox();

        public SetupDialogForm(DriverSettings settings_)
        {
            settings = settings_;
            Text = "cylaVia Mount Setup";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.ColumnCount = 2;
            layout.AutoSize = true;
            layout.Dock = DockStyle.Fill;
            Controls.Add(layout);

            user_slew_rate.Maximum = 100;
            user_guide_rate.DropDownStyle = ComboBoxStyle.DropDownList;
            user_guide_rate.Items.AddRange(guide_rates);
            refraction_update_time.DropDownStyle = ComboBoxStyle.DropDownList;
            refraction_update_time.Items.AddRange(new object[] { "0: at once", "1: while status is 6", "2: also before guide pulses" });
            slew_in_wrong_tracking_state_behaviour.DropDownStyle = ComboBoxStyle.DropDownList;
            slew_in_wrong_tracking_state_behaviour.Items.AddRange(new object[] { "0: change tracking state", "1: try anyway", "2: refuse the slew" });
            // Each Maximum is set before the matching Value below, because NumericUpDown throws
            // when Value lies outside Minimum..Maximum, and the default Maximum is 100.
            optics_focal.Maximum = 100000;
            optics_diameter.Maximum = 10000;
            // Obstruction is a fraction of the diameter, edited from 0 to 1 in steps of 0.01.
            optics_obstruction.Maximum = 1;
            optics_obstruction.DecimalPlaces = 2;
            optics_obstruction.Increment = 0.01M;

            AddRow("Port (COM<n> or ip[:port])", port_name);
            AddRow("User slew rate (deg/s)", user_set_slew_rate, user_slew_rate);
            AddRow("User guide rate (arcsec/s)", user_set_guide_rate, user_guide_rate);
            AddRow("Fine slews", enable_fine_movement_slew);
            AddRow("Sync enabled", enable_sync);
            AddRow("Sync as alignment", use_sync_as_alignment);
            AddRow("Driver caching", enable_driver_caching);
            AddRow("J2000 coordinates", use_J2000_coords);
            AddRow("Unchecked raw commands", enable_unchecked_raw_commands);
            AddRow("Keypad-defined park position", use_keypad_defined_park_position);
            AddRow("Refraction update", enable_refraction_update, refraction_update_time);
            AddRow("Refraction file", refraction_update_file);
            AddRow("Slew in wrong tracking state", slew_in_wrong_tracking_state_behaviour);
            AddRow("Focal length (mm)", optics_focal);
            AddRow("Diameter (mm)", optics_diameter);
            AddRow("Obstruction (fraction of diameter)", optics_obstruction);
            AddRow("Unattended flip (for 10 minutes)", enable_unattended_flip);

            Button ok = new Button();
            ok.Text = "OK";
            // OK has no preset DialogResult; it closes the dialog only through OkClick, after the
            // settings are written.
            ok.Click += OkClick;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            // Cancel's DialogResult closes a modal dialog without running any code that touches
            // the settings.
            cancel.DialogResult = DialogResult.Cancel;
            // The empty label keeps the label-and-cell pairing, so both buttons sit in the
            // right-hand column.
            AddRow("", ok, cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Loading comes after the item lists above, since SelectedIndex can only pick an
            // existing item.
            port_name.Text = settings.port.port_name;
            user_set_slew_rate.Checked = settings.user_set_slew_rate;
            // Clamped into the control's range so the assignment cannot throw; for example, 150
            // shows as 100 and -5 as 0.
            user_slew_rate.Value = Math.Max(0, Math.Min(100, settings.user_slew_rate));
            user_set_guide_rate.Checked = settings.user_set_guide_rate;
            // An index outside 0..6, such as -1 or 7, falls back to 1, shown as "7.5".
            user_guide_rate.SelectedIndex = ((settings.user_guide_rate >= 0) && (settings.user_guide_rate < guide_rates.Length)) ? settings.user_guide_rate : 1;
            enable_fine_movement_slew.Checked = settings.enable_fine_movement_slew;
            enable_sync.Checked = settings.enable_sync;
            use_sync_as_alignment.Checked = settings.use_sync_as_alignment;
            enable_driver_caching.Checked = settings.enable_driver_caching;
            use_J2000_coords.Checked = settings.use_J2000_coords;
            enable_unchecked_raw_commands.Checked = settings.enable_unchecked_raw_commands;
            use_keypad_defined_park_position.Checked = settings.use_keypad_defined_park_position;
            enable_refraction_update.Checked = settings.enable_refraction_update;
            // Anything outside 0..2 shows as 0.
            refraction_update_time.SelectedIndex = ((settings.refraction_update_time >= 0) && (settings.refraction_update_time <= 2)) ? settings.refraction_update_time : 0;
            refraction_update_file.Text = settings.refraction_update_file;
            // Anything outside 0..2 shows as 2, refuse the slew.
            slew_in_wrong_tracking_state_behaviour.SelectedIndex = ((settings.slew_in_wrong_tracking_state_behaviour >= 0) && (settings.slew_in_wrong_tracking_state_behaviour <= 2)) ? settings.slew_in_wrong_tracking_state_behaviour : 2;
            // Clamped like the slew rate before the cast to decimal; for example, 120000 mm shows
            // as 100000.
            optics_focal.Value = (decimal)Math.Max(0.0, Math.Min(100000.0, settings.optics_focal));
            optics_diameter.Value = (decimal)Math.Max(0.0, Math.Min(10000.0, settings.optics_diameter));
            optics_obstruction.Value = (decimal)Math.Max(0.0, Math.Min(1.0, settings.optics_obstruction));
            // Shows the stored flag; OkClick writes this flag back only when the box is checked.
            enable_unattended_flip.Checked = settings.enable_unattended_flip;

            // each control is named after the setting it edits
            foreach (System.Reflection.FieldInfo field in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                // Instance fields include settings, which is no Control and is skipped; the static
                // guide_rates is not listed at all. Each control's Name becomes its field name,
                // such as "port_name".
                Control control = field.GetValue(this) as Control;
                if (control != null)
                {
                    control.Name = field.Name;
                }
            }
        }

        /// <summary>
        /// adds a labelled row of controls
        /// </summary>
        private void AddRow(string label, params Control[] controls)
        {
            // The label goes into column 0 and sizes to its text.
            Label text = new Label();
            text.Text = label;
            text.AutoSize = true;
            layout.Controls.Add(text);
            // One cell holds all the given controls side by side; WrapContents false keeps them on
            // one line, such as a checkbox and its value.
            FlowLayoutPanel cell = new FlowLayoutPanel();
            cell.AutoSize = true;
            cell.WrapContents = false;
            cell.Controls.AddRange(controls);
            layout.Controls.Add(cell);
        }

        /// <summary>
        /// copies the controls into the settings and closes the dialog
        /// </summary>
        private void OkClick(object sender, EventArgs e)
        {
            // Trimmed, so " COM3 " is stored as "COM3"; the refraction file text below is stored
            // as typed.
            settings.port.port_name = port_name.Text.Trim();
            settings.user_set_slew_rate = user_set_slew_rate.Checked;
            // The cast drops no fraction, as the control allows no decimals.
            settings.user_slew_rate = (int)user_slew_rate.Value;
            settings.user_set_guide_rate = user_set_guide_rate.Checked;
            // This is a DropDownList index, always 0..6, since the constructor selected an item
            // and the user can only pick another.
            settings.user_guide_rate = user_guide_rate.SelectedIndex;
            settings.enable_fine_movement_slew = enable_fine_movement_slew.Checked;
            settings.enable_sync = enable_sync.Checked;
            settings.use_sync_as_alignment = use_sync_as_alignment.Checked;
            settings.enable_driver_caching = enable_driver_caching.Checked;
            settings.use_J2000_coords = use_J2000_coords.Checked;
            settings.enable_unchecked_raw_commands = enable_unchecked_raw_commands.Checked;
            settings.use_keypad_defined_park_position = use_keypad_defined_park_position.Checked;
            settings.enable_refraction_update = enable_refraction_update.Checked;
            settings.refraction_update_time = refraction_update_time.SelectedIndex;
            settings.refraction_update_file = refraction_update_file.Text;
            settings.slew_in_wrong_tracking_state_behaviour = slew_in_wrong_tracking_state_behaviour.SelectedIndex;
            settings.optics_focal = (double)optics_focal.Value;
            settings.optics_diameter = (double)optics_diameter.Value;
            settings.optics_obstruction = (double)optics_obstruction.Value;
            // Only checking the box writes: with the box clear, the three unattended-flip settings
            // keep the values they had.
            if (enable_unattended_flip.Checked)
            {
                settings.enable_unattended_flip = true;
                settings.enable_unattended_flip_was_checked = true;
                // Stamps when the flip was enabled, as UTC file time: 100-nanosecond intervals
                // since 1601.
                settings.enable_unattended_flip_time = DateTime.UtcNow.ToFileTimeUtc();
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
