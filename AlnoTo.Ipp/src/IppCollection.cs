/*
 * Builds and reads IPP collection values as a tree of named members, each holding either one or
 * more encoded values under a single tag or a nested collection. Builder methods append members in
 * insertion order and return the same instance for chaining, and the getters read the first member
 * whose name matches ordinally. Serialize flattens the tree into tag/value pairs bracketed by
 * begin and end entries, with a member-name entry before each member. Parse rebuilds top-level
 * collections from such a list using a stack of open collections and a pending member name.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// コレクション属性値の 1 メンバ。<see cref="Nested"/> があればネストしたコレクション、なければ <see cref="Tag"/> と <see cref="Values"/> の値を持つ。
/// </summary>
public sealed record IppCollectionMember(string Name, IppValueTag Tag, IReadOnlyList<byte[]> Values, IppCollection? Nested);

/// <summary>RFC 8010 のコレクション属性値 (タグ 0x34) の構造。メンバ属性 (タグ 0x4A) でメンバ名が付いた要素の並び。ネスト可能。</summary>
public sealed class IppCollection
{
    /// <summary>
    /// List order is the serialized order; duplicate names are kept, and Find returns the earliest.
    /// </summary>
    private readonly List<IppCollectionMember> members = new();

    public IReadOnlyList<IppCollectionMember> Members => members;

    /// <summary><paramref name="values"/> は各要素値をエンコードしたバイト列の列</summary>
    public IppCollection Add(string name, IppValueTag tag, IEnumerable<byte[]> values)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(values);

        byte[][] valuesArray = values.ToArray();
        // Rejected because a member with no values would serialize as a lone name entry.
        if (valuesArray.Length is 0) throw new ArgumentException("at least one value required", nameof(values));

        members.Add(new IppCollectionMember(name, tag, valuesArray, null));
        return this;
    }

    /// <summary>
    /// Encoded as 4-byte big-endian, e.g. 1 becomes 00 00 00 01, which Integer reads back.
    /// </summary>
    public IppCollection AddInteger(string name, int value) => Add(name, IppValueTag.Integer, [encodeInt32(value)]);

    public IppCollection AddKeyword(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Add(name, IppValueTag.Keyword, [Encoding.UTF8.GetBytes(value)]);
    }
    public IppCollection AddText(string name, IppValueTag tag, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Add(name, tag, [Encoding.UTF8.GetBytes(value)]);
    }
    public IppCollection AddCollection(string name, IppCollection value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);

        // Values stay empty; serialization and Parse check Nested, not Tag, to tell nested members
        // apart.
        members.Add(new IppCollectionMember(name, IppValueTag.BeginCollection, Array.Empty<byte[]>(), value));
        return this;
    }

    /// <summary>同名メンバの 1 件目を返す。</summary>
    public IppCollectionMember? Find(string name) => members.FirstOrDefault(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>先頭要素の int32 (4 バイトでないなら null)。</summary>
    public int? Integer(string name)
    {
        IppCollectionMember? member = Find(name);
        // A first value that is not exactly 4 bytes, such as a 3-byte keyword, yields null rather
        // than a misread number.
        if (member is null || member.Values is not { Count: > 0 } || member.Values[0].Length is not 4) return null;

        return BinaryPrimitives.ReadInt32BigEndian(member.Values[0]);
    }
    /// <summary>先頭要素を UTF-8 文字列として返す。メンバがなければ null。</summary>
    public string? Keyword(string name)
    {
        IppCollectionMember? member = Find(name);
        if (member is null || member.Values is not { Count: > 0 }) return null;

        return Encoding.UTF8.GetString(member.Values[0]);
    }
    /// <summary>ネスト型メンバのみ (それ以外なら <see langword="null"/>)。</summary>
    public IppCollection? Collection(string name) => Find(name)?.Nested;

    internal void Serialize(List<(IppValueTag Tag, byte[] Value)> target)
    {
        // Only the outermost begin/end pair is written here; nested pairs come from
        // writeMemberItems.
        target.Add((IppValueTag.BeginCollection, Array.Empty<byte>()));
        writeMemberItems(target);
        target.Add((IppValueTag.EndCollection, Array.Empty<byte>()));
    }

    private void writeMemberItems(List<(IppValueTag Tag, byte[] Value)> target)
    {
        foreach (IppCollectionMember member in members)
        {
            target.Add((IppValueTag.MemberAttrName, Encoding.UTF8.GetBytes(member.Name)));
            if (member.Nested is { } nested)
            {
                target.Add((IppValueTag.BeginCollection, Array.Empty<byte>()));
                nested.writeMemberItems(target);
                target.Add((IppValueTag.EndCollection, Array.Empty<byte>()));
            }
            else
            {
                // Each value gets its own entry with the member's tag, but only the first follows
                // the name entry, which is the unnamed-continuation form that Parse folds back
                // into one member.
                foreach (byte[] value in member.Values) target.Add((member.Tag, value));
            }
        }
    }

    /// <summary>
    /// 属性値 (タグ + バイト列) の列から最上位のコレクションを再構築する。
    /// メンバ名なしで続く同じタグの値は直前のメンバの追加値 (1setOf) として扱う。
    /// </summary>
    public static IReadOnlyList<IppCollection> Parse(IppAttribute attribute)
    {
        ArgumentNullException.ThrowIfNull(attribute);

        List<IppCollection> results = new();
        Stack<IppCollection> stack = new();
        // Holds the name from the latest member-name entry until a value or a begin entry consumes
        // it.
        string? pendingMemberName = null;

        for (int index = 0; index < attribute.Values.Count; index++)
        {
            IppValueTag tag = attribute.TagAt(index);
            byte[] value = attribute.Values[index];

            switch (tag)
            {
                case IppValueTag.BeginCollection:
                    IppCollection newCollection = new();
                    // With no open collection, a begin starts a new top-level collection; with a
                    // pending name it becomes that named nested member.
                    if (stack.Count > 0 && pendingMemberName is not null)
                    {
                        stack.Peek().AddCollection(pendingMemberName, newCollection);
                        pendingMemberName = null;
                    }
                    else if (stack.Count > 0 && stack.Peek().members.Count > 0 && stack.Peek().members[^1].Nested is not null)
                    {
                        // A later unnamed collection value of a nested member is kept as another member with the same name.
                        stack.Peek().AddCollection(stack.Peek().members[^1].Name, newCollection);
                    }
                    // Pushed even when not attached to a parent, so its contents are parsed and
                    // then dropped when it is popped.
                    stack.Push(newCollection);
                    continue;

                case IppValueTag.EndCollection:
                    if (stack.Count > 0)
                    {
                        IppCollection finished = stack.Pop();
                        // Only a collection whose end empties the stack is returned; one still
                        // open at the end of input is not.
                        if (stack.Count is 0) results.Add(finished);
                    }
                    // Cleared so a name followed directly by an end entry does not attach to a
                    // later value.
                    pendingMemberName = null;
                    continue;

                case IppValueTag.MemberAttrName:
                    pendingMemberName = Encoding.UTF8.GetString(value);
                    continue;
            }

            // Values outside any open collection are ignored.
            if (stack.Count is 0) continue;

            if (pendingMemberName is not null)
            {
                stack.Peek().Add(pendingMemberName, tag, new[] { value });
                pendingMemberName = null;
                continue;
            }

            // An unnamed value extends the last member only if that member is not nested and has
            // the same tag; e.g. name "a", keyword "x", keyword "y" gives Values [x, y], while a
            // following integer would be dropped.
            if (stack.Peek().members.Count > 0 && stack.Peek().members[^1].Nested is null && stack.Peek().members[^1].Tag == tag)
            {
                List<IppCollectionMember> list = stack.Peek().members;
                IppCollectionMember last = list[^1];
                // The record is immutable, so it is replaced by a copy with the value appended.
                list[^1] = last with { Values = [.. last.Values, value] };
            }
        }

        return results;
    }

    private static byte[] encodeInt32(int value)
    {
        byte[] bytes = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }
}
