namespace DisplayOS.Core.Telas;

// Diagnóstico de conexão: o que NÃO pode ser feito e por quê.
public sealed record ConnIssue(string Kind, string MonitorId, string Name, string Title,
                                string Text, bool AutoFix);
