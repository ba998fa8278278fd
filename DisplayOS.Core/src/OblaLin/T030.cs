/*
 * Settable data holder with three strings, one defaulting to "pro", and a long.
 */
namespace OblaLin;


public sealed class T030
{
    public string c { get; set; } = "";
    public string m { get; set; } = "";
    public string e { get; set; } = "pro";
    public long t { get; set; }
}
