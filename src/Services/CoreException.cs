namespace Velberel.UI.Services;

/// <summary>An error the core answered with: a code (mapped to text by Loc.Error) and its message.</summary>
public sealed class CoreException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
