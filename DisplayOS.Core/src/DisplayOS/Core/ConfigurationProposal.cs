namespace DisplayOS.Core;

public sealed record Evidence(string Label, string Value, InfoSource Fonte, Certainty Certeza);

/// <summary>
/// Records compare by value, but the Evidence list compares by reference.
/// </summary>
public sealed record Cause(Limiter Category, string Title, string Explanation, int Chance, List<Evidence> Evidence);

/// <summary>Uma melhoria que o programa propõe ao usuário.</summary>
public sealed record Fix(string Title, string Text, SuggestedAction Action, int? Width = null, int? Height = null, int? Hz = null);
