using Avalonia.Controls;

namespace PelriZa.App.Controls;

/// <summary>The wrapping items panel of the create form; the built-in panel's Orientation, ItemWidth and ItemHeight do the work.</summary>
public class WrapPanelEx : WrapPanel
{
}
