namespace RosterScan.UI;

// net48's TextBox has no PlaceholderText (it came with .NET Core 3.0). The hint is a grey label
// inside the box, shown while the box is empty and unfocused, so it never becomes the box's Text.
internal static class TextBoxCompat
{
    extension(TextBox t)
    {
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Cursor = Cursors.IBeam };
                hint.Click += (_, _) => t.Focus();
                t.TextChanged += (_, _) => Update();
                t.GotFocus += (_, _) => Update();
                t.LostFocus += (_, _) => Update();
                t.Controls.Add(hint);
                void Update() => hint.Visible = t.Text.Length == 0 && !t.Focused;
            }
        }
    }
}
