using System;
using System.Windows.Forms;

namespace App
{
internal sealed class RecordEditorForm : Form
{
  internal RecordEditorForm(SearchPanel owner, PageRecord record, HazardCatalog catalog, ApiClient2 options, ApiClient services) { throw new NotImplementedException(); }
  internal string GetKey() { throw new NotImplementedException(); }
  internal SiteConfig GetConfig() { throw new NotImplementedException(); }
}
}
