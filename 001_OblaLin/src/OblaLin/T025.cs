namespace OblaLin;

using System;
using System.Text;

public sealed record T025(nint Handle, string Process, string ExePath, string Title, string ClassName)
{
    /// <summary>
    /// Prints "OpenWindow" rather than the type name.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("OpenWindow");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Copies every member out, in declaration order.
    /// </summary>
    public void M0035(out nint handle, out string process, out string exePath, out string title, out string className)
    {
        handle = Handle;
        process = Process;
        exePath = ExePath;
        title = Title;
        className = ClassName;
    }
}
