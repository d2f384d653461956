namespace PelriZa.Infrastructure.Terminals;

/// <summary>
/// Фабрика для создания экземпляров ConPtyTerminalHost.
/// </summary>
public sealed class ConPtyTerminalHostFactory : ITerminalHostFactory
{
    /// <inheritdoc />
    public ITerminalHost Create() => new ConPtyTerminalHost();
}
