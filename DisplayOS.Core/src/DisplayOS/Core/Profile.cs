using OblaLin;

namespace DisplayOS.Core;

/// <summary>Um perfil: telas, janelas, o que abrir e os ajustes dos monitores.</summary>
public sealed class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>0 sem atalho; 1 a 9 para Ctrl+Alt+número.</summary>
    public int Hotkey { get; set; }
    public bool ApplyDisplays { get; set; }
    public List<MonitorPlacement> Displays { get; set; } = new();
    public List<WindowItem> Windows { get; set; } = new();
    public List<LaunchItem> Launch { get; set; } = new();
    public List<MonitorControls> Controls { get; set; } = new();
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

/// <summary>Ajustes gerais do programa.</summary>
public sealed class Settings
{
    /// <summary>10, 15, 20 ou 30.</summary>
    public int RevertSeconds { get; set; } = 15;
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool Onboarded { get; set; }
    public string? PendingRevertJson { get; set; }
    public string? LastConfirmedDisplaysJson { get; set; }
    public List<string>? ConnHandled { get; set; }
    public bool ConnAutoFix { get; set; }
    /// <summary>Regras das janelas inteligentes.</summary>
    public List<WindowRule> WindowRules { get; set; } = new();
}
