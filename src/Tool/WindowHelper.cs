/*
 * Window helpers: centering one form over another, and two checks of a form's state.
 */
using System.Windows.Forms;

namespace Tool
{
    public static class WindowHelper
    {
        /// <summary>
        /// A manual start position keeps the location from being replaced when the form is shown.
        /// E.g. a parent at (100, 100) of 800 × 600 and a child of 200 × 100 give (400, 350).
        /// </summary>
        public static void MoveWindowToCenter(Form formChild, Form formFather)
        {
            formChild.StartPosition = FormStartPosition.Manual;
            int num = formFather.Location.X + formFather.Width / 2 - formChild.Width / 2;
            int num2 = formFather.Location.Y + formFather.Height / 2 - formChild.Height / 2;
            formChild.Location = new System.Drawing.Point(num, num2);
        }

        /// <summary>
        /// True for any form that exists and is not disposed, whether or not it is visible.
        /// </summary>
        public static bool IsWindowShowing(Form form)
        {
            if (form == null)
            {
                return false;
            }
            return !form.IsDisposed;
        }

        /// <summary>
        /// Reads CanFocus on the form's UI thread through Invoke, which blocks until it is done; a
        /// form whose handle isn't created gives false.
        /// </summary>
        public static bool IsWindowShowingDialog(Form form)
        {
            if (form == null || !form.IsHandleCreated)
            {
                return false;
            }
            bool status = false;
            form.Invoke(new System.Action(delegate ()
            {
                status = form.CanFocus;
            }));
            return status;
        }
    }
}
