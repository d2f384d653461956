/*
 * Builds a button whose content is a stack of three text lines: the preset name in bold, the
 * folder name, and a wrapped agents summary. Each line takes its text from one of the card's
 * styled properties through a binding and its colour from a named theme resource. Because the card
 * reports Button as its style key, the theme's Button template and styles apply to it, and the
 * values set in the constructor take precedence over style setters.
 */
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

    public static readonly StyledProperty<string?> FolderNameProperty =
        AvaloniaProperty.Register<PresetCard, string?>(nameof(FolderName));

    public static readonly StyledProperty<string?> AgentsSummaryProperty =
        AvaloniaProperty.Register<PresetCard, string?>(nameof(AgentsSummary));

    public string? PresetName
    {
        get => GetValue(PresetNameProperty);
        set => SetValue(PresetNameProperty, value);
    }

    public string? FolderName
    {
        get => GetValue(FolderNameProperty);
        set => SetValue(FolderNameProperty, value);
    }

    public string? AgentsSummary
    {
        get => GetValue(AgentsSummaryProperty);
        set => SetValue(AgentsSummaryProperty, value);
    }

    /// <summary>
    /// Without this the theme's Button template would not be matched to this subclass, so the card
    /// would not get a button's look.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(Button);

    public PresetCard()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(14, 12);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        // Bound to a resource observable rather than looked up once, so the brush follows later
        // changes to the resource, such as a theme switch.
        Bind(BackgroundProperty, this.GetResourceObservable("CardBackground"));
        Bind(BorderBrushProperty, this.GetResourceObservable("SubtleBorder"));

        // The 44-unit right margin keeps the trimmed name short of the card's right side; the two
        // lines below it have no such margin.
        var name = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 44, 0) };
        // The ! indexer pair binds the card's property to the text block's Text, so setting
        // PresetName later updates the label.
        name[!TextBlock.TextProperty] = this[!PresetNameProperty];
        name.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("PrimaryText"));

        var folder = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };
        folder[!TextBlock.TextProperty] = this[!FolderNameProperty];
        folder.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("MutedText"));

        // Only the summary wraps onto more lines; the name and folder lines are cut with an
        // ellipsis instead.
        var agents = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        agents[!TextBlock.TextProperty] = this[!AgentsSummaryProperty];
        agents.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("DimText"));

        Content = new StackPanel { Children = { name, folder, agents } };
    }
}
