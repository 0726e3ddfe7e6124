/*
 * Supplies the interface's theme colours as brushes. Each property builds a new SolidColorBrush on
 * every read, choosing its light or dark value from Dark at that moment, so a brush fetched
 * earlier keeps its colour after the theme changes. Colours are written as 24-bit RGB values and
 * made opaque by C. AvatarColor maps any integer id onto a fixed ten-colour palette.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Nook.Ui;

public static class Pal
{
    /// <summary>
    /// Compares against the application's actual variant, so a Default or system-following theme
    /// resolves to light or dark; with no current application this is false and light colours are
    /// used. While DarkSidebar is set it is true in either theme.
    /// </summary>
    public static bool Dark => DarkSidebar || Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
    /// <summary>Set while the sidebar is drawn in the workspace's dark sidebar style.</summary>
    public static bool DarkSidebar;
    /// <summary>
    /// ORing in 0xff000000 sets full alpha, so every table value is plain 0xRRGGBB; with Dark true,
    /// 0x17191f becomes 0xff17191f.
    /// </summary>
    static IBrush C(uint light, uint dark) => new SolidColorBrush(Color.FromUInt32(0xff000000 | (Dark ? dark : light)));
    /// <summary>
    /// Used for colours that are the same in both themes.
    /// </summary>
    static IBrush C(uint both) => new SolidColorBrush(Color.FromUInt32(0xff000000 | both));

    /// <summary>
    /// These getters allocate a fresh brush on each access instead of caching one.
    /// </summary>
    public static IBrush Surface    => C(0xffffff, 0x17191f);
    public static IBrush Side       => C(0xf7f8fa, 0x121419);
    public static IBrush SideHover  => C(0xeceef3, 0x1f222a);
    public static IBrush SideActive => C(0xeeecfd, 0x282553);
    public static IBrush SideActiveText => C(0x5b4bdb, 0xffffff);
    public static IBrush SideText   => C(0x3f4654, 0xc4c9d2);
    public static IBrush SideMuted  => C(0x6b7280, 0x8b93a3);

    public static IBrush Line       => C(0xe6e8ee, 0x262a33);

    public static IBrush Accent     => C(0x5b4bdb);
    public static IBrush AccentDark => C(0x4b3cc4);
    public static IBrush AccentText => C(0x5b4bdb, 0xa99ff5);
    public static IBrush AccentSoft => C(0xeeecfd, 0x262448);

    /// <summary>
    /// The grey scale is reversed in dark mode: higher numbers contrast more with Surface in either
    /// theme, so Gray900 is near-black in light and near-white in dark.
    /// </summary>
    public static IBrush Gray50
    {
        get => C(0xf9fafb, 0x1c1f26);
    }

    public static IBrush Gray100
    {
        get => C(0xf3f4f6, 0x23262e);
    }

    public static IBrush Gray200
    {
        get => C(0xe5e7eb, 0x2e323c);
    }

    public static IBrush Gray300
    {
        get => C(0xd1d5db, 0x3b404c);
    }

    public static IBrush Gray400
    {
        get => C(0x9ca3af, 0x6b7280);
    }

    public static IBrush Gray500
    {
        get => C(0x6b7280, 0x8b93a3);
    }

    public static IBrush Gray600
    {
        get => C(0x4b5563, 0xa8afbc);
    }

    public static IBrush Gray700 => C(0x374151, 0xc4c9d2);
    public static IBrush Gray800 => C(0x1f2937, 0xdfe2e8);
    public static IBrush Gray900 => C(0x111827, 0xeef0f3);

    public static IBrush Red     => C(0xdc2626, 0xf87171);
    public static IBrush Amber   => C(0xd97706, 0xfbbf24);
    public static IBrush Emerald => C(0x10b981);

    private static readonly uint[] AvatarColors =
    {
        0x4f46e5, 0x0891b2, 0x059669, 0xd97706, 0xdc2626,
        0xdb2777, 0x7c3aed, 0x2563eb, 0x65a30d, 0x0d9488,
    };

    /// <summary>
    /// The second modulo keeps negative ids in range: id -3 gives -3 % 10 = -3, then (-3 + 10) % 10
    /// = 7; id 23 gives 3.
    /// </summary>
    public static IBrush AvatarColor(int id) =>
        C(AvatarColors[((id % AvatarColors.Length) + AvatarColors.Length) % AvatarColors.Length]);

    public static IBrush MentionBg  => C(0xfef3c7, 0x3a2e12);
    public static IBrush CodeBg     => C(0xf3f4f6, 0x23262e);
    /// <summary>
    /// Stays dark in both themes.
    /// </summary>
    public static IBrush CodeBlockBg => C(0x1f2937);
}
