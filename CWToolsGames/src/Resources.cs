/*
 * Declares the records that describe game files and parsed entities, and the interface through
 * which a caller's resource manager hands them to this library. Resource and Entity pair a file
 * path with what was read from it. IResourceAPI lists resources and entities, pairing each entity
 * with lazily computed data. Lookup holds type definitions grouped by type name, and
 * ScriptedParamsSnapshot keeps maps keyed by file path or by name.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using CWTools.Common.NewScope;

namespace CWTools.Games
{
    public sealed record Resource(string filepath, string logicalpath);

    public enum Overwrite
    {
        No,
        Overwritten
    }

    public sealed record Entity(string filepath, Process.Node entity, Overwrite overwrite);

    /// <summary>Per-entity data a game computes; the base carries nothing.</summary>
    public class ComputedData
    {
    }

    /// <summary>
    /// The game's resource manager as this library sees it; the library's caller hands it in.
    /// </summary>
    public interface IResourceAPI<T> where T : ComputedData
    {
        FSharpFunc<Unit, FSharpList<Resource>> GetResources { get; }
        FSharpFunc<Unit, FSharpList<ValueTuple<Entity, Lazy<T>>>> AllEntities { get; }
        FSharpOption<ValueTuple<Entity, Lazy<T>>> GetEntityByFilePath(string filepath);
    }

    public sealed record Lookup(FSharpMap<string, TypeDefInfo[]> typeDefInfo);

    /// <summary>
    /// The definition maps are keyed by a (name, file path) pair, as the tests look them up.
    /// </summary>
    public sealed record ScriptedParamsSnapshot(
        FSharpMap<string, Entity> entitiesByFile,
        FSharpMap<string, FSharpMap<string, string>> variablesByFile,
        FSharpMap<string, string> variablesByName,
        FSharpMap<Tuple<string, string>, Process.Node> effectDefsByKey,
        FSharpMap<Tuple<string, string>, Process.Node> triggerDefsByKey,
        FSharpMap<Tuple<string, string>, Process.Node> scriptValueDefsByKey);
}
