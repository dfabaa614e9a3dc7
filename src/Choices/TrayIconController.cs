using System;
using System.Windows.Forms;
using System.Drawing;
using Constants;

namespace Choices
{
    /// <summary>
    /// System tray icon. When the window is minimized, the app hides to the
    /// tray; the icon's context menu offers open, connect/disconnect
    /// (single action), details, and exit. A single left-click or double-click
    /// restores the window.
    ///
    /// Designed as a thin presentation layer: the tray mirrors the connection
    /// state but does not own it. Callers push state via
    /// <see cref="UpdateStatus"/>; clicks are forwarded as Action delegates.
    /// </summary>
    public sealed class TrayIconController : System.IDisposable
    {
        public event System.Action OpenRequested;
        public event System.Action ToggleRequested;
        public event System.Action DetailsRequested;
        public event System.Action ExitRequested;

        private readonly NotifyIcon notifyIcon;
        private readonly ContextMenuStrip menu;
        private readonly ToolStripMenuItem statusItem;
        private readonly ToolStripMenuItem toggleItem;
        private readonly ToolStripMenuItem detailsItem;
        private System.Drawing.Icon icon;
        private bool balloonShown;
        private bool disposed;

        public TrayIconController()
        {
            // Build the context menu.
            this.menu = new ContextMenuStrip();
            menu.Renderer = new DarkMenuRenderer();
            // No item has an image, so the image margin would only add empty space.
            menu.ShowImageMargin = false;

            this.statusItem = new ToolStripMenuItem(StringTable.GetString89());
            // The status line is display-only and cannot be clicked.
            statusItem.Enabled = false;
            statusItem.ForeColor = System.Drawing.Color.FromArgb(0xA0, 0xA0, 0xAC);

            var openItem = new ToolStripMenuItem(StringTable.GetString90(), null, (_, _) => OpenRequested?.Invoke())
            {
                Font = new System.Drawing.Font(StringTable.GetString91(), 9f, System.Drawing.FontStyle.Bold),
            };
            this.toggleItem = new ToolStripMenuItem(StringTable.GetString92(), null, (_, _) => ToggleRequested?.Invoke());
            // Details starts disabled and is enabled only by UpdateStatus in the Connected state
            // with a usable detail.
            this.detailsItem = new ToolStripMenuItem(StringTable.GetString93(), null, (_, _) => DetailsRequested?.Invoke())
            {
                Enabled = false,
            };
            var exitItem = new ToolStripMenuItem(StringTable.GetString94(), null, (_, _) => ExitRequested?.Invoke());

            menu.Items.Add(statusItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(openItem);
            menu.Items.Add(this.toggleItem);
            menu.Items.Add(this.detailsItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            // Icon
            this.icon = LoadIcon();

            // Tray icon
            this.notifyIcon = new NotifyIcon
            {
                Icon = this.icon ?? System.Drawing.SystemIcons.Application,
                Text = StringTable.GetString89(),
                ContextMenuStrip = menu,
                Visible = true,
            };

            // Double-click restores.
            this.notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke();

            // Single left-click restores as well — we intentionally skip
            // the context menu on left-click by hooking MouseClick directly.
            this.notifyIcon.MouseClick += (_, e) =>
            {
                // MouseClick also fires for the right button. Only the left button is handled
                // here, so a right-click still opens the context menu. A double-click can also
                // raise a left MouseClick, so OpenRequested may fire twice and its handlers must
                // tolerate repeats.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    OpenRequested?.Invoke();
                }
            };
        }

        /// <summary>
        /// Tries the embedded resource first, then the executable's associated icon. Returns null
        /// when both fail, and the caller then uses SystemIcons.Application. Each failure is
        /// swallowed so a missing icon never stops construction.
        /// </summary>
        private static System.Drawing.Icon LoadIcon()
        {
            try
            {
                System.Windows.Resources.StreamResourceInfo res =
                    System.Windows.Application.GetResourceStream(new System.Uri(StringTable.GetString95()));
                // GetResourceStream yields null for a missing resource, so both the result and its
                // stream are checked.
                if (res?.Stream != null)
                {
                    using var stream = res.Stream;
                    return new System.Drawing.Icon(stream);
                }
            }
            catch
            {
                // Fall through to fallback below.
            }

            // Fallback: extract the icon associated with the running executable.
            try
            {
                string exe = System.Environment.ProcessPath;
                // ProcessPath can be null, and the file must exist before ExtractAssociatedIcon is
                // called.
                if (!string.IsNullOrEmpty(exe) && System.IO.File.Exists(exe))
                {
                    return System.Drawing.Icon.ExtractAssociatedIcon(exe);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Updates the status line, the connect/disconnect and details menu
        /// items, and the tray icon tooltip for the given state.
        /// </summary>
        public void UpdateStatus(Choice state, string detailText)
        {
            // After Dispose, the NotifyIcon and menu items are disposed, so late state pushes are
            // dropped instead of touching them.
            if (this.disposed)
            {
                return;
            }

            bool isConnected = state == Choice.Connected;
            // Forbidden is not counted as active, so a blocked client's toggle already shows the
            // connect label.
            bool isActive = state == Choice.Authenticating
                            || state == Choice.Connected
                            || state == Choice.Reconnecting;

            string statusText;
            switch (state)
            {
                case Choice.Connected:
                    // A detail equal to GetString5 gets the plain connected text. The details item
                    // below applies the same test, so it is enabled only when a detail is shown.
                    statusText = detailText != StringTable.GetString5()
                        ? StringTable.GetString96() + detailText + StringTable.GetString28()
                        : StringTable.GetString97();
                    break;
                case Choice.Authenticating:
                    statusText = StringTable.GetString98();
                    break;
                case Choice.Reconnecting:
                    statusText = StringTable.GetString99();
                    break;
                case Choice.Forbidden:
                    statusText = StringTable.GetString100();
                    break;
                default:
                    statusText = StringTable.GetString89();
                    break;
            }

            this.statusItem.Text = statusText;
            this.toggleItem.Text = isActive ? StringTable.GetString101() : StringTable.GetString92();
            this.detailsItem.Enabled = isConnected && detailText != StringTable.GetString5();

            // Windows tray tooltips have a length limit, so the text is capped at 63 characters.
            // An 80-character status keeps its first 63 characters, and the menu's status line
            // still shows the full text.
            this.notifyIcon.Text = statusText.Length > 63
                ? statusText.Substring(0, 63)
                : statusText;
        }

        /// <summary>
        /// Shows a balloon tip to inform the user the app is still running.
        /// Only fires once per session to avoid spamming.
        /// </summary>
        public void ShowBalloon(bool fromTray)
        {
            if (this.disposed || this.balloonShown)
            {
                return;
            }

            // The flag is set before showing the tip, so the notice appears at most once per
            // instance, even if showing it fails.
            this.balloonShown = true;
            string body = fromTray ? StringTable.GetString103() : StringTable.GetString102();
            // Windows may treat the 2000 ms timeout only as a hint.
            this.notifyIcon.ShowBalloonTip(2000, StringTable.GetString17(), body, ToolTipIcon.None);
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            // Hiding before disposing removes the icon from the tray right away, instead of
            // leaving a dead icon until the pointer passes over it.
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
            this.menu.Dispose();
            // Only an icon loaded by LoadIcon is disposed. The SystemIcons.Application fallback is
            // never stored in this field, so the shared system icon is left alone.
            this.icon?.Dispose();
        }

        /// <summary>
        /// Dark-themed renderer for the context menu so it matches the
        /// app theme; otherwise Windows shows a LIGHT popup with white
        /// background which clashes with the rest of the UI.
        /// </summary>
        private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// The colour table supplies the backgrounds, borders and highlight, while this
            /// renderer only changes text colour.
            /// </summary>
            public DarkMenuRenderer() : base(new DarkColorTable()) { }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Text colour is set here for every item, enabled or disabled, so it matches the
                // dark background.
                e.TextColor = e.Item.Enabled
                    ? System.Drawing.Color.FromArgb(0xF4, 0xF4, 0xF5)
                    : System.Drawing.Color.FromArgb(0x7D, 0x7D, 0x88);
                base.OnRenderItemText(e);
            }
        }

        private sealed class DarkColorTable : ProfessionalColorTable
        {
            private static readonly System.Drawing.Color Background = System.Drawing.Color.FromArgb(0x12, 0x12, 0x17);
            private static readonly System.Drawing.Color Highlight = System.Drawing.Color.FromArgb(0x22, 0x22, 0x2C);
            private static readonly System.Drawing.Color Border = System.Drawing.Color.FromArgb(0x2C, 0x2C, 0x38);

            public override System.Drawing.Color ToolStripDropDownBackground => Background;
            public override System.Drawing.Color MenuBorder => Border;
            public override System.Drawing.Color MenuItemBorder => Border;
            public override System.Drawing.Color MenuItemSelected => Highlight;
            public override System.Drawing.Color MenuItemSelectedGradientBegin => Highlight;
            public override System.Drawing.Color MenuItemSelectedGradientEnd => Highlight;
            public override System.Drawing.Color SeparatorDark => Border;
            /// <summary>
            /// SeparatorLight matches the background, so only the dark line of each separator is
            /// visible.
            /// </summary>
            public override System.Drawing.Color SeparatorLight => Background;
            public override System.Drawing.Color ImageMarginGradientBegin => Background;
            public override System.Drawing.Color ImageMarginGradientMiddle => Background;
            public override System.Drawing.Color ImageMarginGradientEnd => Background;
        }
    }
}
