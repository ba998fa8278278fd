using System.Text.Json.Serialization;

namespace OblaLin;

/// <summary>Uma janela guardada num perfil.</summary>
public sealed class WindowItem
{
    public string Process { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string Title { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string MonitorId { get; set; } = "";
    public bool Maximized { get; set; }
    public RelRect Rect { get; set; } = new();
}

/// <summary>Bordas como frações da área útil da tela.</summary>
public sealed class RelRect
{
    public double L { get; set; }
    public double T { get; set; }
    public double R { get; set; }
    public double B { get; set; }
}

/// <summary>Ajustes de um monitor num perfil; null deixa como está.</summary>
public sealed class MonitorControls
{
    public string MonitorId { get; set; } = "";
    public string Name { get; set; } = "";
    public int? Brightness { get; set; }
    public int? Contrast { get; set; }
    public int? Volume { get; set; }
    public int? Input { get; set; }
    public int? Preset { get; set; }

    [JsonIgnore]
    public bool IsEmpty => Brightness is null && Contrast is null && Volume is null && Input is null && Preset is null;
}

/// <summary>O que um perfil abre: um site ou um programa.</summary>
public sealed class LaunchItem
{
    /// <summary>"site" ou "programa".</summary>
    public string Kind { get; set; } = "programa";
    public string Target { get; set; } = "";
    public string Args { get; set; } = "";
    public string MonitorId { get; set; } = "";
    public bool Maximize { get; set; }
}
