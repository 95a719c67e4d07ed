/*
 * Keeps a hint in the base TextBox text while the box is empty and unfocused, and
 * isShowingBackGroundText marks that state. Every change to the text or the hint first hides the
 * hint, applies the change, then tries to show it again. This way typed text and hint never mix.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
    /// <summary>
    /// A TextBox that shows BackGroundText in grey while it is empty and not focused. Text never
    /// returns that hint, and PasswordChar masks only what the user typed.
    /// </summary>
    public class TextBoxEx : TextBox
    {
        private string backGroundText = "";
        private char passwordChar = '\0';
        /// <summary>
        /// True exactly while base.Text holds the hint; the Text getter and HideBackGroundText both
        /// depend on it staying in step.
        /// </summary>
        private bool isShowingBackGroundText = false;

        public string BackGroundText
        {
            get { return backGroundText; }
            set
            {
                HideBackGroundText();
                backGroundText = value;
                ShowBackGroundText();
            }
        }

        public new char PasswordChar
        {
            get { return passwordChar; }
            set
            {
                passwordChar = value;
                // While the hint shows, the base mask stays off so the hint is readable;
                // HideBackGroundText applies the stored mask later.
                if (!isShowingBackGroundText)
                {
                    base.PasswordChar = value;
                }
            }
        }

        public override string Text
        {
            get { return isShowingBackGroundText ? "" : base.Text; }
            set
            {
                HideBackGroundText();
                base.Text = value;
                ShowBackGroundText();
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            HideBackGroundText();
            base.OnEnter(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            ShowBackGroundText();
        }

        private void ShowBackGroundText()
        {
            // Example: a password box with a hint, left empty on Leave, shows the hint in grey and
            // unmasked; once it has focus or any real text, the hint is not shown.
            if (!Focused && base.Text.Length == 0 && backGroundText.Length > 0)
            {
                isShowingBackGroundText = true;
                base.PasswordChar = '\0';
                ForeColor = Color.Gray;
                base.Text = backGroundText;
            }
        }

        private void HideBackGroundText()
        {
            if (isShowingBackGroundText)
            {
                isShowingBackGroundText = false;
                base.Text = "";
                ForeColor = SystemColors.WindowText;
                base.PasswordChar = passwordChar;
            }
        }
    }
}
