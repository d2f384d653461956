/*
 * Turns the lines of a file into coloured text spans using TextMate grammars and the Dark+ or
 * Light+ theme. The grammar is chosen by file extension and cached per extension. Each line is
 * tokenized with the rule stack from the line before it, so constructs that span several lines
 * carry over. The scopes of each token are matched against the theme to pick a brush. Brushes for
 * the theme colours are built once in the constructor, and whatever cannot be tokenized or
 * coloured falls back to a default brush, so every input line yields at least one span.
 */
using System.Collections.Concurrent;
using Avalonia.Media;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;

namespace PelriZa.App.Services;

/// <summary>
/// Provides syntax highlighting using TextMateSharp grammars.
/// </summary>
public sealed class SyntaxHighlightService
{
    private readonly RegistryOptions _options;
    private readonly Registry _registry;
    private readonly TextMateSharp.Themes.Theme _theme;
    /// <summary>
    /// Theme colours in the theme's id order; ResolveBrush indexes this list with a colour id minus
    /// one.
    /// </summary>
    private readonly IList<string> _colorMap;
    private readonly ConcurrentDictionary<string, IGrammar> _grammarCache = new();
    /// <summary>
    /// Keyed by the colour string from the colour map and filled only in the constructor, so later
    /// lookups never add brushes.
    /// </summary>
    private readonly ConcurrentDictionary<string, IBrush> _brushCache = new();
    private readonly IBrush _defaultBrush;

    public SyntaxHighlightService(bool darkTheme = true)
    {
        _options = new RegistryOptions(darkTheme ? ThemeName.DarkPlus : ThemeName.LightPlus);
        _registry = new Registry(_options);
        _theme = _registry.GetTheme();
        _colorMap = _theme.GetColorMap().ToList();

        // Fallback text colour for tokens without a usable theme colour and for lines that are not
        // tokenized.
        _defaultBrush = new SolidColorBrush(Color.Parse(darkTheme ? "#D4D4D4" : "#1E1E1E"));
        for (var i = 0; i < _colorMap.Count; i++)
        {
            // Colours that Color.Parse rejects are skipped, so tokens that use them get the
            // default brush.
            try
            {
                var brush = new SolidColorBrush(Color.Parse(_colorMap[i]));
                _brushCache[_colorMap[i]] = brush;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Returns one span list per input line, in order; a file with no grammar, an empty line, a
    /// failed tokenization or a line with no usable tokens becomes a single default-coloured span.
    /// </summary>
    public List<List<SyntaxSpan>> Tokenize(string filePath, IReadOnlyList<string> lines)
    {
        var result = new List<List<SyntaxSpan>>(lines.Count);
        var grammar = GetGrammar(filePath);

        if (grammar == null)
        {
            foreach (var line in lines)
                result.Add(new List<SyntaxSpan> { new(line, _defaultBrush) });
            return result;
        }

        TextMateSharp.Grammars.IStateStack? prevState = null;

        foreach (var line in lines)
        {
            var spans = new List<SyntaxSpan>();

            // Empty lines skip the tokenizer and leave prevState as it was, so the state from the
            // line above carries past them.
            if (string.IsNullOrEmpty(line))
            {
                spans.Add(new SyntaxSpan("", _defaultBrush));
                result.Add(spans);
                continue;
            }

            try
            {
                // Each line gets at most 50 ms; prevState carries the grammar state, such as an
                // open block comment, into this line.
                var lineResult = grammar.TokenizeLine(line, prevState, TimeSpan.FromMilliseconds(50));
                // A null result keeps the earlier state and shows the line uncoloured.
                if (lineResult == null)
                {
                    spans.Add(new SyntaxSpan(line, _defaultBrush));
                    result.Add(spans);
                    continue;
                }

                prevState = lineResult.RuleStack;

                if (lineResult.Tokens != null)
                {
                    foreach (var token in lineResult.Tokens)
                    {
                        if (token != null)
                        {
                            var start = token.StartIndex;
                            // The end is clamped to the line length, and empty or out-of-range
                            // tokens are dropped: on a 5-character line, a token 3..9 becomes text
                            // 3..5, and a token starting at 5 is skipped.
                            var end = Math.Min(token.EndIndex, line.Length);
                            if (start < line.Length && start < end)
                            {
                                var text = line[start..end];
                                var brush = token.Scopes != null ? ResolveBrush(token.Scopes) : _defaultBrush;
                                spans.Add(new SyntaxSpan(text, brush));
                            }
                        }
                    }
                }

                // A line cut short by the time budget keeps its untokenized rest, uncoloured.
                var tokenized = spans.Sum(s => s.Text.Length);
                // For example, if the spans hold 20 of 30 characters, the last 10 are added as one
                // default span.
                if (tokenized < line.Length && spans.Count > 0)
                    spans.Add(new SyntaxSpan(line[tokenized..], _defaultBrush));

                if (spans.Count == 0)
                    spans.Add(new SyntaxSpan(line, _defaultBrush));
            }
            catch (Exception)
            {
                // Any tokenizer error shows the whole line uncoloured; prevState keeps its last
                // value for the next line.
                spans.Add(new SyntaxSpan(line, _defaultBrush));
            }

            result.Add(spans);
        }

        return result;
    }

    /// <summary>
    /// Returns the brush of the first theme rule with a foreground colour that matches the token's
    /// scopes; no match or any error gives the default brush.
    /// </summary>
    private IBrush ResolveBrush(IList<string> scopes)
    {
        try
        {
            var rules = _theme.Match(scopes);
            if (rules != null && rules.Count > 0)
            {
                foreach (var rule in rules)
                {
                    // Colour ids start at 1 (0 is none), one above their place in the colour map;
                    // the first rule with a colour wins.
                    if (rule != null && rule.foreground > 0 && rule.foreground <= _colorMap.Count)
                    {
                        return GetCachedBrush(_colorMap[rule.foreground - 1]);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return _defaultBrush;
    }

    private IBrush GetCachedBrush(string colorHex)
    {
        // Only colours that parsed in the constructor are found here; any other colour falls back
        // to the default brush.
        if (_brushCache.TryGetValue(colorHex, out var brush))
            return brush;

        return _defaultBrush;
    }

    private IGrammar? GetGrammar(string filePath)
    {
        // The extension is lowercased, so .CS and .cs share one grammar; a file without an
        // extension gets none.
        var extension = Path.GetExtension(filePath)?.ToLowerInvariant() ?? "";
        if (string.IsNullOrEmpty(extension))
            return null;

        // A failed or unknown lookup caches null for that extension, so it is not tried again
        // while this service lives.
        return _grammarCache.GetOrAdd(extension, ext =>
        {
            try
            {
                var scopeName = _options.GetScopeByExtension(ext);
                // The registry loads one grammar at a time: two loads at once make one of them fail.
                lock (_registry)
                    return string.IsNullOrEmpty(scopeName) ? null : _registry.LoadGrammar(scopeName);
            }
            catch (Exception)
            {
                return null;
            }
        });
    }
}
