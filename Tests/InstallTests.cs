using System.Text.Json.Nodes;
using BraroLix;
using Xunit;

public class InstallTests
{
    [Fact]
    public void AfterAnUpdateTheInstallRecordTakesTheNewHashesOnce()
    {
        var folder = Directory.CreateTempSubdirectory("belrevan-install").FullName;
        File.WriteAllText(Path.Combine(folder, "BraroLix.exe"), "new build");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
        File.WriteAllText(Path.Combine(folder, InstallRecordSync.RecordName),
            """{"Product":"Belrevan","Files":[{"RelativePath":"BraroLix.exe","Sha256":"old"},{"RelativePath":"notes.txt","Sha256":"old"}]}""");

        Assert.True(InstallRecordSync.Sync(folder));
        var files = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, InstallRecordSync.RecordName)))!["Files"]!.AsArray();
        Assert.Equal(64, files[0]!["Sha256"]!.GetValue<string>().Length);
        Assert.Equal("old", files[1]!["Sha256"]!.GetValue<string>());
        Assert.False(InstallRecordSync.Sync(folder));
    }

    [Fact]
    public void AnotherProductsRecordIsLeftAlone()
    {
        var folder = Directory.CreateTempSubdirectory("belrevan-install").FullName;
        File.WriteAllText(Path.Combine(folder, "BraroLix.exe"), "build");
        File.WriteAllText(Path.Combine(folder, InstallRecordSync.RecordName), """{"Product":"Other","Files":[{"RelativePath":"BraroLix.exe"}]}""");
        Assert.False(InstallRecordSync.Sync(folder));
    }

    [Fact]
    public void TheLegacyHelperIsDeletedOnlyAsAPlainFile()
    {
        var folder = Directory.CreateTempSubdirectory("belrevan-legacy").FullName;
        File.WriteAllText(Path.Combine(folder, LegacyHelper.FileName), "old helper");
        Assert.True(LegacyHelper.Remove(folder, out var error));
        Assert.Null(error);
        Assert.False(File.Exists(Path.Combine(folder, LegacyHelper.FileName)));
        Directory.CreateDirectory(Path.Combine(folder, LegacyHelper.FileName));
        Assert.True(LegacyHelper.Remove(folder, out _));
        Assert.True(Directory.Exists(Path.Combine(folder, LegacyHelper.FileName)));
    }
}
