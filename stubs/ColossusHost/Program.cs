// A stand-in for the video player, which is a host that is not rebuilt: it loads the plug-ins as
// the player does and lists what each offers, without rendering anything.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ZalnoTia.Plugins;

namespace ColossusHost;

/// <summary>
/// Finds every plug-in class in the ZalnoTia.Plugin.*.dll assemblies beside this program,
/// creates each, and prints what it offers.
/// </summary>
public static class Program
{
    public static void Main()
    {
        var assemblies = Directory.GetFiles(AppContext.BaseDirectory, "ZalnoTia.Plugin.*.dll")
            .Order()
            .Select(Assembly.LoadFrom);
        var pluginTypes = assemblies
            .SelectMany(assembly => assembly.GetExportedTypes())
            .Where(type => type.IsClass && !type.IsAbstract && typeof(IColossusPlugin).IsAssignableFrom(type));

        foreach (var type in pluginTypes)
        {
            var plugin = (IColossusPlugin)Activator.CreateInstance(type)!;
            Console.WriteLine($"{plugin.Name} ({plugin.License}) {plugin.SourceUrl}");

            foreach (var doubler in plugin.Doublers)
            {
                Console.WriteLine($"  doubler {doubler.Id}: {doubler.Name} [{doubler.ShortName}], "
                    + $"weights {doubler.Weights.Width} x {doubler.Weights.Height}");
            }

            foreach (var shader in plugin.FieldShaders)
            {
                var rate = shader.DoubleRate ? "double rate" : "single rate";
                var vote = shader.VoteSource is null ? "" : ", vote pass";
                var prediction = shader.PredictionSource is null ? "" : ", prediction pass";
                var weights = shader.Weights is null ? "" : $", weights {shader.Weights.Width} x {shader.Weights.Height}";
                Console.WriteLine($"  deinterlacer {shader.Id}: {shader.Name} [{shader.ShortName}], {rate}{vote}{prediction}{weights}");
            }
        }
    }
}
