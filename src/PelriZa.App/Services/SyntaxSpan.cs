using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using TextMateSharp.Grammars;

namespace PelriZa.App.Services;

/// <summary>
/// A text fragment with its assigned foreground color — the smallest
/// unit of syntax highlighting.
/// </summary>
public sealed record SyntaxSpan(string Text, IBrush Foreground);
