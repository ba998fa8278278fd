using System.Globalization;

namespace DisplayOS.App.Native;

/// <summary>
/// A lista de ajustes que o monitor declara pelo DDC/CI (a "capabilities string" do MCCS), por
/// exemplo <c>(prot(monitor)model(P2419H)vcp(10 12 14(05 08 0B) 60(0F 11 12) 62))</c>.
/// </summary>
internal sealed class DdcCaps
{
    private readonly HashSet<byte> _codes = new();
    private readonly Dictionary<byte, List<int>> _values = new();

    public IReadOnlyCollection<byte> Codes => _codes;
    public string? Model { get; private set; }

    public bool Has(byte code) => _codes.Contains(code);

    /// <summary>Os valores que o monitor lista para o código; vazia quando não lista nenhum.</summary>
    public List<int> Values(byte code) => _values.TryGetValue(code, out var v) ? v.ToList() : new List<int>();

    public static DdcCaps Parse(string? text)
    {
        var caps = new DdcCaps();
        if (string.IsNullOrEmpty(text)) return caps;
        caps.Model = Section(text!, "model")?.Trim();
        var vcp = Section(text!, "vcp");
        if (vcp == null) return caps;
        byte? last = null;
        for (var i = 0; i < vcp.Length;)
        {
            if (vcp[i] == '(')
            {
                // A parenthesised list belongs to the code just before it.
                var end = Close(vcp, i);
                if (last is byte code) caps._values[code] = Hex(vcp.Substring(i + 1, end - i - 1));
                last = null;
                i = end + 1;
            }
            else if (Uri.IsHexDigit(vcp[i]))
            {
                var j = i;
                while (j < vcp.Length && Uri.IsHexDigit(vcp[j])) j++;
                last = byte.TryParse(vcp.Substring(i, j - i), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b) ? b : null;
                if (last is byte c) caps._codes.Add(c);
                i = j;
            }
            else i++;
        }
        return caps;
    }

    /// <summary>The text inside <c>name(...)</c>, matched as a whole word, or null.</summary>
    private static string? Section(string text, string name)
    {
        for (var at = text.IndexOf(name + "(", StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(name + "(", at + 1, StringComparison.OrdinalIgnoreCase))
        {
            if (at > 0 && char.IsLetterOrDigit(text[at - 1])) continue;
            var open = at + name.Length;
            return text.Substring(open + 1, Close(text, open) - open - 1);
        }
        return null;
    }

    /// <summary>Index of the parenthesis that closes the one at <paramref name="open"/>, or the end.</summary>
    private static int Close(string s, int open)
    {
        var depth = 0;
        for (var i = open; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && --depth == 0) return i;
        }
        return s.Length;
    }

    private static List<int> Hex(string list)
        => list.Split(new[] { ' ', '\t', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : -1)
            .Where(v => v >= 0)
            .Distinct()
            .ToList();
}
