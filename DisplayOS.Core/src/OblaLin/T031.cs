/*
 * Settable data holder with four strings defaulting to empty, one nullable string and a long.
 */
namespace OblaLin;


public sealed class T031
{
    public string k { get; set; } = "";
    public string a { get; set; } = "";
    public string m { get; set; } = "";
    public string c { get; set; } = "";
    public string? x { get; set; }
    public long e { get; set; }
}
