/*
 * A modal password prompt. With confirm, it adds a second box and label and grows 40 pixels
 * taller. OK closes the dialog only when the password is non-empty and, with confirm, the two
 * entries match. Callers read Password after an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DalreLix;

/// <summary>Asks for a backup password; with confirm, twice.</summary>
internal sealed class PasswordDialog : Form
{
    private readonly TextBox _pass;
    private readonly TextBox? _again;

    public string Password => _pass.Text;

    public PasswordDialog(string title, string text, bool confirm)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        // 200 pixels gives room for the second label and box; without them, 160.
        ClientSize = new Size(380, confirm ? 200 : 160);
        var label = new Label { Text = text, Location = new Point(12, 12), Size = new Size(356, 48) };
        _pass = new TextBox { UseSystemPasswordChar = true, Location = new Point(12, 66), Width = 356 };
        Controls.Add(label);
        Controls.Add(_pass);
        // y is the row of the buttons, moved down to 156 when the confirm box is present.
        int y = 100;
        if (confirm)
        {
            Controls.Add(new Label { Text = "Повтори пароль:", Location = new Point(12, 98), AutoSize = true });
            _again = new TextBox { UseSystemPasswordChar = true, Location = new Point(12, 118), Width = 356 };
            Controls.Add(_again);
            y = 156;
        }
        var ok = new Button { Text = "OK", Location = new Point(212, y), Width = 75 };
        // Cancel closes the form through its DialogResult. OK has none, so its click handler
        // decides.
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(293, y), Width = 75 };
        ok.Click += (_, _) =>
        {
            string? problem = _pass.Text.Length == 0 ? "Введи пароль"
                : _again != null && _again.Text != _pass.Text ? "Пароли не совпадают" : null;
            if (problem != null)
            {
                MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning here leaves the dialog open for another try.
                return;
            }
            DialogResult = DialogResult.OK;
        };
        Controls.Add(ok);
        Controls.Add(cancel);
        // Enter triggers the OK check and Esc cancels.
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
