/*
 * Collects a setup code and the user's first and last name in a fixed-size dialog, then passes
 * them to the enrollment service to register the device. The constructor builds the control tree
 * once, and the server URL default is loaded when the form is first shown. The server URL field
 * stays hidden unless the advanced checkbox is ticked, and its text is sent only in that case. A
 * successful result sets DialogResult to OK and closes the form, so the caller can check the value
 * returned by ShowDialog. Validation failures, failed results and exceptions keep the form open
 * and show red status text.
 */
using SolraTia.Application.Services;
using SolraTia.Domain.Snapshots;

namespace SolraTia.WinForms.Forms;

public sealed class EnrollmentForm : Form
{
    /// <summary>
    /// Used both to look up the default server URL and to perform the enrollment.
    /// </summary>
    private readonly AgentEnrollmentService _enrollmentService;
    /// <summary>
    /// Starts with a hard-coded fallback, which LoadDefaultsAsync replaces once the form is shown.
    /// </summary>
    private readonly TextBox _serverUrl = new() { Text = "https://agent-portal.example" };
    /// <summary>
    /// Typed letters are converted to upper case, so the setup code always reaches the service in
    /// upper case.
    /// </summary>
    private readonly TextBox _setupCode = new() { CharacterCasing = CharacterCasing.Upper };
    private readonly TextBox _firstName = new();
    private readonly TextBox _lastName = new();
    /// <summary>
    /// Single status line shared by validation, progress, success and error messages; each path
    /// sets its own ForeColor to mark the outcome.
    /// </summary>
    private readonly Label _status = new()
    {
        AutoSize = false,
        Height = 74,
        Text = "Kurulum kodunu girip cihazı kaydedin.",
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly Button _enrollButton = new() { Text = "Cihazı Kaydet", Height = 44, Width = 190, Anchor = AnchorStyles.Top | AnchorStyles.Left };
    private readonly CheckBox _advanced = new() { Text = "Gelişmiş bağlantı ayarı", AutoSize = true };
    /// <summary>
    /// This label, the help text and the URL box start hidden and are shown together by
    /// ToggleAdvanced.
    /// </summary>
    private readonly Label _serverLabel = new() { Text = "Bootstrap URL", AutoSize = true, Visible = false };
    private readonly Label _serverHelp = new() { Text = "Normal kullanımda bu alan gerekmez. Local test için http://localhost:5011 yazılabilir.", AutoSize = false, Height = 36, Visible = false };

    public EnrollmentForm(AgentEnrollmentService enrollmentService)
    {
        _enrollmentService = enrollmentService;
        Text = "Talvolia IT Agent Kurulum";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 590);
        Size = new Size(760, 590);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        // Scales the form and its fixed pixel sizes with the display DPI.
        AutoScaleMode = AutoScaleMode.Dpi;

        // The layout must exist before Shown fires, because LoadDefaultsAsync writes into the
        // already-placed URL text box.
        BuildLayout();
        // The async lookup runs after the window is displayed rather than in the constructor, so
        // construction does not wait on the service.
        Shown += async (_, _) => await LoadDefaultsAsync();
    }

