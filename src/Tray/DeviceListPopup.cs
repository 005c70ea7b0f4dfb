/*
 * Shows a borderless, always-on-top pop-up that lists devices with battery bars, placed next to a
 * tray anchor rectangle and sized for that monitor's DPI. ShowAt reads the theme, runs Relayout
 * and shows the form. SetDevices swaps in new data and redraws if the list is visible. Draw paints
 * both the window and the bitmap from RenderPreview, and uses the shared _devices, _light and
 * _scale fields. A list shown pinned closes on focus loss or Escape, while PointerLeft lets
 * outside code decide when a hovered list closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using BlueBat.Battery;
using BlueBat.Overlay;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace BlueBat.Tray;

/// <summary>
/// Fly-out list of every known device and its battery, anchored to the tray icon.
/// </summary>
internal sealed class DeviceListPopup : Forms.Form
{
	/// <summary>
	/// Layout sizes before scaling; every use goes through Px, which multiplies by _scale.
	/// </summary>
	private const int WidthDip = 300;
	private const int RowDip = 46;
	private const int HeaderDip = 40;
	private const int FooterDip = 30;
	private const int PadDip = 12;

	private const int WS_EX_TOOLWINDOW = 0x80;
	private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
	private const int DWMWCP_ROUND = 2;

	/// <summary>
	/// Starts empty with _lastRefresh null, so a paint before SetDevices shows the "Reading
	/// devices…" hint.
	/// </summary>
	private IReadOnlyList<BtDevice> _devices = System.Array.Empty<BtDevice>();
	private DateTime? _lastRefresh;
	/// <summary>
	/// Read by ShowWithoutActivation at Show time, so a hover show leaves focus where it was and a
	/// click show takes it.
	/// </summary>
	private bool _activateOnShow;
	private bool _light;
	/// <summary>
	/// Set by Relayout from the monitor DPI or by RenderPreview; 144 DPI gives 1.5, so a 46-unit
	/// row becomes 69 px.
	/// </summary>
	private float _scale = 1f;
	/// <summary>The anchor ShowAt was last given, so a refresh lays the list out there again.</summary>
	private Rectangle _anchor;

	public DeviceListPopup()
	{
		FormBorderStyle = Forms.FormBorderStyle.None;
		ShowInTaskbar = false;
		TopMost = true;
		StartPosition = Forms.FormStartPosition.Manual;
		DoubleBuffered = true;
		// Turned off because every size is scaled by hand through Px.
		AutoScaleMode = Forms.AutoScaleMode.None;
		Text = "BlueBat devices";
		// Lets OnKeyDown see Escape even when a child control has focus.
		KeyPreview = true;
	}

	protected override bool ShowWithoutActivation => !_activateOnShow;

	protected override Forms.CreateParams CreateParams
	{
		get
		{
			var cp = base.CreateParams;
			cp.ExStyle |= WS_EX_TOOLWINDOW;
			return cp;
		}
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		int v = DWMWCP_ROUND;
		Native.DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref v, sizeof(int));
	}

	public void SetDevices(IReadOnlyList<BtDevice> devices, DateTime? lastRefresh)
	{
		_devices = devices;
		_lastRefresh = lastRefresh;
		if (Visible)
		{
			// The anchor ShowAt was last given keeps the list on the same monitor and side, and
			// the height is recomputed for the new row count.
			Relayout(_anchor);
			Invalidate();
		}
	}

	/// <summary>Show at the tray icon; a hover may not steal an already-pinned list.</summary>
	public void ShowAt(Rectangle anchor, bool pinned)
	{
		// A hover must not turn a visible pinned list back into a hover list.
		if (Visible && Pinned && !pinned) return;
		Pinned = pinned;
		_light = IsLightTheme();
		_anchor = anchor;
		Relayout(anchor);
		if (!Visible)
		{
			// Set only before a first Show, because ShowWithoutActivation is read only then.
			_activateOnShow = pinned;
			Show();
		}
		// Activating a pinned list is what lets a later focus loss reach OnDeactivate and close
		// it.
		if (pinned) Activate();
		Invalidate();
	}

	public void HidePopup()
	{
		// Cleared so the next hover is not blocked by the pinned check in ShowAt.
		Pinned = false;
		PointerInside = false;
		Hide();
	}

	/// <summary>Whether the list was opened by a click and stays open until dismissed.</summary>
	public bool Pinned { get; private set; }

	/// <summary>Whether the pointer is currently over the list.</summary>
	public bool PointerInside { get; private set; }

	/// <summary>Fired when the pointer leaves the list, for dismiss-on-exit logic.</summary>
	public event EventHandler? PointerLeft;

	private void Relayout(Rectangle anchor)
	{
		var screen = Forms.Screen.FromRectangle(anchor);
		_scale = DpiFor(screen) / 96f;
		var size = ContentSize();
		int width = size.Width, height = size.Height;

		var work = screen.WorkingArea;
		// Centres on the anchor, keeping 8 units from the work-area edges; e.g. anchor left 1000,
		// width 24, popup 300 gives 862. The Math.Max keeps the upper limit at or above the lower
		// one, because Math.Clamp throws when min exceeds max.
		int x = Math.Clamp(anchor.Left + anchor.Width / 2 - width / 2,
			work.Left + Px(8), Math.Max(work.Left + Px(8), work.Right - width - Px(8)));

		// Above the icon when the icon is in the lower half — the usual taskbar case.
		int gap = Px(8);
		// An anchor at or below the bottom edge also counts as the lower half.
		int y = anchor.Top >= work.Bottom - Px(4) || anchor.Top > work.Top + work.Height / 2
			? anchor.Top - height - gap
			: anchor.Bottom + gap;
		y = Math.Clamp(y, work.Top + Px(8), Math.Max(work.Top + Px(8), work.Bottom - height - Px(8)));

		Bounds = new Rectangle(x, y, width, height);
	}

	private Size ContentSize()
	{
		int connected = _devices.Count(d => d.ShowAsConnected);
		// At least one row, so an empty list still has room for its hint line.
		int rows = Math.Max(1, _devices.Count);
		// The 26-unit divider appears only when both groups are present, which matches the heading
		// check in Draw. At scale 1, three devices with two connected give a height of
		// 40+138+26+30=234.
		bool split = connected < _devices.Count && connected > 0;
		return new Size(Px(WidthDip),
			Px(HeaderDip) + rows * Px(RowDip) + (split ? Px(26) : 0) + Px(FooterDip));
	}

	// A pinned list closes on focus loss.
	protected override void OnDeactivate(EventArgs e)
	{
		base.OnDeactivate(e);
		if (Pinned) HidePopup();
	}

	protected override void OnKeyDown(Forms.KeyEventArgs e)
	{
		if (e.KeyCode == Forms.Keys.Escape) HidePopup();
		base.OnKeyDown(e);
	}

	protected override void OnMouseEnter(EventArgs e)
	{
		PointerInside = true;
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		PointerInside = false;
		// Raised on every leave, pinned or not, so the listener must check Pinned itself.
		PointerLeft?.Invoke(this, EventArgs.Empty);
		base.OnMouseLeave(e);
	}

	protected override void OnPaint(Forms.PaintEventArgs e) => Draw(e.Graphics, Width, Height);

	/// <summary>
	/// Render the list to a bitmap entirely in memory (no window).
	/// </summary>
	public Bitmap RenderPreview(IReadOnlyList<BtDevice> devices, bool light, float scale)
	{
		// Overwrites the instance's fields, so a later paint of the window uses these values too;
		// the caller owns the returned bitmap.
		_devices = devices;
		_lastRefresh = DateTime.Now;
		_light = light;
		_scale = scale;
		var size = ContentSize();
		var image = new Bitmap(size.Width, size.Height);
		using var g = Graphics.FromImage(image);
		Draw(g, size.Width, size.Height);
		return image;
	}

	private void Draw(Graphics g, int width, int height)
	{
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

		var bg = _light ? Color.FromArgb(243, 243, 243) : Color.FromArgb(43, 43, 43);
		var border = _light ? Color.FromArgb(213, 213, 213) : Color.FromArgb(69, 69, 69);
		var fg = _light ? Color.FromArgb(27, 27, 27) : Color.White;
		var sub = _light ? Color.FromArgb(96, 96, 96) : Color.FromArgb(168, 168, 168);
		var track = _light ? Color.FromArgb(221, 221, 221) : Color.FromArgb(72, 72, 72);

		g.Clear(bg);
		using (var pen = new Pen(border))
			g.DrawRectangle(pen, 0, 0, width - 1, height - 1);

		using var titleFont = new Font("Segoe UI Semibold", 13f * _scale, GraphicsUnit.Pixel);
		using var nameFont = new Font("Segoe UI", 13f * _scale, GraphicsUnit.Pixel);
		using var subFont = new Font("Segoe UI", 11.5f * _scale, GraphicsUnit.Pixel);
		using var valueFont = new Font("Segoe UI Semibold", 13f * _scale, GraphicsUnit.Pixel);
		using var iconFont = new Font(DeviceIcons.FontFamily, 18f * _scale, GraphicsUnit.Pixel);
		using var boltFont = new Font(DeviceIcons.FontFamily, 11f * _scale, GraphicsUnit.Pixel);
		using var fgBrush = new SolidBrush(fg);
		using var subBrush = new SolidBrush(sub);
		// Names longer than the text column are cut with an ellipsis instead of wrapping.
		using var noWrap = new StringFormat(StringFormat.GenericTypographic)
		{ Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

		int pad = Px(PadDip);
		g.DrawString("Devices", titleFont, fgBrush, pad, Px(12), StringFormat.GenericTypographic);
		// Row is a local function that moves this y down one row height per device.
		int y = Px(HeaderDip);

		var connected = _devices.Where(d => d.ShowAsConnected).ToList();
		var remembered = _devices.Where(d => !d.ShowAsConnected).ToList();

		if (_devices.Count == 0)
		{
			// Tells "no refresh yet" apart from "refresh found nothing".
			string hint = _lastRefresh is null ? "Reading devices…" : "No Bluetooth or receiver devices found";
			g.DrawString(hint, nameFont, subBrush, pad, y + Px(14), StringFormat.GenericTypographic);
		}

		foreach (var device in connected) Row(device, false);

		if (remembered.Count > 0)
		{
			if (connected.Count > 0)
			{
				g.DrawString("Not connected (last known)", subFont, subBrush,
					pad, y + Px(6), StringFormat.GenericTypographic);
				y += Px(26);
			}
			foreach (var device in remembered) Row(device, true);
		}

		string footer = _lastRefresh is { } t
			? $"Updated {t:HH:mm:ss} · right-click for options"
			: "Right-click for options";
		// Placed from the bottom edge, not from y, so it lines up with the footer space in
		// ContentSize.
		g.DrawString(footer, subFont, subBrush, pad, height - Px(FooterDip) + Px(8), StringFormat.GenericTypographic);

		void Row(BtDevice d, bool dim)
		{
			var settings = Settings.AppSettings.Current;
			using var rowBrush = new SolidBrush(dim ? sub : fg);
			string icon = DeviceIcons.Glyph(d.Kind, d.IsUsbReceiver).ToString();
			g.DrawString(icon, iconFont, rowBrush, pad, y + Px(12), StringFormat.GenericTypographic);

			int textX = pad + Px(32);
			int valueWidth = Px(44);
			int barWidth = Px(54);
			// At scale 1 with width 300: 300−44−12−44−54−10 gives 136.
			int textWidth = width - textX - pad - valueWidth - barWidth - Px(10);
			g.DrawString(d.Name, nameFont, rowBrush,
				new RectangleF(textX, y + Px(6), textWidth, Px(18)), noWrap);

			var meta = new List<string> { DeviceIcons.KindText(d.Kind), d.TransportText };
			if (d.Charging) meta.Add("charging");
			if (!d.ShowAsConnected) meta.Add("not connected");
			if (settings.IsHidden(d.Address)) meta.Add("hidden");
			g.DrawString(string.Join(" · ", meta), subFont, subBrush,
				new RectangleF(textX, y + Px(25), textWidth + barWidth, Px(16)), noWrap);

			// The track is barWidth wide and sits left of a valueWidth-wide text column; at scale
			// 1 the track spans 190–244 and the text 244–288.
			int barX = width - pad - valueWidth - barWidth;
			int barY = y + Px(13);
			int barH = Px(6);
			using (var trackBrush = new SolidBrush(track))
				FillRounded(g, trackBrush, new RectangleF(barX, barY, barWidth, barH), barH / 2f);
			// A null or zero reading leaves only the empty track.
			if (d.Battery is int pct && pct > 0)
			{
				var fill = DeviceIcons.ColorFor(pct);
				using var fillBrush = new SolidBrush(dim ? sub : fill);
				// The fill is at least barH wide, so 5% (2.7 px at scale 1) still shows as a 6 px
				// dot.
				FillRounded(g, fillBrush, new RectangleF(barX, barY, Math.Max(barH, barWidth * pct / 100f), barH), barH / 2f);
			}

			using var valueFormat = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far };
			float valueY = y + Px(7);
			g.DrawString(d.BatteryText, valueFont, rowBrush,
				new RectangleF(width - pad - valueWidth, valueY, valueWidth, Px(20)), valueFormat);
			if (d.Charging)
			{
				// The bolt goes 13 units left of the right-aligned value, using the text's
				// measured width.
				var size = g.MeasureString(d.BatteryText, valueFont, PointF.Empty, StringFormat.GenericTypographic);
				g.DrawString("\uE945", boltFont, rowBrush,
					width - pad - size.Width - Px(13), valueY + Px(4), StringFormat.GenericTypographic);
			}

			y += Px(RowDip);
		}
	}

	/// <summary>
	/// Fill a stadium-shaped bar path; the radius is capped by the bar's height and width.
	/// </summary>
	private static void FillRounded(Graphics g, Brush b, RectangleF r, float radius)
	{
		using var path = new GraphicsPath();
		// The diameter is capped by width and height; two half-circle arcs joined by CloseFigure
		// form a stadium shape, e.g. radius 3 on a 6-high bar gives d=6.
		float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
		path.AddArc(r.X, r.Y, d, d, 90f, 180f);
		path.AddArc(r.Right - d, r.Y, d, d, 270f, 180f);
		path.CloseFigure();
		g.FillPath(b, path);
	}

	/// <summary>
	/// Rounds to the nearest pixel; 12 at scale 1.25 gives 15.
	/// </summary>
	private int Px(float dip) => (int)Math.Round(dip * _scale);

	private static bool IsLightTheme()
	{
		using var key = Registry.CurrentUser.OpenSubKey(
			@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
		// A missing key or a non-integer value counts as dark.
		return key?.GetValue("SystemUsesLightTheme") is int v && v != 0;
	}

	[DllImport("user32.dll")]
	private static extern nint MonitorFromPoint(Native.POINT pt, uint flags);

	[DllImport("shcore.dll")]
	private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

	private static uint DpiFor(Forms.Screen screen)
	{
		// Asks for the monitor one pixel inside the screen's top-left corner and falls back to 96
		// DPI when GetDpiForMonitor returns a non-zero result.
		var pt = new Native.POINT
			{ X = screen.Bounds.Left + 1, Y = screen.Bounds.Top + 1 };
		nint mon = MonitorFromPoint(pt, 2 /* MONITOR_DEFAULTTONEAREST */);
		if (GetDpiForMonitor(mon, 0 /* MDT_EFFECTIVE_DPI */, out uint dpi, out _) != 0)
			return 96;
		return dpi;
	}

}
