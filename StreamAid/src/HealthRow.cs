/*
 * The controls of one reusable row on the Health page: the row panel, the status glyph, the
 * feature name, the wrapping text and, only while the row needs one, its action button.
 */
using System.Windows.Forms;

internal sealed class HealthRow
{
    internal FlowLayoutPanel Row;
    internal Label Light;
    internal Label Name;
    internal Label Text;
    internal Button Action;
}
