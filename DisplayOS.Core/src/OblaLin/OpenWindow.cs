namespace OblaLin;

public sealed record OpenWindow(nint Handle, string Process, string ExePath, string Title, string ClassName);
