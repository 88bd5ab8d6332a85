using System;
using System.Drawing;
using System.Windows.Forms;
using Localization;

namespace App
{
/// <summary>
/// Modal editor for one page's override. The caller reads GetKey and GetConfig after it closes, and
/// the form itself writes nothing anywhere.
/// </summary>
internal sealed class RecordEditorForm : Form
{
  private readonly PageRecord _record;
  private readonly SiteConfig _current;
  private readonly TextBox _rootBox = new TextBox();
  private readonly TextBox _themeBox = new TextBox();
  private readonly TextBox _titleBox = new TextBox();
  private readonly TextBox _descriptionBox = new TextBox();
  private readonly TextBox _modeBox = new TextBox();
  private readonly ComboBox _pathBox = new ComboBox();
  private readonly CheckBox _localeBox = new CheckBox();

  internal RecordEditorForm(SearchPanel owner, PageRecord record, HazardCatalog catalog, SessionClient sessionClient, ApiClient apiClient)
  {
    // This must be assigned before GetKey is called below, because GetKey reads it.
    _record = record;
    // The fields start from the override already stored for this page, or from SiteConfig's own
    // defaults when there is none.
    _current = owner == null ? null : owner.FindOverride(GetKey());
    SiteConfig shown = _current ?? new SiteConfig();
    Text = StringDecoder.GetString4();
    StartPosition = FormStartPosition.CenterParent;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MinimizeBox = false;
    MaximizeBox = false;
    ShowInTaskbar = false;
    Font = new Font(StringDecoder.GetString36(), 9F);
    ClientSize = new Size(460, 260);

    _rootBox.Text = shown.Root;
    _themeBox.Text = shown.Theme;
    _titleBox.Text = shown.Title;
    _descriptionBox.Text = shown.Description;
    _modeBox.Text = shown.Mode;
    // The three values Resolver tells apart. A stored value outside them leaves nothing selected,
    // which GetConfig returns as empty, read by Resolver as the first one.
    _pathBox.DropDownStyle = ComboBoxStyle.DropDownList;
    _pathBox.Items.AddRange(new object[] { StringDecoder.GetString6(), StringDecoder.GetString59(), StringDecoder.GetString58() });
    // A null or empty stored path selects the first item, so a page without one starts on it.
    _pathBox.SelectedItem = String.IsNullOrEmpty(shown.DefaultPath) ? StringDecoder.GetString6() : shown.DefaultPath;
    _localeBox.Text = StringDecoder.GetString13();
    _localeBox.AutoSize = true;
    // The box is checked only on an exact match. Any other stored value, null included, shows
    // unchecked and is saved back as the other value.
    _localeBox.Checked = shown.DefaultLocale == StringDecoder.GetString11();

    TableLayoutPanel layout = new TableLayoutPanel();
    layout.Dock = DockStyle.Fill;
    layout.ColumnCount = 2;
    layout.Padding = new Padding(12);
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    // Captions pair with inputs by index, so both arrays must keep the same order and length. The
    // checkbox takes the row after the inputs and the buttons the row after that.
    string[] captions = new string[] { StringDecoder.GetString417(), StringDecoder.GetString14(), StringDecoder.GetString424(), StringDecoder.GetString416(), StringDecoder.GetString15(), StringDecoder.GetString422() };
    Control[] inputs = new Control[] { _rootBox, _themeBox, _titleBox, _descriptionBox, _modeBox, _pathBox };
    for (int i = 0; i < inputs.Length; i++)
    {
      layout.Controls.Add(new Label { Text = captions[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
      inputs[i].Dock = DockStyle.Fill;
      layout.Controls.Add(inputs[i], 1, i);
    }
    layout.Controls.Add(_localeBox, 1, inputs.Length);

    Button ok = new Button { Text = StringDecoder.GetString425(), DialogResult = DialogResult.OK, AutoSize = true };
    Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
    FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
    // With right-to-left flow the first control added sits rightmost, so Cancel ends up to the
    // right of OK.
    buttons.Controls.Add(cancel);
    buttons.Controls.Add(ok);
    layout.Controls.Add(buttons, 0, inputs.Length + 1);
    layout.SetColumnSpan(buttons, 2);
    Controls.Add(layout);
    AcceptButton = ok;
    CancelButton = cancel;
  }

  internal string GetKey()
  {
    // A null record gives a null key.
    return _record == null ? null : _record.Body;
  }

  internal SiteConfig GetConfig()
  {
    // An empty code removes the override, as Resolver ignores an override without Root anyway.
    string root = _rootBox.Text.Trim();
    if (root.Length == 0)
    {
      return null;
    }
    // Starting from a copy of the stored override keeps the fields this form does not edit.
    SiteConfig config = _current == null ? new SiteConfig() : _current.Duplicate();
    config.Root = root;
    config.Theme = _themeBox.Text.Trim();
    config.Title = _titleBox.Text.Trim();
    config.Description = _descriptionBox.Text.Trim();
    config.DefaultLocale = _localeBox.Checked ? StringDecoder.GetString11() : StringDecoder.GetString62();
    config.Mode = _modeBox.Text.Trim();
    config.DefaultPath = Convert.ToString(_pathBox.SelectedItem);
    return config;
  }
}
}
