/*
 * Tests how ScriptedParamsSnapshotModule builds and refreshes its indexes over a fixed set of
 * entities, and how ranges pack and compare. TestResources serves an entity array through
 * IResourceAPI. World fills it with scripted variable files, an event file, a scripted effects
 * file and an Overwritten file, and returns a Lookup of the effect and trigger definitions. The
 * refresh test then edits the array and refreshes one path at a time, comparing each result with
 * the snapshot before it.
 */
using System;
using System.Linq;
using CWTools.Common.NewScope;
using CWTools.Games;
using CWTools.Process;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using static CWTools.Utilities.Position;

namespace Tests;

/// <summary>The caller's resource manager: a fixed set of entities.</summary>
internal sealed class TestResources : IResourceAPI<ComputedData>
{
    /// <summary>
    /// Tests replace this array or its items between calls. Every member below reads it afresh when
    /// invoked, so a refresh sees the change.
    /// </summary>
    public Entity[] Entities = Array.Empty<Entity>();

    public FSharpFunc<Unit, FSharpList<Resource>> GetResources =>
        FuncConvert.FromFunc<Unit, FSharpList<Resource>>(_ => ListModule.OfSeq(Entities.Select(e => new Resource(e.filepath, e.filepath))));

    public FSharpFunc<Unit, FSharpList<ValueTuple<Entity, Lazy<ComputedData>>>> AllEntities =>
        FuncConvert.FromFunc<Unit, FSharpList<ValueTuple<Entity, Lazy<ComputedData>>>>(_ =>
            ListModule.OfSeq(Entities.Select(e => ValueTuple.Create(e, new Lazy<ComputedData>(() => new ComputedData())))));

    public FSharpOption<ValueTuple<Entity, Lazy<ComputedData>>> GetEntityByFilePath(string filepath)
    {
        var e = Entities.FirstOrDefault(x => x.filepath == filepath);
        // FirstOrDefault picks the first entity with the path and gives null when there is none.
        // F# represents None as null, so null here means no entity.
        return e == null ? null : FSharpOption<ValueTuple<Entity, Lazy<ComputedData>>>.Some(ValueTuple.Create(e, new Lazy<ComputedData>(() => new ComputedData())));
    }
}

public class ScriptedParamsSnapshotTests
{
    private const string VarsA = "mod/common/scripted_variables/a.txt";
    private const string VarsB = "mod/common/scripted_variables/b.txt";
    private const string Effects = "mod/common/scripted_effects/fx.txt";
    private const string Event = "mod/events/e.txt";

    /// <summary>
    /// Every range runs from column 0 of line to column 10 of endLine, so a line number alone
    /// identifies a test entry.
    /// </summary>
    private static range R(string file, int line, int endLine) => mkRange(file, mkPos(line, 0), mkPos(endLine, 10));

    private static Leaf L(string file, int line, string key, string value) => new Leaf(key, new Value(value), R(file, line, line));

    private static Entity E(string file, FSharpList<Node> nodes, params Leaf[] leaves) =>
        new Entity(file, new Node("root", R(file, 1, 100), nodes, ListModule.OfArray(leaves)), Overwrite.No);

    private static Node N(string file, string key, int line, int endLine, params Node[] children) =>
        new Node(key, R(file, line, endLine), ListModule.OfArray(children), FSharpList<Leaf>.Empty);

    /// <summary>
    /// Definitions are grouped by type name into the map Lookup expects. For example, one
    /// scripted_effect and one scripted_trigger give two keys, each with one TypeDefInfo.
    /// </summary>
    private static Lookup LookupOf(params (string type, string name, range pos)[] defs) =>
        new Lookup(MapModule.OfSeq(defs.GroupBy(d => d.type).Select(g =>
            Tuple.Create(g.Key, g.Select(d => new TypeDefInfo(d.name, d.pos)).ToArray()))));

    private static TestResources World(out Lookup lookup)
    {
        var effect = N(Effects, "my_effect", 2, 5);
        var trigger = N(Effects, "my_trigger", 7, 9);
        lookup = LookupOf(("scripted_effect", "my_effect", effect.pos), ("scripted_trigger", "my_trigger", trigger.pos));
        // a.txt repeats @x and also holds an "@[" key and a plain key. b.txt defines @x again, the
        // event file defines @z outside scripted_variables, and old.txt is Overwritten.
        return new TestResources
        {
            Entities = new[]
            {
                E(VarsA, FSharpList<Node>.Empty, L(VarsA, 1, "@x", "1"), L(VarsA, 2, "@y", "2"), L(VarsA, 3, "@x", "9"), L(VarsA, 4, "@[x + 1]", "3"), L(VarsA, 5, "plain", "4")),
                E(VarsB, FSharpList<Node>.Empty, L(VarsB, 1, "@x", "5")),
                E(Event, FSharpList<Node>.Empty, L(Event, 1, "@z", "3")),
                E(Effects, ListModule.OfArray(new[] { effect, trigger })),
                E("mod/common/scripted_variables/old.txt", FSharpList<Node>.Empty, L("mod/common/scripted_variables/old.txt", 1, "@old", "1")) with { overwrite = Overwrite.Overwritten },
            }
        };
    }

