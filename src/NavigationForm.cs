/*
 * Provides a borderless bookmark window for Form1 that lists section and page pairs, together with
 * a custom-painted button and a soft drop shadow window. The constructor builds the list, the
 * button row and the title bar; OnShown places the window near the owner's anchor, and each move,
 * resize, show or activation resyncs the shadow. Adding a bookmark asks the owner for its current
 * file and page asynchronously, and Go hands a stored pair back to the owner. The window drags
 * itself through native title-bar messages or, where those are missing, by tracking the cursor,
 * and it answers hit tests so its edges can resize it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlriZo;

internal class NavigationForm : Form
{
    /// <summary>
    /// Supplies the current file, generation and page, section titles, localized text and the
    /// navigation call.
    /// </summary>
    private readonly Form1 ownerForm;
    private readonly ListView list = new();
    private readonly Button add = new NavigationButton(), go = new NavigationButton(), remove = new NavigationButton(), hide = new NavigationButton();
    private string lang = "tr";
    /// <summary>
    /// Copy of the first embedded resource ending in ".fon.png"; owned by this form and freed in
    /// Dispose.
    /// </summary>
    private Image? titleTexture;
    private readonly Panel titleBar = new();
    private readonly Label titleLabel = new();
    private readonly NavigationButton closeButton = new();
    /// <summary>
    /// Created on first need; once shadowUnavailable is set it stays set and no further shadow is
    /// tried.
    /// </summary>
    private SoftShadow? shadow;
    private bool shadowUnavailable;
    /// <summary>
    /// Set only when the native drag call is missing, and then used by MoveTitle.
    /// </summary>
    private Size? dragOffset;
    // Mono's Windows Forms has no Control.DeviceDpi; there it is 96.
    private new int DeviceDpi => typeof(Control).GetProperty("DeviceDpi")?.GetValue(this) as int? ?? 96;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);
    private void BuildTitleBar()
    {
        titleBar.Dock = DockStyle.Top;
        titleBar.Height = 32;
        titleBar.BackColor = Color.FromArgb(48, 65, 80);
        var assembly = typeof(NavigationForm).Assembly;
        // Only the first matching resource is used; with none, titleTexture stays null and the bar
        // shows its back color alone.
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            if (!resource.EndsWith(".fon.png", StringComparison.OrdinalIgnoreCase)) continue;
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var background = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and decoded image be disposed here, since
            // an image from Image.FromStream needs its stream kept open.
            titleTexture = new Bitmap(background);
            break;
        }
        titleBar.BackgroundImage = titleTexture;
        titleBar.BackgroundImageLayout = ImageLayout.Stretch;

        titleLabel.Text = "Navigasyon";
        titleLabel.ForeColor = Color.White;
        titleLabel.BackColor = Color.Transparent;
        titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        titleLabel.AutoEllipsis = true;

        closeButton.Text = "×";
        closeButton.DrawCloseGlyph = true;
        closeButton.FlatStyle = FlatStyle.Flat;
        closeButton.FlatAppearance.BorderSize = 0;
        closeButton.BackColor = Color.FromArgb(235, 235, 233);
        closeButton.ForeColor = Color.FromArgb(80, 80, 80);
        closeButton.UseVisualStyleBackColor = false;
        closeButton.TabStop = false;
        closeButton.Margin = Padding.Empty;
        closeButton.Padding = Padding.Empty;
        // Closing through this button hides the window, so its bookmarks are kept.
        closeButton.Click += (_, _) => Hide();

        titleBar.Controls.Add(titleLabel);
        titleBar.Controls.Add(closeButton);
        titleBar.Layout += (_, _) =>
        {
            // Example at 96 DPI with a 32 px bar: inset 6, button 20 px square at (width - 26, 6),
            // and the label runs from x 12 to 6 px before the button.
            int inset = Math.Max(1, (int)Math.Round(6 * DeviceDpi / 96.0));
            int buttonSize = Math.Max(1, titleBar.ClientSize.Height - inset * 2);
            closeButton.SetBounds(titleBar.ClientSize.Width - inset - buttonSize, inset, buttonSize, buttonSize);
            titleLabel.SetBounds(inset * 2, 0, Math.Max(0, closeButton.Left - inset * 3), titleBar.ClientSize.Height);
        };
        // The label covers most of the bar, so both must start and follow a drag.
        titleBar.MouseDown += DragTitle;
        titleLabel.MouseDown += DragTitle;
        titleBar.MouseMove += MoveTitle;
        titleLabel.MouseMove += MoveTitle;
        Controls.Add(titleBar);
    }

    private void DragTitle(object? sender, MouseEventArgs e)
    {
        // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION (2) lets the system run
        // its own window drag; if user32 lacks the entry point, the cursor's offset from the
        // window is recorded instead.
        if (e.Button != MouseButtons.Left) return;
        try
        {
            ReleaseCapture();
            SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        }
        catch (EntryPointNotFoundException) { dragOffset = new Size(Cursor.Position - (Size)Location); }
    }

    // Where user32 has no window dragging (Mono), the title bar moves the window itself.
    private void MoveTitle(object? sender, MouseEventArgs e)
    {
        // Example: window at (100,100) pressed at cursor (130,110) gives offset (30,10); moving
        // the cursor to (200,150) puts the window at (170,140).
        if (dragOffset is Size offset && e.Button == MouseButtons.Left) Location = Cursor.Position - offset;
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Only WM_NCHITTEST answers the default handler reported as client area (1) are changed,
        // so hits on other areas are left alone.
        if (m.Msg != 0x84 || m.Result != new IntPtr(1)) return;
        long packed = m.LParam.ToInt64();
        // The low and high words of lParam are signed screen coordinates; the short casts keep
        // negative values on monitors left of or above the primary one.
        var point = PointToClient(new Point((short)(packed & 0xffff), (short)((packed >> 16) & 0xffff)));
        // A 4 px band scaled by DPI, never under 3 px, counts as the resizable edge.
        int border = Math.Max(3, (int)Math.Round(4 * DeviceDpi / 96.0));
        bool left = point.X < border, right = point.X >= ClientSize.Width - border;
        bool top = point.Y < border, bottom = point.Y >= ClientSize.Height - border;
        // Maps to the standard hit codes: 10 left, 11 right, 12 top, 13 top-left, 14 top-right, 15
        // bottom, 16 bottom-left, 17 bottom-right, else 1 client. Example: point (2,2) at 96 DPI
        // gives 13.
        int result = top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 1;
        m.Result = new IntPtr(result);
    }

    internal NavigationForm(Form1 owner)
    {
        ownerForm = owner;
        ClientSize = new Size(360, 180);
        MinimumSize = new Size(360, 180);
        FormBorderStyle = FormBorderStyle.None;
        // The 1 px padding leaves a strip of the grey back color around the docked children, drawn
        // as a frame.
        Padding = new Padding(1);
        BackColor = Color.FromArgb(110, 110, 110);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        list.View = View.Details;
        list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false;
        // Header texts stay empty until RefreshLanguage fills them.
        list.Columns.Add("", 220); list.Columns.Add("", 60);
        list.Dock = DockStyle.Fill;
        list.ShowItemToolTips = true;
        list.ClientSizeChanged += (_, _) => FitColumns();
        var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.FromArgb(204, 204, 201), Padding = new Padding(5), ColumnCount = 5, RowCount = 1 };
        // The 8 percent fourth column is a spacer: the fourth button goes into column 4, leaving
        // column 3 empty.
        foreach (var width in new[] { 23f, 23f, 23f, 8f, 23f }) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Button[] renderedButtons = [add, go, remove, hide];
        for (int i = 0; i < renderedButtons.Length; i++)
        {
            var button = renderedButtons[i];
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(2, 0, 2, 0);
            buttons.Controls.Add(button, i == 3 ? 4 : i, 0);
        }
        Controls.Add(list); Controls.Add(buttons);
        BuildTitleBar();
        add.Click += async (_, _) =>
        {
            // File and generation are read before the await so the stored page pairs with the file
            // that was open when the click happened.
            var target = ownerForm.CurrentFile;
            var generation = ownerForm.CurrentGeneration;
            int page = await ownerForm.GetPageAsync();
            // Drops the result if the window went away or was hidden during the await, or if the
            // owner's generation no longer matches the one read before it.
            if (IsDisposed || Disposing || !Visible || generation != ownerForm.CurrentGeneration) return;
            if (page < 1 || string.IsNullOrEmpty(target))
            {
                MessageBox.Show(this, ownerForm.LocalText("Açık sayfanın bilgisi alınamadı.", "Cannot read the current page.", "Не удалось получить номер страницы.", "No se pudo obtener la página actual."));
                return;
            }
            // A row with the same file and page is selected instead of being added twice.
            foreach (ListViewItem old in list.Items)
                if ((string?)old.Tag == target && old.SubItems[1].Text == page.ToString())
                {
                    old.Selected = true;
                    old.EnsureVisible();
                    return;
                }
            var item = new ListViewItem(ownerForm.SectionTitle(target));
            // Tag holds the file path and the second column holds the page as text; Go relies on
            // both.
            item.Tag = target; item.ToolTipText = ownerForm.SectionTitle(target);
            item.SubItems.Add(page.ToString());
            list.Items.Add(item);
            item.Selected = true;
            item.EnsureVisible();
        };
        go.Click += async (_, _) => await Go();
        list.DoubleClick += async (_, _) => await Go();
        // MultiSelect is off, so at most one row is removed.
        remove.Click += (_, _) => { if (list.SelectedItems.Count > 0) list.Items.Remove(list.SelectedItems[0]); };
        hide.Click += (_, _) => Hide();
    }

    private void SyncShadow()
    {
        // Stops for good after an earlier shadow failure, and does nothing while the form is being
        // torn down.
        if (IsDisposed || Disposing || shadowUnavailable) return;
        // A shadow failure must never prevent the list from opening.
        if (!Visible || WindowState == FormWindowState.Minimized)
        {
            shadow?.Hide();
            return;
        }
        shadow ??= new SoftShadow();
        // Only a Win32 error from the layered window update or a missing native entry point
        // disables the shadow; other exceptions still propagate.
        try { shadow.Follow(this, ownerForm); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or EntryPointNotFoundException)
        {
            shadowUnavailable = true;
            shadow.Dispose();
            shadow = null;
        }
    }

    /// <summary>
    /// Each of these changes can move the form or change its size, visibility or z-order, so the
    /// shadow is repositioned after each.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); SyncShadow(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); SyncShadow(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); SyncShadow(); }
    protected override void OnActivated(EventArgs e) { base.OnActivated(e); SyncShadow(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing && titleTexture != null)
        {
            // The bar's image is detached before the bitmap is freed so it never paints a disposed
            // image.
            titleBar.BackgroundImage = null;
            titleTexture.Dispose();
            titleTexture = null;
        }
        if (disposing && shadow != null) { shadow.Dispose(); shadow = null; }
        base.Dispose(disposing);
    }

    protected override void OnShown(EventArgs e)
    {
        var anchor = ownerForm.NavigationAnchor();
        var work = Screen.FromPoint(anchor).WorkingArea;
        // Centers the window horizontally on the anchor with its top at the anchor, then clamps it
        // into the work area of that screen. Example: anchor X 100 and width 360 gives x -80,
        // which clamps to a left edge of 0.
        int x = anchor.X - Width / 2;
        int y = anchor.Y;
        Location = new Point(Math.Max(work.Left, Math.Min(x, work.Right - Width)),
                             Math.Max(work.Top, Math.Min(y, work.Bottom - Height)));
        base.OnShown(e);
        // Location is final by now, so the shadow is placed against the real position.
        SyncShadow();
    }

    private void FitColumns()
    {
        if (list.Columns.Count < 2 || list.ClientSize.Width < 1) return;
        int width = Math.Max(1, list.ClientSize.Width - 1);
        // The page column gets the wider of 50 px and its header text plus 16, capped at the
        // total; the section column takes the rest. Example: client width 301 with a header
        // measuring 30 px gives 50 and 250.
        int numberWidth = Math.Min(width, Math.Max(50, TextRenderer.MeasureText(list.Columns[1].Text, list.Font).Width + 16));
        list.Columns[0].Width = Math.Max(0, width - numberWidth);
        list.Columns[1].Width = numberWidth;
    }

    private async Task Go()
    {
        if (list.SelectedItems.Count == 0) return;
        var item = list.SelectedItems[0];
        // Tag and page text were set by the add handler, so the cast and parse match the values
        // stored there.
        await ownerForm.GoBookmarkAsync((string)item.Tag!, int.Parse(item.SubItems[1].Text));
    }

    internal void RefreshLanguage(string language)
    {
        lang = language;
        // Any unrecognized language code falls back to English; the indexes are window title, two
        // column headers, then the four button texts, and index 6 also names the close button.
        string[] labels = language switch
        {
            "tr" => ["Navigasyon", "Bölüm", "Sayfa", "Ekle", "Git", "Sil", "Kapat"],
            "ru" => ["Навигация", "Раздел", "Страница", "Добавить", "Перейти", "Удалить", "Закрыть"],
            "es" => ["Navegación", "Sección", "Página", "Añadir", "Ir", "Borrar", "Cerrar"],
            _ => ["Navigation", "Section", "Page", "Add", "Go", "Delete", "Close"]
        };
        Text = labels[0];
        titleLabel.Text = labels[0];
        closeButton.AccessibleName = labels[6];
        list.Columns[0].Text = labels[1]; list.Columns[1].Text = labels[2];
        add.Text = labels[3]; go.Text = labels[4]; remove.Text = labels[5]; hide.Text = labels[6];
        // Existing rows are relabelled through the owner so section names follow the new language.
        foreach (ListViewItem item in list.Items)
        {
            item.Text = ownerForm.SectionTitle((string)item.Tag!);
            item.ToolTipText = item.Text;
        }
        // Header texts changed width, so the page column is resized.
        FitColumns();
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close is turned into a hide so the bookmarks survive; other close reasons go
        // through.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

}

/// <summary>
/// Button that paints its own rounded gradient face, tracking hover and pressed state from the
/// mouse and Space key and repainting on each change.
/// </summary>
internal sealed class NavigationButton : Button
{
    private bool hovered;
    private bool pressed;
    internal bool DrawCloseGlyph { get; set; }
    private new int DeviceDpi => typeof(Control).GetProperty("DeviceDpi")?.GetValue(this) as int? ?? 96;

    internal NavigationButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        ForeColor = Color.Black;
    }

    protected override void OnMouseEnter(EventArgs e) { hovered = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; base.OnMouseLeave(e); Invalidate(); }
    /// <summary>
    /// Only the left button shows the pressed look, and Space does the same for the keyboard.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressed = true; base.OnMouseDown(e); Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; base.OnMouseUp(e); Invalidate(); }
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) pressed = true; base.OnKeyDown(e); Invalidate(); }
    protected override void OnKeyUp(KeyEventArgs e) { pressed = false; base.OnKeyUp(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { pressed = false; base.OnLostFocus(e); Invalidate(); }

    private void PaintSurface(Graphics graphics)
    {
        // Painting the parent's color and its background image offset by -Left,-Top shows the part
        // of the parent that lies behind the button, so the rounded corners blend in; drawing at
        // the parent's client size matches the parent's stretched layout.
        graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        if (Parent?.BackgroundImage is Image background)
            graphics.DrawImage(background, new Rectangle(-Left, -Top, Parent.ClientSize.Width, Parent.ClientSize.Height));
    }

    protected override void OnPaintBackground(PaintEventArgs e) => PaintSurface(e.Graphics);

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintSurface(e.Graphics);
        // Under 6 px there is no room for the face, so only the background is shown.
        if (Width < 6 || Height < 6) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The face is inset so the right and bottom pen strokes stay inside the client area.
        var face = new Rectangle(1, 1, Width - 3, Height - 3);
        // Corner arcs use a box of at most 8 px, shrunk for very small faces.
        int radius = Math.Min(8, Math.Min(face.Width, face.Height));
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(face.Left, face.Top, radius, radius, 180, 90);
        path.AddArc(face.Right - radius, face.Top, radius, radius, 270, 90);
        path.AddArc(face.Right - radius, face.Bottom - radius, radius, radius, 0, 90);
        path.AddArc(face.Left, face.Bottom - radius, radius, radius, 90, 90);
        path.CloseFigure();
        // Pressed darkens the top colour and hover whitens it; the gradient runs top to bottom.
        Color fill = pressed ? Color.FromArgb(210, 210, 208) : hovered ? Color.White : Color.FromArgb(246, 246, 244);
        Color fillShade = pressed ? Color.FromArgb(231, 231, 229) : Color.FromArgb(226, 226, 224);
        using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(face, fill, fillShade, 90F)) e.Graphics.FillPath(brush, path);
        using (var pen = new Pen(Color.FromArgb(163, 163, 160))) e.Graphics.DrawPath(pen, path);
        if (DrawCloseGlyph)
        {
            float center = face.Left + face.Width / 2F, middle = face.Top + face.Height / 2F;
            // Example: a 20 px face gives arms of 5.6 px; at 144 DPI the pen is 2.25 px wide, and
            // never under 1.5.
            float arm = Math.Min(face.Width, face.Height) * 0.28F;
            using var pen = new Pen(Enabled ? ForeColor : SystemColors.GrayText, Math.Max(1.5F, DeviceDpi / 96F * 1.5F))
            { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            e.Graphics.DrawLine(pen, center - arm, middle - arm, center + arm, middle + arm);
            e.Graphics.DrawLine(pen, center + arm, middle - arm, center - arm, middle + arm);
        }
        else
        {
            // The text drops 1 px while pressed as click feedback.
            var text = new Rectangle(2, pressed ? 2 : 1, Width - 5, Height - 3);
            TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
    }
}

/// <summary>
/// Layered window that draws a blurred black shadow behind another form and follows it.
/// </summary>
internal sealed class SoftShadow : Form
{
    /// <summary>
    /// Size of the last bitmap uploaded; Follow redraws only when the size changes and otherwise
    /// just moves the window.
    /// </summary>
    private Size paintedSize;

    internal SoftShadow() { FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; }
    /// <summary>
    /// Showing without activation keeps focus on the navigation form.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    /// <summary>
    /// Adds WS_EX_LAYERED for per-pixel alpha, WS_EX_TRANSPARENT so mouse input passes through, and
    /// WS_EX_NOACTIVATE.
    /// </summary>
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x80000 | 0x20 | 0x08000000; return p; } }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool UpdateLayeredWindow(nint hwnd, nint dc, ref NativePoint dst, ref NativeSize size, nint srcDc, ref NativePoint src, uint key, ref Blend blend, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);

    internal void Follow(Form target, Form owner)
    {
        const int radius = 20, reach = radius, down = 10;
        var size = new Size(target.Width + reach * 2, target.Height + reach * 2);
        // The bitmap reaches 20 px past each side; the extra offsets place the shadow 10 px left
        // of center and 6 px lower.
        var position = new Point(target.Left - reach - down, target.Top - reach + 6);
        if (paintedSize != size)
        {
            using var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var pixels = new byte[size.Width * size.Height * 4];
            for (int y = 0; y < size.Height; y++)
                for (int x = 0; x < size.Width; x++)
                {
                    // Distances from the inner rectangle inset by reach; both are 0 inside it, so
                    // only the border band fades.
                    double horizontal = Math.Max(Math.Max(reach - x, x - (size.Width - reach - 1)), 0);
                    double vertical = Math.Max(Math.Max(reach - y, y - (size.Height - reach - 1)), 0);
                    double edge = Math.Sqrt(horizontal * horizontal + vertical * vertical);
                    double relative = Math.Max(0, 1 - edge / 16);
                    // Only the alpha byte is written, leaving the colour black; alpha is 85 times
                    // a smoothstep of the fraction. Example: edge 8 gives relative 0.5 and alpha
                    // 42, while edge 16 or more gives 0, so the outer 4 px are clear.
                    pixels[(y * size.Width + x) * 4 + 3] = (byte)(85 * relative * relative * (3 - 2 * relative));
                }
            var data = bitmap.LockBits(new Rectangle(Point.Empty, size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Bitmap rows may be padded; copy each row at the bitmap stride.
                for (int y = 0; y < size.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(pixels, y * size.Width * 4, IntPtr.Add(data.Scan0, y * data.Stride), size.Width * 4);
            }
            finally { bitmap.UnlockBits(data); }
            // paintedSize is set only after a successful upload, because ApplyBitmap throws on
            // failure.
            ApplyBitmap(bitmap, position);
            paintedSize = size;
        }
        // Showing with the owner makes the shadow an owned window of that form.
        if (!Visible) Show(owner);
        // Using the target's handle as insert-after places the shadow right below the target in
        // z-order.
        SetWindowPos(Handle, target.Handle, position.X, position.Y, size.Width, size.Height, 0x00000010 /*SWP_NOACTIVATE*/);
    }

    private void ApplyBitmap(Bitmap bitmap, Point position)
    {
        // The bitmap is selected into a memory DC compatible with the screen and handed to
        // UpdateLayeredWindow with per-pixel alpha (AC_SRC_ALPHA, ULW_ALPHA). The finally block
        // restores and frees every handle even when the call fails and throws, which SyncShadow
        // catches.
        var screenDc = GetDC(IntPtr.Zero);
        var memoryDc = CreateCompatibleDC(screenDc);
        IntPtr hBitmap = IntPtr.Zero, oldBitmap = IntPtr.Zero;
        try
        {
            hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            oldBitmap = SelectObject(memoryDc, hBitmap);
            var destination = new NativePoint(position.X, position.Y);
            var source = new NativePoint(0, 0);
            var size = new NativeSize { Width = bitmap.Width, Height = bitmap.Height };
            var blend = new Blend { SourceConstantAlpha = 255, AlphaFormat = 1 /*AC_SRC_ALPHA*/ };
            if (!UpdateLayeredWindow(Handle, screenDc, ref destination, ref size, memoryDc, ref source, 0, ref blend, 2 /*ULW_ALPHA*/))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            if (oldBitmap != IntPtr.Zero) SelectObject(memoryDc, oldBitmap);
            if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
            if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Sequential layouts match the native POINT, SIZE and BLENDFUNCTION structures; Pack = 1 keeps
    /// Blend at four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; public NativePoint(int x, int y) { X = x; Y = y; } }
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize { public int Width, Height; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Blend { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
}
