/*
 * A read-only RichTextBox used as a label: it cannot be selected as a control, its caret is hidden
 * whenever it gets focus or a mouse press, and any text selection is undone as soon as the mouse
 * moves.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlwaysHome
{
    internal class TextBoxLabel : RichTextBox
    {
        [DllImport("user32", EntryPoint = "HideCaret")]
        static extern bool HideCaret(IntPtr hWnd);

        [DllImport("user32", EntryPoint = "ShowCaret")]
        static extern bool ShowCaret(IntPtr hWnd);

        public TextBoxLabel()
        {
            // 禁止控件接收焦点
            this.SetStyle(ControlStyles.Selectable, false);
            // 失去焦点时隐藏选中标记
            this.HideSelection = true;

            this.GotFocus += TextBoxLabel_GotFocus;
            this.MouseDown += TextBoxLabel_MouseDown;
            this.MouseMove += TextBoxLabel_MouseMove;
        }

        private void TextBoxLabel_GotFocus(object sender, EventArgs e)
        {
            HideCaret(((RichTextBox)sender).Handle);
        }

        private void TextBoxLabel_MouseDown(object sender, MouseEventArgs e)
        {
            HideCaret(((RichTextBox)sender).Handle);
        }

        private void TextBoxLabel_MouseMove(object sender, MouseEventArgs e)
        {
            // Collapsing the selection on each move over selected text keeps a mouse drag from
            // leaving a highlight.
            if (((RichTextBox)sender).SelectedText.Length > 0)
            {
                ((RichTextBox)sender).SelectionLength = 0;
            }
        }
    }
}
