using System.Reflection;
using System.Runtime.Loader;
using SelleDex;
using Xunit;

namespace Tests;

public class BundleAssetsTests
{
    /// <summary>Called from a copy of this assembly, so that the copy is Combine's caller.</summary>
    public static string CombineAsCaller(string?[] parts) => BundleAssets.Combine(parts!);

    /// <summary>
    /// A fresh folder under the temp folder, with the given subfolders. The cache is keyed by
    /// location and never cleared, so every case needs a folder of its own.
    /// </summary>
    private static string NewRoot(params string[] subfolders)
    {
        var root = Path.Combine(Path.GetTempPath(), "bundle-assets-" + Guid.NewGuid().ToString("N"));
        foreach (var s in subfolders) Directory.CreateDirectory(Path.Combine(root, s));
        return root;
    }

    /// <summary>Loads a copy of this assembly from folder, so its Location lies there.</summary>
    private static Assembly LoadCopyFrom(string folder)
    {
        var source = typeof(BundleAssetsTests).Assembly.Location;
        var copy = Path.Combine(folder, Path.GetFileName(source));
        File.Copy(source, copy);
        return new AssemblyLoadContext(null).LoadFromAssemblyPath(copy);
    }

    [Theory]
    [InlineData("B.bundle/Contents2027", "B.bundle/Contents", "B.bundle/Contents")]
    [InlineData("B.bundle/contents2027", "B.bundle/Contents", "B.bundle/Contents")]
    [InlineData("B.bundle/Contents2027", "B.bundle/Other", "B.bundle/Contents2027")]
    [InlineData("B.bundle/Runtime", "B.bundle/Contents", "B.bundle/Runtime")]
    public void Dir_redirects_Contents2027_only_to_an_existing_Contents(string asmFolder, string sibling, string expected)
    {
        var root = NewRoot(asmFolder, sibling);
        var asm = LoadCopyFrom(Path.Combine(root, asmFolder));

        Assert.Equal(Path.Combine(root, expected), BundleAssets.Dir(asm));
    }

    [Fact]
    public void Combine_joins_the_callers_resolved_folder_with_the_non_empty_parts()
    {
        var root = NewRoot("B.bundle/Contents2027", "B.bundle/Contents");
        var asm = LoadCopyFrom(Path.Combine(root, "B.bundle/Contents2027"));
        var combine = asm.GetType(typeof(BundleAssetsTests).FullName!)!.GetMethod(nameof(CombineAsCaller))!;
        var contents = Path.Combine(root, "B.bundle/Contents");

        Assert.Equal(Path.Combine(contents, "img", "logo.png"),
            combine.Invoke(null, new object[] { new string?[] { "img", null, "", "logo.png" } }));
        Assert.Equal(contents, combine.Invoke(null, new object[] { Array.Empty<string>() }));
    }

    [Fact]
    public void Dir_is_empty_for_an_assembly_without_location()
    {
        var asm = Assembly.Load(File.ReadAllBytes(typeof(BundleAssetsTests).Assembly.Location));

        Assert.Equal("", BundleAssets.Dir(asm));
    }
}