    private void BuildLayout()
    {
        BackColor = Color.FromArgb(241, 245, 249);
        Font = new Font("Segoe UI", 9F);

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(26),
            ColumnCount = 1,
            RowCount = 1,
            BackColor = Color.FromArgb(241, 245, 249)
        };

        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(30)
        };

        // Column 0 (150 px) holds the labels and column 1 the inputs. Rows 0–2 are the header, 3–5
        // the inputs, 6 the checkbox, 7 the server URL, 8 the button and status, and 9 the help
        // text in the remaining height.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 10,
            BackColor = Color.White
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var title = new Label
        {
            Text = "Talvolia IT Agent",
            Font = new Font("Segoe UI", 21F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(title, 0, 0);
        // Spanning both columns lets the header text use the full card width.
        root.SetColumnSpan(title, 2);

        var subtitle = new Label
        {
            Text = "Tek kod ile merkezi bağlantı ve kayıt politikası otomatik çözümlenir.",
            ForeColor = Color.FromArgb(71, 85, 105),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(subtitle, 0, 1);
        root.SetColumnSpan(subtitle, 2);

        var info = new Label
        {
            Text = "Kullanıcıların teknik ayar girmesine gerek yoktur. Kurulum kodu WebApp tarafında üretilir.",
            ForeColor = Color.FromArgb(29, 78, 216),
            BackColor = Color.FromArgb(239, 246, 255),
            Padding = new Padding(12, 8, 12, 8),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(info, 0, 2);
        root.SetColumnSpan(info, 2);

        AddRow(root, 3, "Kurulum Kodu", _setupCode);
        AddRow(root, 4, "Ad", _firstName);
        AddRow(root, 5, "Soyad", _lastName);

        _advanced.CheckedChanged += (_, _) => ToggleAdvanced();
        _advanced.ForeColor = Color.FromArgb(15, 23, 42);
        _advanced.Margin = new Padding(0, 6, 0, 0);
        root.Controls.Add(_advanced, 1, 6);

        _serverUrl.Visible = false;
        _serverLabel.ForeColor = Color.FromArgb(51, 65, 85);
        _serverLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _serverLabel.Dock = DockStyle.Fill;
        _serverLabel.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(_serverLabel, 0, 7);
        PrepareTextBox(_serverUrl);
        root.Controls.Add(_serverUrl, 1, 7);

        _serverHelp.ForeColor = Color.FromArgb(100, 116, 139);
        _serverHelp.Dock = DockStyle.Fill;
        _serverHelp.Visible = false;
        root.Controls.Add(_serverHelp, 1, 9);

        _enrollButton.Click += async (_, _) => await EnrollAsync();
        _enrollButton.BackColor = Color.FromArgb(37, 99, 235);
        _enrollButton.ForeColor = Color.White;
        _enrollButton.FlatStyle = FlatStyle.Flat;
        _enrollButton.FlatAppearance.BorderSize = 0;
        _enrollButton.Margin = new Padding(0, 12, 12, 0);
        _enrollButton.Visible = true;
        _status.ForeColor = Color.FromArgb(71, 85, 105);
        _status.Padding = new Padding(8, 10, 0, 0);
        _status.Margin = new Padding(0, 8, 0, 0);
        _status.Dock = DockStyle.Fill;

        // Nested grid that places the button in a 205 px column, with the status label filling the
        // rest of row 8.
        var actionRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.White
        };
        actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
        actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        actionRow.Controls.Add(_enrollButton, 0, 0);
        actionRow.Controls.Add(_status, 1, 0);
        root.Controls.Add(actionRow, 1, 8);

        card.Controls.Add(root);
        shell.Controls.Add(card, 0, 0);
        Controls.Add(shell);
        // Pressing Enter in any text box triggers the enroll button's Click handler.
        AcceptButton = _enrollButton;
        // Puts the initial focus on the setup code box, the first required field.
        _setupCode.Select();
    }

    private async Task LoadDefaultsAsync()
    {
        // An exception from the lookup and a null or whitespace result both fall back to the
        // hard-coded URL, so this method never leaves the field empty.
        try
        {
            var value = await _enrollmentService.GetDefaultServerUrlAsync();
            _serverUrl.Text = string.IsNullOrWhiteSpace(value) ? "https://agent-portal.example" : value;
        }
        catch
        {
            _serverUrl.Text = "https://agent-portal.example";
        }
    }

    /// <summary>
    /// Keeps the label, box and help text in step with the checkbox; unchecking hides them but
    /// keeps any edited URL text.
    /// </summary>
    private void ToggleAdvanced()
    {
        _serverLabel.Visible = _advanced.Checked;
        _serverUrl.Visible = _advanced.Checked;
        _serverHelp.Visible = _advanced.Checked;
    }

    /// <summary>
    /// Puts a bold label in column 0 and the styled input in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel root, int row, string label, TextBox input)
    {
        root.Controls.Add(new Label
        {
            Text = label,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(51, 65, 85),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        }, 0, row);
        PrepareTextBox(input);
        root.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// The fill dock with 6 px top and bottom margins fits the box into the 42 px input rows.
    /// </summary>
    private static void PrepareTextBox(TextBox textBox)
    {
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.Dock = DockStyle.Fill;
        textBox.Margin = new Padding(0, 6, 0, 6);
    }

    private async Task EnrollAsync()
    {
        // Only checks for blank or whitespace input; values that pass are sent exactly as typed,
        // without trimming.
        if (string.IsNullOrWhiteSpace(_setupCode.Text) || string.IsNullOrWhiteSpace(_firstName.Text) || string.IsNullOrWhiteSpace(_lastName.Text))
        {
            _status.ForeColor = Color.FromArgb(185, 28, 28);
            _status.Text = "Kurulum kodu, ad ve soyad zorunludur.";
            return;
        }

        // Disabling the button stops repeated clicks or Enter presses from starting a second
        // enrollment while the call is pending; the finally block re-enables it.
        _enrollButton.Enabled = false;
        _status.ForeColor = Color.FromArgb(29, 78, 216);
        _status.Text = "Kurulum kodu çözümleniyor ve cihaz kaydı hazırlanıyor...";

        try
        {
            // When the checkbox is unchecked, ServerBaseUrl is an empty string even if a default
            // URL was loaded, so choosing the server is left to the service.
            var result = await _enrollmentService.EnrollAsync(new EnrollmentProfile
            {
                ServerBaseUrl = _advanced.Checked ? _serverUrl.Text : string.Empty,
                SetupCode = _setupCode.Text,
                FirstName = _firstName.Text,
                LastName = _lastName.Text
            });

            // A failed result shows the service's message and keeps the form open so the user can
            // retry.
            if (!result.Success)
            {
                _status.ForeColor = Color.FromArgb(185, 28, 28);
                _status.Text = result.Message;
                return;
            }

            _status.ForeColor = Color.FromArgb(22, 101, 52);
            _status.Text = result.Message;
            // The caller sees OK only on this path; closing or cancelling the dialog any other way
            // does not set OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception is shown as its raw message instead of escaping the async event
            // handler.
            _status.ForeColor = Color.FromArgb(185, 28, 28);
            _status.Text = ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return after a failed result and after Close
            // on success.
            _enrollButton.Enabled = true;
        }
    }
}
