using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelriZa.App.Controls;

/// <summary>
/// A clickable card for a saved preset: its name, then two lines of detail. Clicking it runs
/// Command with CommandParameter.
/// </summary>
public class PresetCard : Button
{
    public static readonly StyledProperty<string?> PresetNameProperty =
        AvaloniaProperty.Register<PresetCard, string?>(nameof(PresetName));

    public static readonly StyledProperty<string?> PromptFullTextProperty =
        AvaloniaProperty.Register<PresetCard, string?>(nameof(PromptFullText));

    public static readonly StyledProperty<string?> TokenTextProperty =
        AvaloniaProperty.Register<PresetCard, string?>(nameof(TokenText));

    public string? PresetName
    {
        get => GetValue(PresetNameProperty);
        set => SetValue(PresetNameProperty, value);
    }

    public string? PromptFullText
    {
        get => GetValue(PromptFullTextProperty);
        set => SetValue(PromptFullTextProperty, value);
    }

    public string? TokenText
    {
        get => GetValue(TokenTextProperty);
        set => SetValue(TokenTextProperty, value);
    }

    protected override System.Type StyleKeyOverride => typeof(Button);

    public PresetCard()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(14, 12);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Bind(BackgroundProperty, this.GetResourceObservable("CardBackground"));
        Bind(BorderBrushProperty, this.GetResourceObservable("SubtleBorder"));

        var name = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 44, 0) };
        name[!TextBlock.TextProperty] = this[!PresetNameProperty];
        name.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("PrimaryText"));

        var prompt = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };
        prompt[!TextBlock.TextProperty] = this[!PromptFullTextProperty];
        prompt.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("MutedText"));

        var tokens = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        tokens[!TextBlock.TextProperty] = this[!TokenTextProperty];
        tokens.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("DimText"));

        Content = new StackPanel { Children = { name, prompt, tokens } };
    }
}
