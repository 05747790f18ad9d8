namespace WeekTraceV2;

/// <summary>
/// The warm paper colours and the fonts that every page and control draws with.
/// </summary>
internal static class Theme
{
    public static readonly Color Paper = Color.FromArgb(253, 251, 246);
    public static readonly Color PaperAlt = Color.FromArgb(244, 239, 228);
    public static readonly Color Ink = Color.FromArgb(40, 36, 32);
    public static readonly Color Muted = Color.FromArgb(132, 122, 110);
    public static readonly Color Accent = Color.FromArgb(190, 88, 58);
    public static readonly Color AccentSoft = Color.FromArgb(247, 224, 214);
    public static readonly Color LightText = Color.FromArgb(255, 252, 246);
    public static readonly Color Line = Color.FromArgb(221, 212, 196);

    public static readonly Font Chinese = new("Microsoft YaHei UI", 10.5f);
    public static readonly Font ChineseSmall = new("Microsoft YaHei UI", 9.5f);
    public static readonly Font ChineseTitle = new("Microsoft YaHei UI", 18f, FontStyle.Bold);
    public static readonly Font Mono = new("Courier New", 10f);
    public static readonly Font MonoSmall = new("Courier New", 9f);
    public static readonly Font MonoLarge = new("Courier New", 20f, FontStyle.Bold);

    /// <summary>
    /// A flat button without a border; callers set its hover colour through FlatAppearance.
    /// </summary>
    public static Button FlatButton(string text)
    {
        var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = Ink, Font = Chinese, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = AccentSoft;
        return button;
    }

    /// <summary>
    /// A flat button with a 1-px border in Line; its default size fits "＋ 新增一行".
    /// </summary>
    public static Button OutlineButton(string text)
    {
        var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Paper, ForeColor = Ink, Font = ChineseSmall, Cursor = Cursors.Hand, Size = new Size(116, 38), UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Line;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(251, 247, 238);
        return button;
    }
}
