/*
 * Shared colors, brushes and a corner radius for the authentication windows, plus a bordered panel
 * that applies them. Each brush wraps the matching color field and is frozen once in the static
 * constructor, so every window reuses the same immutable instances. AuthGlassPanel reads those
 * brushes and the radius in its constructor, and that first access runs the static initialization
 * before any panel gets its brushes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Ralvadex.Messenger.App.Themes;

/// <summary>Общие кисти окон входа / регистрации / восстановления (glassmorphism).</summary>
public static class AuthTheme
{
    public static readonly Color GlassFill = Color.FromRgb(0xE9, 0xE9, 0xE9);
    public static readonly Color GlassStrongFill = Color.FromRgb(0xF0, 0xF0, 0xF0);
    public static readonly Color ButtonGreenFill = Color.FromRgb(0xE2, 0xF0, 0xE8);
    public static readonly Color ButtonGreenText = Color.FromRgb(0x1F, 0x4F, 0x39);
    public static readonly Color GlassStroke = Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF);
    public static readonly Color ErrorText = Color.FromRgb(0xB3, 0x26, 0x1E);
    public static readonly Color MutedText = Color.FromRgb(0x6B, 0x6B, 0x6B);
    public static readonly Color OnSurface = Color.FromRgb(0x1A, 0x1A, 0x1A);

    /// <summary>
    /// Static initializers run in textual order, so these must stay below the Color fields; placed
    /// above them they would wrap default, fully transparent colors.
    /// </summary>
    public static readonly SolidColorBrush GlassFillBrush = new(GlassFill);
    public static readonly SolidColorBrush GlassStrongBrush = new(GlassStrongFill);
    public static readonly SolidColorBrush ButtonGreenBrush = new(ButtonGreenFill);
    public static readonly SolidColorBrush ButtonGreenTextBrush = new(ButtonGreenText);
    public static readonly SolidColorBrush GlassStrokeBrush = new(GlassStroke);
    public static readonly SolidColorBrush ErrorBrush = new(ErrorText);
    public static readonly SolidColorBrush MutedBrush = new(MutedText);
    public static readonly SolidColorBrush OnSurfaceBrush = new(OnSurface);

    public static readonly CornerRadius GlassRadius = new(14);

    /// <summary>
    /// C# runs the field initializers above before this body, so every brush exists when frozen;
    /// frozen brushes are read-only and usable from any thread, which lets one static instance be
    /// assigned to many elements.
    /// </summary>
    static AuthTheme()
    {
        GlassFillBrush.Freeze();
        GlassStrongBrush.Freeze();
        ButtonGreenBrush.Freeze();
        ButtonGreenTextBrush.Freeze();
        GlassStrokeBrush.Freeze();
        ErrorBrush.Freeze();
        MutedBrush.Freeze();
        OnSurfaceBrush.Freeze();
    }
}

public sealed class AuthGlassPanel : Border
{
    public AuthGlassPanel()
    {
        // These are the shared frozen brushes, so changing a property on one from a panel throws;
        // a per-panel variation needs its own new brush.
        CornerRadius = AuthTheme.GlassRadius;
        Background = AuthTheme.GlassFillBrush;
        BorderBrush = AuthTheme.GlassStrokeBrush;
        BorderThickness = new Thickness(1);
        // Each panel gets its own effect object; the shadow settings are literal values here, not
        // taken from AuthTheme.
        Effect = new DropShadowEffect
        {
            BlurRadius = 16,
            ShadowDepth = 2,
            Opacity = 0.22,
            Color = Colors.Black,
        };
    }
}
