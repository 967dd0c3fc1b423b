// Stand-in for System.Windows.Forms.PrintPreviewDialog, which cannot run here: with no printer
// installed, Mono's preview cannot lay out a page, and the dialog does not close once it has a
// document. Pages of the client (in this namespace) get this plain window instead: it renders
// nothing and keeps the document it was asked to show. Only the members the client calls.
using System.Drawing.Printing;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class PrintPreviewDialog : Form
{
    public PrintDocument Document { get; set; }
}
