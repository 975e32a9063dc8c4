/*
 * Modal prompt that asks for a client ID, checks it against the host API and reports the outcome
 * as a DialogResult. The constructor builds every control and the private form once.
 * CommonDialog.ShowDialog calls RunDialog, which shows that form modally and returns true only
 * when the submit handler has set DialogResult.OK. Submit uppercases the entered text into
 * ClientID, awaits GetWebserverInfo, then either closes the form or shows the error label and
 * leaves the form open for another try. Cancel or Escape closes with DialogResult.Cancel, Reset
 * clears the input between uses, and Dispose releases the form and the fonts created here.
 */
using EvtaRo.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection.Metadata;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace EvtaRo
{
    /// <summary>
    /// Deriving from CommonDialog lets callers use the standard ShowDialog pattern, while the
    /// window itself is the private dialogForm rather than a Form subclass.
    /// </summary>
    public class AccountCodeDialog : CommonDialog
    {
        private readonly IHostApiService _hostApiService;
        /// <summary>
        /// Typed as the main form's logger, so messages from this dialog are logged under the
        /// MainForm category.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<MainForm> _logger;
        private readonly Label _titleLabel;
        private readonly TextBox _textBox;
        private readonly Button _submitButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Shared by the submit handler and Reset; it starts hidden and is shown after a rejected
        /// or failed check.
        /// </summary>
        private Label errorLabel;
        /// <summary>
        /// Owns every control built below, so disposing it also disposes them, which is why Dispose
        /// reads their fonts first.
        /// </summary>
        private Form dialogForm;
        private TableLayoutPanel mainTableLayoutPanel;
        private TableLayoutPanel buttonTableLayoutPanel;

        /// <summary>
        /// Holds the uppercased text of the most recent submit and is set before validation, so it
        /// is a confirmed ID only when ShowDialog returned OK.
        /// </summary>
        public string ClientID { get; private set; }

        public AccountCodeDialog(IHostApiService hostApiService, Microsoft.Extensions.Logging.ILogger<MainForm> logger)
        {
            _hostApiService = hostApiService;
            _logger = logger;

            _titleLabel = new Label();
            _textBox = new TextBox();
            _submitButton = new Button();
            _cancelButton = new Button();
            errorLabel = new Label();
            mainTableLayoutPanel = new TableLayoutPanel();
            buttonTableLayoutPanel = new TableLayoutPanel();

            _textBox.Width = 395;
            _textBox.Font = new System.Drawing.Font(_textBox.Font.FontFamily, 8F);
            // Height is one line of text in the newly set font plus 15 pixels, so it must be
            // measured after the font is assigned.
            _textBox.Height = TextRenderer.MeasureText("A", _textBox.Font).Height + 15;

            _titleLabel.Width = 400;
            _titleLabel.Font = new System.Drawing.Font(_titleLabel.Font.FontFamily, 12F);
            _titleLabel.Height = TextRenderer.MeasureText("A", _titleLabel.Font).Height + 15;
            _titleLabel.Text = "Please enter your Fennotra Client ID";

            _submitButton.Text = "OK";
            _submitButton.Font = new System.Drawing.Font(_submitButton.Font.FontFamily, 8F);
            _submitButton.Height = TextRenderer.MeasureText("A", _submitButton.Font).Height + 4;
            _submitButton.FlatStyle = FlatStyle.Flat;
            _submitButton.FlatAppearance.BorderSize = 0;
            _submitButton.BackColor = System.Drawing.Color.FromArgb(0, 62, 128);
            _submitButton.ForeColor = System.Drawing.Color.White;
            _submitButton.AutoSize = true;
            // The async lambda lets the UI thread keep processing messages while the host API call
            // runs; SubmitButton_Click catches its own exceptions, so none escape this handler.
            _submitButton.Click += async (sender, e) => { await SubmitButton_Click(sender, e); };

            _cancelButton.Text = "Cancel";
            _cancelButton.FlatStyle = FlatStyle.Flat;
            _cancelButton.Font = new System.Drawing.Font(_cancelButton.Font.FontFamily, 8F);
            _cancelButton.Height = TextRenderer.MeasureText("A", _cancelButton.Font).Height + 4;
            _cancelButton.FlatAppearance.BorderSize = 0;
            _cancelButton.BackColor = System.Drawing.Color.FromArgb(255, 199, 21);
            _cancelButton.ForeColor = System.Drawing.Color.FromArgb(0, 62, 128);
            _cancelButton.AutoSize = true;
            // Also fires on Escape, because the form's CancelButton points to this button.
            _cancelButton.Click += CancelButton_Click;

            //errorLabel
            errorLabel.Text = "Client ID is not valid";
            errorLabel.Font = new System.Drawing.Font(errorLabel.Font.FontFamily, 10F, System.Drawing.FontStyle.Bold);
            errorLabel.Height = TextRenderer.MeasureText("A", errorLabel.Font).Height + 4;
            errorLabel.ForeColor = System.Drawing.Color.Red;
            errorLabel.AutoSize = true;
            // Each new submit and each Reset hides the label again.
            errorLabel.Visible = false;
            errorLabel.Anchor = AnchorStyles.Left;

            buttonTableLayoutPanel.ColumnCount = 2;
            buttonTableLayoutPanel.RowCount = 1;
            // The first column takes all spare width for the error text, and the second sizes to
            // the buttons, which keeps them on the right.
            buttonTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttonTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());

            buttonTableLayoutPanel.Controls.Add(errorLabel, 0, 0);
            buttonTableLayoutPanel.SetCellPosition(errorLabel, new TableLayoutPanelCellPosition(0, 0));
            buttonTableLayoutPanel.SetRowSpan(errorLabel, 1);
            errorLabel.Anchor = AnchorStyles.Left;

            // The RightToLeft flow puts Cancel, added first, at the far right, with OK to its
            // left.
            var buttonsFlowLayoutPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false
            };
            buttonsFlowLayoutPanel.Controls.Add(_cancelButton);
            buttonsFlowLayoutPanel.Controls.Add(_submitButton);

            buttonTableLayoutPanel.Controls.Add(buttonsFlowLayoutPanel, 1, 0);
            buttonTableLayoutPanel.Dock = DockStyle.Fill;
            buttonTableLayoutPanel.AutoSize = true;
            buttonTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonTableLayoutPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            mainTableLayoutPanel.ColumnCount = 1;
            mainTableLayoutPanel.RowCount = 3;
            mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            mainTableLayoutPanel.RowStyles.Add(new RowStyle());

            mainTableLayoutPanel.Controls.Add(_titleLabel, 0, 0);
            mainTableLayoutPanel.Controls.Add(_textBox, 0, 1);
            mainTableLayoutPanel.Controls.Add(buttonTableLayoutPanel, 0, 2);
            mainTableLayoutPanel.Dock = DockStyle.Fill;
            mainTableLayoutPanel.AutoSize = true;
            mainTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // AcceptButton makes Enter click OK, which runs the async check rather than closing
            // the form directly. ControlBox false removes the title-bar buttons.
            dialogForm = new Form
            {
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Controls =
                {
                    mainTableLayoutPanel
                },
                ControlBox = false,
                ShowInTaskbar = false,
                AcceptButton = _submitButton,
                CancelButton = _cancelButton,
                TopMost = true,
                StartPosition = FormStartPosition.CenterScreen,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new System.Drawing.Size(400, 120)
            };
        }

        /// <summary>
        /// Example: typing "ab12" sends "AB12" to GetWebserverInfo. A non-null result with IsValid
        /// true sets DialogResult.OK, which ends the modal loop in RunDialog. A null or invalid
        /// result, or a thrown exception, shows the error label and keeps the form open.
        /// </summary>
        private async Task SubmitButton_Click(object sender, EventArgs e)
        {
            try
            {
                errorLabel.Visible = false;
                ClientID = _textBox.Text.ToUpper();

                var result = await _hostApiService.GetWebserverInfo(ClientID);
                if (result != null && result.IsValid == true)
                {
                    // Setting DialogResult on a modally shown form closes it, so no explicit Close
                    // is needed here.
                    dialogForm.DialogResult = DialogResult.OK;
                    return;
                }
                else
                {
                    errorLabel.Visible = true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the user sees the same error text as
                // for an invalid ID.
                _logger.LogError("Account dialog submit error: " + ex.Message);
                errorLabel.Visible = true;
            }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            dialogForm.DialogResult = DialogResult.Cancel;
            dialogForm.Close();
        }

        /// <summary>
        /// ClientID is not cleared here, so it keeps the last submitted value until the next
        /// submit.
        /// </summary>
        public override void Reset()
        {
            _textBox.Text = string.Empty;
            errorLabel.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The fonts are read before the form is disposed, because disposing the form also
                // disposes these child controls. Each font is a new Font created in the
                // constructor.
                var fonts = new[] { _titleLabel.Font, _textBox.Font, _submitButton.Font, _cancelButton.Font, errorLabel.Font };
                dialogForm.Dispose();
                foreach (var font in fonts) font.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            // The owner handle is ignored and the form is shown without an owner, so TopMost and
            // CenterScreen decide where it appears.
            return dialogForm.ShowDialog() == DialogResult.OK;
        }
    }
}
