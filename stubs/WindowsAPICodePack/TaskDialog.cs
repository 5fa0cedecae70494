// Stand-in for the Windows API Code Pack's TaskDialog: a small WinForms dialog with a caption, a text, an optional error
// icon, standard Yes/No buttons and custom buttons whose Click handlers close it with a result.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum TaskDialogResult
    {
        None,
        Yes,
        No,
        Cancel
    }

    [Flags]
    public enum TaskDialogStandardButtons
    {
        None = 0,
        /// <summary>
        /// The Code Pack gives Yes 2 and No 4, the Windows common-button flags.
        /// </summary>
        Yes = 1,
        No = 2
    }

    public enum TaskDialogStandardIcon
    {
        None,
        Error
    }

    public enum TaskDialogStartupLocation
    {
        CenterScreen,
        CenterOwner
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(string name, string text)
        {
            // The name argument is dropped, while the Code Pack's button keeps it as its Name.
            Text = text;
        }

        public string Text { get; }

        /// <summary>
        /// Pressed by Enter.
        /// </summary>
        public bool Default { get; set; }

        public event EventHandler Click;

        internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class TaskDialog
    {
        private Form _form;
        private TaskDialogResult _result;

        public string Caption { get; set; }

        public string Text { get; set; }

        public TaskDialogStandardButtons StandardButtons { get; set; }

        public TaskDialogStandardIcon Icon { get; set; }

        public TaskDialogStartupLocation StartupLocation { get; set; }

        /// <summary>
        /// The dialog may be closed without a button, giving Cancel.
        /// </summary>
        public bool Cancelable { get; set; }

        /// <summary>
        /// Custom buttons, after the standard ones.
        /// </summary>
        public List<TaskDialogButton> Controls { get; } = new List<TaskDialogButton>();

        public TaskDialogResult Show()
        {
            _result = Cancelable ? TaskDialogResult.Cancel : TaskDialogResult.None;
            // No CancelButton is set, so Escape does not close this form, while a Cancelable Code
            // Pack dialog also closes on Escape.
            using (_form = new Form
                   {
                       Text = Caption, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = Cancelable, MinimizeBox = false,
                       MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                       StartPosition = StartupLocation == TaskDialogStartupLocation.CenterOwner
                           ? FormStartPosition.CenterParent
                           : FormStartPosition.CenterScreen
                   })
            {
                var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
                if (Icon == TaskDialogStandardIcon.Error)
                {
                    layout.Controls.Add(new PictureBox { Image = SystemIcons.Error.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
                }

                layout.Controls.Add(new Label { Text = Text, AutoSize = true, MaximumSize = new Size(420, 0) }, 1, 0);
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
                layout.Controls.Add(buttons, 0, 1);
                layout.SetColumnSpan(buttons, 2);

                if (StandardButtons.HasFlag(TaskDialogStandardButtons.No))
                {
                    AddButton(buttons, "No", () => Close(TaskDialogResult.No), false);
                }

                if (StandardButtons.HasFlag(TaskDialogStandardButtons.Yes))
                {
                    AddButton(buttons, "Yes", () => Close(TaskDialogResult.Yes), false);
                }

                for (var i = Controls.Count - 1; i >= 0; i--)
                {
                    var custom = Controls[i];
                    AddButton(buttons, custom.Text, custom.RaiseClick, custom.Default);
                }

                _form.Controls.Add(layout);
                _form.ShowDialog();
            }

            _form = null;
            return _result;
        }

        /// <summary>
        /// Closes the dialog shown; Show returns the result.
        /// </summary>
        public void Close(TaskDialogResult result)
        {
            // With no dialog showing, this only stores a result that the next Show overwrites,
            // while the Code Pack's Close throws InvalidOperationException then.
            _result = result;
            _form?.Close();
        }

        private void AddButton(FlowLayoutPanel panel, string text, Action click, bool isDefault)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, args) => click();
            panel.Controls.Add(button);
            if (isDefault)
            {
                _form.AcceptButton = button;
            }
        }
    }
}
