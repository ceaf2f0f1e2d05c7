using DarkSun.Core.Scripting;

namespace DarkSun.Core.Objects;

/// <summary>
/// Runs a search query over an object, or over every party member, reducing the values found to one result.
/// </summary>
/// <param name="store">The object table searched.</param>
public sealed class ObjectSearch(ObjectStore store)
{
    /// <summary>Tests a query can run.</summary>
    private const int Tests = 7;

    /// <summary>Lowest field type that is a plain value.</summary>
    private const byte FirstPlainType = 16;

    /// <summary>Starting value of each test's result.</summary>
    private static readonly int[] InitialResults = { 99999999, 0, 0, 0, 0, 0, 0 };

    /// <summary>Runs <paramref name="query"/> and returns its result.</summary>
    /// <param name="query">The search.</param>
    /// <returns>The reduced result.</returns>
    public int Run(ObjectSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (query.Test >= Tests)
            throw new ScriptUnsupportedException($"Search test {query.Test} is not one of the seven tests.");
        // Party iteration starts from 9999 and ends when Next returns 9999.
        bool party = (short)query.Object == 32766;
        // A negative object becomes 9999, so the loop ends at once and the starting result is
        // returned.
        int current = !party && (short)query.Object >= 0 ? (short)query.Object : 9999;
        // The minimum test starts at int.MaxValue so any value lowers it; with no object it
        // returns int.MaxValue.
        int result = query.Test == 0 ? int.MaxValue : 0;
        bool first = true;
        while (true)
        {
            // A single object runs exactly one pass; first only lets the first pass through.
            if (party) current = store.Party.Next(store, current);
            else if (!first) break;
            if (current == 9999) break;
            first = false;
            result = Reduce(query.Test, result, current, query);
        }
        return result;
    }

    private int Reduce(byte test, int result, int obj, ObjectSearchQuery query)
    {
        // Start zero searches the object itself. End zero gives offset 1 so the loop in
        // CollectValues runs once.
        int from = query.Start == 0 ? 0 : store.Layout.Offset(store.Entry(obj).Kind, query.Start);
        int to = query.End == 0 ? 1 : store.Layout.Offset(store.Entry(obj).Kind, query.End);
        // When the kind lacks a field, the result is left unchanged.
        if (from < 0 || to < 0) return result;
        int value = CollectValues(obj, from, to, query);
        return test switch
        {
            0 => Math.Min(result, value),
            1 => Math.Max(result, value),
            2 or 3 => result + value,
            _ => result | value,
        };
    }

    /// <summary>Searches every object held between two offsets of <paramref name="obj"/>, or the object itself.</summary>
    internal int CollectValues(int obj, int from, int to, ObjectSearchQuery query)
    {
        // Each call starts from a fresh copy; the minimum starts at 99999999.
        var results = (int[])InitialResults.Clone();
        // Steps of two read consecutive word-sized handles.
        for (int offset = from; offset < to; offset += 2)
        {
            int held = from != 0 ? store.ReadWordAt(obj, offset) : obj;
            if (held != 9999) CollectGraph(held, query, results);
        }
        return results[query.Test];
    }

    /// <summary>Reads the query's value out of an object and every object it holds.</summary>
    internal void CollectGraph(int obj, ObjectSearchQuery query, int[] results)
    {
        var pending = new ObjectGraph.Stack(store);
        ObjectKind kind = store.Entry(obj).Kind;
        int comparison = query.Comparison;
        do
        {
            int value;
            if (query.PathMode == 0)
            {
                value = store.ReadField(obj, PathWord(query, 0));
            }
            else if (query.PathMode > 0)
            {
                value = store.ReadPath(obj, query.Path.Select(w => (byte)w).ToArray(), query.PathMode);
            }
            else
            {
                value = store.ReadField(obj, PathWord(query, 0));
                // With a negative mode, path word 0 selects: on a match the value comes from path
                // word 1 and is compared with path word 2. Otherwise the error flag keeps it out
                // of the results.
                if (query.Comparison == value)
                {
                    value = store.ReadField(obj, PathWord(query, 1));
                    comparison = PathWord(query, 2);
                }
                else store.LastError = -1;
            }
            Accumulate(value, results, comparison);
            ObjectGraph.PushChildren(store, obj, query.PathMode, pending, 0);
            obj = pending.Pop(out int field, out _);
            byte type = store.Layout.Type(field);
            // An empty stack pops 9999, which ends the walk whatever field slot 0 still holds.
            if (type == 22 && obj != 9999)
            {
                // A next-item link is looked at through the scratch handle with the kind carried
                // so far.
                store.SetEntry(520, kind, obj);
                obj = 520;
            }
            else if (type >= FirstPlainType && obj != 9999)
            {
                kind = store.Entry(obj).Kind;
            }
        } while (obj != 9999);
    }

    private static int PathWord(ObjectSearchQuery query, int index) => index >= query.Path.Count ? 0 : query.Path[index];

    /// <summary>Folds one value into every test's result.</summary>
    internal void Accumulate(int value, int[] results, int comparison)
    {
        // A pending error drops the value from every result, including the count.
        if (store.LastError != 0) return;
        results[0] = Math.Min(results[0], value);
        results[1] = Math.Max(results[1], value);
        results[2] = results[2] + value;
        results[3]++;
        // Comparison flags stay at 1 once set.
        if (value == comparison) results[4] = 1;
        if (value > comparison) results[5] = 1;
        if (value < comparison) results[6] = 1;
    }
}
