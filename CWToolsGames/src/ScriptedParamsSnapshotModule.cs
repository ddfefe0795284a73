/*
 * Builds and incrementally updates an immutable snapshot of entities per file, their "@"-prefixed
 * variable values, and the syntax nodes that define scripted effects, scripted triggers and script
 * values. build makes a full pass over every entity not marked Overwritten, while refreshFile
 * takes an earlier snapshot and returns a new one with a single file replaced or dropped.
 * Definition nodes are found by resolving each type definition's position from the Lookup to a
 * file path, then walking that file's node tree with findNodeInEntity and go. All collections are
 * F# immutable maps, so each step yields new maps rather than changing the old snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CWTools.Common;
using CWTools.Games;
using CWTools.Common.NewScope;
using CWTools.Process;
using static CWTools.Utilities.Position;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Unit = Microsoft.FSharp.Core.Unit;

namespace CWTools.Games
{
    public static class ScriptedParamsSnapshotModule
    {
        internal static FSharpMap<string, string> variablesInEntity(Entity e)
        {
            return MapModule.OfSeq(
                SeqModule.DistinctBy(
                    FSharpFunc<Tuple<string, string>, string>.FromConverter(t => t.Item1),
                    SeqModule.Choose(
                        FSharpFunc<Leaf, FSharpOption<Tuple<string, string>>>.FromConverter(leaf =>
                            leaf.Key.StartsWith("@", StringComparison.Ordinal) && !leaf.Key.StartsWith("@[", StringComparison.Ordinal) && !leaf.Key.StartsWith("@\\[", StringComparison.Ordinal) ?
                            FSharpOption<Tuple<string, string>>.Some(Tuple.Create(leaf.Key, leaf._value.ToRawString())) :
                            null),
                        e.entity.Leaves)));
        }

        /// <summary>
        /// Backslashes are turned into forward slashes first, so Windows-style paths match as well,
        /// and the comparison ignores case.
        /// </summary>
        internal static bool isScriptedVariablesPath(Entity e) =>
            e.filepath.Replace('\\', '/').Contains("common/scripted_variables/", StringComparison.OrdinalIgnoreCase);

        public static FSharpOption<CWTools.Process.Node> findNodeInEntity(Entity entity, range pos)
        {
            return go(pos, entity.entity);
        }

        /// <summary>
        /// Produces the snapshot from scratch, and refreshFile later updates it one file at a time;
        /// both must store the same keys for those updates to line up.
        /// </summary>
        public static ScriptedParamsSnapshot build<T>(IResourceAPI<T> res, Lookup lu) where T : ComputedData
        {
            // Overwritten entities are dropped here, so none of the maps below ever holds them.
            var allEntities = SeqModule.ToList(
                SeqModule.Filter(
                    FSharpFunc<Entity, bool>.FromConverter(e => e.overwrite != Overwrite.Overwritten),
                    SeqModule.Map(
                        FSharpFunc<ValueTuple<Entity, Lazy<T>>, Entity>.FromConverter(t => t.Item1),
                        res.AllEntities.Invoke(null))));

            // Each entity is keyed by its file path, as every lookup below expects. If two entities
            // share a path, MapModule.OfList keeps the later one.
            var entitiesByFile = MapModule.OfList(
                ListModule.Map(
                    FSharpFunc<Entity, Tuple<string, Entity>>.FromConverter(
                        e => Tuple.Create(e.filepath, e)),
                    allEntities));

            // The map key is ignored; each file's variables come only from its entity.
            var variablesByFile = MapModule.Map(
                FSharpFunc<string, FSharpFunc<Entity, FSharpMap<string, string>>>.FromConverter(
                    k => FSharpFunc<Entity, FSharpMap<string, string>>.FromConverter(e => variablesInEntity(e))),
                entitiesByFile);

            // Only files under common/scripted_variables/ feed the global name map, and DistinctBy
            // keeps whichever file's value comes first in entity order when two files define the
            // same name.
            var variablesByName = MapModule.OfSeq(
                SeqModule.DistinctBy(
                    FSharpFunc<Tuple<string, string>, string>.FromConverter(t => t.Item1),
                    SeqModule.Collect<Entity, IEnumerable<Tuple<string, string>>, Tuple<string, string>>(
                        FSharpFunc<Entity, IEnumerable<Tuple<string, string>>>.FromConverter(
                            x => MapModule.ToSeq(variablesInEntity(x))),
                        SeqModule.Filter(
                            FSharpFunc<Entity, bool>.FromConverter(e => e.filepath.Replace('\\', '/').Contains("common/scripted_variables/", StringComparison.OrdinalIgnoreCase)),
                            allEntities))));

            var effectDefs = definitionNodes(lu, "scripted_effect", entitiesByFile);
            var triggerDefs = definitionNodes(lu, "scripted_trigger", entitiesByFile);
            var scriptValueDefs = definitionNodes(lu, "script_value", entitiesByFile);

            return new ScriptedParamsSnapshot(
                entitiesByFile,
                variablesByFile,
                variablesByName,
                effectDefs,
                triggerDefs,
                scriptValueDefs);
        }

        /// <summary>
        /// Keys are (definition name, file path), so the same name defined in two files yields two
        /// entries. A type missing from typeDefInfo gives an empty map.
        /// </summary>
        internal static FSharpMap<Tuple<string, string>, CWTools.Process.Node> definitionNodes(
            Lookup lu,
            string typeName,
            FSharpMap<string, Entity> entitiesByFile)
        {
            var options = OptionModule.DefaultValue(Array.Empty<TypeDefInfo>(), lu.typeDefInfo.TryFind(typeName));
            return MapModule.OfArray(
                ArrayModule.Choose(
                    FSharpFunc<TypeDefInfo, FSharpOption<Tuple<Tuple<string, string>, CWTools.Process.Node>>>.FromConverter(
                        se =>
                        {
                            // A definition is dropped when its file has no entity in the snapshot
                            // or when no node sits at its exact position.
                            var entityOpt = MapModule.TryFind(fileIndexTable.IndexToFile(se.position.fileindex), entitiesByFile);
                            var nodeOpt = entityOpt != null ? findNodeInEntity(entityOpt.Value, se.position) : null;
                            return nodeOpt != null
                                    ? FSharpOption<Tuple<Tuple<string, string>, CWTools.Process.Node>>.Some(
                                        Tuple.Create(Tuple.Create(se.name, fileIndexTable.IndexToFile(se.position.fileindex)), nodeOpt.Value))
                                    : null;
                        }),
                    options));
        }

        /// <summary>
        /// A file that no longer resolves to an entity, or whose entity is Overwritten, is removed
        /// from the per-file maps and the definition maps.
        /// </summary>
        public static ScriptedParamsSnapshot refreshFile<T>(
            IResourceAPI<T> res,
            Lookup lu,
            ScriptedParamsSnapshot snap,
            string filepath) where T : ComputedData
        {
            var entityOpt = res.GetEntityByFilePath(filepath);

            // Anything else goes to the removal branch below, including a lookup that returns
            // null.
            if (entityOpt != null && entityOpt.Value.Item1.overwrite != Overwrite.Overwritten)
            {
                var entity = entityOpt.Value.Item1;

                // Add replaces any earlier entry for this path.
                var entitiesByFile = snap.entitiesByFile.Add(filepath, entity);
                var variablesByFile = snap.variablesByFile.Add(filepath, variablesInEntity(entity));

                // Every name this file defined in the old snapshot is removed first, then its
                // current variables are added back. A variable deleted from the file therefore
                // disappears, and a renamed one is not left behind under its old name.
                var variablesByName = entity.filepath.Replace('\\', '/').Contains("common/scripted_variables/", StringComparison.OrdinalIgnoreCase)
                    ? MapModule.Fold(
                        FSharpFunc<FSharpMap<string, string>, FSharpFunc<string, FSharpFunc<string, FSharpMap<string, string>>>>.FromConverter(
                            acc => FSharpFunc<string, FSharpFunc<string, FSharpMap<string, string>>>.FromConverter(
                                k => FSharpFunc<string, FSharpMap<string, string>>.FromConverter(v => acc.Add(k, v)))),
                        MapModule.Fold(
                            FSharpFunc<FSharpMap<string, string>, FSharpFunc<string, FSharpFunc<string, FSharpMap<string, string>>>>.FromConverter(
                                acc => FSharpFunc<string, FSharpFunc<string, FSharpMap<string, string>>>.FromConverter(
                                    k => FSharpFunc<string, FSharpMap<string, string>>.FromConverter(_ => acc.Remove(k)))),
                            snap.variablesByName,
                            OptionModule.DefaultValue(MapModule.Empty<string, string>(), MapModule.TryFind(filepath, snap.variablesByFile))),
                        variablesInEntity(entity))
                    : snap.variablesByName;

                return new ScriptedParamsSnapshot(
                    entitiesByFile,
                    variablesByFile,
                    variablesByName,
                    rebuildDefsForFile(filepath, lu, "scripted_effect", snap.effectDefsByKey, entitiesByFile),
                    rebuildDefsForFile(filepath, lu, "scripted_trigger", snap.triggerDefsByKey, entitiesByFile),
                    rebuildDefsForFile(filepath, lu, "script_value", snap.scriptValueDefsByKey, entitiesByFile));
            }

            // variablesByName is passed on unchanged in this branch.
            return new ScriptedParamsSnapshot(
                MapModule.Remove(filepath, snap.entitiesByFile),
                MapModule.Remove(filepath, snap.variablesByFile),
                snap.variablesByName,
                removeDefsForFile(filepath, snap.effectDefsByKey),
                removeDefsForFile(filepath, snap.triggerDefsByKey),
                removeDefsForFile(filepath, snap.scriptValueDefsByKey));
        }

        /// <summary>
        /// Descends from the root, at each level following the first child whose range contains the
        /// target, until a node's position code equals the target's. It returns None as soon as no
        /// child contains the target, and only a node at exactly that position is ever returned.
        /// </summary>
        internal static FSharpOption<CWTools.Process.Node> go(range pos, CWTools.Process.Node node)
        {
            var current = node;
            while (true)
            {
                if (pos.code == current.pos.code)
                    return FSharpOption<CWTools.Process.Node>.Some(current);
                // TryFind keeps the first matching child in order, so with overlapping child
                // ranges the earlier sibling is the one followed.
                var nextOpt = SeqModule.TryFind(
                    FSharpFunc<CWTools.Process.Node, bool>.FromConverter(n => rangeContainsRange(n.pos, pos)),
                    current.Nodes);
                if (nextOpt == null)
                    return null;
                current = nextOpt.Value;
            }
        }

        /// <summary>
        /// Matches on the file of each node's own position, not on the key's path component, and
        /// uses an ordinal, case-sensitive comparison.
        /// </summary>
        internal static FSharpMap<Tuple<string, string>, CWTools.Process.Node> removeDefsForFile(
            string filepath,
            FSharpMap<Tuple<string, string>, CWTools.Process.Node> nodes)
        {
            return MapModule.Filter(
                FSharpFunc<Tuple<string, string>, FSharpFunc<CWTools.Process.Node, bool>>.FromConverter(
                    _ => FSharpFunc<CWTools.Process.Node, bool>.FromConverter(
                        n => !string.Equals(fileIndexTable.IndexToFile(n.pos.fileindex), filepath))),
                nodes);
        }

        /// <summary>
        /// Starts from the map with this file's definitions removed, then adds back only those
        /// whose position lies in this file, so definitions from other files keep their existing
        /// nodes.
        /// </summary>
        internal static FSharpMap<Tuple<string, string>, CWTools.Process.Node> rebuildDefsForFile(
            string filepath,
            Lookup lu,
            string typeName,
            FSharpMap<Tuple<string, string>, CWTools.Process.Node> nodes,
            FSharpMap<string, Entity> entitiesByFile)
        {
            var options = OptionModule.DefaultValue(Array.Empty<TypeDefInfo>(), lu.typeDefInfo.TryFind(typeName));
            return ArrayModule.Fold(
                FSharpFunc<FSharpMap<Tuple<string, string>, CWTools.Process.Node>, FSharpFunc<TypeDefInfo, FSharpMap<Tuple<string, string>, CWTools.Process.Node>>>.FromConverter(
                    acc => FSharpFunc<TypeDefInfo, FSharpMap<Tuple<string, string>, CWTools.Process.Node>>.FromConverter(
                    se =>
                    {
                        // Definitions from any other file leave the accumulator as it is.
                        if (!string.Equals(fileIndexTable.IndexToFile(se.position.fileindex), filepath)) return acc;
                        var entityOpt = MapModule.TryFind(filepath, entitiesByFile);
                        var nodeOpt = entityOpt != null ? findNodeInEntity(entityOpt.Value, se.position) : null;
                        return nodeOpt != null
                            ? acc.Add(Tuple.Create(se.name, fileIndexTable.IndexToFile(se.position.fileindex)), nodeOpt.Value)
                            : acc;
                    })),
                removeDefsForFile(filepath, nodes),
                options);
        }
    }
}
