namespace ZalnoTia.Plugin.FieldDeinterlacers;

/// <summary>The package's own project address.</summary>
internal static class PluginSource
{
    public const string Url = "https://www.studio.example/plugins/";
}
