using System;
using System.IO;
using Classmate;
using Xunit;

// The tests share the loaded library and REGISTRY_ROOT, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SMAPITests : IDisposable
{
    private readonly string cRoot = Directory.CreateTempSubdirectory("smapi").FullName;

    /// <summary>Points REGISTRY_ROOT at a new registry folder, holding MAPI = cValue unless it is null.</summary>
    private void Registry(string cValue)
    {
        string cKey = Path.Combine(this.cRoot, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows Messaging Subsystem");
        Directory.CreateDirectory(cKey);
        if (cValue != null)
        {
            File.WriteAllText(Path.Combine(cKey, "MAPI"), cValue + "\n");
        }
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", Path.Combine(this.cRoot, "registry"));
    }

    public void Dispose()
    {
        Directory.Delete(this.cRoot, true);
    }

    [Fact]
    public void ConstructorChecksTheRegistryAndLoadsMapi()
    {
        this.Registry("1");
        cSimpleMAPI oMapi = new cSimpleMAPI();
        Assert.Equal(0u, oMapi.nError);
    }

    [Fact]
    public void ConstructorWithoutTheMapiValueGives1001()
    {
        this.Registry(null);
        cSimpleMAPI oMapi = new cSimpleMAPI();
        Assert.Equal(1001u, oMapi.nError);
        Assert.Equal("", oMapi.ErrorText);
        this.Registry("0");
        Assert.Equal(1001u, new cSimpleMAPI().nError);
    }
}