    [Fact]
    public void build_indexes_variables_and_definitions_by_file_path()
    {
        var res = World(out var lookup);
        var snap = ScriptedParamsSnapshotModule.build(res, lookup);

        // Overwritten old.txt is missing from the file index. The other four paths are sorted
        // ordinally before comparing.
        Assert.Equal(new[] { Effects, VarsA, VarsB, Event }, snap.entitiesByFile.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // A repeated name keeps its first value, "@[" keys and plain keys are left out.
        Assert.Equal(new[] { ("@x", "1"), ("@y", "2") }, snap.variablesByFile[VarsA].Select(kv => (kv.Key, kv.Value)));
        // Variables in a file outside scripted_variables are still indexed under that file.
        Assert.Equal("3", snap.variablesByFile[Event]["@z"]);
        // Only scripted_variables files reach the name index; the first file in entity order wins.
        Assert.Equal(new[] { ("@x", "1"), ("@y", "2") }, snap.variablesByName.Select(kv => (kv.Key, kv.Value)));
        // Definitions are keyed by (name, file path) and lead back to their node.
        Assert.Equal("my_effect", snap.effectDefsByKey[Tuple.Create("my_effect", Effects)].Key);
        Assert.Equal("my_trigger", snap.triggerDefsByKey[Tuple.Create("my_trigger", Effects)].Key);
        // The lookup has no scripted value definitions, so this map stays empty.
        Assert.True(snap.scriptValueDefsByKey.IsEmpty);
    }

    [Fact]
    public void refreshFile_replaces_a_changed_file_and_drops_a_gone_one()
    {
        var res = World(out var lookup);
        var snap = ScriptedParamsSnapshotModule.build(res, lookup);

        // @y is renamed to @w in a.txt; the effect file loses its trigger.
        res.Entities[0] = E(VarsA, FSharpList<Node>.Empty, L(VarsA, 1, "@x", "1"), L(VarsA, 2, "@w", "7"));
        var effect = N(Effects, "my_effect", 2, 5);
        res.Entities[3] = E(Effects, ListModule.OfArray(new[] { effect }));
        // The new lookup lists only my_effect, matching the effects file without its trigger.
        var lookup2 = LookupOf(("scripted_effect", "my_effect", effect.pos));
        var refreshed = ScriptedParamsSnapshotModule.refreshFile(res, lookup2, snap, VarsA);
        // Each refresh takes the previous snapshot and one path, so two changed files need two
        // calls in turn.
        refreshed = ScriptedParamsSnapshotModule.refreshFile(res, lookup2, refreshed, Effects);

        // FSharpMap keys come back sorted, so @w comes before @x.
        Assert.Equal(new[] { "@w", "@x" }, refreshed.variablesByFile[VarsA].Keys);
        // @y is gone and @w has arrived. @x keeps 1 from a.txt rather than 5 from b.txt.
        Assert.Equal(new[] { ("@w", "7"), ("@x", "1") }, refreshed.variablesByName.Select(kv => (kv.Key, kv.Value)));
        Assert.Single(refreshed.effectDefsByKey);
        Assert.True(refreshed.triggerDefsByKey.IsEmpty);

        // A file that is gone, or Overwritten, drops its data but leaves the name index alone.
        res.Entities = res.Entities.Where(e => e.filepath != VarsA).Select(e => e.filepath == Event ? e with { overwrite = Overwrite.Overwritten } : e).ToArray();
        var dropped = ScriptedParamsSnapshotModule.refreshFile(res, lookup2, refreshed, VarsA);
        dropped = ScriptedParamsSnapshotModule.refreshFile(res, lookup2, dropped, Event);
        // The entity map loses the deleted a.txt, and the per-file variables lose the Overwritten
        // event file.
        Assert.False(dropped.entitiesByFile.ContainsKey(VarsA));
        Assert.False(dropped.variablesByFile.ContainsKey(Event));
        Assert.Equal(refreshed.variablesByName, dropped.variablesByName);
    }

    [Fact]
    public void findNodeInEntity_finds_the_node_at_a_range_and_none_inside_a_leaf()
    {
        var inner = N(Effects, "inner", 3, 4);
        var outer = N(Effects, "outer", 2, 6, inner);
        var entity = E(Effects, ListModule.OfArray(new[] { outer }), L(Effects, 20, "leaf", "1"));

        // The exact range of inner returns inner, not the outer node that also contains it.
        Assert.Equal("inner", ScriptedParamsSnapshotModule.findNodeInEntity(entity, inner.pos).Value.Key);
        Assert.Null(ScriptedParamsSnapshotModule.findNodeInEntity(entity, mkRange(Effects, mkPos(20, 2), mkPos(20, 4))));
    }

    [Fact]
    public void ranges_pack_their_ends_into_the_bit_fields_callers_read()
    {
        var r = mkRange("a.txt", mkPos(5, 3), mkPos(70000, 2047));
        Assert.Equal((5, 3, 70000, 2047), (r.StartLine, r.StartColumn, r.EndLine, r.EndColumn));
        // These decimal masks are 0x1FFFFF, 0xFFE00000 and 0x7FF0000000000000, which pins the
        // packed layout.
        Assert.Equal(5, (int)(r.code & 2097151L));
        Assert.Equal(3, (int)((r.code & 4292870144L) >> 21));
        Assert.Equal(2047, (int)((r.code & 9218868437227405312L) >> 52));
        Assert.Equal("a.txt", r.FileName);

        // The inner range starts exactly at r's start (5,3), and that still counts as contained.
        Assert.True(rangeContainsRange(r, mkRange("a.txt", mkPos(5, 3), mkPos(6, 0))));
        Assert.False(rangeContainsRange(r, mkRange("a.txt", mkPos(5, 2), mkPos(6, 0))));
        // This range lies within r's lines but in another file, so it is not contained.
        Assert.False(rangeContainsRange(r, mkRange("b.txt", mkPos(6, 0), mkPos(7, 0))));
    }
}
