/*
 * Builds a fixed-size Windows Forms dialog for a virtual folder's name, patterns, colour and
 * shared and universal flags, laid out in a two-column table above OK and Cancel. When the given
 * node's tag marks it as a schema folder node, the constructor loads that folder from Folders by
 * node name and navigation context and fills the fields; otherwise the fields start empty with no
 * colour. The properties read the controls' current values, with text trimmed. HasChanged compares
 * only the name and colour against the values captured once the fields were filled.
 */
using System;
using System.Windows.Forms;

namespace SsmsVirtualFolders
{
    /// <summary>
    /// Asks for a virtual folder's name, patterns, colour and sharing. Opened on a virtual folder it
    /// shows that folder's values; opened on a container it starts empty.
    /// </summary>
    public class FolderDialog : Form
    {
        private readonly TextBox _folderName = new TextBox { Name = "FolderName", Width = 300 };
        private readonly TextBox _match = new TextBox { Name = "Match", Width = 300 };
        private readonly ComboBox _color = new ComboBox { Name = "Color", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly CheckBox _shared = new CheckBox { Name = "Shared", Text = "Shared (all machines)", AutoSize = true };
        private readonly CheckBox _universal = new CheckBox { Name = "Universal", Text = "Universal (every context)", AutoSize = true };
        private readonly Button _ok = new Button { Name = "OK", Text = "OK", DialogResult = DialogResult.OK };
        private readonly Button _cancel = new Button { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly string _openedName;
        private readonly string _openedColor;

        public FolderDialog(string navigationContext, TreeNode node, Folders folders, bool isDemoLicense)
        {
            Text = isDemoLicense ? "Virtual Folder - DEMO LICENSE" : "Virtual Folder";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AcceptButton = _ok;
            CancelButton = _cancel;

            // The keys of the colour images in the tree's image list; empty is no colour.
            _color.Items.AddRange(new object[] { "", "Green", "Blue", "Red", "Orange", "Yellow" });
            _color.SelectedIndex = 0;
            // A null node or tag, or any other tag, keeps the empty defaults; the tag is compared
            // through ToString.
            if (node != null && node.Tag != null && node.Tag.ToString() == ObjectExplorerExtender.SchemaFolderNodeTag)
            {
                var folder = folders.getFolder(node.Name, navigationContext);
                _folderName.Text = folder.folderName;
                _match.Text = folder.match;
                _shared.Checked = folder.shared;
                _universal.Checked = folder.universal;
                // A colour is selected only if it is one of the listed keys; a null or unknown
                // colour leaves the empty entry, meaning no colour.
                if (_color.Items.Contains(folder.color ?? "")) _color.SelectedItem = folder.color ?? "";
            }
            // These are captured after loading, so HasChanged reports only the user's edits.
            // Patterns and the two flags are not captured, so changing only those leaves
            // HasChanged false.
            _openedName = FolderName;
            _openedColor = Color;

            // OK is refused while the folder has no name.
            _ok.Enabled = FolderName.Length > 0;
            // The same check runs on every edit, and FolderName is trimmed, so a name of only
            // spaces keeps OK disabled.
            _folderName.TextChanged += (sender, e) => _ok.Enabled = FolderName.Length > 0;

            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            layout.Controls.Add(new Label { Text = "Folder name", AutoSize = true });
            layout.Controls.Add(_folderName);
            layout.Controls.Add(new Label { Text = "Patterns (% _, ; between)", AutoSize = true });
            layout.Controls.Add(_match);
            layout.Controls.Add(new Label { Text = "Colour", AutoSize = true });
            layout.Controls.Add(_color);
            layout.Controls.Add(_shared);
            layout.Controls.Add(_universal);
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            // With right-to-left flow the first control added sits at the right edge, so Cancel is
            // rightmost and OK is to its left.
            buttons.Controls.AddRange(new Control[] { _cancel, _ok });
            layout.Controls.Add(buttons);
            // Spanning both columns puts the buttons on a row of their own beneath the two
            // checkboxes.
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);
        }

        public string FolderName => _folderName.Text.Trim();

        public string Match => _match.Text.Trim();

        public bool Shared => _shared.Checked;

        public bool Universal => _universal.Checked;

        /// <summary>
        /// With a drop-down list and index 0 set at construction, this is always one of the listed
        /// strings; "" means no colour.
        /// </summary>
        public string Color => (string)_color.SelectedItem;

        /// <summary>True when the name or colour differ from what the dialog opened with.</summary>
        public bool HasChanged => FolderName != _openedName || Color != _openedColor;
    }
}
