/*
 * Declares the enumerations used across Core: unlock methods and GPU vendors in the Unlock
 * namespace, and in the base namespace the verdicts, actions, limiting factors, information
 * sources, test outcomes, mode states, connection types and certainty levels.
 */
namespace DisplayOS.Core.Unlock
{
    /// <summary>
    /// Members carry explicit numbers. DataStore.Json has no string enum converter, so
    /// UnlockRecord.Method is saved as this number, and renumbering would change the meaning of
    /// saved records.
    /// </summary>
    public enum UnlockMethod
    {
        Nvidia = 0,
        Intel = 1,
        Amd = 2,
        EdidOverride = 3,
    }

    public enum GpuVendor
    {
        Desconhecido = 0,
        Nvidia = 1,
        Amd = 2,
        Intel = 3,
        DisplayLink = 4,
        Microsoft = 5,
    }
}

namespace DisplayOS.Core
{
    public enum Verdict
    {
        Ok = 0,
        Melhorar = 1,
        Trocar = 2,
        Aviso = 3,
    }

    public enum PrimaryAction
    {
        Nenhuma = 0,
        Otimizar = 1,
        Destravar = 2,
        Medir = 3,
    }

    public enum Limiter
    {
        NoMaximo = 0,
        ModoDeVideo = 1,
        Driver = 2,
        Conexao = 3,
        Adaptador = 4,
        Monitor = 5,
        Desconhecido = 6,
    }

    public enum InfoSource
    {
        Windows = 0,
        Edid = 1,
        Driver = 2,
        Calculo = 3,
        Teste = 4,
        Medicao = 5,
    }

    public enum SuggestedAction
    {
        Nenhuma = 0,
        Otimizar = 1,
        Destravar = 2,
        DestravarResolucao = 3,
        Medir = 4,
        TrocarConexao = 5,
        AtualizarDriver = 6,
    }

    public enum TestOutcome
    {
        Aceito = 0,
        RecusadoPeloDriver = 1,
        MetodoFalhou = 2,
        Revertido = 3,
        Erro = 4,
        Medicao = 5,
    }

    public enum ModeStatus
    {
        Ativo = 0,
        Disponivel = 1,
        Destravavel = 2,
        AcimaDoMonitor = 3,
        AcimaDoCabo = 4,
    }

    public enum ConnectionType
    {
        Desconhecida = 0,
        Hdmi = 1,
        DisplayPort = 2,
        DisplayPortUsbC = 3,
        Dvi = 4,
        Vga = 5,
        Interna = 6,
        UsbDisplayLink = 7,
        SemFio = 8,
        Virtual = 9,
        Outra = 10,
    }

    /// <summary>
    /// DiagnosticReport.CertaintyLabel prints Confirmado and Inferido by name and shows every other
    /// value as Desconhecido.
    /// </summary>
    public enum Certainty
    {
        Confirmado = 0,
        Inferido = 1,
        Desconhecido = 2,
    }
}
