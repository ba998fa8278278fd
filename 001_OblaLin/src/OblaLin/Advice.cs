namespace OblaLin{
/// <summary>
/// A record, so two advices with equal fields compare equal.
/// </summary>
public sealed record Advice(
T001 Kind,
string Title,
string Text,
T002 Action=T002.Nenhuma,
string? MonitorId=null);
}
