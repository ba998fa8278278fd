using System.Text;
using System.Windows.Forms;
using DisplayOS.App.Native;
using OblaLin;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>The program's jobs that need no machine stand-in, and the rules of monitor control and licence checks.</summary>
public class AppTests
{
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1ivnmklYRDRVO/ZXpQuWfwun8D7txmUUaZ00289Xkoukssfe5UNkyTJyttcUIW5vf13n+bMhylTXrMqaMhmguw==";

    [Fact]
    public void VcpValuesMustFitTheMonitor()
    {
        Assert.True(VcpCodes.AcceptsValue(0x10, 80, 80, []));
        Assert.False(VcpCodes.AcceptsValue(0x10, 81, 80, []));
        Assert.True(VcpCodes.AcceptsValue(0x62, 100, 0, null));
        Assert.False(VcpCodes.AcceptsValue(0x10, -1, 100, null));
        // Inputs and presets only from the monitor's list, compared by the low byte.
        Assert.True(VcpCodes.AcceptsValue(0x60, 0x11, 0, [0x0F11, 0x0F]));
        Assert.False(VcpCodes.AcceptsValue(0x60, 0x12, 0, [0x11, 0x0F]));
        Assert.True(VcpCodes.AcceptsValue(0x60, 0x12, 0, null));
        Assert.False(VcpCodes.AcceptsValue(0x14, 0x05, 0, []));
        Assert.False(VcpCodes.AcceptsValue(0xD6, 1, 0, [1]));
        Assert.Equal(40, VcpCodes.ValueForPercent(50, 80));
        Assert.Equal(100, VcpCodes.ValueForPercent(130, 0));
    }

    [Fact]
    public void CapabilityStringGivesCodesValuesAndModel()
    {
        var caps = DdcCaps.Parse("(prot(monitor)type(LCD)model(P2419H)cmds(01 02 03 07 0C E3 F3)vcp(02 04 05 08 10 12 14(05 08 0B ) 16 18 1A 52 60( 0F 11 12) AA(01 02) AC AE B2 B6 C6 C8 C9 D6(01 04 05) DC(00 02 03 05 ) DF FD)mswhql(1)asset_eep(40)mccs_ver(2.1))");

        Assert.Equal("P2419H", caps.Model);
        Assert.True(caps.Has(0x10));
        Assert.False(caps.Has(0x62));
        Assert.Equal([0x0F, 0x11, 0x12], caps.Values(0x60));
        Assert.Equal([0x05, 0x08, 0x0B], caps.Values(0x14));
        Assert.Empty(caps.Values(0x10));
        Assert.Empty(DdcCaps.Parse("").Codes);
    }

    [Fact]
    public void NoLicenceTokenPasses()
    {
        var machine = T032.M0050("maquina");
        var payload = Encoding.UTF8.GetBytes($"{{\"c\":\"a@b.c\",\"m\":\"{machine}\",\"e\":\"pro\",\"t\":{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}");
        var forged = Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." + Convert.ToBase64String(new byte[64]).TrimEnd('=');

        Assert.Equal((false, "sem licença"), Check(""));
        Assert.Equal((false, "comprovante ilegível"), Check("isto não é um comprovante"));
        var (ok, reason) = Check(forged);
        Assert.False(ok);
        Assert.Equal("assinatura inválida", reason);
        Assert.False(T032.M0053(forged, PublicKey, machine, "perfis", "", DateTimeOffset.UtcNow));

        (bool, string) Check(string token) { var r = T032.M0052(token, PublicKey, machine, DateTimeOffset.UtcNow); return (r.ok, r.reason); }
    }

    [Fact]
    public void ActivationCodesAreNormalisedOrRefused()
    {
        Assert.Equal("DSOS-AB12-CD34-EF56", T032.M0047(" dsos ab12-cd34 ef56 "));
        Assert.Null(T032.M0047("DSOS-AB12-CD34"));
        Assert.Null(T032.M0047("XSOS-AB12-CD34-EF56"));
        Assert.Equal(T032.M0050("x"), T032.M0050("x"));
        Assert.NotEqual(T032.M0050("x"), T032.M0050("y"));
    }
}
