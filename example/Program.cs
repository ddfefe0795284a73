using System;
using System.IO;
using System.Linq;
using CWTools.Games;

// Loads the shader file named on the command line, with the shader files beside it as the
// resources an editor would hand in, and prints its document symbols and its diagnostics.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file.shader|file.fxh>");
    return 2;
}

var path = Path.GetFullPath(args[0]);
var text = File.ReadAllText(path);
var folder = Path.GetDirectoryName(path);
var resources = Directory.GetFiles(folder)
    .Where(PdxShaderFeatures.isShaderFile.Invoke)
    .Select(file => new Resource(file, Path.GetRelativePath(folder, file).Replace('\\', '/')))
    .ToList();

Console.WriteLine("Symbols:");
foreach (var symbol in PdxShaderFeatures.documentSymbols(path, text))
{
    var detail = symbol.detail != null ? " " + symbol.detail.Value : "";
    Console.WriteLine($"  {symbol.range.StartLine}:{symbol.range.StartColumn} {symbol.kind} {symbol.name}{detail}");
}

Console.WriteLine("Diagnostics:");
foreach (var error in PdxShaderFeatures.validateFromResources(resources, path, text))
{
    Console.WriteLine($"  {error.range.StartLine}:{error.range.StartColumn} {error.severity} {error.code} {error.message}");
}
return 0;
