/*
 * Implements IScriptObjects with members that each throw a ScriptUnsupportedException built by
 * Unported, so any script path that reaches object access stops there.
 */
using System;
using DarkSun.Core.Objects;

namespace DarkSun.Core.Scripting;

/// <summary>Object access that throws on every call, because the object system is not ported yet.</summary>
public sealed class UnportedScriptObjects : IScriptObjects
{
    public int Find(int id) => throw Unported();
    public int Read(int obj, ReadOnlySpan<byte> fields) => throw Unported();
    public void Write(int obj, ReadOnlySpan<byte> fields, int value) => throw Unported();
    public byte[] NameString(int obj) => throw Unported();
    public byte FieldType(int field) => throw Unported();
    public int NextWithExternalId(int start, int id) => throw Unported();
    public byte[] InlineText(int address) => throw Unported();
    public int Search(ObjectSearchQuery query) => throw Unported();

    /// <summary>
    /// Builds a fresh exception for each call; because the members use throw Unported(), each one
    /// compiles whatever its return type.
    /// </summary>
    private static ScriptUnsupportedException Unported() =>
        new("The object system is not ported yet.");
}
