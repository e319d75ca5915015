/*
 * Writes a line into a RichTextBox console in a given colour (the AI console tags the bot's notes
 * with the colour of the AI's current state); the box's own colour is restored afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

internal static class ConsoleText
{
    internal static void AppendText(this RichTextBox box, string text, Color tag)
    {
        if (box == null || box.IsDisposed) return;
        box.SelectionStart = box.TextLength;
        box.SelectionLength = 0;
        box.SelectionColor = tag;
        box.AppendText(text ?? "");
        box.SelectionColor = box.ForeColor;
    }
}
