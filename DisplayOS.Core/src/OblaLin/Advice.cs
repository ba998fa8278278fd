/*
 * Bundles one piece of advice: verdict kind, title, text, and optionally an action and monitor id.
 */
using DisplayOS.Core;

namespace OblaLin{
public sealed record Advice(
Verdict Kind,
string Title,
string Text,
PrimaryAction Action=PrimaryAction.Nenhuma,
string? MonitorId=null);
}
