using System.IO;
using AseLiteInstalUtils;
using Xunit;

public class LibreriaTests
{
    private static string CarpetaTemporal()
    {
        string carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    [Fact]
    public void LeerIniLeeElServidorDeLicencias()
    {
        string carpeta = CarpetaTemporal();
        string ini = Path.Combine(carpeta, Setup.FICHERO_ASELITE_INI);
        LicenseServerInfo info = new LicenseServerInfo();
        Assert.False(info.LeerIni(carpeta));

        File.WriteAllText(ini, "[Otra]\nGeneral=no\n[A3LITE]\nGeneral = servidor1 \nTcpPort=8080\nClientCode=c123\nLicenseServer=licencias\n");
        Assert.True(info.LeerIni(carpeta));
        Assert.Equal("SERVIDOR1", info.ServerName);
        Assert.Equal(8080u, info.TcpPort);
        Assert.Equal("C123", info.ClientCode);
        Assert.Equal("LICENCIAS", info.LicenseServerName);

        File.WriteAllText(ini, "[A3LITE]\nGeneral=servidor1\nTcpPort=8080\nClientCode=c123\n");
        Assert.False(new LicenseServerInfo().LeerIni(carpeta));
        Directory.Delete(carpeta, true);
    }
}
