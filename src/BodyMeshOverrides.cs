/*
 * Replaces the shared mesh of mesh filters and remembers each original so Dispose can put it back.
 * Dispose restores a filter only while it still holds the replacement, leaving alone any mesh set
 * since then, and then forgets every entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelmelix;

internal sealed class BodyMeshOverrides : IDisposable
{
    private sealed class Entry
    {
        internal MeshFilter Filter;
        internal Mesh Original;
        internal Mesh Replacement;
    }

    private readonly List<Entry> entries = new List<Entry>();

    internal void Add(MeshFilter filter, Mesh replacement)
    {
        if (filter == null || filter.sharedMesh == null || replacement == null)
            throw new InvalidOperationException("Missing body mesh replacement.");
        foreach (Entry existing in entries)
            if (existing.Filter == filter) throw new InvalidOperationException("Duplicate body mesh assignment.");
        entries.Add(new Entry { Filter = filter, Original = filter.sharedMesh, Replacement = replacement });
        filter.sharedMesh = replacement;
    }

    public void Dispose()
    {
        foreach (Entry entry in entries)
            if (entry.Filter != null && entry.Filter.sharedMesh == entry.Replacement)
                entry.Filter.sharedMesh = entry.Original;
        entries.Clear();
    }
}
