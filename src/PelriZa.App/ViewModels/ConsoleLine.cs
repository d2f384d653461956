namespace PelriZa.App.ViewModels;

/// <summary>What kind of line the debug console shows: process output, an error, or the program's own note.</summary>
public enum ConsoleLineType
{
    Output,
    Error,
    Info
}

/// <summary>One line of the debug console.</summary>
public sealed record ConsoleLine(string Text, ConsoleLineType Type);
