using Patcher.Models;

namespace Patcher.Services;

/// <summary>
/// A small notice at the bottom right of the screen, shown even while the launcher sits in the
/// tray. Clicking it runs the caller's action.
/// </summary>
internal static class DesktopToast
{
    /// <summary>
    /// True when the notice is on screen; false, logged, when it couldn't be shown.
    /// </summary>
    public static bool TryShow(SkinConfig skin, string title, string message, Action onClick, int ms)
    {
        try
        {
            var toast = new ToastForm(skin, title, message, onClick, ms);
            toast.Show();
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't show the notification '" + message + "'.", ex);
            return false;
        }
    }

    private sealed class ToastForm : Form
    {
        private readonly System.Windows.Forms.Timer _closeTimer;

        public ToastForm(SkinConfig skin, string title, string message, Action onClick, int ms)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(340, 96);
            BackColor = skin.ParseColor(skin.CardColor, Color.FromArgb(21, 27, 39));
            var text = skin.ParseColor(skin.CardTextColor, Color.FromArgb(230, 233, 239));

            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);

            var titleLabel = new Label
            {
                Text = title,
                ForeColor = skin.ParseColor(skin.AccentColor, Color.FromArgb(245, 166, 35)),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                UseMnemonic = false,
                Bounds = new Rectangle(14, 10, Width - 28, 22),
            };
            var messageLabel = new Label
            {
                Text = message,
                ForeColor = text,
                Font = new Font("Segoe UI", 9f),
                UseMnemonic = false,
                Bounds = new Rectangle(14, 34, Width - 28, Height - 44),
            };
            Controls.Add(titleLabel);
            Controls.Add(messageLabel);

            // The whole card is the click target, labels included.
            void Clicked(object? sender, EventArgs e)
            {
                Close();
                onClick();
            }
            Click += Clicked;
            titleLabel.Click += Clicked;
            messageLabel.Click += Clicked;

            _closeTimer = new System.Windows.Forms.Timer { Interval = Math.Max(1, ms) };
            _closeTimer.Tick += (_, _) => Close();
            _closeTimer.Start();
        }

        // The notice must not take focus from the game or whatever the player is doing.
        protected override bool ShowWithoutActivation => true;

        // A form shown modeless is disposed by Close; only the timer is this form's own to free.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closeTimer.Dispose();
            base.OnFormClosed(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(ControlPaint.Light(BackColor, 0.35f));
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
