namespace DisplayOS.Core;

public sealed record Evidence(string Label, string Value, EvidenceSource Fonte, CertaintyLevel Certeza);

/// <summary>
/// Records compare by value, but the Evidence list compares by reference.
/// </summary>
public sealed record Cause(CauseCategory Category, string Title, string Explanation, int Chance, List<Evidence> Evidence);

/// <summary>Uma melhoria que o programa propõe ao usuário.</summary>
public sealed record Fix(string Title, string Text, FixAction Action, int? Width = null, int? Height = null, int? Hz = null);
