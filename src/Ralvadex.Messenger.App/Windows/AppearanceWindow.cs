/*
 * Builds the appearance settings dialog in code. It copies the current AppearanceSettings into
 * private fields, lets the user edit those copies through custom radio rows, two popups, preview
 * cards, avatar tiles, a checkbox and a font slider, and writes them back only when Apply is
 * pressed. Palette and background picks are pushed live through PreviewChrome while the dialog is
 * open. If the dialog closes without Apply, the Closed handler restores the values captured at
 * construction. Card previews are rebuilt from scratch on each relevant change because they
 * combine palette, background, avatar shape and subtitle mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;

namespace Ralvadex.Messenger.App.Windows;

public sealed class AppearanceWindow : Window
{
    /// <summary>
    /// Working copies of the settings. The controls edit these, and they are written back to
    /// AppearanceSettings only in the Apply handler.
    /// </summary>
    private string _paletteId;
    private string _backgroundKey;
    private AvatarStyleKind _avatarStyle;
    private CardStyleKind _cardStyle;
    private bool _showStatus;
    private bool _autoPreview;
    private double _fontScale;
    private WindowLayoutMode _layoutMode;
    /// <summary>
    /// Palette and background in effect when the dialog opened. They never change, and the Closed
    /// handler hands them back to PreviewChrome when the dialog closes without Apply.
    /// </summary>
    private readonly string _baselinePaletteId;
    private readonly string _baselineBackgroundKey;
    /// <summary>
    /// Set in the Apply handler before Close, so the Closed handler knows not to restore the
    /// baseline.
    /// </summary>
    private bool _applied;

    /// <summary>
    /// Radio rows and avatar tiles assigned by the builder methods during construction. They are
    /// nullable, and the refresh helpers ignore a null entry.
    /// </summary>
    private Border? _statusRadio;
    private Border? _messageRadio;
    private Border? _singleRadio;
    private Border? _multiRadio;
    private Border? _avRound;
    private Border? _avSquare;
    private Border? _avFade;

    /// <summary>
    /// Controls kept as fields because handlers reach them after construction: the two popup
    /// triggers, their popups, the font controls and the panel that RebuildCardPreviews refills.
    /// </summary>
    private readonly Border _paletteSwatch = new();
    private readonly Border _bgPreview = new();
    private readonly Image _bgPreviewImage = new() { Stretch = System.Windows.Media.Stretch.UniformToFill };
    private readonly Popup _palettePopup = new();
    private readonly Popup _bgPopup = new();
    private readonly Slider _fontSlider = new();
    private readonly TextBlock _fontLabel = new();
    private readonly CheckBox _autoPreviewToggle = new();
    private readonly StackPanel _cardOptions = new();

    public AppearanceWindow()
    {
        Title = "Оформление";
        MenuDialogSizing.Apply(this, 440);
        ResizeMode = ResizeMode.CanResizeWithGrip;
        MinWidth = 400;

        // Reads every setting once. The baseline fields get the same palette and background as the
        // working fields but are read-only from here on.
        var s = AppearanceSettings.Instance;
        _paletteId = s.PaletteId;
        _backgroundKey = s.BackgroundKey;
        _baselinePaletteId = s.PaletteId;
        _baselineBackgroundKey = s.BackgroundKey;
        _avatarStyle = s.AvatarStyle;
        _cardStyle = s.CardStyle;
        _showStatus = s.ContactListShowStatus;
        _autoPreview = s.AutoOpenPreviewOnUnread;
        _fontScale = s.FontScale;
        _layoutMode = s.LayoutMode;

        var root = new DockPanel { Margin = new Thickness(16) };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The action bar is docked to the bottom and added before the body. The body, added last,
        // then fills the remaining space of the DockPanel.
        DockPanel.SetDock(actions, Dock.Bottom);
        var cancelBtn = new Button { Content = "Отмена", Width = 100, Margin = new Thickness(0, 0, 8, 0) };
        cancelBtn.Click += (_, _) => Close();
        var applyBtn = new Button
        {
            Content = "Применить",
            Width = 110,
            FontWeight = FontWeights.Medium
        };
        // Copies every working field into the shared settings, snapping the font scale through
        // SnapFont, then saves. It marks the dialog applied and closes with a true DialogResult.
        // Layout mode is not assigned like the rest but passed to SetLayoutMode as the last step.
        applyBtn.Click += (_, _) =>
        {
            var sc = AppearanceSettings.Instance;
            sc.PaletteId = _paletteId;
            sc.BackgroundKey = _backgroundKey;
            sc.AvatarStyle = _avatarStyle;
            sc.CardStyle = _cardStyle;
            sc.ContactListShowStatus = _showStatus;
            sc.AutoOpenPreviewOnUnread = _autoPreview;
            sc.FontScale = AppearanceSettings.SnapFont(_fontScale);
            sc.Save();
            _applied = true;
            DialogResult = true;
            Close();
            sc.SetLayoutMode(_layoutMode);
        };
        actions.Children.Add(cancelBtn);
        actions.Children.Add(applyBtn);
        root.Children.Add(actions);

        var body = new StackPanel();
        body.Children.Add(SectionTitle("Цвет и фон приложения"));
        body.Children.Add(BuildColorAndBackgroundRow());

        body.Children.Add(SectionTitle("Шаблон окон", 12));
        body.Children.Add(BuildLayoutModeRadios());

        body.Children.Add(SectionTitle("Под именем в списке", 12));
        body.Children.Add(BuildSubtitleModeRadios());

        body.Children.Add(SectionTitle("Вид карточек", 12));
        body.Children.Add(Hint("Выберите вариант отображения карточек контактов, групп и каналов"));
        body.Children.Add(_cardOptions);
        // First fill of _cardOptions. Later selections call this again to replace the cards.
        RebuildCardPreviews();

        body.Children.Add(SectionTitle("Аватары", 12));
        body.Children.Add(Hint("Выберите вариант отображения аватаров"));
        var avGrid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 6, 0, 0) };
        _avRound = AvatarOption(AvatarStyleKind.Round);
        _avSquare = AvatarOption(AvatarStyleKind.RoundedSquare);
        _avFade = AvatarOption(AvatarStyleKind.EdgeFade);
        avGrid.Children.Add(_avRound);
        avGrid.Children.Add(_avSquare);
        avGrid.Children.Add(_avFade);
        body.Children.Add(avGrid);
        // Tiles are built with the plain outline, so this outlines the one matching the stored
        // avatar style.
        RefreshAvatarSelection();

        body.Children.Add(SectionTitle("Прочие параметры интерфейса", 12));
        _autoPreviewToggle.Content = "Автоматически открывать предпросмотр последнего сообщения в карточке если есть новые сообщения";
        _autoPreviewToggle.IsChecked = _autoPreview;
        // The checkbox writes straight into _autoPreview, which is only read again in the Apply
        // handler.
        _autoPreviewToggle.Checked += (_, _) => _autoPreview = true;
        _autoPreviewToggle.Unchecked += (_, _) => _autoPreview = false;
        body.Children.Add(_autoPreviewToggle);

        body.Children.Add(SectionTitle("Шрифт", 12));
        body.Children.Add(new TextBlock { Text = "Размер шрифта", FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 0, 0, 6) });
        // The slider works on indices 0 to 3 into steps rather than on scale values, snapping to
        // whole ticks.
        _fontSlider.Minimum = 0;
        _fontSlider.Maximum = 3;
        _fontSlider.TickFrequency = 1;
        _fontSlider.IsSnapToTickEnabled = true;
        _fontSlider.HorizontalAlignment = HorizontalAlignment.Stretch;
        var steps = new[] { 0.75, 1.0, 1.25, 1.5 };
        // Finds the step within 0.01 of the stored scale. For example, 1.25 gives index 2, while
        // 1.1 matches nothing, gets -1, and the slider falls back to index 1.
        int si = Array.FindIndex(steps, x => Math.Abs(x - _fontScale) < 0.01);
        _fontSlider.Value = si >= 0 ? si : 1;
        _fontLabel.Margin = new Thickness(0, 4, 0, 0);
        // Maps the slider index back to a scale and shows it as a whole percent: index 0 gives
        // 0.75 and the label "75%". The clamp keeps the index within the four steps.
        void UpdateFont()
        {
            int i = (int)_fontSlider.Value;
            _fontScale = steps[Math.Clamp(i, 0, 3)];
            _fontLabel.Text = $"{(int)(_fontScale * 100)}%";
        }
        _fontSlider.ValueChanged += (_, _) => UpdateFont();
        // The ValueChanged handler was attached after Value was set, so this explicit call fills
        // the label and normalises _fontScale to a step. A stored 1.1 therefore becomes 1.0 even
        // if the slider is never touched.
        UpdateFont();
        body.Children.Add(_fontSlider);
        body.Children.Add(_fontLabel);


        root.Children.Add(MenuDialogSizing.WrapBody(body, 72));
        MenuDialogShell.ApplyUiScale(root);

        // Sets MinWidth again after ApplyUiScale, now through MenuDialogShell.Sz, replacing the
        // plain 400 assigned at the top.
        MinWidth = MenuDialogShell.Sz(400);
        Content = root;
        // The popups have StaysOpen set, so outside presses are handled here: a press outside both
        // a popup's content and its trigger closes that popup. Presses on the trigger are skipped
        // so the trigger's own toggle sees the real open state, instead of this handler closing
        // the popup and the click reopening it.
        PreviewMouseDown += (_, e) =>
        {
            if (_palettePopup.IsOpen
                && !IsInsidePopup(_palettePopup, e.OriginalSource as DependencyObject)
                && !IsInside(_paletteSwatch, e.OriginalSource as DependencyObject))
                _palettePopup.IsOpen = false;
            if (_bgPopup.IsOpen
                && !IsInsidePopup(_bgPopup, e.OriginalSource as DependencyObject)
                && !IsInside(_bgPreview, e.OriginalSource as DependencyObject))
                _bgPopup.IsOpen = false;
        };
        // Runs on every close that did not go through Apply, including Cancel. It sends the
        // baseline palette and background to PreviewChrome, but skips the call when the shared
        // settings' palette and background still equal the baseline.
        Closed += (_, _) =>
        {
            if (_applied)
                return;
            var st = AppearanceSettings.Instance;
            if (st.PaletteId == _baselinePaletteId && st.BackgroundKey == _baselineBackgroundKey)
                return;
            st.PreviewChrome(_baselinePaletteId, _baselineBackgroundKey);
        };
    }

    /// <summary>
    /// Shows the working palette and background through the shared settings at once. It is called
    /// after each pick in either dropdown.
    /// </summary>
    private void PreviewChromeLive() =>
        AppearanceSettings.Instance.PreviewChrome(_paletteId, _backgroundKey);

    /// <summary>
    /// Two mutually exclusive rows for the subtitle mode. Both handlers set _showStatus, restyle
    /// both indicators and rebuild the cards, whose mini rows show either a status or a
    /// last-message line.
    /// </summary>
    private UIElement BuildSubtitleModeRadios()
    {
        _statusRadio = IosRadioRow("Отображать статус под именем контакта", _showStatus,
            isFirst: true, isLast: false, onSelect: () =>
            {
                _showStatus = true;
                RefreshSubtitleRadios();
                RebuildCardPreviews();
            });
        _messageRadio = IosRadioRow("Отображать последнее сообщение под именем контакта", !_showStatus,
            isFirst: false, isLast: true, onSelect: () =>
            {
                _showStatus = false;
                RefreshSubtitleRadios();
                RebuildCardPreviews();
            });
        return RadioGroup(_statusRadio, _messageRadio);
    }

    /// <summary>
    /// Same pattern for the layout mode. The choice is stored only in _layoutMode until Apply
    /// passes it to SetLayoutMode.
    /// </summary>
    private UIElement BuildLayoutModeRadios()
    {
        _singleRadio = IosRadioRow("Однооконный: список и чат в одном окне", _layoutMode == WindowLayoutMode.Single,
            isFirst: true, isLast: false, onSelect: () => SelectLayoutMode(WindowLayoutMode.Single));
        _multiRadio = IosRadioRow("Многооконный: список контактов и отдельные окна чатов", _layoutMode == WindowLayoutMode.Multi,
            isFirst: false, isLast: true, onSelect: () => SelectLayoutMode(WindowLayoutMode.Multi));
        return RadioGroup(_singleRadio, _multiRadio);
    }

    /// <summary>
    /// Restyles both rows so only the one matching mode shows as selected.
    /// </summary>
    private void SelectLayoutMode(WindowLayoutMode mode)
    {
        _layoutMode = mode;
        ApplyIosRadioVisual(_singleRadio, mode == WindowLayoutMode.Single);
        ApplyIosRadioVisual(_multiRadio, mode == WindowLayoutMode.Multi);
    }

    /// <summary>
    /// Stacks two rows in one rounded, framed group. ClipToBounds together with RoundedClip keeps
    /// the row backgrounds inside the 10-pixel corners.
    /// </summary>
    private static Border RadioGroup(Border first, Border second)
    {
        var group = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = IosRowFill,
            BorderBrush = Freeze(new SolidColorBrush(Color.FromArgb(85, 198, 198, 200))),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4),
            ClipToBounds = true
        };
        var stack = new StackPanel();
        stack.Children.Add(first);
        stack.Children.Add(second);
        group.Child = stack;
        RoundedClip.Attach(group, 10);
        return group;
    }

    /// <summary>
    /// Status row selected when _showStatus is true, message row when it is false.
    /// </summary>
    private void RefreshSubtitleRadios()
    {
        ApplyIosRadioVisual(_statusRadio, _showStatus);
        ApplyIosRadioVisual(_messageRadio, !_showStatus);
    }

    /// <summary>
    /// Builds one clickable row with wrapped title text on the left and the radio indicator on the
    /// right. The indicator grid is kept in Tag so ApplyIosRadioVisual can restyle it later without
    /// another field. Releasing the left button anywhere on the row runs onSelect.
    /// </summary>
    private Border IosRadioRow(string title, bool selected,
        bool isFirst, bool isLast, Action onSelect)
    {
        var indicator = BuildIosRadioIndicator(selected);

        var text = new TextBlock
        {
            Text = title,
            FontSize = 15,
            Foreground = TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };

        var row = new Grid { MinHeight = 22 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 0);
        Grid.SetColumn(indicator, 1);
        row.Children.Add(text);
        row.Children.Add(indicator);

        var content = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(16, 12, 16, 12),
            Child = row
        };

        UIElement inner = content;
        // Every row except the last gets a thin bottom separator inset 16 pixels. It is docked
        // first so the content fills the space above it.
        if (!isLast)
        {
            var sep = new Border
            {
                Height = 0.66,
                Background = IosSeparator,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            var overlay = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(sep, Dock.Bottom);
            overlay.Children.Add(sep);
            overlay.Children.Add(content);
            inner = overlay;
        }

        // The transparent background lets empty areas of the row receive mouse input too.
        var radioRow = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand };
        radioRow.Child = inner;
        radioRow.Tag = indicator;
        radioRow.MouseLeftButtonUp += (_, _) => onSelect();
        return radioRow;
    }

    /// <summary>
    /// Relies on the shape built by BuildIosRadioIndicator: Tag holds a Grid whose first child is
    /// the ring and second the dot. Anything else, including a null row, is ignored. Selected shows
    /// a filled blue ring with no outline and a visible white dot; unselected shows a 1.5 outline
    /// and hides the dot.
    /// </summary>
    private static void ApplyIosRadioVisual(Border? row, bool selected)
    {
        if (row?.Tag is not Grid indicator || indicator.Children.Count < 2)
            return;
        if (indicator.Children[0] is not Border ring || indicator.Children[1] is not Border inner)
            return;
        ring.BorderThickness = new Thickness(selected ? 0 : 1.5);
        ring.BorderBrush = IosRing;
        ring.Background = selected ? IosBlue : Brushes.Transparent;
        inner.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the 22-pixel indicator with the same two looks that ApplyIosRadioVisual sets later.
    /// The child order, ring then dot, must match what that method reads.
    /// </summary>
    private static Grid BuildIosRadioIndicator(bool selected)
    {
        var ring = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(selected ? 0 : 1.5),
            BorderBrush = IosRing,
            Background = selected ? IosBlue : Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center
        };
        var inner = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = selected ? Visibility.Visible : Visibility.Collapsed
        };
        var stack = new Grid { Width = 22, Height = 22 };
        stack.Children.Add(ring);
        stack.Children.Add(inner);
        return stack;
    }

    /// <summary>
    /// Lays out the colour swatch and the background preview in three columns: auto width, a
    /// 12-pixel gap, then a stretching column. Each trigger is wired to its popup. Opening one
    /// popup closes the other, and MarkTrigger outlines whichever trigger has its popup open.
    /// </summary>
    private UIElement BuildColorAndBackgroundRow()
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftCol = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        leftCol.Children.Add(new TextBlock
        {
            Text = "Цвет",
            FontSize = 12,
            Foreground = Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        });
        _paletteSwatch.Width = 58;
        _paletteSwatch.Height = 58;
        _paletteSwatch.CornerRadius = new CornerRadius(29);
        _paletteSwatch.BorderThickness = new Thickness(1);
        _paletteSwatch.BorderBrush = Stroke;
        _paletteSwatch.Cursor = Cursors.Hand;
        // Toggles the popup, so a second click closes it. The window's PreviewMouseDown handler
        // skips presses on this trigger so the toggle works from the true state.
        _paletteSwatch.MouseLeftButtonUp += (_, _) =>
        {
            _bgPopup.IsOpen = false;
            _palettePopup.IsOpen = !_palettePopup.IsOpen;
            MarkTrigger(_paletteSwatch, _palettePopup.IsOpen);
            MarkTrigger(_bgPreview, false);
        };
        SyncPaletteSwatch();
        leftCol.Children.Add(_paletteSwatch);

        Grid.SetColumn(leftCol, 0);
        grid.Children.Add(leftCol);

        var rightCol = new StackPanel();
        rightCol.Children.Add(new TextBlock
        {
            Text = "Фон",
            FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 4)
        });
        _bgPreview.Height = 58;
        _bgPreview.CornerRadius = new CornerRadius(12);
        _bgPreview.BorderThickness = new Thickness(1);
        _bgPreview.BorderBrush = Stroke;
        _bgPreview.Cursor = Cursors.Hand;
        _bgPreview.ClipToBounds = true;
        _bgPreview.Child = _bgPreviewImage;
        RoundedClip.Attach(_bgPreview, 12);
        _bgPreview.MouseLeftButtonUp += (_, _) =>
        {
            _palettePopup.IsOpen = false;
            _bgPopup.IsOpen = !_bgPopup.IsOpen;
            MarkTrigger(_bgPreview, _bgPopup.IsOpen);
            MarkTrigger(_paletteSwatch, false);
        };
        SyncBackgroundPreview();
        rightCol.Children.Add(_bgPreview);

        Grid.SetColumn(rightCol, 2);
        grid.Children.Add(rightCol);

        // Popups open below their triggers. StaysOpen stops WPF from closing them on outside
        // clicks, which the window handler does instead.
        _palettePopup.PlacementTarget = _paletteSwatch;
        _palettePopup.Placement = PlacementMode.Bottom;
        _palettePopup.StaysOpen = true;
        _palettePopup.AllowsTransparency = true;
        _palettePopup.Child = BuildPaletteDropdown();

        _bgPopup.PlacementTarget = _bgPreview;
        _bgPopup.Placement = PlacementMode.Bottom;
        _bgPopup.StaysOpen = true;
        _bgPopup.AllowsTransparency = true;
        _bgPopup.HorizontalOffset = 0;
        _bgPopup.Child = BuildBackgroundDropdown();

        return grid;
    }

    /// <summary>
    /// Creates one round swatch per palette, filled with its Panel colour at alpha 227; the current
    /// palette gets a thicker, coloured outline. A pick updates the trigger, the cards and the live
    /// chrome, then rebuilds this dropdown so the highlight moves to the new palette before the
    /// popup closes.
    /// </summary>
    private UIElement BuildPaletteDropdown()
    {
        var wrap = new WrapPanel { Width = 280, Margin = new Thickness(4) };
        foreach (var p in AppearanceSettings.Palettes)
        {
            var sw = new Border
            {
                Width = 36,
                Height = 36,
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(18),
                Background = Freeze(new SolidColorBrush(WithAlpha(p.Panel, 227))),
                BorderThickness = new Thickness(p.Id == _paletteId ? 2 : 1),
                BorderBrush = p.Id == _paletteId ? SelectedStroke : Stroke,
                Cursor = Cursors.Hand,
                Tag = p.Id,
                ToolTip = p.Title
            };
            sw.MouseLeftButtonUp += (_, _) =>
            {
                // The palette id travels in Tag and is read back from the clicked swatch.
                if (sw.Tag is not string id) return;
                _paletteId = id;
                SyncPaletteSwatch();
                RebuildCardPreviews();
                PreviewChromeLive();
                _palettePopup.Child = BuildPaletteDropdown();
                _palettePopup.IsOpen = false;
                MarkTrigger(_paletteSwatch, false);
            };
            wrap.Children.Add(sw);
        }

        return new Border
        {
            Background = Freeze(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255))),
            BorderBrush = Stroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(8),
            Child = wrap,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 2,
                Opacity = .25
            }
        };
    }

    /// <summary>
    /// Creates one row per background preset with a 92 by 56 thumbnail and its label, inside a
    /// scroll viewer capped at 300 pixels high. A pick works like the palette dropdown, including
    /// rebuilding its own content so the outline follows the new key.
    /// </summary>
    private UIElement BuildBackgroundDropdown()
    {
        var stack = new StackPanel { Margin = new Thickness(4) };
        foreach (var (key, label) in AppearanceSettings.BackgroundPresets)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(8),
                BorderThickness = new Thickness(key == _backgroundKey ? 2 : 1),
                BorderBrush = key == _backgroundKey ? SelectedStroke : Stroke,
                Background = Freeze(new SolidColorBrush(Color.FromArgb(107, 230, 243, 238))),
                Cursor = Cursors.Hand,
                Tag = key
            };
            var thumb = new Image
            {
                Width = 92,
                Height = 56,
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                Source = LoadBackgroundBitmap(key)
            };
            var thumbBorder = new Border
            {
                Width = 92,
                Height = 56,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Child = thumb
            };
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(thumbBorder);
            inner.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200
            });
            row.Child = inner;
            row.MouseLeftButtonUp += (_, _) =>
            {
                if (row.Tag is not string k) return;
                _backgroundKey = k;
                SyncBackgroundPreview();
                RebuildCardPreviews();
                PreviewChromeLive();
                _bgPopup.Child = BuildBackgroundDropdown();
                _bgPopup.IsOpen = false;
                MarkTrigger(_bgPreview, false);
            };
            stack.Children.Add(row);
        }

        return new Border
        {
            Width = 340,
            Background = Freeze(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255))),
            BorderBrush = Stroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(6),
            Child = new ScrollViewer
            {
                MaxHeight = 300,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = stack
            },
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 2,
                Opacity = .25
            }
        };
    }

    /// <summary>
    /// Throws away both card options and builds them again, so each reflects the current palette,
    /// background, avatar style, subtitle mode and chosen card style. Every handler that changes
    /// one of these calls this.
    /// </summary>
    private void RebuildCardPreviews()
    {
        _cardOptions.Children.Clear();
        _cardOptions.Children.Add(CardPreviewOption(CardStyleKind.Modern, "Классический",
            "Плашка со спокойным акцентом, без пилюли превью"));
        _cardOptions.Children.Add(CardPreviewOption(CardStyleKind.MessageLine, "Сообщение под именем",
            "Без плашки и боковых зон, под заголовком — статус или последнее сообщение"));
    }

    /// <summary>
    /// One clickable card: the working background image under a miniature contact row, framed by an
    /// outline that is thicker and coloured when kind equals _cardStyle. Clicking stores kind and
    /// rebuilds both cards, which moves the outline.
    /// </summary>
    private Border CardPreviewOption(CardStyleKind kind, string title, string subtitle)
    {
        bool sel = _cardStyle == kind;

        var bg = new Image
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Source = LoadBackgroundBitmap(_backgroundKey)
        };

        // An unknown palette id falls back to the first palette, as in SyncPaletteSwatch.
        var tileFill = Freeze(new SolidColorBrush(WithAlpha(
            (AppearanceSettings.Palettes.FirstOrDefault(p => p.Id == _paletteId)
            ?? AppearanceSettings.Palettes[0]).Panel, 227)));

        var miniRow = BuildMiniContactRow(kind, tileFill);

        var preview = new Grid();
        preview.Children.Add(bg);
        preview.Children.Add(new Border
        {
            Padding = new Thickness(6),
            Child = miniRow,
            VerticalAlignment = VerticalAlignment.Center
        });

        var wrap = new Border { CornerRadius = new CornerRadius(12), Child = preview };
        RoundedClip.Attach(wrap, 12);

        // The outline is its own layer above the clipped preview, so the rounded clip cannot cut
        // it. It ignores hit testing, so clicks pass through to the option border.
        var stroke = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(sel ? 2 : 1),
            BorderBrush = sel ? SelectedStroke : Stroke,
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        };

        var layered = new Grid { Height = 78 };
        layered.Children.Add(wrap);
        layered.Children.Add(stroke);

        var option = new Border
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            Tag = kind,
            Child = layered,
            ToolTip = $"{title}\n{subtitle}"
        };
        option.MouseLeftButtonUp += (_, _) =>
        {
            _cardStyle = kind;
            RebuildCardPreviews();
        };
        return option;
    }

    /// <summary>
    /// Builds the sample contact row: a 42-pixel avatar, a name, and a subtitle chosen by
    /// _showStatus. The avatar radius is 10 for RoundedSquare and 21, a full circle, for any other
    /// style. MessageLine returns the row on a transparent background; any other kind wraps it in a
    /// rounded tile filled with tileFill.
    /// </summary>
    private UIElement BuildMiniContactRow(CardStyleKind kind, Brush tileFill)
    {
        var avatarBorder = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(_avatarStyle == AvatarStyleKind.RoundedSquare ? 10 : 21),
            Background = Freeze(new SolidColorBrush(Color.FromArgb(85, 0, 0, 0))),
            ClipToBounds = true,
            Child = new Image
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                Source = LoadBackgroundBitmap("ralvadex_original.png")
            }
        };
        RoundedClip.Attach(avatarBorder,
            _avatarStyle == AvatarStyleKind.RoundedSquare ? 10 : 21);

        var title = new TextBlock
        {
            Text = "Тетя Ася",
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var sub = new TextBlock
        {
            Text = _showStatus
                ? "Готов поболтать"
                : "Пример последнего сообщения",
            FontSize = 11,
            Foreground = Muted,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(title);
        texts.Children.Add(sub);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(avatarBorder, 0);
        grid.Children.Add(avatarBorder);
        var textBorder = new Border { Child = texts, Margin = new Thickness(10, 0, 8, 0) };
        Grid.SetColumn(textBorder, 1);
        grid.Children.Add(textBorder);

        if (kind == CardStyleKind.MessageLine)
        {
            return new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(4, 2, 4, 2),
                Child = grid
            };
        }

        return new Border
        {
            Background = tileFill,
            BorderBrush = Freeze(new SolidColorBrush(Color.FromArgb(102, 255, 255, 255))),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 6, 8, 6),
            Child = grid
        };
    }

    /// <summary>
    /// Builds one avatar style tile around an AvatarView forced to kind, with EdgeFadePreview set
    /// only for EdgeFade. A click stores the style, moves the outline and rebuilds the cards, whose
    /// mini avatars take their corner radius from it.
    /// </summary>
    private Border AvatarOption(AvatarStyleKind kind)
    {
        var preview = new Controls.AvatarView
        {
            StyleOverride = kind,
            EdgeFadePreview = kind == AvatarStyleKind.EdgeFade,
            Initial = "А",
            SourceUrl = "https://media.example/storage/mob_bgnds/ralvadex_original.png",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 5, 0, 5)
        };

        var border = new Border
        {
            Height = 58,
            Margin = new Thickness(4, 0, 4, 0),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = Stroke,
            Background = Freeze(new SolidColorBrush(Color.FromArgb(227, 230, 243, 238))),
            Cursor = Cursors.Hand,
            Tag = kind,
            Child = preview
        };
        border.MouseLeftButtonUp += (_, _) =>
        {
            _avatarStyle = kind;
            RefreshAvatarSelection();
            RebuildCardPreviews();
        };
        return border;
    }

    /// <summary>
    /// Shows the working palette on the trigger, falling back to the first palette for an unknown
    /// id.
    /// </summary>
    private void SyncPaletteSwatch()
    {
        var p = AppearanceSettings.Palettes.FirstOrDefault(x => x.Id == _paletteId)
                ?? AppearanceSettings.Palettes[0];
        _paletteSwatch.Background = Freeze(new SolidColorBrush(WithAlpha(p.Panel, 227)));
        _paletteSwatch.ToolTip = p.Title;
    }

    /// <summary>
    /// Looks up the preset label for the working key. When nothing matches, FirstOrDefault returns
    /// a default tuple whose Item2 is null, so the tooltip shows the key itself.
    /// </summary>
    private void SyncBackgroundPreview()
    {
        _bgPreviewImage.Source = LoadBackgroundBitmap(_backgroundKey);
        string title = AppearanceSettings.BackgroundPresets
            .FirstOrDefault(b => b.Item1 == _backgroundKey).Item2 ?? _backgroundKey;
        _bgPreview.ToolTip = title;
    }

    /// <summary>
    /// Only the tile whose kind equals _avatarStyle gets the selected outline.
    /// </summary>
    private void RefreshAvatarSelection()
    {
        MarkSelected(_avRound, _avatarStyle == AvatarStyleKind.Round);
        MarkSelected(_avSquare, _avatarStyle == AvatarStyleKind.RoundedSquare);
        MarkSelected(_avFade, _avatarStyle == AvatarStyleKind.EdgeFade);
    }

    /// <summary>
    /// Accepts null because the avatar tile fields are nullable.
    /// </summary>
    private static void MarkSelected(Border? b, bool selected)
    {
        if (b == null)
            return;
        b.BorderThickness = new Thickness(selected ? 2 : 1);
        b.BorderBrush = selected ? SelectedStroke : Stroke;
    }

    /// <summary>
    /// Same look as MarkSelected, used for the popup triggers, which are never null.
    /// </summary>
    private static void MarkTrigger(Border b, bool open)
    {
        b.BorderThickness = new Thickness(open ? 2 : 1);
        b.BorderBrush = open ? SelectedStroke : Stroke;
    }

    /// <summary>
    /// Previews, thumbnails and the mini avatar all load by preset key or file name through this
    /// one call. Its result is nullable.
    /// </summary>
    private static ImageSource? LoadBackgroundBitmap(string fileName) =>
        AppearanceSettings.LoadBackgroundImage(fileName);

    /// <summary>
    /// Keeps the RGB channels and replaces alpha; for example, 227 of 255 gives about 89 percent
    /// opacity.
    /// </summary>
    private static System.Windows.Media.Color WithAlpha(System.Windows.Media.Color c, byte a) =>
        System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>
    /// Walks up from the hit element and returns true once root is reached. It takes the visual
    /// parent when there is one, otherwise the logical parent, so a walk can continue through
    /// elements that have no visual parent.
    /// </summary>
    private static bool IsInside(DependencyObject? root, DependencyObject? hit)
    {
        DependencyObject? current = hit;
        while (current != null)
        {
            if (ReferenceEquals(current, root))
                return true;
            current = current is Visual v
                ? (VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Tests against the popup's current Child, so the check follows a dropdown after it is
    /// rebuilt. A popup without a child counts as outside.
    /// </summary>
    private static bool IsInsidePopup(Popup popup, DependencyObject? hit)
    {
        if (popup.Child is not DependencyObject child)
            return false;
        return IsInside(child, hit);
    }

    /// <summary>
    /// The default top margin of 0 is used only for the first section; later sections pass 12.
    /// </summary>
    private static TextBlock SectionTitle(string t, double top = 0) => new()
    {
        Text = t,
        FontSize = 15,
        FontWeight = FontWeights.Medium,
        Margin = new Thickness(0, top, 0, 4)
    };

    private static TextBlock Hint(string t) => new()
    {
        Text = t,
        FontSize = 12,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// Freezes the brush and returns the same instance. Frozen brushes cannot be modified, so the
    /// static brushes below can be shared by every element.
    /// </summary>
    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Shared fills for the radio rows: the selected ring, the unselected outline, the group
    /// background and the separator.
    /// </summary>
    private static readonly Brush IosBlue = Freeze(new SolidColorBrush(Color.FromRgb(0, 122, 255)));
    private static readonly Brush IosRing = Freeze(new SolidColorBrush(Color.FromRgb(199, 199, 204)));
    private static readonly Brush IosRowFill =
        Freeze(new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)));
    private static readonly Brush IosSeparator = Freeze(new SolidColorBrush(Color.FromRgb(198, 198, 200)));

    /// <summary>
    /// Stroke is the normal outline of triggers, cards, tiles and dropdowns. SelectedStroke marks
    /// the chosen item or the trigger whose popup is open.
    /// </summary>
    private static readonly Brush Stroke =
        Freeze(new SolidColorBrush(Color.FromArgb(170, 201, 204, 212)));
    private static readonly Brush SelectedStroke =
        Freeze(new SolidColorBrush(Color.FromRgb(33, 150, 243)));
    private static readonly Brush Muted = Freeze(new SolidColorBrush(Color.FromRgb(107, 107, 107)));
    private static readonly Brush TextPrimary = Freeze(new SolidColorBrush(Color.FromRgb(26, 26, 26)));
}
