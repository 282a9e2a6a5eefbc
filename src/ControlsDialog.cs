/*
 * Shows a borderless, centred modal dialog with two large card buttons, one for mouse and keyboard
 * and one for a game controller, and reports the pick through Choice and DialogResult.OK. The
 * constructor lays out every control by hand at fixed pixel positions on a 640 by 400 client area.
 * It wires each card's Click to set Choice and close, and starts a timer that drives both cards'
 * glow. When firstRun is false it also offers Cancel and Escape, which close with
 * DialogResult.Cancel and leave Choice empty.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanroLio
{
    internal class ControlsDialog : Form
    {
        /// <summary>
        /// Stays empty unless a card is clicked; then it holds PlayControls.Keyboard or
        /// PlayControls.Controller.
        /// </summary>
        public string Choice = "";
        readonly GlowButton kb, pad;
        double pulse;

        /// <param name="firstRun">No way out short of choosing.</param>
        public ControlsDialog(string current, bool firstRun)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 400);
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = Theme.F(10f);

            Label title = L(firstRun ? "HOW DO YOU PLAY?" : "CONTROLS",
                Theme.Serif(22f, FontStyle.Bold), Theme.Gold);
            title.Location = new Point(0, 34);
            title.Width = ClientSize.Width;
            title.TextAlign = ContentAlignment.MiddleCenter;

            Label sub = L(firstRun
                ? "Choose how you want to control the game. You can change this later under the gear menu."
                : "Pick how you control the game. The change applies the next time you press Play.",
                Theme.F(10f), Theme.Muted);
            sub.Location = new Point(0, 76);
            sub.Width = ClientSize.Width;
            sub.TextAlign = ContentAlignment.MiddleCenter;

            // The current mode decides which card is drawn as primary: any value other than the
            // controller constant, including an empty string, highlights mouse and keyboard.
            kb = Card(40, "MOUSE && KEYBOARD",
                "The normal way to play World of Warcraft. Nothing extra is needed.",
                current != PlayControls.Controller);
            pad = Card(330, "GAME CONTROLLER",
                "Xbox, PlayStation or Switch Pro controller. The launcher sets up the ConsolePort addon and WoWpadX, the helper that reads the controller.",
                current == PlayControls.Controller);
            // Starts at MaxValue so that, until Shown fires, Now minus opened is negative and
            // every card click is ignored; after that, clicks within the first 400 ms are still
            // dropped.
            DateTime opened = DateTime.MaxValue;
            Shown += delegate { opened = DateTime.Now; };
            kb.Click += delegate
            {
                if ((DateTime.Now - opened).TotalMilliseconds < 400) return;
                Log.Write("controls dialog: keyboard clicked");
                Choice = PlayControls.Keyboard; DialogResult = DialogResult.OK; Close();
            };
            pad.Click += delegate
            {
                if ((DateTime.Now - opened).TotalMilliseconds < 400) return;
                Log.Write("controls dialog: controller clicked");
                Choice = PlayControls.Controller; DialogResult = DialogResult.OK; Close();
            };

            Label note = L("Controller play needs the game in Windowed or Windowed (Maximized) mode. WoWpadX is a free, open-source program by example-dev (MIT licence); it is downloaded from GitHub the first time.",
                Theme.F(8.5f), Theme.Faint);
            note.Location = new Point(40, 332); note.Size = new Size(560, 40);
            note.TextAlign = ContentAlignment.MiddleCenter;

            AddControls(title, sub, note);

            // Without a Cancel button, Escape handling or a title bar, a first-run dialog can only
            // be left by picking a card.
            if (!firstRun)
            {
                GlowButton cancel = new GlowButton();
                cancel.Text = "Cancel";
                cancel.Size = new Size(110, 36);
                cancel.Location = new Point(ClientSize.Width / 2 - 55, 362);
                cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(cancel);
                // Moves the note up 6 pixels so it clears the Cancel button placed at y 362.
                note.Top = 326;
            }

            // Each 40 ms tick adds 0.045 to the phase and maps its sine into 0 to 1, so one glow
            // cycle takes about 2π/0.045 ≈ 140 ticks, roughly 5.6 seconds, with both cards in
            // step.
            Timer t = new Timer(); t.Interval = 40;
            t.Tick += delegate
            {
                pulse += 0.045;
                kb.Pulse = pad.Pulse = (Math.Sin(pulse) + 1) / 2;
            };
            t.Start();
            // Stops the timer so no tick touches the cards after the form has closed.
            FormClosed += delegate { t.Stop(); };

            // Lets the form see Escape even while a card or the Cancel button has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape && !firstRun) { DialogResult = DialogResult.Cancel; Close(); }
            };
        }

        void AddControls(params Control[] cs) { this.Controls.AddRange(cs); }

        /// <summary>
        /// AutoSize is off and the height is fixed at 34; callers set the width or size and the
        /// alignment.
        /// </summary>
        Label L(string text, Font f, Color c)
        {
            return new Label { Text = text, Font = f, ForeColor = c,
                BackColor = Color.Transparent, AutoSize = false, Height = 34 };
        }

        /// <summary>
        /// Adds a 270 by 58 button at y 124 with its description label below at y 190, and returns
        /// the button so the caller can attach its Click handler.
        /// </summary>
        GlowButton Card(int x, string head, string body, bool primary)
        {
            GlowButton b = new GlowButton();
            b.Primary = primary;
            b.Text = head;
            b.Font = Theme.Serif(13f, FontStyle.Bold);
            b.Size = new Size(270, 58);
            b.Location = new Point(x, 124);
            Label l = L(body, Theme.F(9.5f), Theme.Text);
            l.Location = new Point(x, 190); l.Size = new Size(270, 120);
            l.TextAlign = ContentAlignment.TopCenter;
            Controls.Add(b); Controls.Add(l);
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the client area so the border drawn on it stays fully
            // visible.
            Rectangle full = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (LinearGradientBrush back = new LinearGradientBrush(full, Color.FromArgb(22, 27, 42), Theme.Bg, 90f))
                g.FillRectangle(back, full);
            using (Pen border = new Pen(Theme.GoldDark)) g.DrawRectangle(border, full);
            using (Pen arc = new Pen(Theme.Accent, 2f)) g.DrawLine(arc, 1, 1, ClientSize.Width - 2, 1);
            // The gold rule sits at y 112, between the subtitle and the cards, inset 60 pixels on
            // each side.
            Theme.GoldRule(g, 60, ClientSize.Width - 60, 112, true);
        }
    }
}
